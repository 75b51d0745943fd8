using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Host;

namespace LantaNix.Playout.Host.Tests;

public class HostStartTests
{
    /// <summary>The Debian ffmpeg and ffprobe laid out as --runtime expects: the tools and their manifest.</summary>
    private static string CreateRuntime(string directory)
    {
        Directory.CreateDirectory(directory);
        var files = new List<object>();
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
        {
            var path = Path.Combine(directory, tool);
            File.CreateSymbolicLink(path, Path.Combine("/usr/bin", tool));
            using var version = Process.Start(new ProcessStartInfo(path, "-version") { RedirectStandardOutput = true })!;
            var line = version.StandardOutput.ReadLine()!;
            version.WaitForExit();
            files.Add(new { Tool = tool, Path = tool, Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), Version = line });
        }
        File.WriteAllText(Path.Combine(directory, "runtime-manifest.json"), JsonSerializer.Serialize(new
        {
            SchemaVersion = 1, RuntimeVersion = "debian", SourceUrl = "apt:ffmpeg", ArchiveSha256 = "", Files = files,
        }));
        return directory;
    }

    [Fact]
    public async Task The_host_starts_on_a_new_data_folder_serves_its_pipe_and_stops()
    {
        var root = Directory.CreateTempSubdirectory("lantanix-host-").FullName;
        var pipe = "lantanix-test-" + Guid.NewGuid().ToString("N")[..8];
        var options = HostOptions.Parse(["--data", Path.Combine(root, "data"), "--pipe", pipe,
            "--runtime", CreateRuntime(Path.Combine(root, "runtime")), "--encoder-probe-seconds", "30"]);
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
            for (var attempt = 0; attempt < 600 && !snapshot.DatabaseReady; attempt++)
            {
                await Task.Delay(100);
                snapshot = await client.GetSnapshotAsync();
            }
            var workspace = await client.GetWorkspaceAsync();
            Assert.Empty(workspace.Channels);
            Assert.True(File.Exists(options.DatabasePath));
        }

        shutdown.Cancel();
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(60)));
    }
}
