/*
 * CreateRuntime builds the media runtime folder the host tests pass as --runtime, and one test
 * checks that the first-air SRT preflight reports a separate issue for each bad setting.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Host;

namespace LantaNix.Playout.Host.Tests;

public class MediaRuntimeTests
{
    /// <summary>Debian's ffmpeg and ffprobe laid out as --runtime expects, with their manifest.</summary>
    internal static string CreateRuntime(string directory)
    {
        // For each tool the entry is a symlink to /usr/bin; the tool's version is the third word
        // of the first line of its -version output.
        Directory.CreateDirectory(directory);
        var files = new List<object>();
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
        {
            var path = Path.Combine(directory, tool);
            File.CreateSymbolicLink(path, Path.Combine("/usr/bin", tool));
            using var version = Process.Start(new ProcessStartInfo(path, "-version") { RedirectStandardOutput = true })!;
            var line = version.StandardOutput.ReadLine()!;
            version.WaitForExit();
            // The file is read through the symlink, so the hash covers the target's bytes, written
            // as uppercase hex.
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            files.Add(new { Tool = tool, Path = tool, Sha256 = hash, Version = line.Split(' ')[2] });
        }
        // The manifest lists both tools under schema version 1.
        File.WriteAllText(Path.Combine(directory, "runtime-manifest.json"), JsonSerializer.Serialize(new
        {
            SchemaVersion = 1, RuntimeVersion = "debian", SourceUrl = "apt:ffmpeg", ArchiveSha256 = "", Files = files,
        }));
        return directory;
    }

    [Fact]
    public async Task The_first_air_srt_check_names_each_bad_side()
    {
        // A valid caller-mode setting with 120 ms latency, from which each side changes one field.
        var good = new PlayoutFirstAirSrtSettings("srt://127.0.0.1:9000", "caller", 120, false);
        // The input uses a udp address and the output has 5 ms latency; with null as the runtime
        // argument, a third issue reports the SRT runtime unavailable, and the issues come in
        // input, output, runtime order.
        var snapshot = await PlayoutFirstAirSrtPreflight.ValidateAsync(new GetPlayoutFirstAirSrtPreflightRequest(
            good with { Address = "udp://127.0.0.1:9000" }, good with { LatencyMilliseconds = 5 }), null, CancellationToken.None);

        Assert.False(snapshot.CanCreate);
        Assert.Equal(["first_air.srt_input_invalid", "first_air.srt_output_invalid", "first_air.srt_runtime_unavailable"],
            snapshot.Issues.Select(issue => issue.Code));
    }
}
