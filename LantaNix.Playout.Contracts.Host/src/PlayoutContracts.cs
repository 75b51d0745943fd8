/*
 * Immutable request and response records for host playout operations: deleting a media watch
 * folder, listing media categories, generating a channel slate and filling a channel with demo
 * content.
 */
using System.Text.Json;

namespace LantaNix.Playout.Contracts.Host;
public sealed record DeletePlayoutMediaWatchFolderRequest(string Id, long ExpectedRevision);

public sealed record DeletePlayoutMediaWatchFolderResponse(string Id);

public sealed record ListPlayoutMediaCategoriesResponse(string[] Categories);

public sealed record GeneratePlayoutChannelSlateRequest(string ChannelId);

public sealed record GeneratePlayoutChannelSlateResponse(string StillRevisionId, string ClipRevisionId, PlayoutChannelSummary Channel);

/// <summary>
/// Callers that omit the optional arguments get a null BroadcastDate and Publish set to true.
/// </summary>
public sealed record FillPlayoutChannelDemoContentRequest(string ChannelId, string? BroadcastDate = null, bool Publish = true);

/// <summary>
/// ConfiguredChannelFields is null when the constructor call leaves it out.
/// </summary>
public sealed record FillPlayoutChannelDemoContentResponse(string BroadcastDate, int ClipCount, int LogoCount, int BlockCount, int EventCount, int LayerCount, bool ArmedBreak, string? PublishedVersionId, int BlockingIssueCount, int WarningIssueCount, PlayoutScheduleIssueDto[] Issues, string[]? ConfiguredChannelFields = null);
