using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using LantaNix.Modules.Sdk;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Components.Modules;
using static LantaNix.UI.Tests.DesktopModuleHost;

namespace LantaNix.UI.Tests;

/// <summary>
/// Modules added, set up, started, stopped, restarted, duplicated and removed through the main
/// view model of an unactivated (Free) desktop, each running Debian's ffmpeg through the
/// platform's process manager on input that the test sends itself.
/// </summary>
public class ModuleJobTests
{
    [AvaloniaFact]
    public async Task Transcoder_and_recorder_run_from_the_main_window_and_a_fourth_module_is_refused()
    {
        await using var host = new DesktopModuleHost();
        var vm = host.Vm;
        int port = FreeUdpPort();
        host.StartSource($"udp://127.0.0.1:{port}?pkt_size=1316");

        var transcoder = host.Add("transcoder", ("InputStreamLink", $"udp://127.0.0.1:{port}"),
            ("Profiles", $$"""[{"id":"a","name":"SD","url":"{{host.PathOf("transcoded.ts")}}","resolution":"320x240"}]"""));
        await vm.StartModuleCommand.ExecuteAsync(transcoder);
        vm.SelectModuleCommand.Execute(transcoder);

        Assert.Equal("active", transcoder.Status);
        Assert.NotEqual(0, vm.GetRunningModule(transcoder.Id)!.ProcessId);
        await FileGrows(host.DataPath, "transcoded.ts");
        await Until(() => vm.SelectedModuleOutput.Count > 0 && vm.ActiveModuleCount == 1, "the process output in the detail panel");

        await vm.StopModuleCommand.ExecuteAsync(transcoder);
        Assert.Equal("stopped", transcoder.Status);
        Assert.Null(vm.GetRunningModule(transcoder.Id));
        Assert.Equal("video,audio", Probe(host.PathOf("transcoded.ts")));

        File.Delete(host.PathOf("transcoded.ts"));
        await vm.RestartModuleCommand.ExecuteAsync(transcoder);
        Assert.Equal("active", transcoder.Status);
        await FileGrows(host.DataPath, "transcoded.ts");

        // Duplicate, as the card's menu does: a stopped copy with its own id, added as a batch.
        var copy = ItemsViewModel.DeserializeModule(ItemsViewModel.SerializeModule(transcoder));
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Status = "stopped";
        Assert.Null(vm.TryAddBatch(new GroupTransfer.Batch(null, [copy])));
        Assert.Equal(transcoder.GetConfig("Profiles", ""), copy.GetConfig("Profiles", ""));
        Assert.Equal(2, vm.Items.ModuleCount);

        await vm.RemoveModuleCommand.ExecuteAsync(transcoder);
        Assert.DoesNotContain(transcoder, vm.Items.Modules);
        Assert.Null(vm.GetRunningModule(transcoder.Id));
        Assert.Equal(0, vm.ActiveModuleCount);

        // The recorder is set up in its own form, as the card shows it.
        var recorder = host.Add("stream recorder");
        var form = new StreamRecorderView { DataContext = recorder };
        var window = new Window { Content = form };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(form).OfType<TextBlock>(), label => label.Text?.Contains("{0}") == true);
        // The form shows the format the recorder writes when none is set: its files below are .ts.
        Assert.Equal("ts", (form.OutputFormatCombo.SelectedItem as ComboBoxItem)?.Content);
        form.InputStreamBox.Text = $"udp://127.0.0.1:{port}";
        form.RecordFolderBox.Text = host.PathOf("rec");
        form.SegmentTimeBox.Text = "600";
        window.Content = null;
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        window.Close();
        Assert.Equal(host.PathOf("rec"), recorder.GetConfig("RecordFolder", ""));
        await vm.StartModuleCommand.ExecuteAsync(recorder);
        Assert.Equal("active", recorder.Status);
        var recording = await FileGrows(host.PathOf("rec"), "*.ts");
        await vm.StopModuleCommand.ExecuteAsync(recorder);
        Assert.Equal("stopped", recorder.Status);
        Assert.Equal("video,audio", Probe(recording));

        // Free tier: three modules at most; the window shows the paywall for a refused add
        // while the licence is not active.
        host.Add("relay");
        Assert.Null(vm.Items.AddModule("thumbnail"));
        Assert.False(vm.AuthVm.IsAuthenticated);
        Assert.Equal(3, vm.Items.ModuleCount);
        Assert.Equal("Not added: it needs 1 places in the module list and your licence has 0 free of 3.",
            vm.TryAddBatch(new GroupTransfer.Batch(null, [new ModuleModel { Type = "relay", Name = "R" }])));
    }

    [AvaloniaFact]
    public async Task Modules_saved_past_the_free_limit_load_blocked_and_a_start_asks_for_the_paywall()
    {
        var saved = Enumerable.Range(1, 4).Select(i => new ModuleModel { Type = "custom process", Name = "P" + i });
        await using var host = new DesktopModuleHost(savedModules: saved);
        var vm = host.Vm;
        string? paywall = null;
        vm.PaywallRequested += feature => paywall = feature;

        Assert.Equal([false, false, false, true], vm.Items.Modules.Select(m => m.IsLicenseBlocked));
        await vm.StartModuleCommand.ExecuteAsync(vm.Items.Modules[3]);
        await Until(() => paywall != null, "the paywall request");

        Assert.Equal("module_limit", paywall);
        Assert.Equal("stopped", vm.Items.Modules[3].Status);
        Assert.Null(vm.GetRunningModule(vm.Items.Modules[3].Id));
        Assert.Null(vm.Items.AddModule("relay"));
    }
}
