using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Configuration;
using LantaNix.Core.Services;
using LantaNix.Modules.BuiltIn;
using LantaNix.Modules.Sdk;
using LantaNix.Platform.Windows;
using LantaNix.Update;
using LantaNix.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.UI.Tests;

/// <summary>
/// The desktop's services wired as Program.ConfigureServices and App wire them (the Windows
/// platform's process and job managers, the module registry filled by its registrars, the real
/// AuthService), with a data folder of its own; MainViewModel is resolved from them. Left out:
/// Sentry, the public IP lookup (it calls outside addresses), the window's file dialogs and the
/// playout host launcher, which live in the desktop program. App's start-up orphan sweep
/// (AppService.InitializeAsync) is not run: it would kill other tests' ffmpeg processes.
/// </summary>
internal sealed class DesktopModuleHost : IAsyncDisposable
{
    private readonly List<Process> _sources = [];
    public string DataPath { get; } = Directory.CreateTempSubdirectory("lantanix-desktop-").FullName;
    public ServiceProvider Services { get; }
    public MainViewModel Vm { get; }

    /// <param name="savedModules">Modules already in the configuration when the program starts.</param>
    public DesktopModuleHost(IAuthService? auth = null, IEnumerable<ModuleModel>? savedModules = null)
    {
        var dataPath = DataPath;
        var store = new JsonConfigurationStore(dataPath);
        if (savedModules != null) store.SaveModules(savedModules.Select(ItemsViewModel.SerializeModule).ToList());
        var services = new ServiceCollection();
        services.AddSingleton<IEventBus>(new EventBus());
        services.AddSingleton<IConfigurationStore>(store);
        services.AddSingleton<ILoggerService>(sp => new LoggerService(sp.GetRequiredService<IEventBus>(),
            Path.Combine(dataPath, "logs"), sp.GetRequiredService<IConfigurationStore>()));
        services.AddSingleton<ILocalizer, AvaloniaLocalizer>();
        services.AddSingleton<IWebhookService>(sp => new WebhookService(sp.GetRequiredService<IConfigurationStore>(),
            sp.GetService<ILocalizer>(), null, sp.GetRequiredService<IAuthService>()));
        services.AddSingleton<IBackupService>(sp => new BackupService(dataPath, sp.GetRequiredService<IConfigurationStore>(),
            sp.GetRequiredService<ILoggerService>(), sp.GetRequiredService<IWebhookService>(), sp.GetRequiredService<IAuthService>()));
        services.AddSingleton<IProcessOutputLogger>(sp => new ProcessOutputLogger(Path.Combine(dataPath, "logs", "process-logs"),
            sp.GetRequiredService<IEventBus>(), sp.GetRequiredService<ILoggerService>(), sp.GetRequiredService<IConfigurationStore>(),
            Path.Combine(dataPath, "logs")));
        services.AddSingleton<IHardwareIdService, HardwareIdService>();
        if (auth is null)
            services.AddSingleton<IAuthService>(sp => new AuthService(sp.GetRequiredService<IConfigurationStore>(),
                sp.GetRequiredService<IHardwareIdService>(), sp.GetRequiredService<ILoggerService>()));
        else
            services.AddSingleton(auth);
        services.AddSingleton(sp => new AdvertisingService(sp.GetRequiredService<ILoggerService>()));
        services.AddWindowsPlatform(dataPath);
        services.AddSingleton<IStatisticsService>(sp => new StatisticsService(dataPath, sp.GetRequiredService<ISystemMonitor>(),
            sp.GetRequiredService<IEventBus>(), sp.GetRequiredService<ILoggerService>(), sp.GetRequiredService<IAuthService>()));
        services.AddSingleton<IAppService>(sp => new AppService(dataPath, sp.GetRequiredService<IConfigurationStore>(),
            sp.GetRequiredService<IBackupService>(), sp.GetRequiredService<ILoggerService>(), sp.GetRequiredService<IAutostart>(),
            sp.GetRequiredService<IProcessManager>(), sp.GetRequiredService<IEventBus>(), sp.GetRequiredService<IStatisticsService>()));
        services.AddSingleton<IModuleRegistry>(sp => new ModuleRegistry(sp));
        services.AddBuiltInModules();
        services.AddSingleton<IUpdateService>(sp => new UpdateService(sp.GetRequiredService<ILoggerService>(), dataPath: dataPath));
        services.AddSingleton<IFileDialogService, CancelledDialogs>();
        services.AddSingleton<MainViewModel>();
        Services = services.BuildServiceProvider();

        var registry = Services.GetRequiredService<IModuleRegistry>();
        foreach (var registrar in Services.GetServices<Action<IModuleRegistry>>())
            registrar(registry);
        Vm = Services.GetRequiredService<MainViewModel>();
    }

    /// <summary>Adds a module of the type as the window's add menu does, with the settings its form writes.</summary>
    public ModuleModel Add(string type, params (string Key, string Value)[] config)
    {
        var module = Vm.Items.AddModule(type) ?? throw new Xunit.Sdk.XunitException(type + " was refused");
        foreach (var (key, value) in config) module.SetConfig(key, value);
        return module;
    }

    public string PathOf(string name) => Path.Combine(DataPath, name);

    public static int FreeUdpPort()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    /// <summary>Starts an ffmpeg of this test's own that sends a test picture and tone to the url (120 s at most).</summary>
    public void StartSource(string url, string format = "mpegts")
    {
        var process = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg",
            "-hide_banner -v error -re -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440 -t 120 " +
            $"-c:v libx264 -preset ultrafast -tune zerolatency -g 25 -c:a aac -f {format} \"{url}\"")
        { RedirectStandardInput = true, RedirectStandardError = true })!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        _sources.Add(process);
    }

    public static async Task Until(Func<bool> condition, string what, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException("timed out waiting for " + what);
            await Task.Delay(100);
        }
    }

    /// <summary>Waits until a file matching the pattern in the folder has grown past the size.</summary>
    public static Task<string> FileGrows(string folder, string pattern, long bytes = 20_000) =>
        Task.Run(async () =>
        {
            string? found = null;
            await Until(() => (found = Directory.GetFiles(folder, pattern).FirstOrDefault(f => new FileInfo(f).Length > bytes)) != null,
                pattern + " in " + folder, 45);
            return found!;
        });

    /// <summary>The stream kinds ffprobe reads from the file, e.g. "video,audio" (an mpegts program lists its streams again).</summary>
    public static string Probe(string file)
    {
        using var process = Process.Start(new ProcessStartInfo("/usr/bin/ffprobe",
            $"-v error -show_entries stream=codec_type -of csv=p=0 \"{file}\"") { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return string.Join(",", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct());
    }

    public async ValueTask DisposeAsync()
    {
        // Awaited, not waited on: the tests share the headless UI thread.
        try { await Vm.StopAllAndWaitAsync(5000); } catch { }
        foreach (var source in _sources)
        {
            try { if (!source.HasExited) source.Kill(); source.Dispose(); } catch { }
        }
        await Services.DisposeAsync();
        try { Directory.Delete(DataPath, true); } catch { }
    }

    private sealed class CancelledDialogs : IFileDialogService
    {
        public Task<string?> SaveFileAsync(string title, string suggestedFileName, string filterName, string filterPattern) => Task.FromResult<string?>(null);
        public Task<string?> OpenFileAsync(string title, string filterName, string filterPattern) => Task.FromResult<string?>(null);
        public Task<string?> OpenFolderAsync(string title) => Task.FromResult<string?>(null);
    }
}
