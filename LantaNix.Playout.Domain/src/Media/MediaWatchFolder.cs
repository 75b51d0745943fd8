namespace LantaNix.Playout.Domain.Media;

/// <summary>
/// A folder watched for new media; a file is ingested once it has not changed for the stability
/// window.
/// </summary>
public sealed record MediaWatchFolder(
    string Id,
    string Name,
    string CanonicalPath,
    bool IncludeSubfolders,
    TimeSpan StabilityWindow,
    bool Enabled,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    long Revision);
