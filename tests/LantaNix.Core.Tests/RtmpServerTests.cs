/*
 * Locates nginx, prepares its runtime folder in a TempDir and runs it through RtmpService with the
 * Windows process and job managers, on a free loopback port. The first test publishes a generated
 * video with ffmpeg and polls ffprobe until a video stream shows up. It then checks that Stop ends
 * the process named in the pid file and frees the port. The second test kills the server through
 * its pid file until the restarts stop, then checks that Start brings it back.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LantaNix.Core.Services;
using LantaNix.Platform.Windows;

namespace LantaNix.Core.Tests;

public class RtmpServerTests
{
    [Fact]
    public async Task The_rtmp_server_takes_a_published_stream_and_stops()
    {
        using var dir = new TempDir();
        var executable = NginxLocator.Locate(dir.Path);
        Assert.NotNull(executable);
        // The working directory is the nginx folder inside the TempDir; it holds conf/nginx.conf
        // and, while the server runs, logs/nginx.pid.
        var runtime = NginxLocator.PrepareRuntime(executable, dir.Path, AppContext.BaseDirectory);
        Assert.Equal(dir.File("nginx"), runtime.WorkingDirectory);
        // The shipped settings, moved from port 1935 to a free loopback port.
        var conf = Path.Combine(runtime.WorkingDirectory, "conf", "nginx.conf");
        var port = Loopback.FreePort();
        // The replacement matches the exact listen line, so the shipped config must contain it
        // verbatim for the port to change.
        File.WriteAllText(conf, File.ReadAllText(conf).Replace("listen 127.0.0.1:1935;", $"listen 127.0.0.1:{port};"));
        using var logger = new LoggerService(new EventBus(), dir.File("logs"));
        using var rtmp = new RtmpService(runtime.ExecutablePath, new WindowsProcessManager(dir.Path), new WindowsJobManager(),
            logger, runtime.WorkingDirectory, runtime.UseManagedCryptoEnvironment, dir.Path);

        rtmp.Start();
        Assert.Equal("active", rtmp.Status);
        var url = $"rtmp://127.0.0.1:{port}/live/test";
        // A 30-second 160x120 test pattern at 10 frames per second, without audio, sent in real
        // time with -re as FLV, so the stream stays live while ffprobe polls.
        using var publisher = Run("ffmpeg", "-hide_banner -loglevel error -re -f lavfi -i testsrc=size=160x120:rate=10 -an -t 30 -f flv " + url);
        string streams = "";
        // Up to 20 probes half a second apart; the loop ends as soon as ffprobe lists a video
        // stream.
        for (var i = 0; i < 20 && !streams.Contains("video"); i++)
        {
            await Task.Delay(500);
            using var probe = Run("ffprobe", "-v error -rw_timeout 5000000 -show_entries stream=codec_type -of csv=p=0 " + url);
            streams = await probe.StandardOutput.ReadToEndAsync();
            // A probe still running after ten seconds is killed so that the loop can continue.
            if (!probe.WaitForExit(10000)) probe.Kill();
        }
        publisher.Kill();
        // The pid is read while the server still runs, so the test can check afterwards that this
        // process is gone.
        var pid = int.Parse(File.ReadAllText(Path.Combine(runtime.WorkingDirectory, "logs", "nginx.pid")).Trim());
        rtmp.Stop();

        // With audio disabled by -an, the single line "video" means that the stream carried only
        // the video track.
        Assert.Equal("video", streams.Trim());
        Assert.Equal("stopped", rtmp.Status);
        // GetProcessById throws ArgumentException when no process has the id, which shows that the
        // process ended.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        // A refused connection shows that nothing listens on the port any more.
        Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
    }

    [Fact]
    public async Task Start_runs_the_server_again_after_repeated_crashes_stopped_its_restarts()
    {
        using var dir = new TempDir();
        var executable = NginxLocator.Locate(dir.Path);
        Assert.NotNull(executable);
        var runtime = NginxLocator.PrepareRuntime(executable, dir.Path, AppContext.BaseDirectory);
        var conf = Path.Combine(runtime.WorkingDirectory, "conf", "nginx.conf");
        var port = Loopback.FreePort();
        File.WriteAllText(conf, File.ReadAllText(conf).Replace("listen 127.0.0.1:1935;", $"listen 127.0.0.1:{port};"));
        var pidFile = Path.Combine(runtime.WorkingDirectory, "logs", "nginx.pid");
        using var logger = new LoggerService(new EventBus(), dir.File("logs"));
        using var rtmp = new RtmpService(runtime.ExecutablePath, new WindowsProcessManager(dir.Path), new WindowsJobManager(),
            logger, runtime.WorkingDirectory, runtime.UseManagedCryptoEnvironment, dir.Path);

        rtmp.Start();
        // The health check restarts nginx three times; the fourth crash within a minute stops it.
        for (var crash = 1; crash <= 4; crash++)
        {
            var pid = 0;
            // Waits up to ten seconds (40 × 250 ms) for a readable pid; a missing or partly
            // written file leaves pid at 0 and the loop retries.
            for (var i = 0; i < 40 && pid == 0; i++)
            {
                if (!File.Exists(pidFile) || !int.TryParse(File.ReadAllText(pidFile).Trim(), out pid))
                    await Task.Delay(250);
            }
            Process.GetProcessById(pid).Kill(entireProcessTree: true);
            // Deleting the file lets the next wait recognise a restart by the file appearing
            // again.
            File.Delete(pidFile);
            // After crashes one to three the wait ends when a new pid file appears; after the
            // fourth it ends when Status turns stopped. Each wait lasts at most 15 seconds.
            for (var i = 0; i < 60 && (crash < 4 ? !File.Exists(pidFile) : rtmp.Status != "stopped"); i++)
                await Task.Delay(250);
        }
        Assert.Equal("stopped", rtmp.Status);

        // Start must work from the stopped state left by the crash limit, not only on a fresh
        // service.
        rtmp.Start();

        Assert.Equal("active", rtmp.Status);
        rtmp.Stop();
    }

    private static Process Run(string program, string arguments) =>
        Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, UseShellExecute = false })!;
}
