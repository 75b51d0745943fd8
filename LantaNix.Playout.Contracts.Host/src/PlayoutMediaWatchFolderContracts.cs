/*
 * Immutable request and response records for queuing media source paths as ingest jobs and for
 * creating or updating watch folders; both folder responses return a PlayoutMediaWatchFolderDto.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record EnqueuePlayoutMediaFilesRequest(string[] SourcePaths);

public sealed record EnqueuePlayoutMediaFilesResponse(PlayoutMediaIngestJobDto[] Jobs);

public sealed record CreatePlayoutMediaWatchFolderRequest(
    string Name,
    string CanonicalPath,
    bool IncludeSubfolders,
    long StabilityWindowMilliseconds);

public sealed record CreatePlayoutMediaWatchFolderResponse(PlayoutMediaWatchFolderDto Folder);

/// <summary>
/// Unlike create, update also carries Id, Enabled and ExpectedRevision, which corresponds to the
/// Revision field of the folder DTO.
/// </summary>
public sealed record UpdatePlayoutMediaWatchFolderRequest(
    string Id,
    string Name,
    string CanonicalPath,
    bool IncludeSubfolders,
    long StabilityWindowMilliseconds,
    bool Enabled,
    long ExpectedRevision);

public sealed record UpdatePlayoutMediaWatchFolderResponse(PlayoutMediaWatchFolderDto Folder);
