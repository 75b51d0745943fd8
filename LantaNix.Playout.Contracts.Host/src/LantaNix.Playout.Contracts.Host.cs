/*
 * Immutable record contracts for updating and deleting playout channels and for updating a channel
 * group; each request carries the target id and an ExpectedRevision number, and the responses
 * return either the updated channel summary or the deleted channel id.
 */
using System;

namespace LantaNix.Playout.Contracts.Host {
    /// <summary>
    /// Only the first seven parameters are required; every later one defaults to null, so a caller
    /// may leave them out from the end.
    /// </summary>
    public sealed record UpdatePlayoutChannelRequest(string ChannelId, string Name, string GroupId, string TimeZoneId, string BroadcastDayStart, string FormatPreset, long ExpectedRevision, string DefaultSlateAssetRevisionId = null, string FallbackAssetRevisionId = null, string FillerAssetRevisionId = null, Nullable<int> PreparationWindowSeconds = null, string RecoveryPolicy = null, string AutoStartPolicy = null, string AudioNormalisation = null, string MovingPreview = null, Nullable<bool> RequireAgeRating = null, string ControlRecordingFolder = null, Nullable<int> ControlRecordingRetentionDays = null);
    public sealed record UpdatePlayoutChannelResponse(PlayoutChannelSummary Channel);
    public sealed record DeletePlayoutChannelRequest(string ChannelId, long ExpectedRevision);
    public sealed record DeletePlayoutChannelResponse(string ChannelId);
    public sealed record UpdatePlayoutChannelGroupRequest(string GroupId, string Name, string ColorHex, int SortOrder, long ExpectedRevision);
}
