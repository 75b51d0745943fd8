using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using LantaNix.Modules.BuiltIn;
using LantaNix.Modules.Sdk;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.Modules.Tests;

/// <summary>
/// The services the desktop program hands to modules, wired as its Program and App do
/// (ModuleRegistry filled by the AddBuiltInModules registrars); only the OS process layer is a
/// recording fake, so a start yields the exact executable and command line a module would run.
/// </summary>
internal sealed class ModuleHost
{
    public FakeProcessManager Processes { get; } = new();
    public EventBus Events { get; } = new();
    public IModuleRegistry Registry { get; }
    public string Root { get; } = Directory.CreateTempSubdirectory("lantanix-modules-").FullName;

    public ModuleHost()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IEventBus>(Events);
        services.AddSingleton<IProcessManager>(Processes);
        services.AddSingleton<IJobManager>(new FakeJobManager());
        services.AddSingleton<IAppService>(new FakeAppService(Root));
        services.AddSingleton<IModuleRegistry>(sp => new ModuleRegistry(sp));
        services.AddBuiltInModules();
        var provider = services.BuildServiceProvider();
        Registry = provider.GetRequiredService<IModuleRegistry>();
        foreach (var register in provider.GetServices<Action<IModuleRegistry>>()) register(Registry);
    }

    public static ModuleModel NewModel(string type, IReadOnlyDictionary<string, string>? config = null)
    {
        var model = new ModuleModel { Name = "test " + type, Type = type, ProcessStartDelay = 0, NetworkTimeout = 0 };
        foreach (var (key, value) in config ?? new Dictionary<string, string>()) model.SetConfig(key, value);
        return model;
    }

    /// <summary>Starts the module through the registry and returns what it launched, then stops it.</summary>
    public async Task<ProcessStartOptions?> LaunchAsync(string type, IReadOnlyDictionary<string, string> config)
    {
        var module = Registry.CreateModule(type, NewModel(type, config));
        int before = Processes.Starts.Count;
        await module.StartAsync();
        var started = Processes.Starts.Count > before ? Processes.Starts[^1] : null;
        await module.StopAsync();
        (module as IDisposable)?.Dispose();
        return started;
    }
}

internal sealed class FakeProcessManager : IProcessManager
{
    private int _nextPid = 40000;
    public List<ProcessStartOptions> Starts { get; } = [];
    public List<FakeProcess> Handles { get; } = [];

    public IProcessHandle Start(ProcessStartOptions options)
    {
        lock (Starts)
        {
            Starts.Add(options);
            var handle = new FakeProcess(++_nextPid);
            Handles.Add(handle);
            return handle;
        }
    }

    public void KillProcessTree(int pid) { }
    public DateTime? GetProcessStartTimeUtc(int pid) => null;
    public void SetPriority(IProcessHandle handle, ProcessPriority priority) { }
    public void SetAffinity(IProcessHandle handle, uint numaNode) { }
    public IReadOnlyList<uint> GetAvailableNumaNodes() => [];
    public void RecordPid(int pid) { }
    public void RemovePid(int pid) { }
    public IReadOnlyList<ReapedProcess> KillStalePids(string pidFilePath) => [];
    public IReadOnlyList<ReapedProcess> KillOrphansByPath(IReadOnlyList<string> executablePaths) => [];
}

/// <summary>A process that runs until it is asked to quit (or marked crashed) and writes nothing.</summary>
internal sealed class FakeProcess(int pid) : IProcessHandle
{
    private volatile bool _exited;
    public int Pid { get; } = pid;
    public bool HasExited => _exited;
    public int ExitCode { get; private set; }
    public StreamWriter StandardInput { get; } = new(new MemoryStream());
    public StreamReader StandardOutput { get; } = new(new MemoryStream());
    public StreamReader StandardError { get; } = new(new MemoryStream());
    public Stream StandardOutputBaseStream => StandardOutput.BaseStream;
    public event EventHandler? Exited;

    public void Crash(int exitCode = 1) { ExitCode = exitCode; _exited = true; Exited?.Invoke(this, EventArgs.Empty); }
    public void Kill(bool entireProcessTree = false) => _exited = true;
    public Task WaitForExitAsync(CancellationToken ct = default) { _exited = true; return Task.CompletedTask; }
    public void Dispose() { }
}

internal sealed class FakeJobManager : IJobManager
{
    public IDisposable CreateJob(IProcessHandle process) => new MemoryStream();
}

internal sealed class FakeAppService(string root) : IAppService
{
    public string RootPath => root;
    public string ConfigFilePath => Path.Combine(root, "config.json");
    public string StateFilePath => Path.Combine(root, "state.json");
    public string LogsDirectory => Path.Combine(root, "logs");
    public string FfmpegPath => "/usr/bin/ffmpeg";
    public string Version => "test";
    public Task InitializeAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task ShutdownAsync(CancellationToken ct = default) => Task.CompletedTask;
    public void ToggleAutostart(bool enable) { }
}
