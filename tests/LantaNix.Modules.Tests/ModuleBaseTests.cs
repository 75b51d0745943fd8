using LantaNix.Core.Abstractions.Events;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.Tests;

/// <summary>ModuleBase's lifecycle, run through a custom process module as the desktop runs it.</summary>
public class ModuleBaseTests : IDisposable
{
    private readonly ModuleHost _host = new();

    public void Dispose() => Directory.Delete(_host.Root, true);

    private (IModule Module, ModuleModel Model) Create(string arguments, Action<ModuleModel>? configure = null)
    {
        var model = ModuleHost.NewModel("custom process",
            new Dictionary<string, string> { ["ProcessingAppPath"] = "/bin/sleep", ["ProcessingAppConfig"] = arguments });
        configure?.Invoke(model);
        return (_host.Registry.CreateModule("custom process", model), model);
    }

    private static async Task WaitUntil(Func<bool> condition, int timeoutMs = 8000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition() && DateTime.UtcNow < until) await Task.Delay(50);
    }

    [Fact]
    public async Task Start_launches_once_and_stop_asks_the_process_to_quit()
    {
        var stopped = new List<ProcessStoppedEvent>();
        using var _ = _host.Events.Subscribe<ProcessStoppedEvent>(stopped.Add);
        var (module, model) = Create("30");

        await module.StartAsync();
        await module.StartAsync();
        Assert.Equal("active", model.Status);
        Assert.Single(_host.Processes.Starts);
        Assert.Equal(_host.Processes.Handles[0].Pid, module.ProcessId);

        await module.StopAsync();
        Assert.Equal("stopped", model.Status);
        Assert.Equal("q", System.Text.Encoding.ASCII.GetString(((MemoryStream)_host.Processes.Handles[0].StandardInput.BaseStream).ToArray()));
        Assert.True(Assert.Single(stopped).WasManualStop);
        Assert.Equal(0, module.ProcessId);

        // A module whose command line comes out empty (a transcoder without input) refuses to start.
        var errors = new List<ProcessErrorEvent>();
        using var __ = _host.Events.Subscribe<ProcessErrorEvent>(errors.Add);
        var emptyModel = ModuleHost.NewModel("transcoder");
        await _host.Registry.CreateModule("transcoder", emptyModel).StartAsync();
        Assert.Equal("stopped", emptyModel.Status);
        Assert.Single(_host.Processes.Starts);
        Assert.Single(errors);
    }

    [Fact]
    public async Task A_start_cancelled_during_its_delay_leaves_the_module_stopped_and_startable()
    {
        var (module, model) = Create("30", m => m.ProcessStartDelay = 5000);
        using (var cancel = new CancellationTokenSource(100))
            await module.StartAsync(cancel.Token);
        Assert.Equal("stopped", model.Status);
        Assert.Empty(_host.Processes.Starts);

        model.ProcessStartDelay = 0;
        await module.StartAsync();
        Assert.Equal("active", model.Status);
        Assert.Single(_host.Processes.Starts);
        await module.StopAsync();
    }

    [Fact]
    public async Task A_crash_restarts_on_the_backup_command_and_an_operator_stop_cancels_the_restart()
    {
        var failovers = new List<ProcessFailoverEvent>();
        using var _ = _host.Events.Subscribe<ProcessFailoverEvent>(failovers.Add);
        var (module, model) = Create("30", m =>
        {
            m.EnableBackup = true;
            m.BackupSoftware = "/bin/cat";
            m.BackupConfig = "backup.ts";
            m.FailoverAfterRestarts = 1;
            m.EnableBackoffDelay = false;
            m.ProcessExistCheckStartDelay = 0;
        });
        await module.StartAsync();

        _host.Processes.Handles[0].Crash();
        await WaitUntil(() => _host.Processes.Starts.Count == 2 && model.Status == "active");
        Assert.Equal(("/bin/cat", "backup.ts"), (_host.Processes.Starts[1].FileName, _host.Processes.Starts[1].Arguments));
        Assert.True(model.IsOnBackup);
        Assert.Equal(1, model.RestartCounter);
        Assert.True(Assert.Single(failovers).OnBackup);

        _host.Processes.Handles[1].Crash();
        await WaitUntil(() => model.Status == "restarting");
        await module.StopAsync();
        await Task.Delay(3000);
        Assert.Equal(2, _host.Processes.Starts.Count);
        Assert.Equal("stopped", model.Status);
        Assert.False(model.IsOnBackup);
    }

    [Fact]
    public void Restart_delay_and_failover_rules()
    {
        Assert.Equal(2000, ModuleBase.ComputeRestartDelayMs(false, 7));
        Assert.Equal([2000, 4000, 16000, 60000, 60000],
            new[] { 0, 1, 3, 5, 40 }.Select(counter => ModuleBase.ComputeRestartDelayMs(true, counter)));

        Assert.True(ModuleBase.ShouldFailover(true, true, 3, 3, false));
        Assert.False(ModuleBase.ShouldFailover(true, true, 3, 2, false));
        Assert.False(ModuleBase.ShouldFailover(true, true, 0, 9, false));
        Assert.False(ModuleBase.ShouldFailover(true, false, 1, 9, false));
        Assert.False(ModuleBase.ShouldFailover(true, true, 1, 9, true));

        Assert.Equal(("/usr/bin/ffmpeg", "-i backup"), ModuleBase.ResolveBackupCommand(" ", "-i backup", "/usr/bin/ffmpeg"));
        Assert.Null(ModuleBase.ResolveBackupCommand("/bin/cat", "  ", "/usr/bin/ffmpeg"));
        Assert.True(ModuleBase.ShouldReturnToPrimary(true, true, true, 5));
        Assert.False(ModuleBase.ShouldReturnToPrimary(true, true, true, 4.9));
    }
}
