using System.Net;
using System.Net.Sockets;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Installation;

namespace LantaNix.Playout.Host.Tests;

/// <summary>Two real hosts on this machine: two data folders, two pipes, the redundancy listener on two loopback ports.</summary>
public class RedundancyPairTests
{
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private sealed record RunningHost(PlayoutHostClient Client, int ListenerPort, CancellationTokenSource Shutdown, Task<int> Run);

    private static async Task<RunningHost> StartAsync(string root, PlayoutHostRole role, int listenerPort, int peerPort)
    {
        var pipe = "lantanix-pair-" + Guid.NewGuid().ToString("N")[..8];
        var options = HostOptions.Parse(["--data", Path.Combine(root, "data"), "--pipe", pipe,
            "--runtime", MediaRuntimeTests.CreateRuntime(Path.Combine(root, "runtime"))]);
        Directory.CreateDirectory(options.DataDirectory);
        var shutdown = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var coordinator = new HostCoordinator(options, new HostSnapshotStore(pipe, HostLogging.LogDirectory(options.DataDirectory)),
            new DiagnosticMarkerWriter(options.DiagnosticMarkerPath), HostLogging.CreateBootstrap(), shutdown.Cancel);
        var run = coordinator.RunAsync(shutdown.Token);
        var client = new PlayoutHostClient(pipe);
        // The grant the desktop sends for an unactivated program (the Free tier's one channel).
        await client.ConnectAsync("pair-test", "1", TimeSpan.FromSeconds(30), new PlayoutEntitlementGrant("Active", 1, true, "Free"));
        for (var i = 0; i < 600 && (await client.GetSnapshotAsync()).State != HostOperationalState.Ready; i++) await Task.Delay(100);
        // The pair's addresses and ports as the redundancy form saves them.
        await client.SaveRedundancyAsync(new SavePlayoutRedundancyRequest(role.ToString(), true, "127.0.0.1", listenerPort, "127.0.0.1", peerPort, false, 900));
        return new RunningHost(client, listenerPort, shutdown, run);
    }

    private static async Task StopAsync(RunningHost host)
    {
        await host.Client.DisposeAsync();
        host.Shutdown.Cancel();
        Assert.Equal(0, await host.Run.WaitAsync(TimeSpan.FromSeconds(60)));
    }

    [Fact]
    public async Task Two_hosts_show_their_pair_refuse_the_key_off_Windows_and_serve_the_web_monitor_on_loopback()
    {
        var root = Directory.CreateTempSubdirectory("lantanix-pair-").FullName;
        int portA = FreePort(), portB = FreePort();
        var primary = await StartAsync(Path.Combine(root, "a"), PlayoutHostRole.Primary, portA, portB);
        var reserve = await StartAsync(Path.Combine(root, "b"), PlayoutHostRole.Standby, portB, portA);
        try
        {
            // Each host reads back the pair settings its client saved.
            var a = await primary.Client.GetRedundancyAsync();
            var b = await reserve.Client.GetRedundancyAsync();
            Assert.Equal((portA, portB), (a.ListenerPort, a.PeerPort));
            Assert.Equal((portB, portA), (b.ListenerPort, b.PeerPort));
            Assert.Equal(("Primary", "Standby"), (a.Role, b.Role));
            // The shared key is kept only by Windows' machine protection: here the host says so and stores none.
            Assert.False(a.SecretStorageAvailable);
            Assert.False(a.HasPreSharedKey);

            // The reserve dials the primary's listener: TLS with the host's own certificate, then the HMAC
            // challenge, which the primary refuses for want of a stored key.
            PlayoutHostCommandException? refused = null;
            for (var attempt = 0; attempt < 50 && refused is null; attempt++)
            {
                await using var link = new PlayoutHostClient();
                try
                {
                    await link.ConnectOverTcpAsync("127.0.0.1", portA, "the-pair-key", "pair-test", "1",
                        TimeSpan.FromSeconds(10), null, CancellationToken.None, Guid.NewGuid().ToString("D"));
                }
                catch (PlayoutHostCommandException error) { refused = error; }
                catch (Exception error) when (error is SocketException or TimeoutException or IOException) { await Task.Delay(200); }
            }
            Assert.Contains(refused?.Code, new[] { "secret.protection_unavailable", "redundancy.key.missing" });

            // Pairing a channel and an ownership transfer both begin by asking the peer over that link.
            string HostId(string folder) => File.ReadAllLines(Path.Combine(root, folder, "data", "playout-host.identity"))[1];
            var pair = await Assert.ThrowsAsync<PlayoutHostCommandException>(() => primary.Client.GetChannelPairContextAsync());
            var operation = new PlayoutOwnershipTransferRequest(Guid.NewGuid().ToString("D"), "channel-1", HostId("a"), HostId("b"), 1);
            var transfer = await Assert.ThrowsAsync<PlayoutHostCommandException>(() => primary.Client.RequestChannelOwnershipTransferAsync(operation));
            // No key could be stored on this machine, so neither reaches the peer.
            Assert.Equal("redundancy.key.missing", pair.Code);
            Assert.Equal("redundancy.key.missing", transfer.Code);
            // The target hands a request, or a read of the source's command, on to the source only for a
            // channel its journal pairs with that source; this channel never got paired.
            var forwarded = await Assert.ThrowsAsync<PlayoutHostCommandException>(() => reserve.Client.RequestChannelOwnershipTransferAsync(operation));
            var forwardedRead = await Assert.ThrowsAsync<PlayoutHostCommandException>(() => reserve.Client.GetChannelTransferCommandStatusAsync(operation));
            Assert.Equal(("redundancy.peer.identity_mismatch", "redundancy.peer.identity_mismatch"), (forwarded.Code, forwardedRead.Code));
            // Each host follows the transfer from its own journal: the refused request left no command and no step.
            Assert.Equal("Unknown", (await primary.Client.GetChannelTransferCommandStatusAsync(operation)).State);
            Assert.Equal("Unknown", (await primary.Client.GetChannelTransferStatusAsync(operation, HostId("a"))).State);
            Assert.Equal("Unknown", (await reserve.Client.GetChannelTransferStatusAsync(operation, HostId("b"))).State);
            // A host that is neither side of the operation is refused.
            var stranger = operation with { SourceHostId = Guid.NewGuid().ToString("D") };
            Assert.Equal("redundancy.peer.identity_mismatch", (await Assert.ThrowsAsync<PlayoutHostCommandException>(() => primary.Client.GetChannelTransferStatusAsync(stranger, HostId("a")))).Code);

            // The web monitor on a loopback port: the wall page and the overview, no token needed.
            var monitorPort = FreePort();
            await primary.Client.SaveWebMonitorAsync(new SavePlayoutWebMonitorRequest(true, "127.0.0.1", monitorPort));
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            HttpResponseMessage? page = null;
            for (var i = 0; i < 50 && page?.IsSuccessStatusCode != true; i++)
            {
                try { page = await http.GetAsync($"http://127.0.0.1:{monitorPort}/wall"); }
                catch (HttpRequestException) { await Task.Delay(200); }
            }
            Assert.True(page?.IsSuccessStatusCode, page?.StatusCode.ToString());
            Assert.Contains("<table>", await page!.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync($"http://127.0.0.1:{monitorPort}/api/v1/overview")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{monitorPort}/other")).StatusCode);
            var monitor = await primary.Client.GetWebMonitorAsync();
            Assert.True(monitor.Listening);
            Assert.False(monitor.RequiresToken);

            // Off loopback the wall needs a token; none can be stored here, so the host refuses to open it.
            var token = await Assert.ThrowsAsync<PlayoutHostCommandException>(() => primary.Client.SetWebMonitorTokenAsync("a-wall-token-of-some-length"));
            Assert.Equal("secret.protection_unavailable", token.Code);
            var open = await Assert.ThrowsAsync<PlayoutHostCommandException>(() =>
                primary.Client.SaveWebMonitorAsync(new SavePlayoutWebMonitorRequest(true, "0.0.0.0", monitorPort)));
            Assert.Equal("monitor.token.required", open.Code);
        }
        finally
        {
            await StopAsync(reserve);
            await StopAsync(primary);
        }
    }
    [Fact]
    public async Task Switching_to_the_standby_and_back_to_the_primary_needs_a_paid_licence()
    {
        var root = Directory.CreateTempSubdirectory("lantanix-pair-").FullName;
        int portA = FreePort(), portB = FreePort();
        var primary = await StartAsync(Path.Combine(root, "a"), PlayoutHostRole.Primary, portA, portB);
        var reserve = await StartAsync(Path.Combine(root, "b"), PlayoutHostRole.Standby, portB, portA);
        try
        {
            // Both hosts run on the unactivated program's Free grant: the 1+1 switch is refused on
            // either side before it reaches the peer, and no channel leaves its host.
            foreach (var host in new[] { reserve, primary })
            {
                var over = await Assert.ThrowsAsync<PlayoutHostCommandException>(() => host.Client.SwitchToStandbyAsync(new SwitchPlayoutToStandbyRequest([], RequirePeer: false)));
                var back = await Assert.ThrowsAsync<PlayoutHostCommandException>(() => host.Client.ReturnToPrimaryAsync(new ReturnPlayoutToPrimaryRequest([])));
                Assert.Equal(("entitlement.free.redundancy", "entitlement.free.redundancy"), (over.Code, back.Code));
            }
        }
        finally
        {
            await StopAsync(reserve);
            await StopAsync(primary);
        }
    }
}
