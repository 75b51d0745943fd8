/*
 * End-to-end tests that run a real HostCoordinator on a temporary data folder and a unique named
 * pipe, and drive it through PlayoutHostClient. Each test polls the snapshot until the host
 * reports Ready, then cancels the shutdown token and expects RunAsync to finish with exit code 0.
 * The first test checks startup on an empty folder and that the pipe keeps serving after clients
 * that connect and leave at once. The second ingests a clip made by ffmpeg at 30000/1001 fps and
 * checks the frame count of the placement a schedule rule produces.
 */
using System.Diagnostics;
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
        // Eight hex characters of a new GUID give each run its own pipe name.
        var pipe = "lantanix-test-" + Guid.NewGuid().ToString("N")[..8];
        var options = HostOptions.Parse(["--data", Path.Combine(root, "data"), "--pipe", pipe,
            "--runtime", MediaRuntimeTests.CreateRuntime(Path.Combine(root, "runtime")), "--encoder-probe-seconds", "30"]);
        Directory.CreateDirectory(options.DataDirectory); // as Program does before the coordinator runs
        // The token also cancels itself after three minutes, which bounds a run that hangs.
        using var shutdown = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var snapshots = new HostSnapshotStore("test-host", HostLogging.LogDirectory(options.DataDirectory));
        var coordinator = new HostCoordinator(options, snapshots, new DiagnosticMarkerWriter(options.DiagnosticMarkerPath),
            HostLogging.CreateBootstrap(), shutdown.Cancel);
        // RunAsync is not awaited here: the host keeps running while the client connects.
        var run = coordinator.RunAsync(shutdown.Token);

        await using (var client = new PlayoutHostClient(pipe))
        {
            await client.ConnectAsync("host-test", "1", TimeSpan.FromSeconds(30));
            Assert.True(client.Handshake!.CommandsAccepted);
            var snapshot = await client.GetSnapshotAsync();
            // Polls up to 600 times at 100 ms, about a minute, until the host reports Ready.
            for (var attempt = 0; attempt < 600 && snapshot.State != HostOperationalState.Ready; attempt++)
            {
                await Task.Delay(100);
                snapshot = await client.GetSnapshotAsync();
            }
            var workspace = await client.GetWorkspaceAsync();
            // A new data folder has no channels, and its database file exists by now.
            Assert.Empty(workspace.Channels);
            Assert.True(File.Exists(options.DatabasePath));
        }

        // With no client attached, one that connects and leaves at once (the desktop launcher's probe) leaves the
        // pipe serving the client right behind it.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            // The raw pipe connection is disposed straight away, without a handshake, twenty times
            // in a row.
            using (var probe = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous))
                await probe.ConnectAsync(5000);
            await using var next = new PlayoutHostClient(pipe);
            await next.ConnectAsync("host-test", "1", TimeSpan.FromSeconds(30));
        }

        shutdown.Cancel();
        // Cancelling must end the run with exit code 0 within 60 seconds.
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(60)));
    }

    [Fact]
    public async Task Rule_placements_measure_clips_at_the_channels_fractional_frame_rate()
    {
        var root = Directory.CreateTempSubdirectory("lantanix-host-").FullName;
        var pipe = "lantanix-test-" + Guid.NewGuid().ToString("N")[..8];
        var options = HostOptions.Parse(["--data", Path.Combine(root, "data"), "--pipe", pipe,
            "--runtime", MediaRuntimeTests.CreateRuntime(Path.Combine(root, "runtime"))]);
        Directory.CreateDirectory(options.DataDirectory);
        using var shutdown = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var coordinator = new HostCoordinator(options, new HostSnapshotStore("test-host", HostLogging.LogDirectory(options.DataDirectory)),
            new DiagnosticMarkerWriter(options.DiagnosticMarkerPath), HostLogging.CreateBootstrap(), shutdown.Cancel);
        var run = coordinator.RunAsync(shutdown.Token);

        // A 200 s clip: 5994 frames at 30000/1001, where a rate rounded to 30 would count 6000.
        var clip = Path.Combine(options.DataDirectory, "clip.mp4");
        // Uses the system ffmpeg to make a 200 s test pattern with sine audio; -shortest stops at
        // the shorter stream.
        using (var ffmpeg = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", ["-v", "error", "-f", "lavfi", "-i",
            "testsrc=size=320x180:rate=30000/1001:duration=200", "-f", "lavfi", "-i", "sine=duration=200",
            "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", "-shortest", clip]))!)
            await ffmpeg.WaitForExitAsync();

        await using (var client = new PlayoutHostClient(pipe))
        {
            // The entitlement grant allows one channel.
            await client.ConnectAsync("host-test", "1", TimeSpan.FromSeconds(30), new PlayoutEntitlementGrant("Active", 1, true, "Free"));
            for (var i = 0; i < 600 && (await client.GetSnapshotAsync()).State != HostOperationalState.Ready; i++) await Task.Delay(100);
            // A UTC channel in 1080p29.97 whose broadcast day starts at 00:00.
            var channel = (await client.CreateChannelAsync(new("News", null!, "UTC", "00:00", "1080p29.97"))).Channel;
            var job = Assert.Single((await client.EnqueueMediaFilesAsync(new([clip]))).Jobs);
            string? revision = null;
            // Polls the library for about a minute until the ingest job completes and exposes its
            // revision id.
            for (var i = 0; i < 600 && revision is null; i++)
            {
                await Task.Delay(100);
                revision = (await client.GetMediaLibraryAsync(new(""))).IngestJobs.FirstOrDefault(item => item.Id == job.Id && item.State == "Completed")?.RevisionId;
            }
            Assert.NotNull(revision);
            const string date = "2030-01-07";
            await client.CreateScheduleAsync(new(channel.Id, date));
            // A single-revision rule active on all seven weekdays, starting at 06:00.
            await client.SaveScheduleRuleAsync(new(new PlayoutScheduleRuleDto("rule-morning", channel.Id, "Morning", "Slot", true, [revision],
                null!, null!, [0, 1, 2, 3, 4, 5, 6], "06:00:00", false, 0, true, 0, 1, 0, 0), null));

            var generated = await client.GenerateScheduleAsync(new(channel.Id, date, false, 0));

            // 200 × 30000 / 1001 is about 5994 frames; the range allows a frame or two of encoder
            // length while still excluding the 6000 a rate rounded to 30 would give.
            Assert.InRange(Assert.Single(generated.Placements).DurationFrames, 5993, 5996);
        }

        shutdown.Cancel();
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(60)));
    }
}
