namespace LantaNix.Playout.Domain.Media;

/// <summary>
/// One immutable file version of an asset: its size, hashes and the probe result taken when it
/// was ingested.
/// </summary>
public sealed record MediaAssetRevisionRecord(
    string Id,
    string AssetId,
    long FileSize,
    DateTimeOffset? SourceModifiedAt,
    string? QuickHash,
    string FullSha256,
    MediaTechnicalMetadata TechnicalMetadata,
    string ProbeRuntimeSha256,
    int ProbeSchemaVersion,
    DateTimeOffset ProbedAt,
    DateTimeOffset CreatedAt,
    string? SupersedesRevisionId);
