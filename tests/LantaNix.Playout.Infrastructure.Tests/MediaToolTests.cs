/*
 * Exercises the ffprobe-based media probe and the bundled media-runtime verifier against the
 * system ffmpeg and ffprobe, in a temporary folder that is deleted on dispose. The probe test uses
 * ffmpeg's lavfi test sources to build a one-second 320x180, 25 fps clip with H.264 video and
 * stereo AAC audio. It checks the reported metadata, then two failure kinds: a missing file and a
 * 64-byte JSON limit. The verifier test copies both tools into the folder and writes a manifest of
 * their SHA-256 hashes and versions. It expects the missing, accepted and altered outcomes in that
 * order.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Infrastructure.Media;

namespace LantaNix.Playout.Infrastructure.Tests;

public sealed class MediaToolTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("playout-media-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Runs the tool with -version and returns the third space-separated word of the first output
    /// line; for a line of the form "ffprobe version X ..." that is X, and a line with fewer than
    /// three words throws.
    /// </summary>
    private static string Version(string tool)
    {
        using var process = Process.Start(new ProcessStartInfo(tool, "-hide_banner -version") { RedirectStandardOutput = true })!;
        var line = process.StandardOutput.ReadLine()!;
        process.WaitForExit();
        return line.Split(' ')[2];
    }

    [Fact]
    public async Task Ffprobe_reports_the_streams_of_a_real_file_and_missing_files_as_unavailable()
    {
        var clip = Path.Combine(_folder, "clip.mkv");
        using (var make = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg",
            $"-nostdin -v error -f lavfi -i testsrc=size=320x180:rate=25 -f lavfi -i sine=sample_rate=48000 -t 1 -ac 2 -c:v libx264 -c:a aac \"{clip}\"")!))
            await make!.WaitForExitAsync();
        var probe = new FfprobeMediaProbe("/usr/bin/ffprobe");

        // CountFrames asks for a frame count, so one second at 25 fps is expected to give 25
        // frames.
        var result = await probe.ProbeAsync(new MediaProbeRequest(clip, TimeSpan.FromSeconds(30), CountFrames: true));

        Assert.True(result.Succeeded, result.ErrorMessage);
        var video = Assert.Single(result.Metadata!.VideoStreams);
        Assert.Equal((320, 180, new Rational(25, 1), 25L), (video.Width, video.Height, video.AverageFrameRate, video.FrameCount));
        var audio = Assert.Single(result.Metadata.Streams, stream => stream.Kind == MediaStreamKind.Audio);
        Assert.Equal((48000, 2), (audio.SampleRate, audio.Channels));
        Assert.InRange(result.Metadata.Duration!.Value.TotalSeconds, 0.9, 1.2);

        var missing = await probe.ProbeAsync(new MediaProbeRequest(Path.Combine(_folder, "none.mkv"), TimeSpan.FromSeconds(5)));
        Assert.Equal(MediaProbeFailureKind.SourceUnavailable, missing.FailureKind);
        // The same valid clip must fail as OutputTooLarge when only 64 bytes of JSON are allowed,
        // so the size limit is enforced rather than the output parsed.
        var tooSmall = await probe.ProbeAsync(new MediaProbeRequest(clip, TimeSpan.FromSeconds(30), MaximumJsonBytes: 64));
        Assert.Equal(MediaProbeFailureKind.OutputTooLarge, tooSmall.FailureKind);
    }

    [Fact]
    public async Task The_runtime_verifier_accepts_the_manifested_tools_and_refuses_an_altered_one()
    {
        var files = new List<object>();
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
        {
            var copy = Path.Combine(_folder, tool);
            File.Copy("/usr/bin/" + tool, copy);
            // Owner read, write and execute are set so that both Version and the verifier can run
            // the copies.
            File.SetUnixFileMode(copy, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            files.Add(new { Tool = tool, Path = tool, Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(copy))),
                Version = Version(copy) });
        }
        var verifier = new BundledMediaRuntimeVerifier(_folder);
        // The same verifier instance is asked again after each change to the folder, so each
        // VerifyAsync call is expected to see the folder's current contents.
        Assert.Equal(MediaRuntimeFailureKind.ManifestMissing, (await verifier.VerifyAsync()).FailureKind);

        // Manifest Path values are the bare tool names, resolved against the verifier's folder;
        // the hashes are uppercase hex from Convert.ToHexString.
        await File.WriteAllTextAsync(Path.Combine(_folder, BundledMediaRuntimeVerifier.ManifestFileName), JsonSerializer.Serialize(
            new { SchemaVersion = 1, RuntimeVersion = "debian", SourceUrl = "deb", ArchiveSha256 = "", Files = files }));
        var verified = await verifier.VerifyAsync();
        Assert.True(verified.Succeeded, verified.ErrorMessage);
        Assert.Equal("ffprobe", verified.Runtime!.Ffprobe.Product);

        // Appending bytes changes the copy's SHA-256, so it no longer matches the manifest entry.
        await File.AppendAllTextAsync(Path.Combine(_folder, "ffprobe"), "tampered");
        Assert.Equal(MediaRuntimeFailureKind.HashMismatch, (await verifier.VerifyAsync()).FailureKind);
    }
}
