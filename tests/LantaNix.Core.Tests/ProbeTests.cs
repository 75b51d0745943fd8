/*
 * Starts with pure parsing checks for the hardware probes, error summaries and probe arguments. It
 * then runs the real ffmpeg at /usr/bin/ffmpeg for the encoder probe, the hardware decode probe
 * and its cache, and a media probe of a two-second clip it generates.
 */
using LantaNix.Core.Services;

namespace LantaNix.Core.Tests;

public class ProbeTests
{
    private const string Ffmpeg = "/usr/bin/ffmpeg";

    [Fact]
    public void Device_lines_from_ffmpeg_logs_are_parsed()
    {
        // Three lines are given, and the third repeats GPU #0 from another encoder instance.
        var nvenc = HardwareVideoDeviceProbe.ParseNvencDevices(
            "[h264_nvenc @ 0x1] GPU #0 - NVIDIA GeForce RTX 2060 [7.5]\n" +
            "[h264_nvenc @ 0x1] GPU #1 - Tesla T4 [7.5]\n" +
            "[h264_nvenc @ 0x2] GPU #0 - NVIDIA GeForce RTX 2060 [7.5]\n");
        // The repeat is dropped, leaving selectors "0" and "1".
        Assert.Equal(["0", "1"], nvenc.Select(d => d.Selector));
        Assert.StartsWith("NVIDIA GeForce RTX 2060", nvenc[0].DisplayName);

        // The device name is the text inside the parentheses, and a line without it gives null.
        Assert.Equal("Intel(R) UHD Graphics 630", HardwareVideoDeviceProbe.ParseD3d11DeviceName(
            "[AVHWDeviceContext @ 0x5] Using device 0 (Intel(R) UHD Graphics 630)."));
        Assert.Null(HardwareVideoDeviceProbe.ParseD3d11DeviceName("Failed to create Direct3D device"));
        // " CUDA " maps to "nvenc", so the input is trimmed and matched regardless of case, while
        // an unknown backend such as "metal" falls to "software".
        Assert.Equal("nvenc", HardwareVideoDeviceProbe.NormalizeBackend(" CUDA "));
        Assert.Equal("software", HardwareVideoDeviceProbe.NormalizeBackend("metal"));
    }

    [Fact]
    public void Probe_errors_name_the_specific_cause()
    {
        // The first line of the log is taken, and the CRLF ending is handled.
        Assert.Equal("Device creation failed: -12.", HardwareDecodeProbe.SummarizeError(
            "Device creation failed: -12.\r\nError opening output file -.\nConversion failed!\n", "fallback"));
        Assert.Equal("fallback", HardwareDecodeProbe.SummarizeError(" \n", "fallback"));
        // A long message is cut to 300 characters.
        Assert.Equal(300, HardwareDecodeProbe.SummarizeError(new string('x', 500), "").Length);

        var vaapi = EncoderProbe.BuildProbeArguments("h264_vaapi", "/dev/dri/renderD128");
        // The device option sits at argument positions 3 and 4.
        Assert.Equal(["-vaapi_device", "/dev/dri/renderD128"], vaapi.Skip(3).Take(2));
        Assert.Contains("format=nv12,hwupload", vaapi);
        // A software encoder gets no device option even when a device is passed.
        Assert.DoesNotContain("-vaapi_device", EncoderProbe.BuildProbeArguments("libx264", "/dev/dri/renderD128"));
    }

    [Fact]
    public async Task Encoders_are_tried_for_real_and_the_verdicts_persist()
    {
        using var dir = new TempDir();
        var probe = new EncoderProbe(dir.Path);

        var results = await probe.ProbeAsync(Ffmpeg, ["libx264", "no_such_encoder"]);

        Assert.True(results["libx264"]);
        Assert.False(results["no_such_encoder"]);
        // A new probe on the same folder reads the stored verdict.
        Assert.True(new EncoderProbe(dir.Path).GetCached("libx264"));
        // A missing ffmpeg yields an empty result rather than false verdicts.
        Assert.Empty(await probe.ProbeAsync(dir.File("missing-ffmpeg"), ["libx264"]));
    }

    [Fact]
    public async Task Hardware_decode_rejects_bad_names_and_caches_a_failed_device()
    {
        using var dir = new TempDir();
        var probe = new HardwareDecodeProbe(dir.Path);

        Assert.True((await probe.ProbeAsync(Ffmpeg, "none")).Available);
        // A name with a shell separator is rejected with this message.
        Assert.Equal("Invalid hardware-decoder name", (await probe.ProbeAsync(Ffmpeg, "cuda;rm")).Error);
        var missing = await probe.ProbeAsync(Ffmpeg, "vaapi", "/dev/dri/no-such-node");

        Assert.False(missing.Available);
        Assert.NotEqual("", missing.Error);
        // The cached failure is found with "VAAPI" for "vaapi" and is keyed by device path as
        // well.
        Assert.False(new HardwareDecodeProbe(dir.Path).GetCached("VAAPI", "/dev/dri/no-such-node")!.Available);
    }

    [Fact]
    public async Task Media_probe_reads_the_streams_and_grabs_a_frame()
    {
        using var dir = new TempDir();
        var clip = dir.File("clip.mp4");
        // Generates a 320x240 H.264 clip with AAC audio, two seconds long, to probe.
        var make = System.Diagnostics.Process.Start(Ffmpeg,
            ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=10", "-f", "lavfi",
             "-i", "sine=frequency=440", "-t", "2", "-c:v", "libx264", "-c:a", "aac", "-y", clip]);
        await make.WaitForExitAsync();
        var media = new MediaProbeService();

        var probe = await media.ProbeAsync(Ffmpeg, clip, TimeSpan.FromSeconds(20));
        var frame = await media.GrabFrameAsync(Ffmpeg, clip, 160, dir.File("frame.jpg"), TimeSpan.FromSeconds(20));
        var missing = await media.ProbeAsync(Ffmpeg, dir.File("absent.mp4"), TimeSpan.FromSeconds(20));

        Assert.True(probe.Ok);
        // The summary takes the form "<width>x<height> <video codec> + <audio codec>".
        Assert.Equal("320x240 h264 + aac", probe.Summary);
        Assert.True(frame.Ok, frame.Error);
        Assert.False(missing.Ok);
        // ffmpeg's own "No such file" text is passed through in Error.
        Assert.Contains("No such file", missing.Error);
    }
}
