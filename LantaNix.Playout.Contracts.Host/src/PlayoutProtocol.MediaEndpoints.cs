/*
 * Immutable request and response records for media asset operations, where each response returns
 * the affected asset as a PlayoutMediaItemDto.
 */
using System.Text.Json;

namespace LantaNix.Playout.Contracts.Host;

public sealed record UpdatePlayoutMediaAssetResponse(
    PlayoutMediaItemDto Item);

public sealed record RefreshPlayoutMediaAvailabilityRequest(
    string AssetId);

public sealed record RefreshPlayoutMediaAvailabilityResponse(
    PlayoutMediaItemDto Item);

/// <summary>
/// Carries the replacement path along with the asset revision the caller expects.
/// </summary>
public sealed record RelinkPlayoutMediaRequest(
    string AssetId,
    string ReplacementPath,
    long ExpectedRevision);

public sealed record RelinkPlayoutMediaResponse(
    PlayoutMediaItemDto Item);

public sealed record RunPlayoutMediaQualityControlRequest(
    string AssetId,
    string Mode);

public sealed record RunPlayoutMediaQualityControlResponse(
    PlayoutMediaItemDto Item);

/// <summary>
/// Describes a quality-control job, with a mode, state, progress percentage, and optional error
/// code and message.
/// </summary>
public sealed record PlayoutMediaQcJobDto(
    string Id,
    string AssetId,
    string? RevisionId,
    string Mode,
    string State,
    int ProgressPercent,
    string? ErrorCode,
    string? ErrorMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    long Revision);
