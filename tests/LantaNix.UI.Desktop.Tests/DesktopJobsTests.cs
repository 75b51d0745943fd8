using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using LantaNix.Hub.Stub;
using LantaNix.Modules.Sdk;
using LantaNix.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

// The tests set HOME and Program.Services, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LantaNix.UI.Desktop.Tests;

/// <summary>
/// Jobs of the running desktop through its own services (Program.ConfigureServices under a scratch home):
/// the main window's hub join against the hub stand-in (stubs/Hub), RTMP from the hub and the RTMP view model,
/// and the webhook notices of the program's start and stop behind the "webhooks" gate.
/// </summary>
public class DesktopJobsTests
{
    private static readonly PropertyInfo ServicesProperty = typeof(App).Assembly.GetType("LantaNix.UI.Desktop.Program")!.GetProperty("Services")!;

    private static IServiceProvider ProgramServicesInNewHome()
    {
        var home = Directory.CreateTempSubdirectory("lantanix-desktop-jobs-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable(PublicIpService.ProviderUrlVariable, "http://127.0.0.1:9/");
        var program = typeof(App).Assembly.GetType("LantaNix.UI.Desktop.Program")!;
        return (IServiceProvider)program.GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
    }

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
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [AvaloniaFact]
    public async Task The_main_window_joins_the_hub_shows_connected_and_obeys_StartModule_and_the_RTMP_commands()
    {
        var output = new StringWriter();
        string Printed() { lock (output) return output.ToString(); }
        var hub = new StubHub("s3cret", output);
        await using var app = await StubHub.StartAsync(hub, 0);
        var services = ProgramServicesInNewHome();
        var store = services.GetRequiredService<IConfigurationStore>();
        var settings = store.LoadSettings();
        settings.Hub.Enabled = true;
        settings.Hub.Url = app.Urls.First();
        settings.Hub.Secret = "s3cret";
        settings.Hub.Name = "desk";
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
        vm.RtmpVm = new RTMPViewModel(rtmp);
        var module = vm.Items.AddModule("custom process")!;
        module.ProcessStartDelay = 0;
        module.NetworkTimeout = 0;
        module.SetConfig("ProcessingAppPath", "/bin/sleep");
        module.SetConfig("ProcessingAppConfig", "31.7");
        var window = new MainWindow();
        try
        {
            window.Show();

            Assert.True(await Eventually(() => vm.IsHubConnected));
            Assert.True(await Eventually(() => Printed().Contains($"  {module.Id}  {module.Name}  [custom process]  stopped")));
            Assert.Contains("(rtmp:stopped;name=desk)", Printed());

            Assert.Equal(1, await hub.SendAsync("StartModule", module.Id));
            Assert.True(await Eventually(() => Printed().Contains($"  {module.Id}  {module.Name}  [custom process]  active")));
            Assert.Contains($"ack from desk@{Environment.MachineName}: StartModule", Printed());
            Assert.Contains(Process.GetProcessesByName("sleep"), p =>
            {
                try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("31.7"); }
                catch (IOException) { return false; } // another test's sleep that has ended
            });

            await hub.SendAsync("StartRTMP", "");
            Assert.True(await Eventually(() => vm.RtmpVm.Status == "active"));
            vm.RtmpVm.StopCommand.Execute(null);
            Assert.Equal("stopped", vm.RtmpVm.Status);
            Assert.False(rtmp.IsEnabled);
        }
        finally
        {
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

        using var licensed = new WebhookService(store, authService: new Licence());
        await licensed.SendNotificationAsync("program_started", new { message = "Application initialized" }, "notifyProgramStarted");
        await licensed.SendNotificationAsync("program_stopped", new { code = 0 }, "notifyProgramStopped");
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
