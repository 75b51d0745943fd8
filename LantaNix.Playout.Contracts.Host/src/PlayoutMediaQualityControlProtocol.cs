/*
 * Immutable request and response records for queuing and cancelling media quality-control jobs,
 * where each response carries the resulting job, plus records describing QC issues and ingest
 * jobs.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record EnqueuePlayoutMediaQualityControlRequest(
    string AssetId,
    string RevisionId,
    string Mode);

public sealed record EnqueuePlayoutMediaQualityControlResponse(
    PlayoutMediaQcJobDto Job);

/// <summary>
/// Names the job by id and passes along the revision number the caller expects it to have.
/// </summary>
public sealed record CancelPlayoutMediaQualityControlRequest(
    string JobId,
    long ExpectedRevision);

public sealed record CancelPlayoutMediaQualityControlResponse(
    PlayoutMediaQcJobDto Job);

public sealed record PlayoutMediaQcIssueDto(
    string Severity,
    string Code,
    string? DetailsJson);

/// <summary>
/// State, stage and error codes are plain strings, so no set of allowed values is enforced here.
/// </summary>
public sealed record PlayoutMediaIngestJobDto(
    string Id,
    string SourcePath,
    string FileName,
    string State,
    int ProgressPercent,
    string StageCode,
    string? AssetId,
    string? RevisionId,
    string? ErrorCode,
    string? ErrorMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    long Revision);
