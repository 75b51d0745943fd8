/*
 * Holds the state, progress, error details and timestamps of one quality-check job on an asset
 * revision.
 */
namespace LantaNix.Playout.Domain.Media;

public sealed record MediaQcJob(
    string Id,
    string AssetId,
    string RevisionId,
    string Mode,
    MediaQcJobState State,
    int ProgressPercent,
    string? ErrorCode,
    string? ErrorMessage,
    string? RequestedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    long Revision);
