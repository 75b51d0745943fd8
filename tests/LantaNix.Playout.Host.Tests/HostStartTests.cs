using System.IO.Pipes;
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Host;

namespace LantaNix.Playout.Host.Tests;

public class HostStartTests
{
    [Fact]
    public async Task The_host_starts_on_a_new_data_folder_serves_its_pipe_and_stops()
    {
        var root = Directory.CreateTempSubdirectory("lantanix-host-").FullName;
        var pipe = "lantanix-test-" + Guid.NewGuid().ToString("N")[..8];
        var options = HostOptions.Parse(["--data", Path.Combine(root, "data"), "--pipe", pipe,
            "--runtime", MediaRuntimeTests.CreateRuntime(Path.Combine(root, "runtime")), "--encoder-probe-seconds", "30"]);
        Directory.CreateDirectory(options.DataDirectory);
        using var shutdown = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var snapshots = new HostSnapshotStore("test-host", HostLogging.LogDirectory(options.DataDirectory));
        var coordinator = new HostCoordinator(options, snapshots, new DiagnosticMarkerWriter(options.DiagnosticMarkerPath),
            HostLogging.CreateBootstrap(), shutdown.Cancel);
        var run = coordinator.RunAsync(shutdown.Token);

        await using (var client = new PlayoutHostClient(pipe))
        {
            await client.ConnectAsync("host-test", "1", TimeSpan.FromSeconds(30));
            Assert.True(client.Handshake!.CommandsAccepted);
            var snapshot = await client.GetSnapshotAsync();
            for (var attempt = 0; attempt < 600 && snapshot.State != HostOperationalState.Ready; attempt++)
            {
                await Task.Delay(100);
                snapshot = await client.GetSnapshotAsync();
            }
            Assert.True(snapshot.DatabaseReady && snapshot.MediaRuntimeVerified);
            var workspace = await client.GetWorkspaceAsync();
            Assert.Empty(workspace.Channels);
            Assert.True(File.Exists(options.DatabasePath));
        }

        // A raw second connection: a request of another protocol version is refused, and a free
        // edition is refused the redundancy commands before they run.
        await using (var raw = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await raw.ConnectAsync(30_000);
            var json = PlayoutContractsJsonContext.Default;
            async Task<IpcResponseEnvelope> SendAsync(IpcRequestKind kind, int version, JsonElement payload)
            {
                await IpcFrameCodec.WriteAsync(raw, new IpcRequestEnvelope(Guid.NewGuid().ToString("N"), version, kind, payload), json.IpcRequestEnvelope, CancellationToken.None);
                return (await IpcFrameCodec.ReadAsync(raw, json.IpcResponseEnvelope, CancellationToken.None))!;
            }
            var free = new HostHandshakeRequest("host-test", "1", PlayoutProtocol.CurrentVersion, PlayoutProtocol.CurrentVersion,
                new PlayoutEntitlementGrant("Active", 1, false, "Free"));
            Assert.True((await SendAsync(IpcRequestKind.Handshake, PlayoutProtocol.CurrentVersion, JsonSerializer.SerializeToElement(free, json.HostHandshakeRequest))).Succeeded);
            var empty = JsonDocument.Parse("{}").RootElement;
            Assert.Equal("ipc.request.unsupported", (await SendAsync(IpcRequestKind.GetWorkspace, PlayoutProtocol.CurrentVersion + 1, empty)).Code);
            Assert.Equal(FreeEditionPolicy.Redundancy, (await SendAsync(IpcRequestKind.switchToStandby, PlayoutProtocol.CurrentVersion, empty)).Code);
            Assert.True((await SendAsync(IpcRequestKind.GetWorkspace, PlayoutProtocol.CurrentVersion, empty)).Succeeded);
        }

        shutdown.Cancel();
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(60)));
    }
}
