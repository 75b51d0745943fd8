/*
 * Drives the Avalonia desktop app headlessly on the provider built by the program's non-public
 * ConfigureServices, reached by reflection, under a fresh temporary HOME for each test. Most tests
 * go through WithMainWindow. It registers module types, swaps the static Program.Services for the
 * test's provider and shows MainWindow. Afterwards it stops all modules, closes the window and
 * restores the previous provider. UI work is pumped by hand with Dispatcher.UIThread.RunJobs, and
 * Eventually polls a condition with the dispatcher pumped between tries. The hub test repeats
 * WithMainWindow's setup inline so it can store hub settings and install its own RTMP view model
 * first.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using LantaNix.Hub.Stub;
using LantaNix.Modules.Sdk;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Pages;
using LibVLCSharp.Avalonia;
using Microsoft.Extensions.DependencyInjection;

// The tests set HOME and Program.Services, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LantaNix.UI.Desktop.Tests;

/// <summary>
/// Jobs of the running desktop through its own services (Program.ConfigureServices under a scratch home):
/// the main window's hub join against the hub stand-in (stubs/Hub), RTMP from the hub and the RTMP view model,
/// the webhook notices of the program's start and stop behind the "webhooks" gate, and the main window's matrix
/// view, a module's scheduled restart, its preview address set in the detail panel's form, and the settings
/// form's save and the final save on closing the window.
/// </summary>
public class DesktopJobsTests
{
    /// <summary>
    /// The Program type is looked up by name in the App assembly, and its static Services property
    /// is read and written by reflection, which lets tests save and restore the value around each
    /// window.
    /// </summary>
    private static readonly PropertyInfo ServicesProperty = typeof(App).Assembly.GetType("LantaNix.UI.Desktop.Program")!.GetProperty("Services")!;

    /// <summary>
    /// Each call points HOME at a new temporary folder, so the configuration store starts empty for
    /// that test, and the public-IP provider is pointed at a loopback address so lookups stay on
    /// this machine.
    /// </summary>
    private static IServiceProvider ProgramServicesInNewHome()
    {
        var home = Directory.CreateTempSubdirectory("lantanix-desktop-jobs-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable(PublicIpService.ProviderUrlVariable, "http://127.0.0.1:9/");
        var program = typeof(App).Assembly.GetType("LantaNix.UI.Desktop.Program")!;
        return (IServiceProvider)program.GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
    }

    /// <summary>
    /// Tries up to 300 times at 50 ms intervals, about 15 seconds, running queued UI jobs before
    /// each wait so work posted to the dispatcher can complete. It returns the condition's value
    /// after the last try, so false means the wait ran out.
    /// </summary>
    private static async Task<bool> Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        return condition();
    }

    private static int FreePort()
    {
        // Lets the OS pick an unused loopback port and releases it for the caller to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The main window on the program's services in a new home, with the module types registered.</summary>
    private static async Task WithMainWindow(Func<MainViewModel, MainWindow, Task> job)
    {
        var services = ProgramServicesInNewHome();
        var registry = services.GetRequiredService<IModuleRegistry>();
        // Every Action<IModuleRegistry> in the container is run before the view model is resolved,
        // so the tests' AddModule calls by type name have registered types to create.
        foreach (var registrar in services.GetServices<Action<IModuleRegistry>>())
            registrar(registry);
        var before = ServicesProperty.GetValue(null);
        // Set before MainWindow is constructed, so anything the window takes from Program.Services
        // comes from this test's provider.
        ServicesProperty.SetValue(null, services);
        var vm = services.GetRequiredService<MainViewModel>();
        var window = new MainWindow();
        try
        {
            window.Show();
            Dispatcher.UIThread.RunJobs();
            await job(vm, window);
        }
        finally
        {
            // Runs even when the job throws: modules get up to 5000 ms to stop before the window
            // closes, and the previous provider is put back for the next test.
            await vm.StopAllAndWaitAsync(5000);
            window.Close();
            ServicesProperty.SetValue(null, before);
        }
    }

    /// <summary>A left click in the middle of the control, as the pointer gives it.</summary>
    private static void Click(Window window, Control control)
    {
        // TranslatePoint maps the control's centre into window coordinates, which the headless
        // MouseDown and MouseUp expect, and RunJobs lets the resulting command run before the
        // method returns.
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A custom process running /bin/sleep for the given seconds, which reports active at once.</summary>
    private static ModuleModel AddSleeper(MainViewModel vm, string seconds = "60")
    {
        var module = vm.Items.AddModule("custom process")!;
        module.ProcessStartDelay = 0;
        module.NetworkTimeout = 0;
        module.SetConfig("ProcessingAppPath", "/bin/sleep");
        // The configuration string becomes sleep's seconds argument, so a distinctive value such
        // as 31.7 can later be found in the process's command line.
        module.SetConfig("ProcessingAppConfig", seconds);
        return module;
    }

    [AvaloniaFact]
    public Task The_tool_bar_opens_the_matrix_view_with_a_card_for_each_module() => WithMainWindow((vm, window) =>
    {
        var module = vm.Items.AddModule("relay")!;
        // The toggle command may be bound to more than one button, and only the visible one is
        // clicked; Single fails the test if there is none or more than one.
        Click(window, window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.ToggleMatrixPanelCommand && b.IsEffectivelyVisible));

        var matrix = window.FindControl<MatrixView>("MatrixPanel")!;
        Assert.True(vm.IsMatrixMode);
        Assert.True(matrix.IsEffectivelyVisible);
        Assert.Contains(matrix.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == module.Name);
        return Task.CompletedTask;
    });

    [AvaloniaFact]
    public Task The_group_card_lists_its_modules_and_its_menu_button_opens_the_group_menu() => WithMainWindow((vm, window) =>
    {
        // A group as the configuration loads it (adding one by hand needs an activated licence).
        var group = new ModuleModel { Type = "group", Name = "Studio" };
        vm.Items.Modules.Add(group);
        var member = vm.Items.AddModule("relay")!;
        // The group is expanded after the member moves in so the member's row renders and its name
        // appears as visible text.
        vm.Items.MoveToGroup(member, group);
        group.IsGroupExpanded = true;
        Dispatcher.UIThread.RunJobs();
        var list = window.FindControl<ItemsControl>("ModuleItemsControl")!;
        Assert.Contains(list.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == member.Name && t.IsEffectivelyVisible);

        var menuButton = list.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "GroupMenuButton" && b.IsEffectivelyVisible);
        Click(window, menuButton);
        // The menu is found on the nearest Border ancestor that has a context menu, not on the
        // button itself, and the click is expected to have opened it.
        var menu = menuButton.GetVisualAncestors().OfType<Border>().First(b => b.ContextMenu != null).ContextMenu!;
        Assert.True(menu.IsOpen);
        Assert.Contains(menu.Items.OfType<MenuItem>(), i => (string?)i.Tag == "groupMenuRestart");
        menu.Close();
        return Task.CompletedTask;
    });

    [AvaloniaFact]
    public Task A_scheduled_restart_set_in_the_module_form_restarts_the_running_module() => WithMainWindow(async (vm, window) =>
    {
        var module = AddSleeper(vm);
        await vm.StartModuleCommand.ExecuteAsync(module);
        vm.SelectModuleCommand.Execute(module);
        Dispatcher.UIThread.RunJobs();
        // The form's controls are set rather than the model, so the assertion checks that the
        // bindings write through to the module's scheduled-restart fields.
        window.FindControl<CheckBox>("ScheduledRestartBox")!.IsChecked = true;
        window.FindControl<TextBox>("ScheduledRestartEveryBox")!.Text = "2";
        window.FindControl<ComboBox>("ScheduledRestartUnitBox")!.SelectedItem = "seconds";
        Assert.Equal((true, 2, "seconds"), (module.ScheduledRestartEnabled, module.ScheduledRestartEveryValue, module.ScheduledRestartEveryUnit));
        // The current sleep process id is kept so the restart can be proven by a different id
        // afterwards.
        var pid = vm.GetRunningModule(module.Id)!.ProcessId;

        // The metrics timer runs this check once a minute; its first pass only marks the start of the interval.
        var check = typeof(MainViewModel).GetMethod("CheckScheduledRestarts", BindingFlags.NonPublic | BindingFlags.Instance)!;
        check.Invoke(vm, null);
        // 2.1 seconds is just past the 2-second interval set above, so the second call finds the
        // restart due.
        await Task.Delay(2100);
        check.Invoke(vm, null);

        // A restart shows as active status with a non-zero process id that differs from the first,
        // and the old sleep must no longer be running.
        Assert.True(await Eventually(() => module.Status == "active" && vm.GetRunningModule(module.Id)?.ProcessId is { } now && now != 0 && now != pid));
        Assert.DoesNotContain(Process.GetProcesses(), p => p.Id == pid && !p.HasExited && p.ProcessName == "sleep");
    });

    [AvaloniaFact]
    public Task A_preview_address_set_in_the_module_form_plays_in_the_player_panel() => WithMainWindow(async (vm, window) =>
    {
        // Sound only: without a display LibVLC's video output would end the headless test host.
        var clip = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "clip.ts");
        // ffmpeg writes 20 seconds of lavfi sine tone as MP2 into an MPEG-TS file in the test's
        // home, long enough to still be playing when it is checked.
        using (var ffmpeg = Process.Start("ffmpeg", ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "sine", "-t", "20", "-c:a", "mp2", clip])!)
            await ffmpeg.WaitForExitAsync();
        var module = vm.Items.AddModule("relay")!;
        vm.SelectModuleCommand.Execute(module);
        Dispatcher.UIThread.RunJobs();
        // The box takes a file URI, and its binding must copy that URI to the module's PreviewUrl.
        window.FindControl<TextBox>("PreviewUrlBox")!.Text = new Uri(clip).AbsoluteUri;
        Assert.Equal(new Uri(clip).AbsoluteUri, module.PreviewUrl);

        // The card's preview button (its output icon) plays the module's preview address.
        var icon = window.FindResource("IconOutput");
        var card = window.FindControl<ItemsControl>("ModuleItemsControl")!;
        // Raising ClickEvent directly runs the handler without pointer hit-testing; Single
        // requires exactly one such button on the list.
        card.GetVisualDescendants().OfType<Button>().Single(b => b.Content is PathIcon p && p.Data == icon)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        // Playback alone is not enough: loading must also have finished before the view model's
        // state is checked.
        Assert.True(await Eventually(() => vm.PlayerVm.MediaPlayer?.IsPlaying == true && !vm.PlayerVm.IsLoading));
        Assert.Equal(new Uri(clip).AbsoluteUri, vm.PlayerVm.CurrentStreamUrl);
        Assert.True(vm.PlayerVm.IsPanelExpanded);
        // The VideoView in PlayerVideoHost must hold the same MediaPlayer the view model drives,
        // so the panel shows this player.
        Assert.Same(vm.PlayerVm.MediaPlayer, Assert.IsType<VideoView>(window.FindControl<Border>("PlayerVideoHost")!.Child).MediaPlayer);
        // Playback is stopped inside the job, before WithMainWindow's cleanup closes the window.
        vm.PlayerVm.StopCommand.Execute(null);
    });

    [AvaloniaFact]
    public Task The_settings_Save_and_closing_the_window_keep_the_terms_acknowledgement_and_the_closing_saves_a_module_added_just_before() => WithMainWindow((vm, window) =>
    {
        // WithMainWindow has set Program.Services to this test's provider, so this is the store
        // the window saves to.
        var store = ((IServiceProvider)ServicesProperty.GetValue(null)!).GetRequiredService<IConfigurationStore>();
        vm.AcknowledgeTermsCommand.Execute(null);
        vm.SettingsVm.SaveCommand.Execute(null);
        Assert.Equal("2026-11-01", store.LoadSettings().TermsAcknowledgedVersion);
        var module = vm.Items.AddModule("transcoder")!;
        // The module is added after the settings save and is never saved explicitly, so only
        // closing the window can write it; that closing save must also keep the acknowledgement.
        window.Close();

        Assert.Equal("2026-11-01", store.LoadSettings().TermsAcknowledgedVersion);
        Assert.Contains(store.LoadModules(), m => m.Id == module.Id);
        return Task.CompletedTask;
    });

    [AvaloniaFact]
    public async Task The_main_window_joins_the_hub_shows_connected_and_obeys_StartModule_and_the_RTMP_commands()
    {
        var output = new StringWriter();
        // Printed reads the hub's output under a lock on the writer.
        string Printed() { lock (output) return output.ToString(); }
        var hub = new StubHub("s3cret", output);
        // Port 0 lets the stub choose its own port, and the address actually used is read from
        // app.Urls.
        await using var app = await StubHub.StartAsync(hub, 0);
        var services = ProgramServicesInNewHome();
        var store = services.GetRequiredService<IConfigurationStore>();
        var settings = store.LoadSettings();
        settings.Hub.Enabled = true;
        settings.Hub.Url = app.Urls.First();
        settings.Hub.Secret = "s3cret";
        settings.Hub.Name = "desk";
        // Hub settings are saved before the main view model and window exist, so they are in the
        // store when the window is shown.
        store.SaveSettings(settings);
        // The program's RtmpService finds its nginx templates beside the program (Environment.ProcessPath), which a
        // test host is not: the main view model gets one built the same way over the shipped templates, on a free port.
        var data = services.GetRequiredService<IAppService>().RootPath;
        var prefix = Path.Combine(data, "nginx");
        Directory.CreateDirectory(Path.Combine(prefix, "conf"));
        Directory.CreateDirectory(Path.Combine(prefix, "logs"));
        File.WriteAllText(Path.Combine(prefix, "conf", "nginx.conf"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "assets", "nginx", "conf", "nginx.conf"))
            .Replace("listen 127.0.0.1:1935;", $"listen 127.0.0.1:{FreePort()};"));
        using var rtmp = new RtmpService(NginxLocator.Locate(data)!, services.GetRequiredService<IProcessManager>(),
            services.GetRequiredService<IJobManager>(), services.GetRequiredService<ILoggerService>(), prefix, false, data);
        var registry = services.GetRequiredService<IModuleRegistry>();
        foreach (var registrar in services.GetServices<Action<IModuleRegistry>>())
            registrar(registry);
        var before = ServicesProperty.GetValue(null);
        ServicesProperty.SetValue(null, services);
        var vm = services.GetRequiredService<MainViewModel>();
        // The RTMP view model is replaced before the window is created, so the hub's RTMP commands
        // reach this RtmpService.
        vm.RtmpVm = new RTMPViewModel(rtmp);
        var module = AddSleeper(vm, "31.7");
        var window = new MainWindow();
        try
        {
            window.Show();

            Assert.True(await Eventually(() => vm.IsHubConnected));
            // The hub prints one line per module with id, name, type and status; the "stopped"
            // line shows the module list has reached the hub.
            Assert.True(await Eventually(() => Printed().Contains($"  {module.Id}  {module.Name}  [custom process]  stopped")));
            Assert.Contains("(rtmp:stopped;name=desk)", Printed());

            Assert.Equal(1, await hub.SendAsync("StartModule", module.Id));
            Assert.True(await Eventually(() => Printed().Contains($"  {module.Id}  {module.Name}  [custom process]  active")));
            Assert.Contains($"ack from desk@{Environment.MachineName}: StartModule", Printed());
            // The sleep started through the hub is recognised by the 31.7 argument in its /proc
            // command line, which tells it apart from other sleep processes.
            Assert.Contains(Process.GetProcessesByName("sleep"), p =>
            {
                try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("31.7"); }
                catch (IOException) { return false; } // another test's sleep that has ended
            });

            await hub.SendAsync("StartRTMP", "");
            Assert.True(await Eventually(() => vm.RtmpVm.Status == "active"));
            vm.RtmpVm.StopCommand.Execute(null);
            // Status and IsEnabled are checked immediately after Stop, without waiting, so both
            // are expected to change as soon as the stop command returns.
            Assert.Equal("stopped", vm.RtmpVm.Status);
            Assert.False(rtmp.IsEnabled);

            // The hub's settings file outlives the final save on closing the window.
            var fromHub = store.LoadSettings();
            fromHub.ServerName = "set-by-hub";
            // SetConfigFile expects an id and a content field that holds the settings JSON as a
            // string nested inside the outer JSON.
            await hub.SendAsync("SetConfigFile", System.Text.Json.JsonSerializer.Serialize(new { id = "c1", content = System.Text.Json.JsonSerializer.Serialize(fromHub) }));
            Assert.True(await Eventually(() => vm.SettingsVm.Settings.ServerName == "set-by-hub"));
            // Closing the window performs the final save, and the server name set by the hub must
            // survive it.
            window.Close();
            Assert.Equal("set-by-hub", store.LoadSettings().ServerName);
        }
        finally
        {
            // Runs whether or not the try block has already closed the window.
            await vm.StopAllAndWaitAsync(5000);
            window.Close();
            ServicesProperty.SetValue(null, before);
        }
    }

    [Fact]
    public async Task Program_start_and_stop_notices_reach_a_webhook_only_behind_the_webhooks_gate()
    {
        var port = FreePort();
        var received = new List<string>();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                using var reader = new StreamReader(context.Request.InputStream);
                var body = await reader.ReadToEndAsync();
                // Bodies are added under a lock because the receiving loop runs on a different
                // thread from the assertions.
                lock (received) received.Add(body);
                context.Response.Close();
            }
        });
        var services = ProgramServicesInNewHome();
        var store = services.GetRequiredService<IConfigurationStore>();
        var settings = store.LoadSettings();
        settings.Notifications.WebhooksEnabled = true;
        settings.Notifications.Webhooks.Add(new WebhookConfig { Url = $"http://127.0.0.1:{port}/hook", NotifyOnProgramStart = true, NotifyOnProgramStop = true });
        store.SaveSettings(settings);

        // The program's own service, unactivated (Free): the gate holds.
        await services.GetRequiredService<IWebhookService>().SendNotificationAsync("program_started", new { message = "Application initialized" }, "notifyProgramStarted");
        Assert.Empty(received);

        // This instance is built directly with the test Licence and reads the same store, which
        // holds the enabled webhook, so only the gate differs from the previous send.
        using var licensed = new WebhookService(store, authService: new Licence());
        await licensed.SendNotificationAsync("program_started", new { message = "Application initialized" }, "notifyProgramStarted");
        await licensed.SendNotificationAsync("program_stopped", new { code = 0 }, "notifyProgramStopped");
        // Both notices must arrive within Eventually's limit, and they are expected in the order
        // they were sent.
        Assert.True(await Eventually(() => received.Count == 2));
        Assert.Contains("\"event\":\"program_started\"", received[0]);
        Assert.Contains("\"event\":\"program_stopped\"", received[1]);
    }

    /// <summary>A test's own licence that allows the "webhooks" feature and nothing else.</summary>
    private sealed class Licence : IAuthService
    {
        public bool IsAuthenticated => true;
        public LicenseTier Tier => LicenseTier.Free;
        public string MachineId => "";
        public event Action? IsAuthenticatedChanged { add { } remove { } }
        public bool Authenticate(string code) => false;
        public void Deactivate() { }
        public void Reload() { }
        public bool IsModuleTypeAllowed(string moduleType) => false;
        public int GetModuleLimit() => 0;
        public bool IsFeatureAllowed(string feature) => feature == "webhooks";
        public PlayoutAccess GetPlayoutAccess() => throw new NotSupportedException();
    }
}
