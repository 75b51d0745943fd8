namespace LantaNix.Playout.Domain.Media;

/// <summary>
/// State for a media ingest job.
/// Records the source path, who requested the job, its state and progress,
/// and the resulting asset/revision. <see cref="ErrorCode"/> and
/// <see cref="ErrorMessage"/> describe a failure.
/// </summary>
public sealed record MediaIngestJob(
    string Id,
    string SourcePath,
    string RequestedBy,
    MediaIngestState State,
    int ProgressPercent,
    string? StageCode,
    string? AssetId,
    string? RevisionId,
    string? ErrorCode,
    string? ErrorMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    long Revision);
