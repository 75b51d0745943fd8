/*
 * Positional record carrying one channel's settings, state and revision; its last five parameters
 * have defaults, so callers may omit them.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Records compare by value, so two summaries are equal only when every field matches, Revision
/// included.
/// </summary>
public sealed record PlayoutChannelSummary(
    string Id,
    string GroupId,
    int SortOrder,
    string Name,
    string State,
    string FailureCode,
    long Revision,
    string TimeZoneId,
    string BroadcastDayStart,
    string FormatPreset,
    string DefaultSlateAssetRevisionId,
    string FallbackAssetRevisionId,
    string FillerAssetRevisionId,
    int PreparationWindowSeconds,
    string RecoveryPolicy,
    string AutoStartPolicy,
    string AudioNormalisation = "Off",
    string MovingPreview = "Off",
    bool RequireAgeRating = false,
    string ControlRecordingFolder = null,
    int ControlRecordingRetentionDays = 31);
