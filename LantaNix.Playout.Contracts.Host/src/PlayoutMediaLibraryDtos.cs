/*
 * Immutable records carrying media library queries, snapshots and asset deletion results for a
 * playout host.
 */
using System;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Omitting the optional members gives a maximum count of 250 and a null cursor.
/// </summary>
public sealed record GetMediaLibraryRequest(
    string Query,
    int MaximumCount = 250,
    string? Cursor = null);

/// <summary>
/// QcJobs, Storages, HostIdentity and NextCursor default to null, so only the first four members
/// are required.
/// </summary>
public sealed record PlayoutMediaLibrarySnapshot(
    PlayoutMediaItemDto[] Items,
    PlayoutMediaIngestJobDto[] IngestJobs,
    PlayoutMediaWatchFolderDto[] WatchFolders,
    DateTimeOffset UpdatedAt,
    PlayoutMediaQcJobDto[]? QcJobs = null,
    PlayoutMediaStorageDto[]? Storages = null,
    string? HostIdentity = null,
    string? NextCursor = null);

public sealed record DeletePlayoutMediaAssetsRequest(string[] AssetIds);

public sealed record PlayoutMediaInUseDto(
    string AssetId,
    string Title,
    string[] BroadcastDates,
    string[]? ChannelNames = null);

/// <summary>
/// Refused entries carry a title and broadcast dates, unlike the plain deleted ids.
/// </summary>
public sealed record DeletePlayoutMediaAssetsResponse(
    string[] DeletedAssetIds,
    PlayoutMediaInUseDto[] Refused);

/// <summary>Aggregate health and free space of one configured storage.</summary>
public sealed record PlayoutMediaStorageDto(
    string Id,
    string Kind,
    string CanonicalRoot,
    bool Enabled,
    string State,
    long? AvailableBytes,
    long? TotalBytes,
    string? ErrorCode);
