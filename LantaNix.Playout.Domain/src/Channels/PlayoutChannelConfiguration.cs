/*
 * Builds one channel's settings and checks every value in the constructor, so any instance holds a
 * trimmed name, a time zone that resolves, a preparation window that is not negative and enum
 * values that are declared. The slate, fallback and filler ids pass one shared length check, and
 * "pending:" placeholders pass it like real ids. The Has* properties then use the ordinal prefix
 * to tell placeholders from chosen media.
 */
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Domain.Channels;

/// <summary>
/// Everything an operator sets on a channel: its name, clock, format, the media it falls back on
/// and its recovery behaviour. Slate, fallback and filler not chosen yet hold a "pending:"
/// placeholder revision id.
/// </summary>
public sealed record PlayoutChannelConfiguration
{
    /// <summary>
    /// The match is ordinal and case-sensitive, so "Pending:x" counts as a real id.
    /// </summary>
    public const string PlaceholderRevisionPrefix = "pending:";

    public PlayoutChannelConfiguration(
        string name,
        string timeZoneId,
        TimeOnly broadcastDayStart,
        ChannelFormat format,
        string defaultSlateAssetRevisionId,
        string fallbackAssetRevisionId,
        string fillerPolicyId,
        TimeSpan preparationWindow,
        PlayoutRecoveryPolicy recoveryPolicy,
        PlayoutAutoStartPolicy autoStartPolicy,
        AudioNormalisationPolicy audioNormalisation = AudioNormalisationPolicy.Off,
        MovingPreviewPolicy movingPreview = MovingPreviewPolicy.Off,
        bool requireAgeRating = false,
        ControlRecordingPolicy? controlRecording = null)
    {
        // Null, empty and whitespace-only names throw before trimming. The 80-character limit
        // applies to the trimmed text, so "  News  " is stored as "News".
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name.Trim();
        if (Name.Length > 80) throw new ArgumentOutOfRangeException(nameof(name));
        // An unknown zone is refused here, so every stored channel resolves its broadcast day.
        TimeZoneId = BroadcastClock.ResolveTimeZone(timeZoneId).Id;
        // Any TimeOnly is accepted; midnight is a valid day start.
        BroadcastDayStart = broadcastDayStart;
        Format = format ?? throw new ArgumentNullException(nameof(format));
        // A placeholder such as "pending:slate" passes here unchanged, apart from trimming.
        DefaultSlateAssetRevisionId = Reference(defaultSlateAssetRevisionId, nameof(defaultSlateAssetRevisionId));
        FallbackAssetRevisionId = Reference(fallbackAssetRevisionId, nameof(fallbackAssetRevisionId));
        FillerPolicyId = Reference(fillerPolicyId, nameof(fillerPolicyId));
        // Zero is allowed; only a negative window is refused.
        if (preparationWindow < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(preparationWindow));
        PreparationWindow = preparationWindow;
        // Enum.IsDefined rejects integers cast to the enum that match no declared value.
        if (!Enum.IsDefined(recoveryPolicy)) throw new ArgumentOutOfRangeException(nameof(recoveryPolicy));
        if (!Enum.IsDefined(autoStartPolicy)) throw new ArgumentOutOfRangeException(nameof(autoStartPolicy));
        if (!Enum.IsDefined(audioNormalisation)) throw new ArgumentOutOfRangeException(nameof(audioNormalisation));
        if (!Enum.IsDefined(movingPreview)) throw new ArgumentOutOfRangeException(nameof(movingPreview));
        RecoveryPolicy = recoveryPolicy;
        AutoStartPolicy = autoStartPolicy;
        AudioNormalisation = audioNormalisation;
        MovingPreview = movingPreview;
        RequireAgeRating = requireAgeRating;
        // This may be null; a null policy is stored as given.
        ControlRecording = controlRecording;
    }

    public string Name { get; }
    public string TimeZoneId { get; }
    public TimeOnly BroadcastDayStart { get; }
    public ChannelFormat Format { get; }
    public string DefaultSlateAssetRevisionId { get; }
    public string FallbackAssetRevisionId { get; }
    public string FillerPolicyId { get; }
    public TimeSpan PreparationWindow { get; }
    public PlayoutRecoveryPolicy RecoveryPolicy { get; }
    public PlayoutAutoStartPolicy AutoStartPolicy { get; }
    public AudioNormalisationPolicy AudioNormalisation { get; }
    public MovingPreviewPolicy MovingPreview { get; }
    public bool RequireAgeRating { get; }
    public ControlRecordingPolicy? ControlRecording { get; }

    /// <summary>
    /// These return false while the id still starts with the placeholder prefix.
    /// </summary>
    public bool HasDefaultSlate => !IsPlaceholderRevision(DefaultSlateAssetRevisionId);
    public bool HasFallback => !IsPlaceholderRevision(FallbackAssetRevisionId);
    public bool HasFiller => !IsPlaceholderRevision(FillerPolicyId);

    /// <summary>True for the "pending:" ids a channel holds until real media is chosen.</summary>
    public static bool IsPlaceholderRevision(string? revisionId) =>
        revisionId is not null && revisionId.StartsWith(PlaceholderRevisionPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Rejects null or blank references, trims them and caps the trimmed length at 128.
    /// </summary>
    private static string Reference(string value, string parameter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameter);
        var trimmed = value.Trim();
        if (trimmed.Length > 128) throw new ArgumentOutOfRangeException(parameter);
        return trimmed;
    }
}
