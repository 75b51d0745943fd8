/*
 * Runs an in-process gRPC hub with Kestrel on a loopback HTTP/2 port and drives HubClient against
 * it. TestHub counts Connect calls, stores every client message in the shared State and rejects a
 * hello whose secret is not s3cret. Otherwise it sends a Config and a StartModule m1 command, then
 * reads the rest of the stream. The tests cover the hello, command delivery, acks and heartbeats,
 * a rejected secret compared with an unreachable address, a disconnect during a reconnect delay,
 * and when any certificate is accepted.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Grpc.Core;
using LantaNix.Core.Abstractions.Events;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LantaNix.Hub.Client.Tests;

// A test-only hub on loopback: it checks the hello's secret, sends Config and one command, and keeps what the client sends.
sealed class TestHub(TestHub.State state) : LantaNixHub.LantaNixHubBase
{
    /// <summary>
    /// Registered as a singleton and injected into each TestHub that gRPC creates per call, so
    /// counts and messages outlive the call.
    /// </summary>
    public sealed class State
    {
        /// <summary>
        /// Incremented with Interlocked because calls can run on different threads.
        /// </summary>
        public int Calls;
        public readonly ConcurrentQueue<ClientMessage> Received = new();
    }

    public override async Task Connect(IAsyncStreamReader<ClientMessage> requestStream, IServerStreamWriter<HubMessage> responseStream, ServerCallContext context)
    {
        Interlocked.Increment(ref state.Calls);
        // A stream that closes before any message ends the call with no response.
        if (!await requestStream.MoveNext()) return;
        // The hello is stored before the check, so a rejected client's hello is kept too.
        state.Received.Enqueue(requestStream.Current);
        // The RpcException ends the call with Unauthenticated and this detail, which the client's
        // error log contains.
        if (requestStream.Current.Hello.Secret != "s3cret")
            throw new RpcException(new Status(StatusCode.Unauthenticated, "bad secret"));

        await responseStream.WriteAsync(new HubMessage { Config = new HubConfig() });
        await responseStream.WriteAsync(new HubMessage { Command = new HubCommand { Command = "StartModule", Argument = "m1" } });
        // Reads until the client ends its stream, so acks and heartbeats sent after the command
        // are recorded.
        while (await requestStream.MoveNext())
            state.Received.Enqueue(requestStream.Current);
    }
}

public sealed class HubClientTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so Calls starts at 0 in each one.
    /// </summary>
    private readonly TestHub.State _state = new();
    private WebApplication? _app;
    private string _address = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets Kestrel choose a free port; HTTP/2 only, because gRPC over plain HTTP needs
        // it.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(_state);
        _app = builder.Build();
        _app.MapGrpcService<TestHub>();
        await _app.StartAsync();
        // The bound address, with the chosen port, is known only after start.
        _address = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    private static async Task<bool> Eventually(Func<bool> condition)
    {
        // Polls up to 100 times, 50 ms apart (about five seconds), then checks once more so the
        // result reflects the final state.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        return condition();
    }

    [Fact]
    public async Task Connects_with_hello_receives_commands_and_sends_heartbeats_and_acks()
    {
        var bus = new RecordingEventBus();
        var modules = new[] { HubHeartbeatBuilder.BuildSummaryWithJson("m1", "Cam", "transcoder", "Running", 25, "2500", "00:00:05", 0, "{}") };
        // Heartbeats must carry this module list and the provider's string as Status.
        using var client = new HubClient(bus, new RecordingLogger(), () => modules, _address, "s3cret", "inst-1", "1.2.3",
            statusStringProvider: () => "rtmp:active");
        var commands = new ConcurrentQueue<(string, string)>();
        client.CommandReceived += (c, a) => commands.Enqueue((c, a));

        await client.ConnectAsync();
        Assert.True(client.IsConnected);
        Assert.Contains(bus.Published, e => e is HubConnectionChangedEvent { IsConnected: true });
        // Commands arrive on a background read, so the test polls instead of checking once.
        Assert.True(await Eventually(() => commands.Contains(("StartModule", "m1"))));
        await client.SendAckAsync("StartModule");
        // No test call sends a heartbeat; the client sends them by itself, and polling waits for
        // the first.
        Assert.True(await Eventually(() => _state.Received.Any(m => m.Heartbeat != null)));

        // The first stored message is the hello, with AppName set by the client and Hostname taken
        // from the machine.
        var hello = _state.Received.First().Hello;
        Assert.Equal(("LantaNix Transcoder", "1.2.3", "inst-1", Environment.MachineName), (hello.AppName, hello.Version, hello.InstanceId, hello.Hostname));
        Assert.Contains(_state.Received, m => m.Ack?.Received == "StartModule");
        var beat = _state.Received.First(m => m.Heartbeat != null).Heartbeat;
        Assert.Equal("rtmp:active", beat.Status);
        Assert.Equal("m1", Assert.Single(beat.Modules).Id);
        await client.DisconnectAsync();
    }

    [Fact]
    public async Task A_rejected_secret_stops_while_an_unreachable_hub_is_retried()
    {
        var log = new RecordingLogger();
        using (var rejected = new HubClient(new RecordingEventBus(), log, () => [], _address, "wrong", "inst-1", "1.0"))
        {
            await rejected.ConnectAsync();
            Assert.False(rejected.IsConnected);
            Assert.True(log.Has("Error", "Authentication failed: bad secret"));
            // Waits to see that no reconnect follows; Calls staying at 1 shows that the hub was
            // contacted once.
            await Task.Delay(300);
            Assert.False(log.Has("Info", "Reconnecting"));
            Assert.Equal(1, _state.Calls);
        }

        // Opening and closing a listener yields a loopback port that nothing listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var unreachable = new HubClient(new RecordingEventBus(), log, () => [], $"http://127.0.0.1:{closedPort}", "s3cret", "inst-1", "1.0");
        await unreachable.ConnectAsync();
        // A connection failure is logged as a warning and retried after two seconds as attempt 1.
        Assert.True(await Eventually(() => log.Has("Info", "Reconnecting in 2s (attempt 1)")));
        Assert.True(log.Has("Warning", "Connection failed"));
    }

    [Fact]
    public async Task A_disconnect_while_a_reconnect_waits_out_its_delay_stays_disconnected()
    {
        var log = new RecordingLogger();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var client = new HubClient(new RecordingEventBus(), log, () => [], $"http://127.0.0.1:{closedPort}", "s3cret", "inst-1", "1.0");
        await client.ConnectAsync();
        Assert.True(await Eventually(() => log.Has("Info", "Reconnecting in 2s (attempt 1)")));

        // The disconnect comes inside the two-second delay, and the three-second pause outlasts
        // it.
        await client.DisconnectAsync();
        await Task.Delay(3000);

        // A single failure warning and no attempt 2 show that the pending retry was dropped.
        Assert.Single(log.Entries, e => e.Level == "Warning" && e.Message.Contains("Connection failed"));
        Assert.False(log.Has("Info", "(attempt 2)"));
        Assert.False(client.IsConnected);
    }

    [Fact]
    public void Any_certificate_is_accepted_only_for_https_with_the_insecure_setting()
    {
        // An https address and the insecure flag are both needed; an address that does not parse
        // gives false.
        Assert.True(HubClient.ShouldAcceptAnyCertificate("https://hub.local:5001", true));
        Assert.False(HubClient.ShouldAcceptAnyCertificate("https://hub.local:5001", false));
        Assert.False(HubClient.ShouldAcceptAnyCertificate("http://hub.local:5000", true));
        Assert.False(HubClient.ShouldAcceptAnyCertificate("not a url", true));
    }
}
