/*
 * Starts the desktop application: it runs Velopack's startup hook, takes an update guard and a
 * single-instance lock, starts Sentry error reporting, builds the dependency-injection container
 * and hooks diagnostics into it, then hands control to Avalonia's classic desktop lifetime.
 * Services keeps the built provider for later resolution. It stays null if building the container
 * throws, and the UI still starts. Startup crashes, unhandled exceptions and unobserved task
 * exceptions all go through LogCrash and Sentry, then ExceptionWindow, with a native message as
 * the last fallback.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using LantaNix.Core.Abstractions;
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
using LantaNix.UI.Desktop.Services;
using LantaNix.UI.Services;
using LantaNix.UI.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Sentry;

namespace LantaNix.UI.Desktop;

static class Program
{
    /// <summary>
    /// Assigned once in Main from ConfigureServices. It remains null when container construction
    /// throws, which is why the machine-id provider reads it with a null-conditional.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            // Runs before anything else touches the install. Auto-apply is off, so a downloaded
            // update is not applied during this start, and any failure is only captured so startup
            // continues.
            Velopack.VelopackApp.Build()
                .SetAutoApplyOnStartup(false)
                .Run();
        }
        catch (Exception vpEx)
        {
            SentrySdk.CaptureException(vpEx);
        }

        // When the guard cannot be acquired the process exits here. ShowMessage is the callback
        // the guard is given for that case.
        if (!UpdateStartupGuard.TryAcquire(AppContext.BaseDirectory, UpdateStartupGuard.ShowMessage, out var startupGuard))
            return;

        // The using disposes the guard on every exit from this block, including the early return
        // after the single-instance check below.
        using (startupGuard)
        {
        if (OperatingSystem.IsWindows())
        {
            var currentExe = Environment.ProcessPath;
            // The autostart entry is repointed to the running executable only for a Velopack
            // install with a known process path. Migration errors are reported rather than
            // aborting startup.
            if (currentExe != null && IsVelopackInstalled())
                InnoMigration.RepointAutostart(currentExe, ex => SentrySdk.CaptureException(ex));
        }

        // Either the --multi argument or an attached debugger skips the lock, so several instances
        // can run side by side.
        var ignoreLocks = args.Contains("--multi") || System.Diagnostics.Debugger.IsAttached;
        // Another instance holds the lock, so this one tries to bring that instance forward and
        // exits. No lock was taken, so nothing is released on this path.
        if (!ignoreLocks && !SingleInstanceGuard.TryAcquire())
        {
            SingleInstanceGuard.TryActivateExistingInstance();
            return;
        }

        // It stays null if Init throws, and the finally block disposes it with a null-conditional.
        IDisposable? sentrySdk = null;
        try
        {
            sentrySdk = SentrySdk.Init(options =>
            {
                options.Dsn = "https://YOUR_SENTRY_KEY@sentry.example/0";
                // Global mode shares one scope across all threads, so the user and tags set later
                // apply to events from any thread.
                options.IsGlobalModeEnabled = true;
                options.AutoSessionTracking = true;
                options.Release = $"lantanix-transcoder@{Constants.AppVersion}";
                options.Environment = "production";
                options.SendDefaultPii = false;
                options.MaxBreadcrumbs = 50;
                options.SampleRate = 1.0f;
                // A sample rate of 1.0 sends every error event, and a traces rate of 0 disables
                // performance tracing.
                options.TracesSampleRate = 0;
                // Uses the same data root that ConfigureServices picks, with a sentry-cache
                // subfolder.
                options.CacheDirectoryPath = Path.Combine(
                    OperatingSystem.IsWindows()
                        ? "C:\\Transcoder"
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lantanix"),
                    "sentry-cache");
                // Returning null drops the event. Cancellations and expected network failures are
                // discarded, and every other event gets a main-window screenshot when one can be
                // taken. A screenshot failure is swallowed so the event is still sent.
                options.SetBeforeSend((sentryEvent, hint) =>
                {
                    if (sentryEvent.Exception is OperationCanceledException)
                        return null;
                    if (IsExpectedNetworkFailure(sentryEvent.Exception))
                        return null;
                    try
                    {
                        var screenshot = SentryScreenshotCapture.TryCaptureMainWindow();
                        // The property pattern rejects both null and a zero-length array.
                        if (screenshot is { Length: > 0 })
                            hint.AddAttachment(screenshot, "screenshot.png", AttachmentType.Default, "image/png");
                    }
                    catch { }
                    return sentryEvent;
                });
            });
        }
        catch { }

        // Registered after Sentry is set up so both handlers can report what they catch.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        try
        {
            try
            {
                // Registration does not construct the factory-made singletons. They are built on
                // first resolution, which the blocks below trigger.
                Services = ConfigureServices();

                try
                {
                    // ErrorReporter is only wired when the store is the concrete JSON store. Its
                    // errors then go to the logger under the Config category.
                    if (Services.GetService<IConfigurationStore>() is JsonConfigurationStore configStore)
                    {
                        var configLog = Services.GetService<ILoggerService>();
                        if (configLog != null)
                            configStore.ErrorReporter = (msg, ex) => configLog.Error("Config", msg, ex);
                    }
                }
                catch { }

                // Yields an empty string when there is no container, no auth service, or
                // resolution throws, so showing the exception window never fails on the machine
                // id.
                ExceptionWindow.MachineIdProvider = () =>
                {
                    try { return (Services?.GetService(typeof(IAuthService)) as IAuthService)?.MachineId ?? ""; }
                    catch { return ""; }
                };

                try
                {
                    var auth = Services.GetService<IAuthService>();
                    var store = Services.GetService<IConfigurationStore>();
                    // With no store, settings is null and the server.name tag falls back to the
                    // machine name.
                    var settings = store?.LoadSettings();
                    SentrySdk.ConfigureScope(scope =>
                    {
                        if (auth != null)
                            scope.User = new SentryUser { Id = auth.MachineId };
                        scope.SetTag("server.name", settings?.ServerName ?? Environment.MachineName);
                        scope.SetTag("os.platform", Environment.OSVersion.Platform.ToString());
                        scope.SetTag("runtime", Environment.Version.ToString());
                        // The tag holds the text form of a bool, "True" or "False", and it is
                        // "False" when no auth service resolves.
                        scope.SetTag("license.activated", (auth?.IsAuthenticated ?? false).ToString());
                    });
                }
                catch { }

                try
                {
                    // Each event becomes a breadcrumb, giving later error reports a trail of
                    // process and module lifecycle changes, capped by MaxBreadcrumbs above.
                    var events = Services.GetRequiredService<IEventBus>();
                    events.Subscribe<ProcessStartedEvent>(e => SentrySdk.AddBreadcrumb($"Process started: {e.ModuleId} pid={e.Pid}", "process"));
                    events.Subscribe<ProcessStoppedEvent>(e => SentrySdk.AddBreadcrumb($"Process stopped: {e.ModuleId} exit={e.ExitCode}", "process"));
                    events.Subscribe<ProcessErrorEvent>(e => SentrySdk.AddBreadcrumb($"Process error: {e.ModuleId} {e.Reason}", "process", level: BreadcrumbLevel.Warning));
                    events.Subscribe<ModuleStatusChangedEvent>(e => SentrySdk.AddBreadcrumb($"Status: {e.ModuleId} {e.OldStatus}->{e.NewStatus}", "module"));
                    events.Subscribe<ProcessFailoverEvent>(e => SentrySdk.AddBreadcrumb($"Failover: {e.ModuleId} onBackup={e.OnBackup} ({e.Reason})", "module", level: BreadcrumbLevel.Warning));
                }
                catch { }

                try
                {
                    var jobLogger = Services.GetService<ILoggerService>();
                    // These are static hooks on the platform classes. Each call inside is wrapped
                    // on its own, so a logger failure does not suppress the breadcrumb.
                    WindowsJobManager.OnDegraded = reason =>
                    {
                        try { jobLogger?.Warning("JobObject", $"Orphan crash-net degraded: {reason}"); } catch { }
                        try { SentrySdk.AddBreadcrumb($"JobObject degraded: {reason}", "process", level: BreadcrumbLevel.Warning); } catch { }
                    };
                    WindowsProcessManager.OnKillFailed = reason =>
                    {
                        try { jobLogger?.Error("ProcessKill", $"Process survived kill: {reason}"); } catch { }
                    };
                }
                catch { }
            }
            catch (Exception diEx)
            {
                // Unlike LogCrash, this overwrites its file. Services keeps whatever value it had,
                // so the UI still starts without a working container. If writing this file throws,
                // the outer startup catch takes over.
                var diLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LantaNix", "crash_di.log");
                Directory.CreateDirectory(Path.GetDirectoryName(diLog)!);
                File.WriteAllText(diLog, $"{DateTime.Now}\nDI init failed:\n{diEx}");
                SentrySdk.CaptureException(diEx);
            }

            // Blocks until the desktop lifetime ends, and any exception escaping it reaches the
            // startupEx handler.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception startupEx)
        {
            LogCrash("crash.log", startupEx);
            SentrySdk.CaptureException(startupEx);
            ShowExceptionWindow(startupEx);
        }
        finally
        {
            // Disposing the SDK handle shuts Sentry down. The single-instance lock is released
            // whether the UI ended normally or crashed.
            sentrySdk?.Dispose();
            SingleInstanceGuard.Release();
        }
        }
    }

    private static bool IsVelopackInstalled()
    {
        try { return Velopack.Locators.VelopackLocator.Current.CurrentlyInstalledVersion != null; }
        catch { return false; }
    }

    internal static bool IsExpectedNetworkFailure(Exception? ex)
    {
        // Follows only the InnerException chain and returns at the first match. For example, an
        // InvalidOperationException wrapping a SocketException with ConnectionRefused returns true
        // on the second step.
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (current is Grpc.Core.RpcException rpc &&
                rpc.StatusCode == Grpc.Core.StatusCode.Unavailable)
                return true;

            // Any HttpRequestException counts, whatever caused it.
            if (current is System.Net.Http.HttpRequestException)
                return true;

            if (current is System.Net.Sockets.SocketException socketEx)
            {
                // Socket codes not listed fall through, and the loop moves on to the inner
                // exception.
                switch (socketEx.SocketErrorCode)
                {
                    case System.Net.Sockets.SocketError.NetworkUnreachable:
                    case System.Net.Sockets.SocketError.ConnectionAborted:
                    case System.Net.Sockets.SocketError.ConnectionReset:
                    case System.Net.Sockets.SocketError.TimedOut:
                    case System.Net.Sockets.SocketError.ConnectionRefused:
                    case System.Net.Sockets.SocketError.HostUnreachable:
                    case System.Net.Sockets.SocketError.HostNotFound:
                        return true;
                }
            }
        }
        return false;
    }

    static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception. A non-exception object is wrapped using its
        // ToString text, or "Unknown error" when it is null.
        var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "Unknown error");
        LogCrash("crash_unhandled.log", ex);
        SentrySdk.CaptureException(ex);
        // Flushes synchronously for up to two seconds, because the process may end as soon as this
        // handler returns.
        SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
        try { ShowExceptionWindow(ex); }
        catch { ShowNativeErrorMessage(ex); }
    }

    static void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        // Marking the exception observed stops it from escalating into a process crash.
        e.SetObserved();
        LogCrash("crash_task.log", e.Exception);
        SentrySdk.CaptureException(e.Exception);

        try
        {
            // This event fires off the UI thread, so the window is posted to Avalonia's
            // dispatcher. A failure to post is ignored.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowExceptionWindow(e.Exception));
        }
        catch { }
    }

    /// <summary>
    /// Appends a block made of a 60-character '=' rule, the local time and the full exception text.
    /// Every IO failure is swallowed, so the crash handlers that call this cannot throw from it.
    /// </summary>
    public static void LogCrash(string filename, Exception ex)
    {
        try
        {
            var logFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LantaNix", filename);
            Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);
            File.AppendAllText(logFile, $"\n{new string('=', 60)}\n{DateTime.Now}\n{ex}\n");
        }
        catch { }
    }

    /// <summary>
    /// Falls back to the native message whenever the Avalonia window cannot be shown.
    /// </summary>
    public static void ShowExceptionWindow(Exception ex)
    {
        try
        {
            ExceptionWindow.ShowSingle(ex);
        }
        catch
        {
            ShowNativeErrorMessage(ex);
        }
    }

    private static void ShowNativeErrorMessage(Exception ex)
    {
        try
        {
            var msg = $"LantaNix Transcoder — Fatal Error\n\n{ex.GetType().Name}: {ex.Message}\n\nDetails saved to crash log.";
            if (OperatingSystem.IsWindows())
            {
                // Newlines become spaces because echo prints one line, and the listed characters
                // are stripped before the text is placed on the cmd line. For example, "Error
                // (code)" becomes "Error code".
                var safeMsg = Regex.Replace(msg.Replace("\n", " "), "[&|<>^%!\"()\r]", "");
                // Shell execute opens a visible console window, and pause keeps it open until a
                // key is pressed.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c echo " + safeMsg + " & pause",
                    UseShellExecute = true
                });
            }
            else
            {
                // Off Windows the message goes only to standard error.
                Console.Error.WriteLine(msg);
            }
        }
        catch { }
    }

    /// <summary>
    /// LogToTrace routes Avalonia's own log output to System.Diagnostics.Trace.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

    /// <summary>
    /// Most registrations are singleton factories, so constructor dependencies are resolved only
    /// when a service is first requested. A missing required dependency then throws at that point,
    /// not here.
    /// </summary>
    static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        // The same root is used for the Sentry cache in Main.
        var dataPath = OperatingSystem.IsWindows()
            ? @"C:\Transcoder"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lantanix");

        // The event bus and the JSON configuration store are created eagerly as instances, while
        // the rest are built by factories.
        services.AddSingleton<IEventBus>(new EventBus(ex => SentrySdk.CaptureException(ex)));

        services.AddSingleton<IConfigurationStore>(new JsonConfigurationStore(dataPath));

        services.AddSingleton<ILoggerService>(sp =>
        {
            return new LoggerService(
                sp.GetRequiredService<IEventBus>(),
                Path.Combine(dataPath, "logs"),
                sp.GetRequiredService<IConfigurationStore>());
        });

        services.AddSingleton(sp => new Core.Services.HardwareDecodeProbe(dataPath, sp.GetRequiredService<ILoggerService>()));
        services.AddSingleton(sp =>
            new Core.Services.EncoderProbe(dataPath, sp.GetRequiredService<ILoggerService>()));
        services.AddSingleton(sp =>
            new Core.Services.HardwareVideoDeviceProbe(dataPath, sp.GetRequiredService<ILoggerService>()));

        services.AddSingleton<ILocalizer, AvaloniaLocalizer>();

        // The localizer is optional here and resolved with GetService, while the store and auth
        // service are required.
        services.AddSingleton<IWebhookService>(sp =>
            new WebhookService(
                sp.GetRequiredService<IConfigurationStore>(),
                sp.GetService<ILocalizer>(),
                ex => Sentry.SentrySdk.CaptureException(ex),
                sp.GetRequiredService<IAuthService>()));

        services.AddSingleton<IBackupService>(sp =>
            new BackupService(
                dataPath,
                sp.GetRequiredService<IConfigurationStore>(),
                sp.GetRequiredService<ILoggerService>(),
                sp.GetRequiredService<IWebhookService>(),
                sp.GetRequiredService<IAuthService>()));

        services.AddSingleton<IScheduledRestartService>(sp =>
            new ScheduledRestartService(
                sp.GetRequiredService<IConfigurationStore>()));

        services.AddSingleton<IProcessOutputLogger>(sp =>
        {
            var config = sp.GetRequiredService<IConfigurationStore>();
            var defaultLogsDir = Path.Combine(dataPath, "logs");
            string logsBaseDir;
            try
            {
                var settings = config.LoadSettings();
                // A blank configured path, or any failure loading settings, keeps the default. For
                // example, a Logs.Path of D:\Logs puts process output under D:\Logs\process-logs.
                logsBaseDir = string.IsNullOrWhiteSpace(settings.Logs.Path)
                    ? defaultLogsDir
                    : settings.Logs.Path;
            }
            catch
            {
                logsBaseDir = defaultLogsDir;
            }
            return new ProcessOutputLogger(
                Path.Combine(logsBaseDir, "process-logs"),
                sp.GetRequiredService<IEventBus>(),
                sp.GetRequiredService<ILoggerService>(),
                config,
                defaultLogsDir);
        });

        services.AddSingleton<IHardwareIdService, HardwareIdService>();
        services.AddSingleton<IPublicIpService>(sp => new PublicIpService(
            sp.GetRequiredService<ILoggerService>()));
        services.AddSingleton(sp => new AuthService(
            sp.GetRequiredService<IConfigurationStore>(),
            sp.GetRequiredService<IHardwareIdService>(),
            sp.GetRequiredService<ILoggerService>()));
        // The concrete AuthService is the real singleton and IAuthService forwards to it, so both
        // resolve to one instance.
        services.AddSingleton<IAuthService>(sp => sp.GetRequiredService<AuthService>());

        services.AddSingleton(sp => new AdvertisingService(
            sp.GetRequiredService<ILoggerService>()));

        // Later factories require ISystemMonitor, IAutostart, IProcessManager and IJobManager, and
        // no other line in this method registers them.
        services.AddWindowsPlatform(dataPath);

        services.AddSingleton<IStatisticsService>(sp => new Core.Services.StatisticsService(
            dataPath,
            sp.GetRequiredService<ISystemMonitor>(),
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<ILoggerService>(),
            sp.GetRequiredService<IAuthService>()));

        services.AddSingleton<IAppService>(sp => new AppService(
            dataPath,
            sp.GetRequiredService<IConfigurationStore>(),
            sp.GetRequiredService<IBackupService>(),
            sp.GetRequiredService<ILoggerService>(),
            sp.GetRequiredService<IAutostart>(),
            sp.GetRequiredService<IProcessManager>(),
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<IStatisticsService>()));
        // When nginx cannot be resolved, a warning is logged and RtmpService still gets built with
        // an empty executable path, no working directory and the managed-crypto flag off.
        services.AddSingleton(sp =>
        {
            var rtmpLogger = sp.GetRequiredService<ILoggerService>();
            NginxRuntimeLocation? nginxRuntime = null;
            try
            {
                nginxRuntime = NginxLocator.ResolveRuntime(dataPath);
            }
            catch (Exception ex)
            {
                rtmpLogger.Warning("RTMP", $"Could not prepare nginx runtime: {ex.Message}");
            }
            return new Core.Services.RtmpService(
                nginxRuntime?.ExecutablePath ?? "",
                sp.GetRequiredService<IProcessManager>(),
                sp.GetRequiredService<IJobManager>(),
                rtmpLogger,
                nginxRuntime?.WorkingDirectory,
                nginxRuntime?.UseManagedCryptoEnvironment ?? false,
                dataPath);
        });

        // The registry receives the provider itself, so it can resolve module services on demand.
        services.AddSingleton<IModuleRegistry>(sp => new ModuleRegistry(sp));
        services.AddBuiltInModules();

        // The culture, tier and statistics delegates are evaluated whenever UpdateService calls
        // them, so they reflect current settings. The tier is null when no auth service resolves.
        services.AddSingleton<IUpdateService>(sp =>
            new UpdateService(
                sp.GetRequiredService<ILoggerService>(),
                updateUrl: "",
                channel: null,
                dataPath: dataPath,
                cultureInfo: () => Localization.CurrentCulture,
                tierTag: () => sp.GetService<IAuthService>()?.Tier.ToString().ToLowerInvariant(),
                sendStatistics: () => sp.GetRequiredService<IConfigurationStore>().LoadSettings().Updates.SendAnonymousStatistics));
        // The main window is looked up on each call and is null before the desktop lifetime has
        // one.
        services.AddSingleton<IFileDialogService>(_ => new FileDialogService(
            () => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow));
        services.AddSingleton<IPlayoutHostLauncher>(_ => new DesktopPlayoutHostLauncher());
        services.AddSingleton<LantaNix.UI.ViewModels.MainViewModel>();

        return services.BuildServiceProvider();
    }
}
