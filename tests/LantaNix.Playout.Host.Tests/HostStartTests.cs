using System.IO.Pipes;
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
        Directory.CreateDirectory(options.DataDirectory); // as Program does before the coordinator runs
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
            var workspace = await client.GetWorkspaceAsync();
            Assert.Empty(workspace.Channels);
            Assert.True(File.Exists(options.DatabasePath));
        }

        // With no client attached, one that connects and leaves at once (the desktop launcher's probe) leaves the
        // pipe serving the client right behind it.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            using (var probe = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous))
                await probe.ConnectAsync(5000);
            await using var next = new PlayoutHostClient(pipe);
            await next.ConnectAsync("host-test", "1", TimeSpan.FromSeconds(30));
        }

        shutdown.Cancel();
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(60)));
    }
}
