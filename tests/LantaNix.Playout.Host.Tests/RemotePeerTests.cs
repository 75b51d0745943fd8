/*
 * Tests the rules the playout host applies to requests from a redundancy peer, and the TCP
 * listener a primary opens for a reserve. The first test calls the static gate directly: a null
 * result means the request kind passes, and a non-null one carries the refusal code. The second
 * test stores primary-role redundancy settings on a free loopback port and runs a full
 * HostCoordinator. It then connects as a reserve client until the listener answers with a refusal.
 * Finally it cancels the host and expects exit code 0.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Installation;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host.Tests;

public class RemotePeerTests
{
    /// <summary>
    /// Every envelope gets the same request id, the current protocol version and an empty JSON
    /// object as payload, so the assertions differ from one another only in the request kind.
    /// </summary>
    private static IpcRequestEnvelope Request(IpcRequestKind kind) =>
        new("r1", PlayoutProtocol.CurrentVersion, kind, JsonDocument.Parse("{}").RootElement);

    [Fact]
    public void Across_the_redundancy_link_a_peer_reads_status_drives_channels_and_its_own_steps_but_edits_nothing()
    {
        Assert.Null(PlayoutIpcServer.RefuseRemoteCommand(Request(IpcRequestKind.GetSnapshot)));
        Assert.Null(PlayoutIpcServer.RefuseRemoteCommand(Request(IpcRequestKind.StartChannel)));
        Assert.Equal("redundancy.command.not_allowed", PlayoutIpcServer.RefuseRemoteCommand(Request(IpcRequestKind.CreateChannel))!.Code);
        Assert.Equal("redundancy.command.not_allowed", PlayoutIpcServer.RefuseRemoteCommand(Request(IpcRequestKind.ShutdownHost))!.Code);
        Assert.True(PlayoutIpcServer.IsPeerStep(IpcRequestKind.PeerCommitChannelBinding));
        Assert.True(PlayoutIpcServer.IsPeerStep(IpcRequestKind.ExecuteChannelTransferTargetStep));
        Assert.False(PlayoutIpcServer.IsPeerStep(IpcRequestKind.UpdateChannel));
    }

    [Fact]
    public async Task The_listener_challenges_a_reserve_over_TLS_and_refuses_it_without_a_shared_key()
    {
        var root = Directory.CreateTempSubdirectory("lantanix-peer-").FullName;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Binding to port 0 lets the OS pick an unused port, and the probe is stopped at once so
        // the host can bind that port itself.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var pipe = "lantanix-peer-" + Guid.NewGuid().ToString("N")[..8];
        var options = HostOptions.Parse(["--data", Path.Combine(root, "data"), "--pipe", pipe,
            "--runtime", MediaRuntimeTests.CreateRuntime(Path.Combine(root, "runtime"))]);
        Directory.CreateDirectory(options.DataDirectory);
        await new SqlitePlayoutDatabase(options.DatabasePath).SaveRedundancyAsync(
            new PlayoutRedundancySettings(PlayoutHostRole.Primary, true, "127.0.0.1", port, "", port, false, 900));
        using var shutdown = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var coordinator = new HostCoordinator(options, new HostSnapshotStore("peer-test", HostLogging.LogDirectory(options.DataDirectory)),
            new DiagnosticMarkerWriter(options.DiagnosticMarkerPath), HostLogging.CreateBootstrap(), shutdown.Cancel);
        var run = coordinator.RunAsync(shutdown.Token);

        PlayoutHostCommandException? refused = null;
        // The host may not be listening yet. Socket, timeout and I/O errors are retried after 200
        // ms, up to 100 attempts. Only a PlayoutHostCommandException ends the loop early, and that
        // exception is the refusal being tested.
        for (var attempt = 0; attempt < 100 && refused is null; attempt++)
        {
            await using var reserve = new PlayoutHostClient();
            try
            {
                await reserve.ConnectOverTcpAsync("127.0.0.1", port, "a-shared-key-of-the-pair", "peer-test", "1",
                    TimeSpan.FromSeconds(10), null, CancellationToken.None, Guid.NewGuid().ToString("D"));
            }
            catch (PlayoutHostCommandException error) { refused = error; }
            catch (Exception error) when (error is SocketException or TimeoutException or IOException) { await Task.Delay(200); }
        }

        // Machine-protected secrets exist only on Windows; elsewhere the key cannot be stored at all.
        Assert.Contains(refused?.Code, new[] { "secret.protection_unavailable", "redundancy.key.missing" });
        shutdown.Cancel();
        // Cancelling must let RunAsync finish with exit code 0 within 60 seconds; the token
        // source's own three-minute timeout also bounds the whole test.
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(60)));
    }
}
