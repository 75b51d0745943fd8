using System.Diagnostics;
using LantaNix.Core.Abstractions.Platform;

namespace LantaNix.Modules.Tests;

/// <summary>
/// Each module type started through the registry, as the desktop starts it, from the config keys
/// its view writes; the command line is the one handed to the process manager.
/// </summary>
public class CommandLineTests : IDisposable
{
    private readonly ModuleHost _host = new();

    public void Dispose() => Directory.Delete(_host.Root, true);

    private async Task<ProcessStartOptions> Launch(string type, Dictionary<string, string> config)
        => await _host.LaunchAsync(type, config) ?? throw new Xunit.Sdk.XunitException(type + " started no process");

    [Fact]
    public void Registrars_register_every_module_type()
    {
        var keys = _host.Registry.GetAll().Select(definition => definition.TypeKey).Order().ToArray();
        Assert.Equal(new[] { "controlled custom process", "custom process", "group", "input directshow", "relay", "screen capture",
            "srt gateway", "stream recorder", "thumbnail", "transcoder", "web radio", "web transcoder hd", "webcam transcoder 720p" }, keys);
    }

    [Fact]
    public async Task Transcoders_encode_each_output_from_the_model()
    {
        var transcoder = await Launch("transcoder", new()
        {
            ["InputStreamLink"] = "/media/in.ts",
            ["Profiles"] = """[{"id":"a","name":"HD","url":"/media/out.ts","resolution":"1280x720"},{"id":"b","url":"udp://127.0.0.1:5000","videoCodec":"copy"},{"id":"c","url":"/media/off.ts","enabled":false}]"""
        });
        Assert.Equal("/usr/bin/ffmpeg", transcoder.FileName);
        Assert.StartsWith("-hide_banner -i \"/media/in.ts\" -filter_complex \"[0:v]scale=", transcoder.Arguments);
        Assert.Contains("-map \"[out0]\" -map \"0:a:0?\" -c:v libx264 -preset:v veryfast -pix_fmt yuv420p -tune zerolatency -b:v 3000k -maxrate 3000k -bufsize 6000k -g 50", transcoder.Arguments);
        Assert.Contains("-f mpegts \"/media/out.ts\"", transcoder.Arguments);
        Assert.Contains("-map 0:v:0 -map \"0:a:0?\" -c:v copy -c:a aac -b:a 128k -f mpegts \"udp://127.0.0.1:5000\"", transcoder.Arguments);
        Assert.DoesNotContain("off.ts", transcoder.Arguments);

        var hd = await Launch("web transcoder hd", new()
        {
            ["InputStreamLink"] = "srt://127.0.0.1:9000", ["OutputStreamLink720"] = "/media/720.ts",
            ["OutputStreamLink480"] = "/media/480.ts", ["OutputStreamLink360"] = "rtmp://127.0.0.1/live/360"
        });
        Assert.StartsWith("-hide_banner -i \"srt://127.0.0.1:9000?latency=1000000\" -filter_complex", hd.Arguments);
        Assert.Contains("split=3[out1][link2][link3]", hd.Arguments);
        Assert.Contains("-b:v 1500k", hd.Arguments);
        Assert.EndsWith("-f flv -flvflags no_duration_filesize \"rtmp://127.0.0.1/live/360\"", hd.Arguments);

        var webcam = await Launch("webcam transcoder 720p", new()
        {
            ["CameraRtspLink"] = "127.0.0.1", ["CameraType"] = "Hikvision", ["CameraUsername"] = "admin",
            ["CameraPassword"] = "p@ss", ["CameraChannel"] = "2", ["OutputStreamLink"] = "udp://127.0.0.1:5001"
        });
        Assert.Equal("-hide_banner -rtsp_transport tcp -timeout 5000000 -i \"rtsp://admin:p%40ss@127.0.0.1/Streaming/Channels/201\" " +
            "-map 0:v:0 -vf \"scale=1280:720\" -map 0:a:0? -c:v libx264 -preset:v fast -pix_fmt yuv420p -tune zerolatency " +
            "-b:v 2500k -maxrate 2500k -bufsize 5000k -c:a aac -b:a 128k -ar 44100 -f mpegts \"udp://127.0.0.1:5001\"", webcam.Arguments);
    }

    [Fact]
    public async Task Audio_copy_and_snapshot_modules_build_their_outputs()
    {
        var radio = await Launch("web radio", new()
        {
            ["InputStreamLink"] = "http://127.0.0.1:8000/in", ["OutputStreamLink128"] = "https://127.0.0.1:8001/r128",
            ["OutputStreamType"] = "Icecast", ["EnableStreamLink64"] = "false", ["OutputStreamLink64"] = "http://127.0.0.1:8001/r64"
        });
        Assert.Equal("-hide_banner -i \"http://127.0.0.1:8000/in\" -vn -map 0:a:0 -c:a aac -b:a 128k -tls 1 -content_type audio/aac -f adts \"icecast://127.0.0.1:8001/r128\"", radio.Arguments);

        var recorder = await Launch("stream recorder", new() { ["InputStreamLink"] = "udp://127.0.0.1:5000", ["RecordFolder"] = "/rec", ["SegmentTime"] = "600" });
        Assert.Matches("^-hide_banner -i \"udp://127\\.0\\.0\\.1:5000\\?fifo_size=1000000&overrun_nonfatal=1&buffer_size=2097152\" -map 0 -c copy -f segment -segment_time 600 -strftime 1 -reset_timestamps 1 \"/rec/[0-9a-f]{32}_%Y-%m-%d_%H-%M-%S\\.ts\"$", recorder.Arguments);

        var thumbnail = await Launch("thumbnail", new() { ["InputStreamLink"] = "/media/in.ts", ["IntervalSeconds"] = "30", ["Width"] = "640", ["OutputFolder"] = "/th" });
        Assert.Matches("^-hide_banner -i \"/media/in\\.ts\" -vf \"fps=1/30,scale=640:-2\" -update 1 -y \"/th/[0-9a-f]{32}\\.jpg\"$", thumbnail.Arguments);

        var relay = await Launch("relay", new() { ["InputStreamLink"] = "rtmp://127.0.0.1/live/in", ["Outputs"] = """[{"url":"rtmp://127.0.0.1/live/a"},{"url":"srt://127.0.0.1:9001"}]""" });
        Assert.EndsWith("-f tee \"[f=flv:onfail=ignore:flvflags=no_duration_filesize]rtmp://127.0.0.1/live/a|[f=mpegts:onfail=ignore]srt://127.0.0.1:9001\"", relay.Arguments);
    }

    [Fact]
    public async Task Capture_modules_grab_the_linux_devices()
    {
        var screen = await Launch("screen capture", new() { ["OutputUrl"] = "rtmp://127.0.0.1/live/screen", ["Framerate"] = "30" });
        Assert.StartsWith("-hide_banner -f x11grab -framerate 30 -i \":0.0\" -map 0:v:0 -c:v libx264", screen.Arguments);
        Assert.EndsWith("-g 50 -keyint_min 50 -f flv -flvflags no_duration_filesize \"rtmp://127.0.0.1/live/screen\"", screen.Arguments);

        var device = await Launch("input directshow", new() { ["VideoDevice"] = "/dev/video0", ["AudioDevice"] = "hw:0", ["StreamOutput"] = "udp://127.0.0.1:5000" });
        Assert.Equal("-hide_banner -rtbufsize 10000k -thread_queue_size 1024 -f v4l2 -i \"/dev/video0\" -thread_queue_size 1024 -f alsa -i \"hw:0\" " +
            "-map 0:v:0 -map 1:a:0 -c:v libx264 -preset:v ultrafast -pix_fmt yuv420p -tune zerolatency -b:v 4000k -maxrate 4000k -bufsize 8000k " +
            "-c:a aac -b:a 128k -f mpegts \"udp://127.0.0.1:5000\"", device.Arguments);
    }

    [Fact]
    public async Task Srt_gateway_builds_for_either_engine()
    {
        var slt = await Launch("srt gateway", new() { ["InputUrl"] = "srt://:9000", ["OutputUrl"] = "srt://127.0.0.1:9001", ["Engine"] = "srt-live-transmit", ["Passphrase"] = "0123456789ab" });
        Assert.Equal("/usr/bin/srt-live-transmit", slt.FileName);
        Assert.Equal("\"srt://:9000?mode=listener&latency=120&passphrase=0123456789ab&pbkeylen=16\" \"srt://127.0.0.1:9001?mode=caller&latency=120&passphrase=0123456789ab&pbkeylen=16\"", slt.Arguments);

        var ffmpeg = await Launch("srt gateway", new() { ["InputUrl"] = "srt://:9000", ["OutputUrl"] = "udp://127.0.0.1:9001" });
        Assert.Equal("-hide_banner -i \"srt://:9000?mode=listener&latency=120000\" -map 0 -c copy -f mpegts \"udp://127.0.0.1:9001\"", ffmpeg.Arguments);
    }

    [Fact]
    public async Task Custom_processes_run_their_app_and_a_group_runs_nothing()
    {
        foreach (var type in new[] { "custom process", "controlled custom process" })
        {
            var run = await Launch(type, new() { ["ProcessingAppPath"] = "/bin/sleep", ["ProcessingAppConfig"] = "30" });
            Assert.Equal(("/bin/sleep", "30"), (run.FileName, run.Arguments));
        }
        Assert.Null(await _host.LaunchAsync("group", new Dictionary<string, string>()));
    }

    /// <summary>A module rebuilt from the data its Serialize wrote launches what the original launched.</summary>
    [Fact]
    public async Task Modules_rebuilt_from_their_saved_data_launch_the_same_command()
    {
        var cases = new (string Type, Dictionary<string, string> Config)[]
        {
            ("custom process", new() { ["ProcessingAppPath"] = "/bin/sleep", ["ProcessingAppConfig"] = "30" }),
            ("controlled custom process", new() { ["ProcessingAppPath"] = "/bin/sleep", ["ProcessingAppConfig"] = "30" }),
            ("transcoder", new() { ["InputStreamLink"] = "/media/in.ts", ["Profiles"] = """[{"id":"a","url":"/media/out.ts","resolution":"1280x720"}]""" }),
            ("web transcoder hd", new() { ["InputStreamLink"] = "srt://127.0.0.1:9000", ["OutputStreamLink720"] = "/media/720.ts" }),
            ("webcam transcoder 720p", new() { ["CameraRtspLink"] = "127.0.0.1", ["CameraType"] = "Hikvision", ["CameraChannel"] = "2", ["OutputStreamLink"] = "udp://127.0.0.1:5001" }),
            ("web radio", new() { ["InputStreamLink"] = "http://127.0.0.1:8000/in", ["OutputStreamLink128"] = "http://127.0.0.1:8001/r128" }),
            ("stream recorder", new() { ["InputStreamLink"] = "udp://127.0.0.1:5000", ["RecordFolder"] = "/rec", ["SegmentTime"] = "600", ["OutputFormat"] = "mkv" }),
            ("thumbnail", new() { ["InputStreamLink"] = "/media/in.ts", ["IntervalSeconds"] = "30", ["Width"] = "640", ["OutputFolder"] = "/th" }),
            ("relay", new() { ["InputStreamLink"] = "rtmp://127.0.0.1/live/in", ["Outputs"] = """[{"url":"rtmp://127.0.0.1/live/a"}]""" }),
            ("screen capture", new() { ["OutputUrl"] = "rtmp://127.0.0.1/live/screen", ["Framerate"] = "30" }),
            ("input directshow", new() { ["VideoDevice"] = "/dev/video0", ["StreamOutput"] = "udp://127.0.0.1:5000" }),
            ("srt gateway", new() { ["InputUrl"] = "srt://:9000", ["OutputUrl"] = "udp://127.0.0.1:9001" }),
        };
        foreach (var (type, config) in cases)
        {
            var savedModel = ModuleHost.NewModel(type, config);
            var saved = _host.Registry.CreateModule(type, savedModel);
            var rebuiltModel = ModuleHost.NewModel(type);
            rebuiltModel.Id = savedModel.Id;
            var rebuilt = _host.Registry.CreateModule(type, rebuiltModel, saved.Serialize());

            var launched = new List<string>();
            foreach (var module in new[] { saved, rebuilt })
            {
                await module.StartAsync();
                var start = _host.Processes.Starts[^1];
                launched.Add(start.FileName + " " + start.Arguments);
                await module.StopAsync();
                (module as IDisposable)?.Dispose();
            }
            Assert.True(launched[0] == launched[1], $"{type}: {launched[0]} <> {launched[1]}");
        }
    }

    /// <summary>The generated command lines run as they are on Debian's ffmpeg.</summary>
    [Fact]
    public async Task Generated_command_lines_run_on_ffmpeg()
    {
        var dir = _host.Root;
        var input = Path.Combine(dir, "in.ts");
        Assert.Equal(0, await RunAsync("/usr/bin/ffmpeg", $"-hide_banner -v error -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine -t 2 -c:v libx264 -c:a aac -f mpegts \"{input}\""));

        var transcoder = await Launch("transcoder", new()
        {
            ["InputStreamLink"] = input, ["InputStreamType"] = "File",
            ["Profiles"] = $$"""[{"id":"a","url":"{{Path.Combine(dir, "hd.ts")}}","resolution":"1280x720"},{"id":"b","url":"{{Path.Combine(dir, "copy.mkv")}}","videoCodec":"copy"}]"""
        });
        var thumbnail = await Launch("thumbnail", new() { ["InputStreamLink"] = input, ["InputStreamType"] = "File", ["IntervalSeconds"] = "1", ["OutputFolder"] = dir });
        foreach (var run in new[] { transcoder, thumbnail })
            Assert.Equal(0, await RunAsync(run.FileName, run.Arguments));
        Assert.All(new[] { "hd.ts", "copy.mkv" }, name => Assert.True(new FileInfo(Path.Combine(dir, name)).Length > 0, name));
        Assert.Single(Directory.GetFiles(dir, "*.jpg"));
    }

    private static async Task<int> RunAsync(string exe, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardError = true, RedirectStandardInput = true })!;
        var stderr = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(timeout.Token);
        if (process.ExitCode != 0) Console.Error.WriteLine(await stderr);
        return process.ExitCode;
    }
}
