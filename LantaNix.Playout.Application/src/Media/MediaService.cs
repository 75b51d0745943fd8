/*
 * Records returned by media operations: a library snapshot of items, ingest and QC jobs, watch
 * folders, storage health and host identity with an optional NextSkip, and a removal result that
 * separates deleted ids from refused in-use entries.
 */
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Application.Media;

public sealed record MediaLibrarySnapshot(
    IReadOnlyList<MediaLibraryEntry> Items,
    IReadOnlyList<MediaIngestJob> IngestJobs,
    IReadOnlyList<MediaWatchFolder> WatchFolders,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<MediaQcJob> QcJobs,
    IReadOnlyList<MediaStorageHealth> Storages,
    string HostIdentity,
    int? NextSkip = null);

public sealed record MediaRemovalResult(
    IReadOnlyList<string> Deleted,
    IReadOnlyList<MediaInUse> Refused);
