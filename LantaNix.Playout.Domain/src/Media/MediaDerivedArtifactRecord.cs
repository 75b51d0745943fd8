namespace LantaNix.Playout.Domain.Media;

/// <summary>
/// Immutable record of a media artifact derived from an asset revision.
/// <see cref="Kind"/> is stored as a string.
/// </summary>
public sealed record MediaDerivedArtifactRecord(
    string Id,
    string RevisionId,
    string Kind,
    string RelativePath,
    string Sha256,
    DateTimeOffset CreatedAt);
