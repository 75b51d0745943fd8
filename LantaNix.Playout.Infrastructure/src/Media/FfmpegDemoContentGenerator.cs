using System.Diagnostics;
using System.Globalization;
using LantaNix.Playout.Domain.Demo;

namespace LantaNix.Playout.Infrastructure.Media;

/// <summary>The generated demo files, in the order of the catalogue's clips and logos.</summary>
public sealed record DemoContentFiles(IReadOnlyList<string> ClipPaths, IReadOnlyList<string> LogoPaths);

/// <summary>
/// Renders the demo catalogue with ffmpeg: each clip a coloured picture with its accent band and a
/// tone for its length, each logo a still on its plate (transparent without one), in the channel's
/// picture size and rate. Files already rendered for the same format are reused.
/// </summary>
public sealed class FfmpegDemoContentGenerator(string ffmpegPath)
{
    public async Task<DemoContentFiles> GenerateAsync(
        string channelName, string directory, int width, int height, int framesPerSecond, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        var clips = new List<string>();
        foreach (var clip in DemoContentCatalog.Clips)
        {
            var path = Path.Combine(directory, $"{DemoContentCatalog.Prefix}-{clip.Slug}-{width}x{height}p{framesPerSecond}.mp4");
            if (!File.Exists(path))
                await RenderAsync(path, cancellationToken,
                    "-f", "lavfi", "-i", Invariant($"color=c={clip.Background}:s={width}x{height}:r={framesPerSecond}:d={clip.Seconds}"),
                    "-f", "lavfi", "-i", Invariant($"sine=frequency={clip.ToneHz}:sample_rate=48000:duration={clip.Seconds}"),
                    "-vf", $"drawbox=x=0:y=ih*4/5:w=iw:h=ih/5:color={clip.Accent}:t=fill",
                    "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "128k",
                    "-metadata", $"title={clip.Title}", "-metadata", $"comment={channelName}", "-shortest");
            clips.Add(path);
        }
        var logos = new List<string>();
        foreach (var logo in DemoContentCatalog.Logos)
        {
            var path = Path.Combine(directory, $"{DemoContentCatalog.Prefix}-{logo.Slug}.png");
            if (!File.Exists(path))
                await RenderAsync(path, cancellationToken,
                    "-f", "lavfi", "-i", $"color=c={logo.Plate ?? "black@0.0"}:s=400x200,format=rgba",
                    "-frames:v", "1");
            logos.Add(path);
        }
        return new DemoContentFiles(clips, logos);
    }

    /// <summary>A channel's own slate from the catalogue's ident: a still of its first frame and the clip.</summary>
    public async Task<(string StillPath, string ClipPath)> GenerateSlateAsync(
        string channelName, string directory, int width, int height, int framesPerSecond, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        var ident = DemoContentCatalog.Clip(DemoContentCatalog.SlateClipSlug);
        var stamp = $"{Guid.NewGuid():N}";
        var clip = Path.Combine(directory, $"slate-{stamp}.mp4");
        var still = Path.Combine(directory, $"slate-{stamp}.png");
        await RenderAsync(clip, cancellationToken,
            "-f", "lavfi", "-i", Invariant($"color=c={ident.Background}:s={width}x{height}:r={framesPerSecond}:d={ident.Seconds}"),
            "-f", "lavfi", "-i", Invariant($"sine=frequency={ident.ToneHz}:sample_rate=48000:duration={ident.Seconds}"),
            "-vf", $"drawbox=x=0:y=ih*4/5:w=iw:h=ih/5:color={ident.Accent}:t=fill",
            "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "128k",
            "-metadata", $"title={channelName}", "-shortest");
        await RenderAsync(still, cancellationToken, "-i", clip, "-frames:v", "1");
        return (still, clip);
    }

    private async Task RenderAsync(string path, CancellationToken cancellationToken, params string[] arguments)
    {
        var temporary = path + ".part" + Path.GetExtension(path);
        var start = new ProcessStartInfo(ffmpegPath) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(arguments).Append(temporary))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("ffmpeg did not start.");
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        _ = process.StandardOutput.ReadToEndAsync(cancellationToken);
        try { await process.WaitForExitAsync(cancellationToken); }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        var detail = await errors;
        if (process.ExitCode != 0)
            throw new IOException($"ffmpeg could not render {Path.GetFileName(path)}: {detail.Trim()}");
        File.Move(temporary, path, true);
    }

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
