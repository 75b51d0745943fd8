using System.Diagnostics;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Services;
using LantaNix.Hub.Stub;
using LantaNix.Modules.BuiltIn;
using LantaNix.Modules.Sdk;
using LantaNix.Platform.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.Hub.Client.Tests;

/// <summary>
/// Remote control end to end: the hub stand-in (stubs/Hub) on loopback commands a HubClient whose commands go
/// through HubCommandHandler to a real custom process module, built from the module services the desktop's
/// Program registers (platform process manager, registry, built-in modules) and started as its view model does.
/// </summary>
public sealed class RemoteControlTests
{
    private static async Task<bool> Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        return condition();
    }

    [Fact]
    public async Task The_hub_sees_the_module_list_and_its_StartModule_starts_the_process_and_is_acked()
    {
        var output = new StringWriter();
        string Printed() { lock (output) return output.ToString(); }
        var hub = new StubHub("s3cret", output);
        await using var app = await StubHub.StartAsync(hub, 0);
        var data = Directory.CreateTempSubdirectory("lantanix-hub-").FullName;

        var services = new ServiceCollection();
        services.AddSingleton<IEventBus>(new EventBus());
        services.AddWindowsPlatform(data);
        services.AddSingleton<IModuleRegistry>(sp => new ModuleRegistry(sp));
        services.AddBuiltInModules();
        await using var provider = services.BuildServiceProvider();
        var registry = provider.GetRequiredService<IModuleRegistry>();
        foreach (var register in provider.GetServices<Action<IModuleRegistry>>()) register(registry);

        var model = new ModuleModel { Name = "sleeper", Type = "custom process", ProcessStartDelay = 0, NetworkTimeout = 0 };
        model.SetConfig("ProcessingAppPath", "/bin/sleep");
        model.SetConfig("ProcessingAppConfig", "30");
        IModule? module = null;

        var log = new RecordingLogger();
        using var client = new HubClient(new RecordingEventBus(), log,
            () => [HubHeartbeatBuilder.BuildSummaryWithJson(model.Id, model.Name, model.Type, model.Status, 0, "", "", 0, "{}")],
            app.Urls.First(), "s3cret", "desk-1", "1.0");
        Action<string> none = _ => { };
        var handler = HubCommandHandler.CreateDefault(log, ack => client.SendAckAsync(ack), () => { }, () => { },
            id =>
            {
                if (id != model.Id) return;
                module = registry.CreateModule(model.Type, model);
                _ = module.StartAsync();
            },
            none, none, none, none, () => { }, () => { }, _ => Task.CompletedTask, _ => Task.CompletedTask, none,
            _ => null, _ => null, _ => Task.FromResult(false), none, none, () => Task.CompletedTask);
        client.CommandReceived += (command, argument) => _ = handler.HandleAsync(command, argument);
        try
        {
            await client.ConnectAsync();
            Assert.True(client.IsConnected);
            Assert.True(await Eventually(() => Printed().Contains($"  {model.Id}  sleeper  [custom process]  stopped")));

            Assert.Equal(1, await hub.SendAsync("StartModule", model.Id));
            Assert.True(await Eventually(() => Printed().Contains($"  {model.Id}  sleeper  [custom process]  active")));
            Assert.Contains($"ack from desk-1@{Environment.MachineName}: StartModule", Printed());
            using var process = Process.GetProcessById(module!.ProcessId);
            Assert.Equal("sleep", process.ProcessName);
        }
        finally
        {
            if (module != null) await module.StopAsync();
            (module as IDisposable)?.Dispose();
            await client.DisconnectAsync();
            Directory.Delete(data, true);
        }
    }
}
