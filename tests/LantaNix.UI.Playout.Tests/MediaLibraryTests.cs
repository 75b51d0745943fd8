/*
 * These tests drive the playout workspace view model against a live host. Each test opens the host
 * through PlayoutHostFixture.OpenAsync, acts only through the workspace's commands and properties,
 * and stops the host in a finally block so a failed assertion still ends it. Clips are encoded by
 * ffmpeg into uniquely named folders under HOME. WaitForItemAsync polls the media section until
 * ingest has listed a title. The steps inside each test depend on their order: later asserts read
 * the item, title or selection that earlier steps left behind.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Pages;

namespace LantaNix.UI.Playout.Tests;

/// <summary>The media library through the workspace view model, the real client and the host's ingest and QC workers.</summary>
public class MediaLibraryTests
{
    /// <summary>A short lavfi clip (black picture, silent audio) under the scratch home, inside the host's allowed roots.</summary>
    internal static string MakeClip(string folder, string name, string seconds = "4")
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        // The -t option sits after both inputs, so it caps the output's length; -shortest ends the
        // file when the shorter stream does. Because -y overwrites an existing file, a reused name
        // replaces the earlier clip. The seconds argument goes into the argument line unchanged.
        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-v error -y -f lavfi -i color=c=black:s=320x240:r=25 -f lavfi -i anullsrc=r=48000:cl=stereo -t {seconds} -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{path}\"")
            { RedirectStandardError = true })!;
        ffmpeg.WaitForExit();
        // A failed encode stops the test here instead of surfacing later as a title that never
        // reaches the library.
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }

    /// <summary>
    /// The "N" format has no hyphens, so [..6] takes six hex digits, giving a name such as
    /// "import-3f9a1c". Folders from tests that run one after another therefore stay apart.
    /// </summary>
    internal static string ClipFolder(string name) =>
        Path.Combine(Environment.GetEnvironmentVariable("HOME")!, name + "-" + Guid.NewGuid().ToString("N")[..6]);

    internal static async Task<PlayoutMediaItemViewModel> WaitForItemAsync(PlayoutWorkspaceViewModel workspace, string title)
    {
        // There are up to 60 passes with 500 ms between them, which is about 30 seconds plus
        // command time. Each pass reruns the section command because the media list is read only
        // when that command runs.
        for (var i = 0; i < 60; i++)
        {
            await workspace.ShowMediaSectionCommand.ExecuteAsync(null);
            // The match is on the exact title. An imported file "black.mp4" is awaited as "black".
            if (workspace.MediaItems.FirstOrDefault(item => item.Title == title) is { } item) return item;
            await Task.Delay(500);
        }
        // On a timeout, the ingest jobs' text goes into the failure message so the stuck step can
        // be seen.
        var jobs = string.Join("; ", workspace.MediaIngestJobs.Select(job => job.ToString()));
        throw new Xunit.Sdk.XunitException($"'{title}' never reached the library: {jobs}");
    }

    [AvaloniaFact]
    public async Task ImportedClipIsProbedCheckedEditedRelinkedAndDeleted()
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        try
        {
            var clip = MakeClip(ClipFolder("import"), "black.mp4");
            workspace.BeginMediaImportCommand.Execute(null);
            workspace.AddPendingMediaFiles([clip]);
            await workspace.ConfirmMediaImportCommand.ExecuteAsync(null);
            Assert.Null(workspace.SetupErrorText);

            // ffprobe read the streams and duration; ingest's sampled QC gave a verdict that does not block.
            var item = await WaitForItemAsync(workspace, "black");
            // The third argument is a tolerance, so any duration from 3.8 to 4.2 seconds passes.
            Assert.Equal(4, item.DurationSeconds, 0.2);
            Assert.Contains("320×240", item.TechnicalText);
            Assert.Contains(item.QcTone, new[] { "Healthy", "Warning" });
            Assert.True(item.IsApprovedForAir);

            workspace.EditMediaAssetCommand.Execute(item);
            workspace.MediaAssetTitle = "Black slate";
            await workspace.SaveMediaAssetCommand.ExecuteAsync(null);
            Assert.Null(workspace.SetupErrorText);
            // The list is reloaded under the new title; the earlier item object is not reused.
            item = await WaitForItemAsync(workspace, "Black slate");

            // QC of the selected item, inline.
            workspace.SelectedMediaAsset = item;
            // A "Sampled" check finishes within the command and updates the selected item. "Full"
            // only queues a job, so a polling loop follows it.
            await workspace.RunMediaQualityControlCommand.ExecuteAsync("Sampled");
            Assert.Null(workspace.SetupErrorText);
            Assert.Contains(workspace.SelectedMediaAsset!.QcTone, new[] { "Healthy", "Warning" });
            // A full check of every frame goes through the host's QC queue.
            await workspace.RunMediaQualityControlCommand.ExecuteAsync("Full");
            Assert.Null(workspace.SetupErrorText);
            // This waits up to 60 × 500 ms until some QC job's tone is no longer "Info". It then
            // requires exactly one job, and that job must be Healthy.
            for (var i = 0; i < 60 && !workspace.MediaQcJobs.Any(job => job.Tone != "Info"); i++)
            {
                await Task.Delay(500);
                await workspace.ShowMediaSectionCommand.ExecuteAsync(null);
            }
            Assert.Equal("Healthy", Assert.Single(workspace.MediaQcJobs).Tone);

            // The file moves away: the refresh finds it missing, and a relink to the moved copy brings it back.
            var moved = Path.Combine(Path.GetDirectoryName(clip)!, "moved.mp4");
            // The move keeps the clip's content and changes its path. The availability refresh
            // must report it missing before the relink can restore it.
            File.Move(clip, moved);
            await workspace.RefreshSelectedMediaAvailabilityCommand.ExecuteAsync(null);
            Assert.Equal("Critical", workspace.SelectedMediaAsset!.AvailabilityTone);
            workspace.SetMediaRelinkPath(moved);
            await workspace.ConfirmMediaRelinkCommand.ExecuteAsync(null);
            Assert.Null(workspace.SetupErrorText);
            Assert.Equal(moved, workspace.SelectedMediaAsset!.CanonicalPath);
            Assert.Equal("Healthy", workspace.SelectedMediaAsset.AvailabilityTone);

            // A relink to other content is refused as the code words it.
            workspace.SetMediaRelinkPath(MakeClip(Path.GetDirectoryName(clip)!, "other.mp4", "3"));
            await workspace.ConfirmMediaRelinkCommand.ExecuteAsync(null);
            Assert.NotNull(workspace.SetupErrorText);

            // The item is looked up again by title, because the relinks may have replaced the
            // objects in MediaItems.
            workspace.UpdateMediaSelection([workspace.MediaItems.Single(media => media.Title == "Black slate")]);
            workspace.BeginDeleteMediaSelectionCommand.Execute(null);
            await workspace.ConfirmDeleteMediaSelectionCommand.ExecuteAsync(null);
            Assert.DoesNotContain(workspace.MediaItems, media => media.Title == "Black slate");
        }
        finally
        {
            // StopHostAsync disposes the workspace and then sends SIGTERM to the launcher's host,
            // even after a failure.
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }

    [AvaloniaFact]
    public async Task WatchFolderPicksUpASettledFileAndADamagedFileIsRejected()
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        try
        {
            var folder = ClipFolder("watch");
            Directory.CreateDirectory(folder);
            workspace.MediaWatchFolderName = "Incoming";
            workspace.SetMediaWatchFolderPath(folder);
            workspace.MediaWatchFolderStabilitySeconds = 2;
            await workspace.SaveMediaWatchFolderCommand.ExecuteAsync(null);
            Assert.Null(workspace.SetupErrorText);
            Assert.Single(workspace.MediaWatchFolders);

            MakeClip(folder, "arrived.mp4");
            // The clip is written after the watch folder is saved, so the host has to find it by
            // watching the folder.
            var arrived = await WaitForItemAsync(workspace, "arrived");
            Assert.Equal(4, arrived.DurationSeconds, 0.2);

            // A transport stream whose middle is overwritten keeps its duration, but its samples decode with errors.
            var bytes = File.ReadAllBytes(MakeClip(ClipFolder("damage"), "whole.ts", "20"));
            // The random bytes cover a span starting at a fifth of the file and running for 70% of
            // it. For 1,000,000 bytes that is offset 200,000 through 899,999. The seed 1 makes the
            // damage the same on every run.
            new Random(1).NextBytes(bytes.AsSpan(bytes.Length / 5, bytes.Length * 7 / 10));
            File.WriteAllBytes(Path.Combine(folder, "damaged.ts"), bytes);
            var damaged = await WaitForItemAsync(workspace, "damaged");
            Assert.Equal("Critical", damaged.QcTone);
            Assert.False(damaged.IsApprovedForAir);
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }

    [AvaloniaFact]
    public async Task WatchFolderIsAddedEditedAndDeleted()
    {
        var workspace = await PlayoutHostFixture.OpenAsync();
        try
        {
            var folder = ClipFolder("watched");
            Directory.CreateDirectory(folder);
            workspace.OpenMediaWatchFolderManagerCommand.Execute(null);
            workspace.BeginAddMediaWatchFolderCommand.Execute(null);
            workspace.MediaWatchFolderName = "Incoming";
            workspace.SetMediaWatchFolderPath(folder);
            await workspace.SaveMediaWatchFolderCommand.ExecuteAsync(null);
            Assert.Null(workspace.SetupErrorText);
            // Each save and the delete read the host's list back.
            var added = Assert.Single(workspace.MediaWatchFolders);
            Assert.Equal(("Incoming", true), (added.Name, added.Enabled));

            // The manager's row (BuildWatchFolderRow; the theme gives its list a template) hands its folder
            // to EditMediaWatchFolderCommand.
            var view = new PlayoutWorkspaceView { DataContext = workspace };
            // Showing the window and running the dispatcher's jobs applies the Fluent theme and
            // builds the list's visual tree. Without that, the row's button would not exist to be
            // found.
            new Window { Styles = { new Avalonia.Themes.Fluent.FluentTheme() }, Content = view }.Show();
            Dispatcher.UIThread.RunJobs();
            // One saved folder means exactly one row, so Single finds its edit button.
            var edit = view.FindControl<ItemsControl>("MediaWatchFolderList")!.GetVisualDescendants().OfType<Button>().Single();
            // Executing the button's command with its own parameter does what a click on the row
            // would do.
            edit.Command!.Execute(edit.CommandParameter);
            Assert.Equal(("Incoming", true), (workspace.MediaWatchFolderName, workspace.IsMediaWatchFolderEditorOpen));
            workspace.MediaWatchFolderName = "Arrivals";
            workspace.MediaWatchFolderEnabled = false;
            await workspace.SaveMediaWatchFolderCommand.ExecuteAsync(null);
            Assert.Null(workspace.SetupErrorText);
            var edited = Assert.Single(workspace.MediaWatchFolders);
            // An unchanged Id shows that the save updated the folder instead of adding a second
            // one.
            Assert.Equal((added.Id, "Arrivals", false), (edited.Id, edited.Name, edited.Enabled));

            // The folder is put back into the editor so the delete acts on it.
            workspace.EditMediaWatchFolderCommand.Execute(edited);
            workspace.BeginDeleteMediaWatchFolderCommand.Execute(null);
            Assert.True(workspace.IsMediaWatchFolderDeleteConfirmationOpen);
            await workspace.ConfirmDeleteMediaWatchFolderCommand.ExecuteAsync(null);
            Assert.Null(workspace.SetupErrorText);
            Assert.Empty(workspace.MediaWatchFolders);
        }
        finally
        {
            await PlayoutHostFixture.StopHostAsync(workspace);
        }
    }
}
