/*
 * Drives the settings, logs, statistics, monitoring, matrix, widget, about and help pages through
 * their view models, each wired to real services the way the program wires them. Every test works
 * in its own temp folder, which Dispose removes. FixedMonitor returns constant readings so
 * assertions can name exact numbers, and TestGrantedAuth allows every module type and feature.
 * Views that need layout go through Texts, which shows them in a headless window and gathers their
 * text. WidgetRuleTests checks edge snapping and window-state decisions as pure functions, with no
 * UI.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using LantaNix.Core.Abstractions;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Configuration;
using LantaNix.Core.Services;
using LantaNix.Modules.Sdk;
using LantaNix.UI.Controls;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Pages;
using LantaNix.UI.Widget;

namespace LantaNix.UI.Tests;

/// <summary>The pages beside the module list, each through its view model as the program joins it.</summary>
public class PageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder. The N format
    /// gives 32 hex digits without dashes.
    /// </summary>
    private readonly string _dataPath = Path.Combine(Path.GetTempPath(), "lantanix-page-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The check lets a test that never created the folder finish without an exception; the
        // true flag deletes the contents recursively.
        if (Directory.Exists(_dataPath)) Directory.Delete(_dataPath, true);
    }

    /// <summary>A sampler with fixed readings in place of the platform's.</summary>
    private sealed class FixedMonitor : ISystemMonitor
    {
        /// <summary>
        /// The statistics and monitoring tests assert these numbers: 37 becomes CurrentCpu and
        /// "37%", 64 becomes "64%", and the CSV row contains ",37,12,64,8.50,1.25".
        /// </summary>
        public Task<byte> GetCpuUsageAsync() => Task.FromResult<byte>(37);
        public Task<byte> GetGpuUsageAsync() => Task.FromResult<byte>(12);
        public Task<byte> GetRamUsageAsync() => Task.FromResult<byte>(64);
        public Task<(float inMbps, float upMbps)> GetNetworkThroughputAsync() => Task.FromResult((8.5f, 1.25f));
        /// <summary>
        /// No disks, a zero temperature and zero disk rates, so those parts of the pages have
        /// nothing to show.
        /// </summary>
        public Task<IReadOnlyList<DiskInfo>> GetDiskInfoAsync() => Task.FromResult<IReadOnlyList<DiskInfo>>([]);
        public Task<short> GetGpuTemperatureAsync() => Task.FromResult<short>(0);
        public Task<(float readMBps, float writeMBps)> GetDiskThroughputAsync() => Task.FromResult((0f, 0f));
    }

    /// <summary>A licence the test itself grants: every feature allowed.</summary>
    private sealed class TestGrantedAuth : IAuthService
    {
        /// <summary>
        /// Authenticated on the Free tier, yet every module type and feature is allowed. In the
        /// statistics test this is what turns module-metrics collection on, where UnlicensedAuth
        /// leaves it off.
        /// </summary>
        public bool IsAuthenticated => true;
        public LicenseTier Tier => LicenseTier.Free;
        public string MachineId => "TEST-MACHINE";
        /// <summary>
        /// The accessors are empty, so handlers are dropped and the authenticated state never
        /// changes.
        /// </summary>
        public event Action? IsAuthenticatedChanged { add { } remove { } }
        /// <summary>
        /// Every activation code is refused, and Deactivate and Reload do nothing.
        /// </summary>
        public bool Authenticate(string code) => false;
        public void Deactivate() { }
        public void Reload() { }
        public bool IsModuleTypeAllowed(string moduleType) => true;
        public int GetModuleLimit() => 100;
        public bool IsFeatureAllowed(string feature) => true;
        /// <summary>
        /// Playout stays denied even though every feature is allowed.
        /// </summary>
        public PlayoutAccess GetPlayoutAccess() => PlayoutAccess.Denied;
    }

    /// <summary>
    /// Returns the Text of every TextBlock under root, nulls included. The control is first shown
    /// and pending dispatcher jobs are run, because templates and bindings only create visual
    /// descendants once the control is attached and laid out.
    /// </summary>
    private static List<string?> Texts(Control root)
    {
        // The fixed size gives layout room; the monitoring test relies on real bounds, such as a
        // history bar taller than 20.
        var window = new Window { Content = root, Width = 900, Height = 700 };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
    }

    [AvaloniaFact]
    public void Settings_are_saved_to_config_json_read_back_and_a_refused_webhook_is_not_kept()
    {
        var store = new JsonConfigurationStore(_dataPath);
        // This view model uses TestGrantedAuth so the licence does not block adding the webhook.
        // The read-back view model below uses UnlicensedAuth to show the Free-tier refusal.
        var vm = new SettingsViewModel(store, new NoBackups(), new NoWebhooks(), new TestGrantedAuth(), new QuietLogger());
        vm.Settings.ServerName = "studio-7";
        vm.Settings.Hub.Url = "https://127.0.0.1:5001";
        vm.Settings.Logs.MinLevel = "Debug";
        // The pattern is padded with spaces. The collection check later finds "Conversion failed"
        // without them, so the add command trims it.
        vm.NewErrorPattern = "  Conversion failed  ";
        vm.AddErrorPatternCommand.Execute(null);
        vm.NewWarningPattern = "late frame";
        vm.AddWarningPatternCommand.Execute(null);
        // An ftp address is refused: nothing is added, and SaveStatus holds the message asserted
        // below.
        vm.NewWebhookUrl = "ftp://127.0.0.1/hook";
        vm.AddWebhookCommand.Execute(null);

        Assert.Empty(vm.Settings.Notifications.Webhooks);
        Assert.Equal("Enter an http:// or https:// address", vm.SaveStatus);

        // An http address is accepted and is kept through the save.
        vm.NewWebhookUrl = "http://127.0.0.1:9/hook";
        vm.AddWebhookCommand.Execute(null);
        vm.SaveCommand.Execute(null);

        Assert.True(File.Exists(Path.Combine(_dataPath, "config.json")));
        // A new store over the same folder makes every value come from config.json rather than
        // from the first view model.
        var back = new SettingsViewModel(new JsonConfigurationStore(_dataPath), new NoBackups(), new NoWebhooks(), new UnlicensedAuth(), new QuietLogger());
        Assert.Equal("studio-7", back.Settings.ServerName);
        Assert.Equal("https://127.0.0.1:5001", back.Settings.Hub.Url);
        Assert.Equal("Debug", back.Settings.Logs.MinLevel);
        Assert.Contains("Conversion failed", back.Settings.ErrorPatterns);
        // Warning patterns are read from the view model's WarningPatterns, not from Settings.
        Assert.Contains("late frame", back.WarningPatterns);
        Assert.Equal("http://127.0.0.1:9/hook", Assert.Single(back.Settings.Notifications.Webhooks).Url);

        // The Free tier refuses a new webhook and asks for the licence.
        string? paywall = null;
        // PaywallRequested receives a title. Capturing it shows that the refusal path ran, and the
        // webhook list still holds only the saved entry.
        back.PaywallRequested = title => paywall = title;
        back.NewWebhookUrl = "http://127.0.0.1:9/other";
        back.AddWebhookCommand.Execute(null);
        Assert.NotNull(paywall);
        Assert.Single(back.Settings.Notifications.Webhooks);
    }

    [AvaloniaFact]
    public void Logger_entries_arrive_on_the_logs_page_through_its_level_workspace_and_live_filters()
    {
        var bus = new EventBus();
        var store = new JsonConfigurationStore(_dataPath);
        // The logger publishes LogMessageEvent on the bus and reads its minimum level from the
        // same store that the settings view model saves to.
        using var logger = new LoggerService(bus, Path.Combine(_dataPath, "logs"), store);
        var logs = new LogsViewModel(bus);
        // As MainViewModel.OnLogMessage hands them on.
        bus.Subscribe<LogMessageEvent>(e => logs.AddLog(new LogEntry { Timestamp = DateTime.Now, Source = e.Source, Level = e.Level, Message = e.Message }));

        logger.Info("Transcoder", "started");
        // Debug is below the starting minimum level, so this entry is never published and only
        // "started" arrives.
        logger.Debug("PlayoutHost", "below the level");
        Assert.Equal(["started"], logs.Logs.Select(l => l.Message));

        // Saving a lower level in the settings lets debug entries through; the page hides them
        // until its debug filter is on.
        var settings = new SettingsViewModel(store, new NoBackups(), new NoWebhooks(), new UnlicensedAuth(), logger);
        settings.Settings.Logs.MinLevel = "Debug";
        // The save makes the logger take the new level, so the next Debug call is published.
        settings.SaveCommand.Execute(null);
        logger.Debug("PlayoutHost", "probe");
        // The page holds the probe entry but hides it while ShowDebug is off. Switching the filter
        // on shows it after "started".
        Assert.Single(logs.Logs);
        logs.ShowDebug = true;
        Assert.Equal(["started", "probe"], logs.Logs.Select(l => l.Message));

        // With realtime off, new entries do not appear. Turning it back on brings "late" in as the
        // last entry.
        logs.IsRealtime = false;
        logger.Warning("Transcoder", "late");
        Assert.DoesNotContain(logs.Logs, l => l.Message == "late");
        logs.IsRealtime = true;
        Assert.Equal("late", logs.Logs[^1].Message);

        // The Playout workspace filter keeps the PlayoutHost entry and drops the two Transcoder
        // entries.
        logs.SelectWorkspaceFilterCommand.Execute("Playout");
        Assert.Equal(["probe"], logs.Logs.Select(l => l.Message));
    }

    [AvaloniaFact]
    public async Task Statistics_page_shows_the_samples_the_service_recorded_and_module_metrics_wait_for_the_licence()
    {
        var bus = new EventBus();
        // Both services share the folder and the bus but have different licences. Only the free
        // one is initialized and sampled.
        using var free = new StatisticsService(_dataPath, new FixedMonitor(), bus, new QuietLogger(), new UnlicensedAuth());
        using var granted = new StatisticsService(_dataPath, new FixedMonitor(), bus, new QuietLogger(), new TestGrantedAuth());
        free.Initialize();
        free.ApplySettings(new StatisticsSettings());
        granted.ApplySettings(new StatisticsSettings());

        // Module-metrics collection follows the licence: it stays off under UnlicensedAuth and
        // comes on under TestGrantedAuth.
        Assert.False(free.ModuleMetricsCollectionActive);
        Assert.True(granted.ModuleMetricsCollectionActive);

        // Samples arrive asynchronously, so the loop polls up to 50 × 100 ms = 5 s for the first
        // one.
        for (var i = 0; i < 50 && free.GetResourceSamples().Count == 0; i++) await Task.Delay(100);
        var vm = new StatisticsViewModel(free);
        vm.LoadData();

        Assert.Equal(37, vm.CurrentCpu);
        Assert.Equal(64, vm.CurrentRam);
        Assert.Equal(37, vm.CpuHistory[^1].Value);
        // A CSV row holds CPU, GPU and RAM followed by both network rates, each rate with two
        // decimals (8.5 becomes 8.50). The leading comma belongs to the column before them.
        Assert.Contains(",37,12,64,8.50,1.25", vm.BuildCsvContent());
    }

    [AvaloniaFact]
    public async Task Monitoring_page_shows_the_monitor_readings_and_the_public_ip_from_a_loopback_server()
    {
        // Binds to a loopback port that FreePort has just found unused.
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request with an address followed by a newline. PublicIpDisplay is
        // asserted without the newline, so the service trims it.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = "203.0.113.9\n"u8.ToArray();
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        // The service reads its provider URL from this variable, which points it at the local
        // listener. The finally block clears the variable so that later code gets the default.
        Environment.SetEnvironmentVariable(PublicIpService.ProviderUrlVariable, $"http://127.0.0.1:{port}/");
        try
        {
            using var ipService = new PublicIpService();
            var vm = new MonitoringViewModel(ipService, new FixedMonitor());
            // The lookup starts by itself once the view model is built, so the loop polls up to 5
            // s for a result.
            for (var i = 0; i < 50 && vm.PublicIp is null; i++) await Task.Delay(100);

            Assert.Equal("203.0.113.9", vm.PublicIpDisplay);
            Assert.Equal((37, 12, 64), ((int)vm.CpuUsage, (int)vm.GpuUsage, (int)vm.RamUsage));
            // CPU history bars are 0.6 units tall per percent: 37% gives 22.2, compared to three
            // decimal places.
            Assert.Equal(37 * 0.6, Assert.Single(vm.CpuHistory).Height, 3);
            var view = new MonitoringView { DataContext = vm };
            var texts = Texts(view);
            Assert.Contains("37%", texts);
            // The bar appears as a Border 4 wide with that height. Bounds.Height above 20 shows
            // that layout really applied it.
            Assert.Contains(view.GetVisualDescendants().OfType<Border>(), b => b.Width == 4 && Math.Abs(b.Height - 37 * 0.6) < 0.01 && b.Bounds.Height > 20);
            Assert.Contains("64%", texts);
            // The network line begins with the down arrow and the 8 of 8.5 Mbps; the rest of its
            // format is left unpinned.
            Assert.Contains(texts, t => t?.StartsWith("↓ 8") == true);
            vm.SystemMonitor = null;
        }
        finally
        {
            Environment.SetEnvironmentVariable(PublicIpService.ProviderUrlVariable, null);
        }
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the operating system choose a free port, which is read back from
        // LocalEndpoint and then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [AvaloniaFact]
    public void Matrix_view_shows_top_level_modules_and_groups_with_their_statuses()
    {
        var group = new ModuleModel { Type = "group", Name = "Studio" };
        var member = new ModuleModel { Type = "transcoder", Name = "Member", GroupId = group.Id, Status = "restarting" };
        group.Children.Add(member);
        var solo = new ModuleModel { Type = "relay", Name = "Solo", Status = "active" };
        // The member is in the flat list and also in the group's Children, yet SyncModules keeps
        // it out of RootModules.
        var modules = new ObservableCollection<ModuleModel> { solo, group, member };
        var matrix = new MatrixStatusViewModel(new EventBus());
        matrix.SyncModules(modules);

        Assert.Equal([solo], matrix.RootModules);
        Assert.Equal([group], matrix.Groups);

        var view = new MatrixView { DataContext = matrix };
        var texts = Texts(view);
        Assert.Contains("Solo", texts);
        Assert.Contains("Studio", texts);
        // The solo module's status is rendered through a StatusButton.
        Assert.Contains("active", view.GetVisualDescendants().OfType<StatusButton>().Select(b => b.Status));
    }

    [Fact]
    public void Widget_rows_follow_the_module_list_with_groups_and_the_problem_filter()
    {
        var group = new ModuleModel { Type = "group", Name = "Studio" };
        var member = new ModuleModel { Type = "transcoder", Name = "Member", GroupId = group.Id, Status = "active" };
        var solo = new ModuleModel { Type = "relay", Name = "Solo", Status = "restarting" };
        var modules = new ObservableCollection<ModuleModel> { solo, group, member };
        var widget = new WidgetViewModel(modules);

        // Rows flatten the tree in order: top-level modules and the group at depth 0, the group's
        // member at depth 1.
        Assert.Equal([solo, group, member], widget.Rows.Select(r => r.Module));
        Assert.Equal([0, 0, 1], widget.Rows.Select(r => r.Depth));
        // With one module active and one restarting, the count reads "1/2" and the overall status
        // takes the problem state.
        Assert.Equal("1/2", widget.CountText);
        Assert.True(widget.HasProblem);
        Assert.Equal("restarting", widget.OverallStatus);

        // The problem filter keeps the restarting solo and drops the active member together with
        // its group.
        widget.ShowOnlyProblems = true;
        Assert.Equal([solo], widget.Rows.Select(r => r.Module));

        var stopped = new ModuleModel { Type = "relay", Name = "Stopped" };
        // The widget follows changes to the collection. This new module has no status set, and the
        // problem filter still shows it.
        modules.Add(stopped);
        Assert.Equal([solo, stopped], widget.Rows.Select(r => r.Module));
        widget.Detach();
    }

    [AvaloniaFact]
    public void About_and_help_open_with_the_running_version()
    {
        Assert.Contains("Version 9.8.7", Texts(new AboutView { DataContext = new AboutViewModel { Version = "9.8.7" } }));
        Assert.Contains(Constants.AppVersion, Texts(new HelpView()));
    }
}

public class WidgetRuleTests
{
    [Fact]
    public void Widget_snaps_to_a_near_edge_stays_on_screen_and_is_rehomed_when_lost()
    {
        // A work area of 1920 × 1040 pixels.
        var area = new Avalonia.PixelRect(0, 0, 1920, 1040);

        // A widget 300 wide at x 1600 ends at 1900, 20 px short of the right edge. It is pulled to
        // 1920 − 300 = 1620 and reports EdgeRight.
        Assert.Equal((new Avalonia.PixelPoint(1620, 100), WidgetGeometry.EdgeRight),
            WidgetGeometry.SnapToEdge(new Avalonia.PixelRect(1600, 100, 300, 80), area));
        // At y 1000 it would end at 1080, past the 1040 bottom. It is moved up to 1040 − 80 = 960
        // without snapping to an edge.
        Assert.Equal((new Avalonia.PixelPoint(500, 960), WidgetGeometry.EdgeNone),
            WidgetGeometry.SnapToEdge(new Avalonia.PixelRect(500, 1000, 300, 80), area));
        // A widget lost far to the right is rehomed to (1620, 48).
        Assert.Equal(new Avalonia.PixelPoint(1620, 48),
            WidgetGeometry.EnsureVisible(new Avalonia.PixelRect(5000, 100, 300, 80), [area]));
        // A widget only partly past the right edge (1800 + 300 = 2100) counts as visible and is
        // left where it is.
        Assert.Equal(new Avalonia.PixelPoint(1800, 100),
            WidgetGeometry.EnsureVisible(new Avalonia.PixelRect(1800, 100, 300, 80), [area]));
    }

    [Fact]
    public void Minimize_goes_to_the_widget_or_tray_only_outside_playout_and_closing_asks_once()
    {
        // With the first flag set and the second clear, the third flag picks the compact widget
        // over the tray. Setting the second flag or clearing the first gives an ordinary minimize.
        Assert.Equal(MinimizeAction.CompactView, MainWindowStatePolicy.DecideMinimize(true, false, true));
        Assert.Equal(MinimizeAction.HideToTray, MainWindowStatePolicy.DecideMinimize(true, false, false));
        Assert.Equal(MinimizeAction.Normal, MainWindowStatePolicy.DecideMinimize(true, true, true));
        Assert.Equal(MinimizeAction.Normal, MainWindowStatePolicy.DecideMinimize(false, false, true));

        // A set second flag closes at once. Otherwise a set first flag asks, and with both clear
        // the third flag chooses between showing the window before asking and closing without a
        // question.
        Assert.Equal(ClosingDecision.CloseNow, MainWindowStatePolicy.DecideClosing(false, true, true));
        Assert.Equal(ClosingDecision.Ask, MainWindowStatePolicy.DecideClosing(true, false, true));
        Assert.Equal(ClosingDecision.ShowThenAsk, MainWindowStatePolicy.DecideClosing(false, false, true));
        Assert.Equal(ClosingDecision.CloseWithoutAsking, MainWindowStatePolicy.DecideClosing(false, false, false));
    }
}
