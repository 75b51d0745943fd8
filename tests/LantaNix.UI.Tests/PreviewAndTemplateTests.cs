/*
 * Covers the transcoder template dialog from save to apply to delete, the preview player's
 * loudness meter, the sweeper that ends unclaimed processes, and the ffmpeg config editor with its
 * presets and block builder. Each class creates its own temp directory in a field initializer and
 * deletes it in Dispose. The template test opens real TranscoderView editors in headless windows
 * and awaits their Initialization before a dialog reads them. The meter and sweeper tests start
 * real ffmpeg and sleep processes, so both programs must be on the PATH.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using LantaNix.Modules.BuiltIn.Transcoder.Templates;
using LantaNix.Modules.Sdk;
using LantaNix.UI.Editor;
using LantaNix.UI.Services;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Components.Modules;
using LantaNix.UI.Views.Dialogs;

namespace LantaNix.UI.Tests;

public class TemplateDialogTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantanix-ui-templates-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Builds a transcoder module from an input link and a profiles JSON, then shows its view and
    /// runs the queued dispatcher jobs. It returns only after the view's Initialization completes,
    /// so a dialog opened on it sees a loaded editor.
    /// </summary>
    private static async Task<TranscoderView> Editor(string input, string profiles)
    {
        var module = new ModuleModel { Type = "transcoder", Name = "Source " + input };
        module.SetConfig("InputStreamLink", input);
        module.SetConfig("Profiles", profiles);
        var view = new TranscoderView { DataContext = module };
        new Window { Content = view }.Show();
        Dispatcher.UIThread.RunJobs();
        await view.Initialization;
        return view;
    }

    [AvaloniaFact]
    public async Task A_template_saved_through_the_dialog_is_read_back_from_disk_applied_and_deleted()
    {
        var source = await Editor("udp://127.0.0.1:1234", """[{"id":"a","name":"HD","url":"udp://127.0.0.1:5000","resolution":"1280x720"}]""");
        // Each dialog's view model comes from a new host. The store points at the test folder, so
        // the template is written there.
        var saving = new TranscoderTemplatesDialogHost().ViewModel;
        await saving.OpenAsync(source, TranscoderTemplateAction.Save, new TranscoderTemplateStore(_root));
        saving.Name = "HD relay";
        await saving.SaveCommand.ExecuteAsync(null);
        Assert.False(saving.IsOpen);
        // The result is reported on the source editor's TemplateStatusLine, because the dialog has
        // already closed.
        Assert.Equal("Template \"HD relay\" is saved.", source.FindControl<TextBlock>("TemplateStatusLine")!.Text);

        // A fresh dialog and store read the library back from disk and apply it to another transcoder.
        var target = await Editor("udp://127.0.0.1:6000", """[{"id":"b","name":"SD","url":"udp://127.0.0.1:7000","resolution":"720x576"}]""");
        var dialog = new TranscoderTemplatesDialogHost().ViewModel;
        // A new store over the same folder, so the entry can only have come from disk.
        await dialog.OpenAsync(target, TranscoderTemplateAction.Browse, new TranscoderTemplateStore(_root));
        var entry = Assert.Single(dialog.Entries);
        // Opening the browse view selects the single entry.
        Assert.Equal(("HD relay", entry), (entry.Name, dialog.Selected));
        // The template's output lands on the target's own output, which keeps its address.
        var mapping = Assert.Single(dialog.Mappings);
        // Maps the template's output (id "a") onto the target's own output (id "b").
        mapping.Selected = mapping.Choices.Single(choice => choice.Id == "b");
        Assert.True(dialog.CanApply, dialog.Readiness);
        await dialog.ApplyCommand.ExecuteAsync(null);

        var output = Assert.Single(TranscoderTemplateSnapshot.Capture(target.TemplateModule).Profiles());
        // The output takes the template's 1280x720 but keeps b's URL, and the target's input link
        // is untouched.
        Assert.Equal(("1280x720", "udp://127.0.0.1:7000"), (output.Resolution, output.Url));
        Assert.Equal("udp://127.0.0.1:6000", target.TemplateModule.GetConfig("InputStreamLink"));
        // After applying, the dialog holds an undo for the target module.
        Assert.True(dialog.HasUndoFor(target.TemplateModule));

        await dialog.OpenAsync(target, TranscoderTemplateAction.Manage, new TranscoderTemplateStore(_root));
        // Delete only asks for confirmation; the file on disk changes once ConfirmCommand runs.
        dialog.DeleteCommand.Execute(null);
        Assert.Equal((true, "Delete the template \"HD relay\"?"), (dialog.IsConfirm, dialog.Confirmation));
        await dialog.ConfirmCommand.ExecuteAsync(null);
        Assert.Empty(new TranscoderTemplateStore(_root).Read().File.Templates);
        Assert.False(dialog.HasEntries);
    }
}

public class PreviewMeterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantanix-ui-meter-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [AvaloniaFact]
    public async Task The_player_meters_a_stream_from_ffmpeg_ebur128_output()
    {
        // A live stream: ffmpeg plays a 1 kHz sine (lavfi's default amplitude: about -21 LUFS momentary,
        // an -18 dBFS peak) in real time into an HLS playlist.
        var stream = Path.Combine(_root, "live.m3u8");
        // -re makes ffmpeg write at real speed for 30 s. The HLS playlist keeps five one-second
        // segments, so the player sees a live stream.
        using var writer = Process.Start("ffmpeg", ["-hide_banner", "-loglevel", "error", "-re", "-f", "lavfi", "-i", "sine=frequency=1000:sample_rate=48000:duration=30",
            "-c:a", "mp2", "-f", "hls", "-hls_time", "1", "-hls_list_size", "5", stream])!;
        // Waits up to 100 × 100 ms = 10 s for the playlist file to appear.
        for (var i = 0; i < 100 && !File.Exists(stream); i++) await Task.Delay(100);

        var player = new PlayerViewModel { FfmpegPath = "ffmpeg" };
        try
        {
            player.PlayUrl(new Uri(stream).AbsoluteUri, "sine");
            Assert.True(player.IsPlaying, "LibVLC did not load");
            var until = DateTime.UtcNow.AddSeconds(20);
            // Once the meter moves, a second more lets the 400 ms momentary window fill.
            while (DateTime.UtcNow < until && !(player.AudioLevel > 0 && player.AudioPeak > 0)) { await Task.Delay(100); Dispatcher.UIThread.RunJobs(); }
            // Fifteen rounds of 100 ms add the 1.5 s that lets the window fill, with dispatcher
            // jobs run each round so the meter updates are applied.
            for (var i = 0; i < 15; i++)
            {
                await Task.Delay(100);
                Dispatcher.UIThread.RunJobs();
            }

            // The meters map −70..0 dB linearly onto 0..100. The momentary range −22.5..−19.5
            // becomes about 67.9..72.1, and the peak range −19..−17 becomes about 72.9..75.7.
            Assert.InRange(player.AudioLevel, (-22.5 + 70) / 70d * 100, (-19.5 + 70) / 70d * 100);
            Assert.InRange(player.AudioPeak, (-19 + 70) / 70d * 100, (-17 + 70) / 70d * 100);

            player.StopCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            // Stopping resets both meters to zero.
            Assert.Equal((0d, 0d), (player.AudioLevel, player.AudioPeak));
        }
        finally
        {
            player.Dispose();
            // Killing the writer in finally keeps a failed assertion from leaving ffmpeg running.
            writer.Kill();
            writer.WaitForExit();
        }
    }

    [Fact]
    public void The_sweeper_ends_an_orphaned_process_after_the_grace_but_spares_claimed_ones()
    {
        using var orphan = Process.Start("sleep", "30")!;
        using var claimed = Process.Start("sleep", "30")!;
        // The grace period is 5 s.
        var sweeper = new PhantomProcessSweeper(new QuietLogger(), TimeSpan.FromSeconds(5));
        var now = DateTime.UtcNow;
        // Claim is static and marks this process as owned, so the sweeper spares it; the finally
        // block releases the claim again.
        PhantomProcessSweeper.Claim(claimed.Id);
        try
        {
            // Seeing the orphan for the first time starts its grace timer, so nothing is ended
            // yet.
            Assert.Equal(0, sweeper.Sweep([orphan.Id], now));
            // Later sweeps with an empty list still track the orphan. At 4 s it is within the
            // grace period; at 6 s it is past it, and one process is ended.
            Assert.Equal(0, sweeper.Sweep([], now));
            Assert.Equal(0, sweeper.Sweep([], now.AddSeconds(4)));
            Assert.Equal(1, sweeper.Sweep([], now.AddSeconds(6)));
            // The orphan exits within 5 s while the claimed process keeps running.
            Assert.True(orphan.WaitForExit(5000));
            Assert.False(claimed.HasExited);
        }
        finally
        {
            PhantomProcessSweeper.Release(claimed.Id);
            if (!claimed.HasExited) claimed.Kill();
        }
    }
}

public class ConfigEditorWindowTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantanix-ui-presets-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void User_presets_are_kept_on_disk_newest_first_and_built_ins_cannot_be_deleted()
    {
        // User presets are stored under the given folder.
        var presets = new PresetManager(_root);
        var first = presets.CreatePreset("first", "custom", "-i a -f null -");
        presets.Save(first);
        presets.Save(presets.CreatePreset("second", "custom", "-i b -f null -"));
        // Deleting a built-in preset is ignored, which the count of BuiltIn.Count + 2 below
        // confirms.
        presets.Delete(PresetManager.BuiltIn[0].Id);

        var reloaded = new PresetManager(_root);
        // User presets load newest first.
        Assert.Equal(["second", "first"], reloaded.UserPresets.Select(p => p.Name));
        Assert.Equal(PresetManager.BuiltIn.Count + 2, reloaded.Presets.Count);
        reloaded.Delete(first.Id);
        Assert.Equal("second", Assert.Single(new PresetManager(_root).UserPresets).Name);
    }

    [Fact]
    public void An_unreadable_presets_file_is_kept_aside_before_the_next_save_replaces_it()
    {
        var file = Path.Combine(_root, "presets.json");
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(file, "[{\"Id\":\"old\",");
        var presets = new PresetManager(_root);
        presets.Save(presets.CreatePreset("new", "custom", "-i a -f null -"));

        // The unreadable content is copied unchanged to presets.json.bak before the save writes
        // the new list.
        Assert.Equal("[{\"Id\":\"old\",", File.ReadAllText(file + ".bak"));
        Assert.Equal("new", Assert.Single(new PresetManager(_root).UserPresets).Name);
    }

    [AvaloniaFact]
    public void The_block_builder_gives_an_emptied_bitrate_box_its_default()
    {
        var builder = new VisualBlockBuilder();
        // SyncFromText fills the builder's boxes from a command, here 3000k video and 96k audio.
        builder.SyncFromText("-i udp://127.0.0.1:1 -c:v libx264 -b:v 3000k -c:a aac -b:a 96k -f mpegts udp://127.0.0.1:2");
        builder.VideoBitrate.Text = "";
        builder.AudioBitrate.Text = " ";

        // An empty or blank bitrate box falls back to 2500k for video and 128k for audio. The
        // trailing space shows that each value is followed by another argument.
        var args = builder.GenerateArgs();
        Assert.Contains("-b:v 2500k ", args);
        Assert.Contains("-b:a 128k ", args);
    }

    [AvaloniaFact]
    public void The_editor_window_shows_the_verdict_follows_the_block_builder_and_saves_the_file()
    {
        var path = Path.Combine(_root, "job.ffc");
        const string command = "-i udp://127.0.0.1:1 -c copy -vf yadif -f mpegts udp://127.0.0.1:2";
        // The expected message comes from the validator's key through Localization, so the
        // comparison holds in any language.
        var issue = FfmpegConfigValidator.Validate(command).Issues.Single(i => i.MessageKey == "configValidCopyFilterConflict");
        var conflict = Localization.Get(issue.MessageKey, issue.Fallback);
        var window = new ConfigEditorWindow(path, command, true, "ffmpeg");
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The TextBlock objects are captured once, and the later checks re-read their Text.
        var texts = window.GetLogicalDescendants().OfType<TextBlock>().ToList();
        var editor = window.GetLogicalDescendants().OfType<AvaloniaEdit.TextEditor>().Single();
        Assert.Contains(texts, t => t.Text == conflict);

        // A change in the block builder is written back into the text.
        var copy = window.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Name == "CopyMode");
        // Setting IsChecked alone does not touch the command. Raising Click runs the builder's
        // handler, which writes libx264 into the text and clears the conflict verdict.
        copy.IsChecked = false;
        copy.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Contains("-c:v libx264", editor.Text);
        Assert.DoesNotContain(texts, t => t.Text == conflict);

        // The save button is found by its localized caption.
        window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, Localization.Get("uiSave", "Save")))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.True(window.Saved);
        // Reading the file back through ConfigDecryptor.ReadConfigFile returns the editor's text.
        Assert.Equal(editor.Text, LantaNix.Core.Crypto.ConfigDecryptor.ReadConfigFile(path));
    }
}
