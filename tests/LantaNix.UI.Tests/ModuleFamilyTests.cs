/*
 * Runs whole module families end to end. Each test builds its own DesktopModuleHost and feeds it
 * input from processes it starts itself on free loopback ports. It then drives the main view
 * model's start and stop commands, waits with FileGrows until real output bytes appear, and checks
 * the finished files with ffprobe through Probe. Outputs go into the host's data folder, which the
 * host's DisposeAsync deletes after stopping the modules and killing the sources.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using static LantaNix.UI.Tests.DesktopModuleHost;

namespace LantaNix.UI.Tests;

/// <summary>
/// One run a module family, each module added and started through the main view model of the
/// desktop's own services and stopped again; its process is Debian's ffmpeg (or
/// srt-live-transmit), and ffprobe reads what it wrote.
/// </summary>
public class ModuleFamilyTests
{
    [AvaloniaFact]
    public async Task Encoders_radio_and_snapshots_read_the_network_input()
    {
        await using var host = new DesktopModuleHost();
        var vm = host.Vm;
        // Each port comes from a socket bound to port 0 and then closed, so each module reads a
        // separate source.
        var ports = new[] { FreeUdpPort(), FreeUdpPort(), FreeUdpPort() };
        // A pkt_size of 1316 bytes holds seven 188-byte MPEG-TS packets in each datagram.
        foreach (var port in ports) host.StartSource($"udp://127.0.0.1:{port}?pkt_size=1316");

        var hd = host.Add("web transcoder hd", ("InputStreamLink", $"udp://127.0.0.1:{ports[0]}"),
            ("OutputStreamLink720", host.PathOf("720.ts")), ("OutputStreamLink480", host.PathOf("480.ts")), ("OutputStreamLink360", host.PathOf("360.ts")));
        // The 64 and 32 outputs are switched off, so the radio writes only the 128 file.
        var radio = host.Add("web radio", ("InputStreamLink", $"udp://127.0.0.1:{ports[1]}"), ("OutputStreamLink128", host.PathOf("radio.aac")),
            ("EnableStreamLink64", "false"), ("EnableStreamLink32", "false"));
        // A one-second interval makes a picture appear well inside FileGrows' wait.
        var thumbnail = host.Add("thumbnail", ("InputStreamLink", $"udp://127.0.0.1:{ports[2]}"), ("IntervalSeconds", "1"),
            ("OutputFolder", host.PathOf("thumbs")));
        await vm.StartAllCommand.ExecuteAsync(null);
        // The status is asserted as soon as StartAll returns, before any output exists, so
        // "active" reflects the start and not the arrival of data.
        Assert.All([hd, radio, thumbnail], m => Assert.Equal("active", m.Status));

        // The three waits run together, each up to 45 s. The audio and jpeg thresholds are lower
        // because those files grow far more slowly than video.
        await Task.WhenAll(FileGrows(host.DataPath, "360.ts"), FileGrows(host.DataPath, "radio.aac", 5_000),
            FileGrows(host.PathOf("thumbs"), "*.jpg", 1_000));
        await vm.StopAllCommand.ExecuteAsync(null);
        Assert.All([hd, radio, thumbnail], m => Assert.Equal("stopped", m.Status));
        // The files are probed only after the stop, once the writers have finished. 720.ts is not
        // waited on, yet it is expected to hold both streams because the transcoder writes all
        // three renditions together.
        Assert.Equal("video,audio", Probe(host.PathOf("720.ts")));
        Assert.Equal("audio", Probe(host.PathOf("radio.aac")));
        // Single requires exactly one jpg in the folder even after several one-second intervals,
        // and ffprobe reports a JPEG image as a video stream.
        Assert.Equal("video", Probe(Directory.GetFiles(host.PathOf("thumbs"), "*.jpg").Single()));

        // A relay copies its input to each output.
        await vm.RemoveModuleCommand.ExecuteAsync(thumbnail);
        // This reuses the third source once the thumbnail module that read it is removed. The $$
        // raw string keeps the JSON braces literal, so only the {{ }} parts are interpolated.
        var relay = host.Add("relay", ("InputStreamLink", $"udp://127.0.0.1:{ports[2]}"),
            ("Outputs", $$"""[{"url":"{{host.PathOf("relay-a.ts")}}"},{"url":"{{host.PathOf("relay-b.ts")}}"}]"""));
        await vm.StartModuleCommand.ExecuteAsync(relay);
        await Task.WhenAll(FileGrows(host.DataPath, "relay-a.ts"), FileGrows(host.DataPath, "relay-b.ts"));
        await vm.StopModuleCommand.ExecuteAsync(relay);
        Assert.Equal("video,audio", Probe(host.PathOf("relay-b.ts")));
    }

    [AvaloniaFact]
    public async Task Srt_gateway_hands_the_stream_on_with_srt_live_transmit()
    {
        await using var host = new DesktopModuleHost();
        var vm = host.Vm;
        int srtPort = FreeUdpPort(), udpPort = FreeUdpPort();
        // An srt url with no host listens, so the gateway waits for a caller. The port comes from
        // FreeUdpPort because SRT runs over UDP.
        var gateway = host.Add("srt gateway", ("Engine", "srt-live-transmit"), ("InputUrl", $"srt://:{srtPort}"),
            ("OutputUrl", $"udp://127.0.0.1:{udpPort}"));
        var recorder = host.Add("stream recorder", ("InputStreamLink", $"udp://127.0.0.1:{udpPort}"), ("RecordFolder", host.PathOf("rec")));
        await vm.StartModuleCommand.ExecuteAsync(gateway);
        await vm.StartModuleCommand.ExecuteAsync(recorder);
        // The source is started only after both modules, so the caller connects to a listener that
        // is already up.
        host.StartSource($"srt://127.0.0.1:{srtPort}?mode=caller");

        var pid = vm.GetRunningModule(gateway.Id)!.ProcessId;
        // On Linux the /proc exe link names the binary that is really running, which shows the
        // Engine setting chose srt-live-transmit over ffmpeg.
        Assert.Equal("srt-live-transmit", Path.GetFileName(new FileInfo($"/proc/{pid}/exe").LinkTarget));
        // The recorder names its own files, so the test matches them by pattern.
        var recording = await FileGrows(host.PathOf("rec"), "*.ts");
        await vm.StopAllCommand.ExecuteAsync(null);
        Assert.Equal("video,audio", Probe(recording));
    }

    [AvaloniaFact]
    public async Task Custom_processes_run_their_command_and_a_controlled_one_follows_its_webhook()
    {
        await using var host = new DesktopModuleHost();
        var vm = host.Vm;
        using var webhook = new HttpListener();
        int httpPort = FreeTcpPort();
        webhook.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
        webhook.Start();
        var run = true;
        // Every request gets the current value of run. Setting run to false sends the string "no"
        // rather than true, and the loop ends once the listener stops.
        _ = Task.Run(async () =>
        {
            while (webhook.IsListening)
            {
                var context = await webhook.GetContextAsync();
                var body = System.Text.Encoding.UTF8.GetBytes(run ? "{\"run\":true}" : "{\"run\":\"no\"}");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        // The encoder has no audio input, which is why the custom file probes as "video" only.
        string Encode(string file) => $"-hide_banner -re -f lavfi -i testsrc=size=320x240:rate=25 -t 120 -c:v libx264 -preset ultrafast -f mpegts \"{host.PathOf(file)}\"";

        var custom = host.Add("custom process", ("ProcessingAppPath", "/usr/bin/ffmpeg"), ("ProcessingAppConfig", Encode("custom.ts")));
        // A WebhookFrequency of 1 has the webhook polled often enough for each state change to
        // show within Until's 20 s default.
        var controlled = host.Add("controlled custom process", ("ProcessingAppPath", "/usr/bin/ffmpeg"), ("ProcessingAppConfig", Encode("controlled.ts")),
            ("WebhookServer", $"http://127.0.0.1:{httpPort}/state"), ("WebhookTriggerParam", "run"), ("WebhookFrequency", "1"));
        await vm.StartModuleCommand.ExecuteAsync(custom);
        await vm.StartModuleCommand.ExecuteAsync(controlled);
        await Task.WhenAll(FileGrows(host.DataPath, "custom.ts"), FileGrows(host.DataPath, "controlled.ts"));
        await vm.StopModuleCommand.ExecuteAsync(custom);
        Assert.Equal("video", Probe(host.PathOf("custom.ts")));

        run = false;
        // The stop has to come from the webhook answer alone, because no stop command is issued
        // here.
        await Until(() => controlled.Status == "stopped", "the webhook to stop the process");
        run = true;
        await Until(() => controlled.Status == "active", "the webhook to start the process again");
        await vm.StopModuleCommand.ExecuteAsync(controlled);
        Assert.Equal("stopped", controlled.Status);
        webhook.Stop();
    }

    /// <summary>Screen capture grabs the X display the program runs on (here an Xvfb of the test's own).</summary>
    [AvaloniaFact]
    public async Task Screen_capture_grabs_the_display()
    {
        // The test picks the first display from 140 to 199 that has neither a lock file nor a
        // socket, so it avoids X servers that are already running.
        int display = Enumerable.Range(140, 60).First(n => !File.Exists($"/tmp/.X{n}-lock") && !File.Exists($"/tmp/.X11-unix/X{n}"));
        using var xvfb = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/Xvfb", $":{display} -screen 0 320x240x24 -nolisten tcp")
            { RedirectStandardError = true })!;
        // DISPLAY is process-wide, so its old value is kept for the finally block and restored
        // even when an assertion fails.
        var previous = Environment.GetEnvironmentVariable("DISPLAY");
        try
        {
            // DISPLAY is set only once the server's socket exists, so the capture cannot start
            // against a display that is not listening yet.
            await Until(() => File.Exists($"/tmp/.X11-unix/X{display}"), "Xvfb");
            Environment.SetEnvironmentVariable("DISPLAY", $":{display}");
            await using var host = new DesktopModuleHost();
            var capture = host.Add("screen capture", ("OutputUrl", host.PathOf("screen.ts")), ("Framerate", "25"));
            await host.Vm.StartModuleCommand.ExecuteAsync(capture);
            // A frame rate above zero on the card shows that frames are really being grabbed.
            await Until(() => capture.CurrentFps > 0, "the frame rate on the card");
            await host.Vm.StopModuleCommand.ExecuteAsync(capture);
            Assert.Equal("video", Probe(host.PathOf("screen.ts")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DISPLAY", previous);
            xvfb.Kill();
        }
    }

    /// <summary>
    /// Port 0 lets the system pick a free port, and the listener is stopped so that HttpListener
    /// can bind the same port.
    /// </summary>
    private static int FreeTcpPort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
