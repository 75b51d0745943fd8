/*
 * Renders a still PNG preview of a channel's enabled branding layers by composing them over one
 * raw yuv420p frame and encoding the result with an external ffmpeg executable. RenderAsync loads
 * a base frame, decoded from an image through ffmpeg or filled with dark grey. It turns each
 * enabled secondary event into a graphics layer covering every frame, composes frame zero once,
 * then hands the frame to EncodePngAsync. Each ffmpeg run goes through RunFfmpegAsync, which
 * bounds it to 30 seconds and kills it on failure. A missing ffmpeg, a failed layer or an encode
 * error is returned as an error code, while cancellation, timeouts and compositor exceptions
 * propagate.
 */
using System.Diagnostics;
using System.Text;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>One bounded branding render.</summary>
public sealed record BrandingPreviewResult(
    string? Path,
    DateTimeOffset? CapturedAt,
    string? ErrorCode)
{
    /// <summary>
    /// A failure carries only an error code; the path and capture time stay null.
    /// </summary>
    public static BrandingPreviewResult Failure(string code) => new(null, null, code);
}

/// <summary>
/// Renders one exact branding intent to a still PNG.
/// </summary>
public sealed class BrandingPreviewRenderer
{
    /// <summary>
    /// Applies to each ffmpeg run separately and is linked with the caller's token in
    /// RunFfmpegAsync.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly string _ffmpegPath;
    private readonly string _destinationDirectory;

    public BrandingPreviewRenderer(string ffmpegPath, string destinationDirectory)
    {
        // Both paths are made absolute once, against the current directory at construction time.
        _ffmpegPath = Path.GetFullPath(ffmpegPath);
        _destinationDirectory = Path.GetFullPath(destinationDirectory);
    }

    public async Task<BrandingPreviewResult> RenderAsync(
        string channelId,
        ChannelFormat format,
        string timeZoneId,
        IReadOnlyList<SecondaryEvent> layers,
        Func<string, ResolvedScheduleSource?> resolveLogo,
        string? baseFramePath,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_ffmpegPath)) return BrandingPreviewResult.Failure("branding.ffmpeg_missing");
        var width = format.Width;
        var height = format.Height;
        // A yuv420p frame holds a full-size luma plane plus two quarter-size chroma planes. For
        // 1920x1080 that is 1920*1080*3/2 = 3,110,400 bytes.
        var frameBytes = width * height * 3 / 2;
        var frame = await LoadBaseFrameAsync(baseFramePath, width, height, frameBytes, cancellationToken);
        // Each enabled layer spans frame 0 to long.MaxValue, so it shows regardless of its
        // schedule. Logos, and squeeze layers with a non-empty background revision, get their
        // source through resolveLogo; every other layer gets null.
        var planned = layers
            .Where(layer => layer.Enabled)
            .Select(layer => new ExecutionPlanGraphicsLayer(
                layer.Id,
                EventId: null!,
                layer.Kind,
                layer.Layer,
                StartFrame: 0,
                EndFrameExclusive: long.MaxValue,
                layer.Data,
                layer.FailurePolicy,
                layer.Data switch
                {
                    LogoLayerData logo => resolveLogo(logo.MediaAssetRevisionId),
                    SqueezeLayerData { BackgroundImageRevisionId: { Length: > 0 } revision } => resolveLogo(revision),
                    _ => null
                }))
            .ToArray();
        var now = DateTimeOffset.UtcNow;
        var compositor = new ProgramGraphicsCompositor(
            format,
            planned,
            new GraphicsLayerRasteriser(_ffmpegPath),
            timeZoneId);
        try
        {
            await compositor.PrepareAsync(now, cancellationToken);
            compositor.Compose(frame, 0, now);
            // Only frame 0 is inspected. The first failed layer supplies the error code, with
            // branding.render_failed used when it has none.
            var failed = compositor.GetSnapshot(0).FirstOrDefault(layer => layer.HasFailed);
            if (failed is not null)
                return BrandingPreviewResult.Failure(failed.ErrorCode ?? "branding.render_failed");
        }
        finally
        {
            // The compositor is disposed on every path, including the early failure return, before
            // encoding starts.
            await compositor.DisposeAsync();
        }

        return await EncodePngAsync(channelId, frame, width, height, cancellationToken);
    }

    private async Task<byte[]> LoadBaseFrameAsync(
        string? baseFramePath,
        int width,
        int height,
        int frameBytes,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(baseFramePath) && File.Exists(baseFramePath))
        {
            try
            {
                var decoded = await RunFfmpegAsync(
                    ["-hide_banner", "-v", "error", "-i", baseFramePath,
                     "-frames:v", "1", "-vf", $"scale={width}:{height}",
                     "-pix_fmt", "yuv420p", "-f", "rawvideo", "-"],
                    captureStandardOutput: true,
                    expectedBytes: frameBytes,
                    cancellationToken);
                // A decoded frame is used only when ffmpeg returned exactly frameBytes; output of
                // any other length falls back to the neutral frame.
                if (decoded is { Length: var bytes } && bytes == frameBytes) return decoded;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Fall through to neutral preview frame.
            }
        }

        // The neutral frame sets luma to 0x2A over width*height bytes and sets the U and V bytes
        // to 0x80, which carries no colour, giving dark grey.
        var frame = new byte[frameBytes];
        frame.AsSpan(0, width * height).Fill(0x2A);
        frame.AsSpan(width * height).Fill(0x80);
        return frame;
    }

    private async Task<BrandingPreviewResult> EncodePngAsync(
        string channelId,
        byte[] frame,
        int width,
        int height,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_destinationDirectory);
        var destination = Path.Combine(_destinationDirectory, "branding-" + Sanitise(channelId) + ".png");
        // Encoding writes to a uniquely named temporary file that is then moved over the
        // destination, so the final path is replaced only once a file was produced.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp.png";
        try
        {
            await RunFfmpegAsync(
                ["-hide_banner", "-v", "error", "-y",
                 "-f", "rawvideo", "-pix_fmt", "yuv420p",
                 "-video_size", $"{width}x{height}", "-i", "-",
                 "-frames:v", "1", temporary],
                captureStandardOutput: false,
                expectedBytes: 0,
                cancellationToken,
                standardInput: frame);
            if (!File.Exists(temporary)) return BrandingPreviewResult.Failure("branding.encode_failed");
            File.Move(temporary, destination, overwrite: true);
            return new BrandingPreviewResult(destination, DateTimeOffset.UtcNow, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of turning into branding.encode_failed.
            throw;
        }
        catch (Exception)
        {
            return BrandingPreviewResult.Failure("branding.encode_failed");
        }
        finally
        {
            // Removes the temporary file whenever the move did not happen; errors during this
            // cleanup are ignored.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }

    private async Task<byte[]?> RunFfmpegAsync(
        IReadOnlyList<string> arguments,
        bool captureStandardOutput,
        int expectedBytes,
        CancellationToken cancellationToken,
        byte[]? standardInput = null)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = _ffmpegPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = captureStandardOutput,
            RedirectStandardInput = standardInput is not null,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = startInfo };
        using var timeout = new CancellationTokenSource(Timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        if (!process.Start()) throw new InvalidOperationException("FFmpeg did not start.");
        try
        {
            // Standard error is read from the start, concurrently with input and output, so ffmpeg
            // cannot stall on a full error pipe.
            var error = process.StandardError.ReadToEndAsync(linked.Token);
            byte[]? output = null;
            if (standardInput is not null)
            {
                await process.StandardInput.BaseStream.WriteAsync(standardInput, linked.Token);
                // Closing stdin signals end of input, so ffmpeg can finish the single frame.
                process.StandardInput.Close();
            }
            if (captureStandardOutput)
            {
                // expectedBytes only presizes the buffer; the caller checks the actual length.
                using var buffer = new MemoryStream(expectedBytes);
                await process.StandardOutput.BaseStream.CopyToAsync(buffer, linked.Token);
                output = buffer.ToArray();
            }
            await process.WaitForExitAsync(linked.Token);
            var stderr = await error;
            // A nonzero exit becomes an exception carrying ffmpeg's trimmed error text.
            if (process.ExitCode != 0) throw new InvalidOperationException($"FFmpeg exited with {process.ExitCode}: {stderr}".Trim());
            return output;
        }
        catch
        {
            // On any failure, including a timeout or caller cancellation, the whole process tree
            // is killed if still running before the exception is rethrown.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Every character other than a letter, digit, '-' or '_' becomes '-', and the result is cut to
    /// 64 characters; for example, "news/1 hd" becomes "news-1-hd". An empty id gives "channel".
    /// </summary>
    private static string Sanitise(string channelId)
    {
        var builder = new StringBuilder(channelId.Length);
        foreach (var ch in channelId)
            builder.Append(char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '-');
        return builder.Length == 0 ? "channel" : builder.ToString(0, Math.Min(builder.Length, 64));
    }
}
