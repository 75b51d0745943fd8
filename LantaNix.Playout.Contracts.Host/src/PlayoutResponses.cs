/*
 * Immutable request and response records for creating playout channels and channel groups and for
 * moving a channel to a group; each response wraps one summary.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace LantaNix.Playout.Contracts.Host;
/// <summary>
/// Only the first five arguments are required; omitted ones take these defaults, such as a
/// 15-second preparation window and 31-day recording retention.
/// </summary>
public sealed record CreatePlayoutChannelRequest(string Name, string GroupId, string TimeZoneId, string BroadcastDayStart, string FormatPreset, string? DefaultSlateAssetRevisionId = null, string? FallbackAssetRevisionId = null, string? FillerAssetRevisionId = null, int PreparationWindowSeconds = 15, string RecoveryPolicy = "SlateAndWait", string AutoStartPolicy = "Never", string AudioNormalisation = "Off", string MovingPreview = "Off", bool RequireAgeRating = false, string? ControlRecordingFolder = null, int ControlRecordingRetentionDays = 31);
public sealed record CreatePlayoutChannelResponse(PlayoutChannelSummary Channel);
public sealed record CreatePlayoutChannelGroupRequest(string Name, string ColorHex);
public sealed record CreatePlayoutChannelGroupResponse(PlayoutChannelGroupSummary Group);
/// <summary>
/// The caller sends the channel revision it expects with the target group.
/// </summary>
public sealed record MovePlayoutChannelRequest(string ChannelId, string GroupId, long ExpectedRevision);
public sealed record MovePlayoutChannelResponse(PlayoutChannelSummary Channel);
