/*
 * Captures one still of a cued source by running ffmpeg once and reports the result as a
 * CuePreview, using error codes for a failed or over-long capture. The frame offset becomes a seek
 * time in seconds. ffmpeg writes one frame, scaled to 320 pixels wide, into a temporary JPEG, and
 * that file replaces the channel's preview only after a zero exit. The run is limited to a fixed
 * budget linked to the caller's token: exceeding the budget yields the timeout code, while the
 * caller's own cancellation propagates.
 */
using System.Diagnostics;
using System.Globalization;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Host;

/// <summary>The still of the next cue; Path is null when no still was produced.</summary>
internal sealed record CuePreview(string? Path, DateTimeOffset CapturedAt, string? ErrorCode);

/// <summary>Captures one frame of a cued source with ffmpeg into the preview directory.</summary>
internal sealed class CuePreviewGenerator(string ffmpegPath, string previewDirectory)
{
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(15);

    public async Task<CuePreview> GenerateAsync(
        string channelId, string actionId, string sourceUri, long offsetFrames, Rational frameRate,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(previewDirectory);
        var path = Path.Combine(previewDirectory, $"{channelId}-cue.jpg");
        var temporary = path + ".tmp.jpg";
        // Seconds are frames times Denominator over Numerator: 300 frames at 30000/1001 give
        // 10.01, formatted as "10.01". A Numerator of zero or below seeks to 0.
        var seconds = frameRate.Numerator > 0 ? offsetFrames * (double)frameRate.Denominator / frameRate.Numerator : 0;
        var start = new ProcessStartInfo(ffmpegPath) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { "-hide_banner", "-loglevel", "error", "-ss", seconds.ToString("0.###", CultureInfo.InvariantCulture),
                     "-i", sourceUri, "-frames:v", "1", "-vf", "scale=320:-2", "-y", temporary })
            start.ArgumentList.Add(argument);
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(Budget);
        try
        {
            using var process = Process.Start(start) ?? throw new InvalidOperationException("ffmpeg did not start.");
            var errors = process.StandardError.ReadToEndAsync(budget.Token);
            _ = process.StandardOutput.ReadToEndAsync(budget.Token);
            // On the budget or the caller's cancellation, the whole process tree is killed before
            // the exception continues.
            try { await process.WaitForExitAsync(budget.Token); }
            catch (OperationCanceledException) { process.Kill(true); throw; }
            await errors;
            // A nonzero exit or a missing temporary file leaves any earlier still at the preview
            // path untouched.
            if (process.ExitCode != 0 || !File.Exists(temporary))
                return new CuePreview(null, DateTimeOffset.UtcNow, "cue.capture_failed");
            File.Move(temporary, path, true);
            return new CuePreview(path, DateTimeOffset.UtcNow, null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new CuePreview(null, DateTimeOffset.UtcNow, "cue.timeout");
        }
    }
}
