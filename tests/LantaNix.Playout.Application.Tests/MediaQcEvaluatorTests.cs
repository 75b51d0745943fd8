/*
 * Tests the QC evaluator, which turns container metadata and a trial decode into a verdict and a
 * list of issue codes. No issues give Pass, a single warning gives Warning, and a failed or
 * missing decode gives Blocking. Loudness is measured against a -23 LUFS target, and the duration
 * of each stream is compared against the container's.
 */
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Application.Media;
using LantaNix.Playout.Domain.Media;
using static LantaNix.Playout.Application.Tests.Fixtures;

namespace LantaNix.Playout.Application.Tests;

public sealed class MediaQcEvaluatorTests
{
    /// <summary>
    /// Integrated loudness at the -23 LUFS target with a -3 dBTP true peak.
    /// </summary>
    private static readonly MediaLoudness OnTarget = new(-23, -3, 7);

    [Fact]
    public void Clean_broadcast_file_passes_and_a_single_warning_downgrades_it()
    {
        var clean = MediaQcEvaluator.Evaluate(Metadata(), Decoded(OnTarget));
        Assert.Equal(MediaQcVerdict.Pass, clean.Verdict);
        Assert.Empty(clean.Issues);

        // The 44.1 kHz sample rate is the only change from the clean file, so exactly one issue
        // appears.
        var consumerAudio = MediaQcEvaluator.Evaluate(Metadata(Video(), Audio(44_100)), Decoded(OnTarget));
        Assert.Equal(MediaQcVerdict.Warning, consumerAudio.Verdict);
        Assert.Equal("qc.audio.sample_rate.non_broadcast", Assert.Single(consumerAudio.Issues).Code);
    }

    [Fact]
    public void Decode_failures_block_and_keep_the_decoder_code()
    {
        // The failed sample's decoder code becomes the issue code unchanged, and the successful
        // sample adds nothing.
        var failed = MediaQcEvaluator.Evaluate(Metadata(), Decoded(OnTarget, Sample(25), Sample(50, "decode.timeout")));
        Assert.Equal(MediaQcVerdict.Blocking, failed.Verdict);
        Assert.Equal("decode.timeout", Assert.Single(failed.Issues).Code);

        // Passing with no trial decode would prove nothing playable.
        var notRun = MediaQcEvaluator.Evaluate(Metadata(), new MediaSampleDecodeResult([], DateTimeOffset.UtcNow));
        Assert.Equal(MediaQcVerdict.Blocking, notRun.Verdict);
        Assert.Contains(notRun.Issues, issue => issue.Code == "qc.decode.not_run" && issue.Severity == "Blocking");

        // A zero width alone is enough to raise the invalid dimensions issue.
        var silentPicture = MediaQcEvaluator.Evaluate(Metadata(Video() with { Width = 0 }), Decoded(OnTarget));
        Assert.Contains(silentPicture.Issues, issue => issue.Code == "qc.video.dimensions.invalid");
    }

    [Fact]
    public void Loudness_and_stream_drift_are_judged_against_their_thresholds()
    {
        // -27 LUFS is 4 LU from target and within tolerance; -31 LUFS is 8 LU away and flagged,
        // and lifting it 8 LU would push a -2 dBTP peak over the -1 dBTP ceiling.
        Assert.DoesNotContain(MediaQcEvaluator.Evaluate(Metadata(), Decoded(new MediaLoudness(-27, -6, 7))).Issues,
            issue => issue.Code.StartsWith("qc.audio.loudness", StringComparison.Ordinal));
        // The two warnings must appear in this order, and they leave the verdict at Warning.
        var quiet = MediaQcEvaluator.Evaluate(Metadata(), Decoded(new MediaLoudness(-31, -2, 7)));
        Assert.Equal(MediaQcVerdict.Warning, quiet.Verdict);
        Assert.Equal(["qc.audio.loudness.far_from_target", "qc.audio.loudness.true_peak_limited"],
            quiet.Issues.Select(issue => issue.Code).ToArray());

        // A 60 s container allows one second of stream drift: 0.8 s passes, 3 s is reported.
        Assert.Empty(MediaQcEvaluator.Evaluate(Metadata(Video(TimeSpan.FromSeconds(59.2)), Audio()), Decoded(OnTarget)).Issues);
        // Only the video is shortened; the audio keeps the full 60 s.
        var drift = MediaQcEvaluator.Evaluate(Metadata(Video(TimeSpan.FromSeconds(57)), Audio()), Decoded(OnTarget));
        Assert.Equal("qc.duration.stream_mismatch", Assert.Single(drift.Issues).Code);
    }
}
