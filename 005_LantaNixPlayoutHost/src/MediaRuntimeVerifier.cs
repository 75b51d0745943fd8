using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

using LantaNix.Playout.Infrastructure.Media;

namespace LantaNix.Playout.Host;

/// <summary>The outcome of verifying the pinned media runtime; Code names the failure.</summary>
internal sealed record MediaRuntimeVerification(
    bool Verified, string? RuntimeVersion, string FfmpegPath, string FfprobePath, string? Code, string? Detail);

/// <summary>
/// Checks the media runtime directory against its runtime-manifest.json: every listed tool must sit
/// inside the directory, hash to its SHA-256 and report its version line on <c>-version</c>.
/// </summary>
internal static class MediaRuntimeVerifier
{
    public const string ManifestName = "runtime-manifest.json";
    public const int ManifestSchemaVersion = 1;

    public static async Task<MediaRuntimeVerification> VerifyAsync(
        string runtimeDirectory, TimeSpan budget, CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(runtimeDirectory);
        var ffmpeg = Path.Combine(root, "ffmpeg");
        var ffprobe = Path.Combine(root, "ffprobe");
        MediaRuntimeVerification Fail(string code, string? detail = null) => new(false, null, ffmpeg, ffprobe, code, detail);

        var manifestPath = Path.Combine(root, ManifestName);
        if (!File.Exists(manifestPath)) return Fail("runtime.manifest.missing");
        RuntimeManifestDto? manifest;
        try
        {
            await using var stream = File.OpenRead(manifestPath);
            manifest = await JsonSerializer.DeserializeAsync(stream, RuntimeJsonContext.Default.RuntimeManifestDto, cancellationToken);
        }
        catch (JsonException) { return Fail("runtime.manifest.malformed"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return Fail("runtime.manifest.unreadable", error.Message); }
        if (manifest?.Files is null || string.IsNullOrWhiteSpace(manifest.RuntimeVersion)) return Fail("runtime.manifest.malformed");
        if (manifest.SchemaVersion != ManifestSchemaVersion) return Fail("runtime.manifest.unsupported");
        var ffmpegEntry = manifest.Files.FirstOrDefault(file => file.Tool == "ffmpeg");
        var ffprobeEntry = manifest.Files.FirstOrDefault(file => file.Tool == "ffprobe");
        if (ffmpegEntry is null || ffprobeEntry is null) return Fail("runtime.manifest.incomplete");
        ffmpeg = Path.GetFullPath(Path.Combine(root, ffmpegEntry.Path));
        ffprobe = Path.GetFullPath(Path.Combine(root, ffprobeEntry.Path));

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(budget);
        try
        {
            foreach (var file in manifest.Files)
            {
                var path = Path.GetFullPath(Path.Combine(root, file.Path));
                if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    return Fail("runtime.verify.failed", $"{file.Tool} lies outside the runtime directory.");
                if (!File.Exists(path)) return Fail("runtime.verify.failed", $"{file.Tool} is missing.");
                await using (var content = File.OpenRead(path))
                {
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(content, limit.Token));
                    if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                        return Fail("runtime.verify.failed", $"{file.Tool} does not match its checksum.");
                }
                var versionLine = await ReadVersionLineAsync(path, limit.Token);
                if (versionLine is null || !versionLine.Contains(file.Version, StringComparison.Ordinal))
                    return Fail("runtime.verify.failed", $"{file.Tool} reports another version.");
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return Fail("runtime.verify.timeout"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return Fail("runtime.verify.failed", error.Message);
        }
        return new MediaRuntimeVerification(true, manifest.RuntimeVersion, ffmpeg, ffprobe, null, null);
    }

    private static async Task<string?> ReadVersionLineAsync(string path, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(path) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add("-version");
        using var process = Process.Start(start) ?? throw new IOException($"{path} did not start.");
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
        try { await process.WaitForExitAsync(cancellationToken); }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        await error;
        return process.ExitCode == 0 ? output.Split('\n', 2)[0].Trim() : null;
    }
}
