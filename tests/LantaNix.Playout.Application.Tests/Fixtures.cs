/*
 * Defaults agree with each other, so a test can break one value and expect one issue. The
 * container and both streams last 60 s, the video matches the channel's 1920x1080 progressive
 * yuv420p at 25 fps, and the audio is 48 kHz stereo. The builders nest: Entry uses Metadata, and
 * Metadata falls back to Video and Audio.
 */
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Application.Tests;

/// <summary>One 1080p25 UTC channel and well-formed broadcast media, shared by the tests.</summary>
internal static class Fixtures
{
    /// <summary>
    /// Sixty-four hex characters. The QC service is constructed with this value, and the QC tests
    /// expect it back on stored runs.
    /// </summary>
    public const string RuntimeSha256 = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private static readonly IReadOnlyDictionary<string, string> NoTags = new Dictionary<string, string>();

    /// <summary>
    /// Only the day start varies. It defaults to 06:00, and the demo day tests pass noon to push
    /// later blocks past midnight.
    /// </summary>
    public static PlayoutChannelConfiguration Configuration(TimeOnly? dayStart = null) => new(
        "Demo channel", "UTC", dayStart ?? new TimeOnly(6, 0),
        new ChannelFormat(1920, 1080, new Rational(25, 1), VideoScanModeSetting.Progressive, "yuv420p",
            ChannelColorProfile.SdrRec709, ChannelHdrMode.Sdr, 48000, "stereo"),
        "slate-revision", "fallback-revision", "filler-default", TimeSpan.FromMinutes(5),
        PlayoutRecoveryPolicy.JoinSchedule, PlayoutAutoStartPolicy.Never);

    /// <summary>
    /// Revision 1 in the given state, Idle by default; service tests vary the state to check
    /// off-air and on-air rules.
    /// </summary>
    public static PlayoutChannel Channel(PlayoutChannelState state = PlayoutChannelState.Idle) =>
        new("channel-1", "installation-1", Configuration(), 1, state);

    /// <summary>
    /// Stream index 0, with a 1/25 time base matching the 25 fps rate. Only the duration varies, so
    /// QC tests can make the video drift from the 60 s container.
    /// </summary>
    public static MediaStreamMetadata Video(TimeSpan? duration = null) => new(
        0, MediaStreamKind.Video, "h264", null, "High", 40, null, duration ?? TimeSpan.FromSeconds(60), null, null,
        true, false, 1920, 1080, new Rational(25, 1), new Rational(25, 1), new Rational(1, 25),
        VideoScanMode.Progressive, "yuv420p", new ColorMetadata("tv", "bt709", "bt709", "bt709"),
        null, null, null, NoTags);

    /// <summary>
    /// Stream index 1, with a time base of one over the sample rate; a rate other than 48 kHz is
    /// what the evaluator flags as non-broadcast.
    /// </summary>
    public static MediaStreamMetadata Audio(int sampleRate = 48_000) => new(
        1, MediaStreamKind.Audio, "aac", null, "LC", null, null, TimeSpan.FromSeconds(60), null, null,
        true, false, null, null, null, null, new Rational(1, sampleRate),
        VideoScanMode.Unknown, null, null, sampleRate, 2, "stereo", NoTags);

    /// <summary>
    /// With no streams given, one default video and one default audio stream are used; any streams
    /// passed replace both.
    /// </summary>
    public static MediaTechnicalMetadata Metadata(params MediaStreamMetadata[] streams) => new(
        "/media/clip.mxf", "mxf", "MXF (Material eXchange Format)", TimeSpan.Zero, TimeSpan.FromSeconds(60),
        300_000_000, 40_000_000, NoTags, streams.Length == 0 ? [Video(), Audio()] : streams);

    /// <summary>
    /// With no samples given, three successful samples at 25, 50 and 75 percent are used; loudness
    /// stays null unless given.
    /// </summary>
    public static MediaSampleDecodeResult Decoded(MediaLoudness? loudness = null, params MediaDecodeSample[] samples) => new(
        samples.Length == 0 ? [Sample(25), Sample(50), Sample(75)] : samples,
        DateTimeOffset.UtcNow,
        loudness);

    /// <summary>
    /// Places a 2 s sample at the given percent of 60 s, so 25 starts at 15 s. A failure code marks
    /// the sample failed and adds a fixed message.
    /// </summary>
    public static MediaDecodeSample Sample(int percent, string? failure = null) => new(
        TimeSpan.FromSeconds(60 * percent / 100.0), TimeSpan.FromSeconds(2), failure is null, failure,
        failure is null ? null : "The sample could not be decoded.", TimeSpan.FromMilliseconds(80));

    public static MediaLibraryEntry Entry(string revisionId = "revision-1", MediaTechnicalMetadata? metadata = null)
    {
        // One timestamp serves every date, and the same revision id appears in the asset, revision
        // and location records, so the three refer to each other.
        var now = DateTimeOffset.UtcNow;
        return new MediaLibraryEntry(
            new MediaAssetRecord("asset-1", "Evening news", null, MediaAssetKind.Video, "News", [], null, false,
                null, null, revisionId, now, now, 3),
            new MediaAssetRevisionRecord(revisionId, "asset-1", 300_000_000, now, null, new string('A', 64),
                metadata ?? Metadata(), RuntimeSha256, 1, now, now, null),
            new MediaLocationRecord("location-1", revisionId, "storage-1", "news.mxf", "/media/news.mxf", now, now,
                null, MediaAvailabilityState.Available, now, null),
            null, false, "");
    }
}
