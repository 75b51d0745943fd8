/*
 * Drives the desktop app's life from launch to exit. At framework start it applies the stored
 * language and theme and shows a splash window. It then waits for the app service to initialize
 * through RunStartupBarrierAsync before it runs the module registrars, creates the main window and
 * the tray icon, and routes every shutdown request through a DesktopShutdownBarrier. The shutdown
 * sequence stops work in a fixed order: streams, the RTMP server, stale processes, the Sentry
 * flush, the webhook, then the tray and the app service. The fields _mainWindow, _trayIcon and
 * _appIcon are shared by the startup continuation, the tray handlers, the shutdown lambda and
 * LoadLanguage, and each of these null-checks them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml;
using Sentry;
using System;
using System.IO;
using Avalonia.Styling;
using Avalonia.Threading;
using LantaNix.UI.Views.Dialogs;
using System.Globalization;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Abstractions.Platform;
using System.Threading.Tasks;
using LantaNix.Modules.Sdk;
using LantaNix.Platform.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.UI.Desktop
{
    /// <summary>
    /// Application entry point: Avalonia calls Initialize and then
    /// OnFrameworkInitializationCompleted, and the rest of the startup happens in the continuation
    /// passed to RunStartupBarrierAsync.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Set by SetupTrayIcon, then disposed and set back to null by the shutdown sequence; it
        /// stays null when tray setup throws on a platform without tray support.
        /// </summary>
        private TrayIcon? _trayIcon;
        /// <summary>
        /// Null until the startup continuation runs, so tray handlers and LoadLanguage (which also
        /// runs at startup, before the window exists) have to check it.
        /// </summary>
        private MainWindow? _mainWindow;

        // Loaded once at startup and shared by the splash, the main window and the tray icon.
        private WindowIcon? _appIcon;

        // The program's service provider, as the windows look it up.
        public IServiceProvider? Services => Program.Services;

        /// <summary>
        /// Loads the XAML before anything else, then hooks the UI dispatcher's unhandled exceptions
        /// so a fault in UI code is written to a crash log, sent to Sentry and shown in a window.
        /// </summary>
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);

            Dispatcher.UIThread.UnhandledException += (sender, e) =>
            {
                Program.LogCrash("crash_ui_thread.log", e.Exception);
                SentrySdk.CaptureException(e.Exception);
                Program.ShowExceptionWindow(e.Exception);
                // Marking the exception handled keeps the dispatcher from treating it as fatal, so
                // the app stays alive behind the exception window.
                e.Handled = true;
            };
        }

        /// <summary>
        /// Only the classic desktop lifetime gets splash, tray and shutdown handling; under any
        /// other lifetime this just calls the base method.
        /// </summary>
        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Load language and theme on startup - in the outer try-catch
                // because Program.Services may be unavailable
                try
                {
                    // With no provider or no store, settings is null and the fallbacks apply: the
                    // system default language and the "Light" theme.
                    var store = Program.Services?.GetService<IConfigurationStore>();
                    var settings = store?.LoadSettings();
                    LoadLanguage(settings?.Language ?? AppSettings.SystemDefaultLanguage);
                    ApplyTheme(settings?.Theme ?? "Light");
                }
                catch (Exception)
                {
                    // If reading settings or applying them throws, only the language is retried
                    // with the system default; the theme is left unchanged.
                    LoadLanguage(AppSettings.SystemDefaultLanguage);
                }
                
                // Loaded once here so the splash, the main window and the tray all use the same
                // icon instance.
                _appIcon = LoadAppIcon();

                // Keep running after the last window is gone: the tray icon is the background UI, so the
                // app must not exit the moment the main window is hidden to the tray.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // Show splash immediately while the app service initializes.
                var splash = new SplashWindow();
                // Without an icon file the splash keeps the platform default icon.
                if (_appIcon != null) splash.Icon = _appIcon;
                splash.Show();

                // Await AppService.InitializeAsync before presenting the main window.
                var appService = Program.Services?.GetService<IAppService>();
                // Runs synchronously before initialization starts; it returns at once when
                // appService is null.
                ApplyInstallerAutostartRequest(appService);
                // Not awaited, so this method returns and calls base while initialization runs.
                // The continuation below creates windows, which relies on the await inside
                // RunStartupBarrierAsync resuming on the UI thread's context.
                _ = RunStartupBarrierAsync(
                    appService,
                    () =>
                    {
                        // Run the module registrars against the module registry before the main window is created.
                        try
                        {
                            // The registrars are every Action<IModuleRegistry> in the container.
                            // With no registry none of them run, and because one try wraps the
                            // whole loop, a registrar that throws also skips the ones after it.
                            if (Program.Services is not null)
                            {
                                var registry = Program.Services.GetService<IModuleRegistry>();
                                var registrars = Program.Services.GetServices<Action<IModuleRegistry>>();
                                if (registry is not null)
                                {
                                    foreach (var registrar in registrars)
                                        registrar(registry);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A failing registrar must not break startup.
                        }

                        // Now show the main window — services are initialized and we own the lifetime.
                        _mainWindow = new MainWindow();
                        if (_appIcon != null) _mainWindow.Icon = _appIcon;
                        // Gives the lifetime a main window; with OnExplicitShutdown set, closing
                        // it still does not end the process.
                        desktop.MainWindow = _mainWindow;
                        // Has to follow the _mainWindow assignment, because SetupTrayIcon ends by
                        // calling _mainWindow.EnableMinimizeToTray and would skip that if the
                        // window were still null.
                        SetupTrayIcon(desktop);

                        // Close splash and show main window
                        splash.Close();
                        // The splash is closed first; under OnExplicitShutdown that close cannot
                        // end the app even though no other window is open yet.
                        _mainWindow.Show();
                        // Measured after Show, so the logged figure covers service initialization
                        // and window creation.
                        ReportStartupDuration();

                        // Send startup webhook notification
                        _ = Task.Run(async () =>
                        {
                            // Runs on the thread pool so a slow webhook never delays the UI. A
                            // failure goes to the logger, or to Sentry when there is no logger,
                            // and the inner catch discards any failure of that reporting itself.
                            try
                            {
                                var webhook = Program.Services?.GetService<IWebhookService>();
                                if (webhook is not null)
                                    await webhook.SendNotificationAsync("program_started", new { message = "Application initialized" }, "notifyProgramStarted");
                            }
                            catch (Exception startupEx)
                            {
                                try
                                {
                                    var loggerService = Program.Services?.GetService<ILoggerService>();
                                    if (loggerService != null)
                                        loggerService.Error("App", "Failed to send startup notification", startupEx);
                                    else SentrySdk.CaptureException(startupEx);
                                } catch {}
                            }
                        });

                        // Graceful shutdown sequence invoked by DesktopShutdownBarrier.
                        Func<Task> promptForShutdown = async () =>
                        {
                            // Each step below has its own try, so a failing step does not skip the
                            // ones after it; the outer catch makes sure the barrier's task never
                            // faults.
                            try
                            {
                                // Disabling the window blocks further clicks while the stop steps
                                // await.
                                if (_mainWindow != null) _mainWindow.IsEnabled = false;

                                // Part 1: graceful stream/capture stop (5s budget).
                                var mainVm = _mainWindow?.DataContext as LantaNix.UI.ViewModels.MainViewModel;
                                if (mainVm != null)
                                {
                                    // Waits up to 5000 ms for streams and captures to stop; a
                                    // timeout or a throw still moves on to detaching playout.
                                    try { await mainVm.StopAllAndWaitAsync(5000); }
                                    catch (Exception) { }

                                    // Always detach playout to avoid lingering VLC surfaces.
                                    try { await mainVm.DetachPlayoutAsync(); }
                                    catch (Exception) { }
                                }

                                // Part 1b: stop the RTMP server if it's running.
                                var rtmpService = Program.Services?.GetService<LantaNix.Core.Services.RtmpService>();
                                // Stop is only called when the RTMP service reports it is enabled.
                                if (rtmpService != null && rtmpService.IsEnabled)
                                {
                                    try { rtmpService.Stop(); }
                                    catch (Exception) { }
                                }

                                // Part 2: scoped PID cleanup of processes that outlived their module's stop.
                                try
                                {
                                    var processManager = Program.Services?.GetService<IProcessManager>();
                                    var pidAppService = Program.Services?.GetService<IAppService>();
                                    if (processManager != null && pidAppService != null)
                                    {
                                        // The PID list is read from pids.json under the app root;
                                        // every process KillStalePids returns is logged as a
                                        // warning naming it.
                                        var pidFile = Path.Combine(pidAppService.RootPath, "pids.json");
                                        var loggerService = Program.Services?.GetService<ILoggerService>();
                                        foreach (var reaped in processManager.KillStalePids(pidFile))
                                            loggerService?.Warning("App", "Shutdown cleanup ended " + reaped.Describe()
                                                + ": it outlived its module's stop.");
                                    }
                                }
                                catch (Exception) { }

                                // Part 2.5: flush buffered Sentry events
                                try
                                {
                                    // Caps the Sentry flush at 2 s so buffered events get out
                                    // without holding the exit open.
                                    await SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
                                }
                                catch { }

                                // Part 3: shutdown webhook (best effort).
                                var webhook = Program.Services?.GetService<IWebhookService>();
                                if (webhook != null)
                                {
                                    try
                                    {
                                        // WhenAny returns after whichever finishes first, so exit
                                        // waits at most about 2000 ms for the webhook. A faulted
                                        // webhook task does not throw here; the catch only covers
                                        // a synchronous throw from SendNotificationAsync.
                                        await Task.WhenAny(
                                            webhook.SendNotificationAsync("program_stopped", new { code = 0 }, "notifyProgramStopped"),
                                            Task.Delay(2000));
                                    }
                                    catch { }
                                }

                                // Part 4: tear down tray icon and core services
                                _trayIcon?.Dispose();
                                // Cleared after Dispose so later code sees no tray rather than a
                                // disposed one.
                                _trayIcon = null;

                                var shutdownAppService = Program.Services?.GetService<IAppService>();
                                // The app service is shut down last, after everything above that
                                // may still look it up.
                                if (shutdownAppService != null) await shutdownAppService.ShutdownAsync();
                            }
                            catch (Exception) { }
                        };

                        // Passed to the barrier together with the cleanup sequence and an error
                        // callback that ignores every exception.
                        Action performShutdown = () => desktop.Shutdown();
                        var shutdownBarrier = new DesktopShutdownBarrier(
                            promptForShutdown,
                            performShutdown,
                            ex => { });

                        // Each shutdown request, including the one from the tray's Exit item, goes
                        // to the barrier along with its event args.
                        desktop.ShutdownRequested += (_, e) => shutdownBarrier.Request(e);

                        // Ensure updates can be installed after a graceful shutdown (manual or scheduled update).
                        if (Program.Services?.GetService<IUpdateService>() is IUpdateService updSvc)
                        {
                            // An update exit is posted to the UI thread and goes through the same
                            // barrier with fresh args, so it gets the full cleanup before the
                            // installer runs.
                            updSvc.RequestExitForUpdate = () => Dispatcher.UIThread.Post(() =>
                                shutdownBarrier.Request(new ShutdownRequestedEventArgs()));
                            // Periodic checks start only after the exit hook is set, so an update
                            // found right away can already request the exit.
                            updSvc.StartPeriodicChecks();
                        }
                    },
                    ReportStartupError);
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Honours the startup-registration checkbox in the installer.
        /// Best-effort: try/catch inside, never blocks or fails the actual launch path.
        /// </summary>
        private static void ApplyInstallerAutostartRequest(IAppService? appService)
        {
            // A no-op without an app service or off Windows, because the installer defaults are
            // Windows-only.
            if (appService is null || !OperatingSystem.IsWindows()) return;

            try
            {
                if (!WindowsInstallDefaults.ShouldEnableAutostart()) return;
                // MarkAutostartHandled is reached only when ShouldEnableAutostart is true and
                // ToggleAutostart did not throw.
                appService.ToggleAutostart(true);
                WindowsInstallDefaults.MarkAutostartHandled();
            }
            catch (Exception ex)
            {
                var logger = Program.Services?.GetService<ILoggerService>();
                logger?.Error("App", "Could not apply the autostart requested by the installer", ex);
            }
        }

        /// <summary>Runs <paramref name="continueStartup"/> after the app service initializes, logging failures.</summary>
        internal static async Task RunStartupBarrierAsync(IAppService? appService, Action continueStartup, Action<Exception> reportError)
        {
            // A failed initialization is reported and startup still continues, so the main window
            // appears even when InitializeAsync throws; a null service skips initialization
            // entirely.
            try
            {
                if (appService is not null)
                    await appService.InitializeAsync();
            }
            catch (Exception ex)
            {
                reportError(ex);
            }

            try
            {
                // Exceptions from the continuation are reported too, so the task discarded by the
                // caller never ends faulted.
                continueStartup();
            }
            catch (Exception ex)
            {
                reportError(ex);
            }
        }

        private static void ReportStartupDuration()
        {
            try
            {
                using var process = System.Diagnostics.Process.GetCurrentProcess();
                // Both values are local time. For example, a process that started 2.3504 s ago
                // logs "2350 ms", because F0 rounds to whole milliseconds.
                var uptime = DateTime.Now - process.StartTime;
                Program.Services?.GetService<ILoggerService>()?.Info("App",
                    $"Main window shown {uptime.TotalMilliseconds:F0} ms after the process started");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers the logger service and falls back to Sentry when none is registered; anything
        /// thrown while reporting is swallowed.
        /// </summary>
        private static void ReportStartupError(Exception ex)
        {
            try
            {
                var logger = Program.Services?.GetService<ILoggerService>();
                if (logger is not null)
                    logger.Error("App", "Failed during application startup", ex);
                else
                    SentrySdk.CaptureException(ex);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries three paths in order: next to the executable, then assets two levels up, then
        /// assets five levels up. The first file that exists and loads wins; an unreadable file is
        /// skipped, and null is returned if none works.
        /// </summary>
        private static WindowIcon? LoadAppIcon()
        {
            var candidates = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "assets", "icon.ico"),
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "assets", "icon.ico")),
            };

            foreach (var path in candidates)
            {
                if (!File.Exists(path)) continue;
                try
                {
                    return new WindowIcon(path);
                }
                catch { continue; }
            }

            return null;
        }

        /// <summary>
        /// Builds the tray menu with labels from the current resources, each with an English
        /// fallback. The whole setup is wrapped in a try, so on a failure no tray exists and
        /// minimize-to-tray is never enabled.
        /// </summary>
        private void SetupTrayIcon(IClassicDesktopStyleApplicationLifetime desktop)
        {
            try
            {
                var icon = _appIcon;

                // Build tray context menu
                var showItem = new NativeMenuItem(GetResource("trayShowWindow") ?? "Show window");
                showItem.Click += (_, _) => ShowMainWindow();

                // Streaming controls from the tray, routed through MainViewModel
                // the same way as the window's Start All / Stop All buttons.
                var startAllItem = new NativeMenuItem(GetResource("matrixStatusStartAll") ?? "Start All");
                // Start All and Stop All do nothing when the main window or its MainViewModel is
                // missing.
                startAllItem.Click += (_, _) =>
                    (_mainWindow?.DataContext as LantaNix.UI.ViewModels.MainViewModel)?.StartAllCommand.Execute(null);

                var stopAllItem = new NativeMenuItem(GetResource("matrixStatusStopAll") ?? "Stop All");
                stopAllItem.Click += (_, _) =>
                    (_mainWindow?.DataContext as LantaNix.UI.ViewModels.MainViewModel)?.StopAllCommand.Execute(null);

                // Compact view opens the floating window.
                var compactItem = new NativeMenuItem(GetResource("menuCompactView") ?? "Compact view");
                compactItem.Click += (_, _) => _mainWindow?.OpenCompactViewFromTray();

                // The click-through toggle is offered on Windows only.
                NativeMenuItem? clickThroughItem = null;
                if (OperatingSystem.IsWindows())
                {
                    clickThroughItem = new NativeMenuItem(GetResource("widgetClickThrough") ?? "Widget: click-through")
                    {
                        ToggleType = NativeMenuItemToggleType.CheckBox,
                    };
                    // Flips the compact window's click-through state and mirrors it on the
                    // checkbox. The checkbox reflects only the last click, not changes made
                    // elsewhere.
                    clickThroughItem.Click += (_, _) =>
                    {
                        var compact = _mainWindow?.CompactWindow;
                        if (compact is null)
                        {
                            // With no compact window open there is nothing to toggle, so the box
                            // is reset to unchecked.
                            clickThroughItem.IsChecked = false;
                            return;
                        }

                        var next = !compact.IsClickThrough;
                        compact.ApplyClickThrough(next);
                        clickThroughItem.IsChecked = next;
                    };
                }

                var settingsItem = new NativeMenuItem(GetResource("menuItemSettings") ?? "Settings");
                settingsItem.Click += (_, _) =>
                {
                    ShowMainWindow();
                    _mainWindow?.OpenSettingsFromTray();
                };

                var exitItem = new NativeMenuItem(GetResource("trayExit") ?? "Exit");
                exitItem.Click += (_, _) => ExitApplication(desktop);

                // The menu order is Show, Compact, then the optional click-through item, then
                // Start/Stop, Settings and Exit, with separators between the groups.
                var traySubMenu = new NativeMenu();
                // Compact view sits right under "Show window".
                traySubMenu.Items.Add(showItem);
                traySubMenu.Items.Add(compactItem);
                if (clickThroughItem != null)
                    traySubMenu.Items.Add(clickThroughItem);
                traySubMenu.Items.Add(new NativeMenuItemSeparator());
                traySubMenu.Items.Add(startAllItem);
                traySubMenu.Items.Add(stopAllItem);
                traySubMenu.Items.Add(new NativeMenuItemSeparator());
                traySubMenu.Items.Add(settingsItem);
                traySubMenu.Items.Add(new NativeMenuItemSeparator());
                traySubMenu.Items.Add(exitItem);

                _trayIcon = new TrayIcon
                {
                    ToolTipText = "LantaNix Transcoder",
                    Menu = traySubMenu,
                    IsVisible = true,
                };
                if (icon != null)
                    _trayIcon.Icon = icon;

                // Click opens the window.
                // ShowMainWindow only shows/activates the existing instance, so the view stays alive
                // and its event subscriptions are never accumulated.
                _trayIcon.Clicked += (_, _) => ShowMainWindow();

                // Only reached once the tray icon exists, so the window is never hidden to a tray
                // that could not be created.
                _mainWindow?.EnableMinimizeToTray();
            }
            catch
            {
                // Tray icon requires a supporting platform — skip on unsupported ones
            }
        }

        private string? GetResource(string key)
        {
            // Looks the key up for the current theme variant; a missing key or a non-string value
            // returns null, and callers then use their English default.
            return this.TryGetResource(key, ActualThemeVariant, out var val) ? val as string : null;
        }

        /// <summary>
        /// Reuses the single main window: it shows it, restores it if minimized and activates it;
        /// it does nothing before the window exists.
        /// </summary>
        private void ShowMainWindow()
        {
            if (_mainWindow == null) return;
            _mainWindow.Show();
            if (_mainWindow.WindowState == WindowState.Minimized)
                _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();

            // Bring window to front
            _mainWindow.Topmost = true;
            // Setting Topmost on and then off raises the window above others without leaving it
            // pinned on top.
            _mainWindow.Topmost = false;
        }

        private void ExitApplication(IClassicDesktopStyleApplicationLifetime desktop)
        {
            // TryShutdown raises ShutdownRequested, so Exit from the tray runs the same barrier
            // and cleanup as any other shutdown.
            desktop.TryShutdown();
        }

        public void ApplyTheme(string theme)
        {
            // Any value other than exactly "Dark", including "dark", selects Light.
            RequestedThemeVariant = theme == "Dark" ? ThemeVariant.Dark : ThemeVariant.Light;
        }

        /// <summary>
        /// Order matters: set the culture, apply it to the thread cultures, drop the old language
        /// dictionaries, add the base strings and then the overlay, and finally refresh the
        /// snapshot and the playout lists that read them.
        /// </summary>
        public void LoadLanguage(string culture)
        {
            Localization.SetCulture(culture);

            // "en" is widened to "en-US"; any other value is used as-is, and an unknown name
            // throws, which at startup lands in the caller's catch.
            var ci = CultureInfo.GetCultureInfo(Localization.CurrentCulture == "en" ? "en-US" : Localization.CurrentCulture);
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
            CultureInfo.CurrentCulture = ci;
            CultureInfo.CurrentUICulture = ci;

            // Remove any previously loaded language dictionaries
            for (int i = Resources.MergedDictionaries.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so RemoveAt does not shift entries it has yet to visit.
                // Any ResourceInclude whose source contains "lang" is removed, which covers both
                // the base file and any overlay.
                if (Resources.MergedDictionaries[i] is ResourceInclude include)
                {
                    if (include.Source?.ToString()?.Contains("lang") == true)
                        Resources.MergedDictionaries.RemoveAt(i);
                }
            }

            // Base strings
            Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://LantaNix.UI"))
            {
                Source = new Uri("avares://LantaNix.UI/Resources/Localization/lang.axaml")
            });

            // Overlay with translation file if needed
            if (culture is "uk-UA" or "uk")
            {
                // The match is on the culture argument, not Localization.CurrentCulture. The
                // overlay is added after the base so its entries take precedence for the keys it
                // defines, and a load failure is swallowed, leaving the base strings.
                try
                {
                    Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://LantaNix.UI"))
                    {
                        Source = new Uri("avares://LantaNix.UI/Resources/Localization/lang.uk-UA.axaml")
                    });
                }
                catch { }
            }
            else if (culture is "ru-RU" or "ru")
            {
                // Same overlay handling for the Russian file: added after the base, and ignored if
                // it fails to load.
                try
                {
                    Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://LantaNix.UI"))
                    {
                        Source = new Uri("avares://LantaNix.UI/Resources/Localization/lang.ru-RU.axaml")
                    });
                }
                catch { }
            }

            // Update dynamic resource snapshot
            Localization.RefreshSnapshot();

            // Re-localise the playout choice lists.
            (_mainWindow?.DataContext as LantaNix.UI.ViewModels.MainViewModel)?.Playout.RefreshLocalizedChoices();
        }

        public App()
        {
        }
    }
}
