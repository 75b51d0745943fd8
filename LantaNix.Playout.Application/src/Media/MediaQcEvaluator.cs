/*
 * Runs quality control over probed technical metadata and a sample-decode result, and returns a
 * verdict with the issues it found. Evaluate checks the container first, then each video stream,
 * each audio stream, any loudness figures and the decode samples. Every finding goes through one
 * local Add helper into a shared list, including findings from the duration helper. The verdict is
 * derived only after all checks have run.
 */
using System.Text.Json;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Application.Media;

/// <summary>
/// Issues keep the order in which the checks appended them, and Verdict summarises their
/// severities.
/// </summary>
public sealed record MediaQcEvaluation(
    MediaQcVerdict Verdict,
    IReadOnlyList<MediaQcIssueRecord> Issues);

public static class MediaQcEvaluator
{
    public static MediaQcEvaluation Evaluate(
        MediaTechnicalMetadata metadata,
        MediaSampleDecodeResult decode)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(decode);

        var issues = new List<MediaQcIssueRecord>();
        // Each issue gets a fresh id made of 'qc-issue-' and a 32-digit hex Guid; its detail is
        // stored as JSON, with a null detail written as an empty object {}.
        void Add(string severity, string code, object? detail = null) =>
            issues.Add(new(
                $"qc-issue-{Guid.NewGuid():N}",
                severity,
                code,
                JsonSerializer.Serialize(detail ?? new { })));

        if (metadata.Streams.Count == 0)
            Add("Blocking", "qc.streams.none");
        if (string.IsNullOrWhiteSpace(metadata.FormatName))
            Add("Warning", "qc.format.unknown");
        // The property pattern rejects null as well as zero or negative durations, so a missing
        // duration and a zero duration both warn.
        if (metadata.Duration is not { Ticks: > 0 })
            Add("Warning", "qc.duration.unknown");
        if (metadata.StartTime is { Ticks: < 0 })
            Add("Warning", "qc.start_time.negative", new { metadata.StartTime });

        foreach (var video in metadata.VideoStreams)
        {
            if (string.IsNullOrWhiteSpace(video.CodecName))
                Add("Blocking", "qc.video.codec.unknown", new { video.Index });
            if (string.IsNullOrWhiteSpace(video.Profile))
                Add("Warning", "qc.video.profile.unknown", new { video.Index });
            if (video.CodecName is "h264" or "hevc" && video.Level is null or <= 0)
                Add("Warning", "qc.video.level.unknown", new { video.Index });
            if (video.Width is null or <= 0 || video.Height is null or <= 0)
                Add("Blocking", "qc.video.dimensions.invalid", new { video.Index });
            // The variable-frame-rate check runs only when the average rate has a positive
            // numerator, and only if a real rate is also reported and differs from it.
            if (video.AverageFrameRate is not { Numerator: > 0 } average)
                Add("Blocking", "qc.video.frame_rate.invalid", new { video.Index });
            else if (video.RealFrameRate is { } real && average != real)
                Add("Warning", "qc.video.variable_frame_rate",
                    new { video.Index, Average = average, Real = real });
            if (video.ScanMode == VideoScanMode.Unknown)
                Add("Warning", "qc.video.scan.unknown", new { video.Index });
            if (string.IsNullOrWhiteSpace(video.PixelFormat))
                Add("Warning", "qc.video.pixel_format.unknown", new { video.Index });
            if (video.Color is null ||
                string.IsNullOrWhiteSpace(video.Color.Primaries) ||
                string.IsNullOrWhiteSpace(video.Color.Space) ||
                string.IsNullOrWhiteSpace(video.Color.Transfer))
                Add("Warning", "qc.video.color.unknown", new { video.Index });
            AddDurationMismatchIfNeeded(metadata.Duration, video, Add);
        }

        foreach (var audio in metadata.AudioStreams)
        {
            if (string.IsNullOrWhiteSpace(audio.CodecName))
                Add("Blocking", "qc.audio.codec.unknown", new { audio.Index });
            // A missing or non-positive rate is blocking, while a valid rate other than 48000 Hz,
            // such as 44100, only warns.
            if (audio.SampleRate is null or <= 0)
                Add("Blocking", "qc.audio.sample_rate.invalid", new { audio.Index });
            else if (audio.SampleRate != 48_000)
                Add("Warning", "qc.audio.sample_rate.non_broadcast",
                    new { audio.Index, audio.SampleRate });
            if (audio.Channels is null or <= 0)
                Add("Blocking", "qc.audio.channels.invalid", new { audio.Index });
            if (string.IsNullOrWhiteSpace(audio.ChannelLayout))
                Add("Warning", "qc.audio.layout.unknown", new { audio.Index });
            AddDurationMismatchIfNeeded(metadata.Duration, audio, Add);
        }

        if (decode.Loudness is { } loudness)
        {
            // The delta is the target minus the measured value, so it is positive when the audio
            // is quieter than the target. Audio 7.5 LU below the target gives 7.5, which exceeds 6
            // and warns, with Delta rounded to two decimals.
            var deltaToTarget = LoudnessNormalisation.TargetLufs - loudness.IntegratedLufs;
            if (Math.Abs(deltaToTarget) > 6)
                Add("Warning", "qc.audio.loudness.far_from_target",
                    new
                    {
                        Lufs = loudness.IntegratedLufs,
                        Target = LoudnessNormalisation.TargetLufs,
                        Delta = Math.Round(deltaToTarget, 2)
                    });
            if (LoudnessNormalisation.IsLimitedByTruePeak(
                loudness.IntegratedLufs,
                loudness.TruePeakDbtp))
                Add("Warning", "qc.audio.loudness.true_peak_limited",
                    new
                    {
                        Lufs = loudness.IntegratedLufs,
                        TruePeakDbtp = loudness.TruePeakDbtp,
                        Ceiling = LoudnessNormalisation.MaximumTruePeakDbtp
                    });
        }

        // Each failed sample adds its own Blocking issue and uses the sample's error code as the
        // issue code when it has one.
        foreach (var sample in decode.Samples.Where(sample => !sample.Succeeded))
            Add(
                "Blocking",
                sample.ErrorCode ?? "qc.decode.failed",
                new { sample.Offset, sample.ErrorMessage });
        // An empty sample list means decoding never ran, and this is blocking even when every
        // metadata check passed.
        if (decode.Samples.Count == 0)
            Add("Blocking", "qc.decode.not_run");

        var verdict = issues.Any(issue => issue.Severity == "Blocking")
            ? MediaQcVerdict.Blocking
            : issues.Count == 0
                ? MediaQcVerdict.Pass
                : MediaQcVerdict.Warning;
        return new(verdict, issues);
    }

    /// <summary>
    /// Receives the local Add as a delegate, so mismatches land in the same list that Evaluate
    /// builds.
    /// </summary>
    private static void AddDurationMismatchIfNeeded(
        TimeSpan? containerDuration,
        MediaStreamMetadata stream,
        Action<string, string, object?> add)
    {
        if (containerDuration is not { Ticks: > 0 } total ||
            stream.Duration is not { Ticks: > 0 } streamDuration)
            return;
        var delta = (total - streamDuration).Duration();
        // The tolerance is 1% of the container duration but never less than one second. A 600 s
        // container allows 6 s, so a 593 s stream, 7 s off, warns, and a 50 s container still
        // allows a full second.
        var tolerance = TimeSpan.FromSeconds(Math.Max(1, total.TotalSeconds * 0.01));
        if (delta > tolerance)
            add(
                "Warning",
                "qc.duration.stream_mismatch",
                new
                {
                    stream.Index,
                    Kind = stream.Kind.ToString(),
                    ContainerMs = (long)total.TotalMilliseconds,
                    StreamMs = (long)streamDuration.TotalMilliseconds
                });
    }
}
