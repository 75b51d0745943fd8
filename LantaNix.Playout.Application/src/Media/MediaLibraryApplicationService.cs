/*
 * Wraps the media-library repository with input cleaning, revision checks and audit records for
 * operator actions. Updates of assets and watch folders, and relinks, compare the caller's
 * expected revision with the stored one, build a copy with the revision plus one, and save it with
 * both the expected revision and an audit entry. Availability refresh and relink check a file on
 * disk against the stored revision, comparing size first and then a SHA-256 hex digest. The
 * snapshot gathers storage health, search results, ingest, watch-folder and QC lists into one
 * object, with a skip value for the next page.
 */
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Domain.Media;
using System.Security.Cryptography;

namespace LantaNix.Playout.Application.Media;

/// <summary>Application-level, domain-validated operations over the checksum-identified media library.</summary>
public sealed class MediaLibraryApplicationService
{
    private readonly IMediaLibraryRepository _repository;
    private readonly MediaStorageInspector _storageInspector;

    /// <summary>Creates the service over its persistence boundary.</summary>
    /// <param name="repository">Provider-neutral media-library persistence port.</param>
    public MediaLibraryApplicationService(IMediaLibraryRepository repository, MediaStorageInspector? storageInspector = null)
    {
        _repository = repository;
        // When no inspector is passed, a new default one is built, so every method can use the
        // field without a null check.
        _storageInspector = storageInspector ?? new MediaStorageInspector();
    }

    /// <summary>Loads catalogue, ingest, watch-folder, QC, and storage-health state for one operator view.</summary>
    public async Task<MediaLibrarySnapshot> GetSnapshotAsync(
        string? query,
        int maximumCount = 250,
        int skip = 0,
        CancellationToken cancellationToken = default)
    {
        var storages = await _repository.ListMediaStoragesAsync(cancellationToken).ConfigureAwait(false);
        // Every storage is inspected at the same time, and the results keep the order of the
        // storage list. If any inspection fails, awaiting WhenAll throws and no snapshot is
        // returned.
        var storageHealth = await Task.WhenAll(storages.Select(storage =>
            _storageInspector.InspectAsync(storage, cancellationToken))).ConfigureAwait(false);
        var items = await _repository.SearchMediaAsync(query, maximumCount, skip, cancellationToken)
            .ConfigureAwait(false);
        // Ingest and QC lists are capped at 100 whatever the page size: maximumCount 250 gives
        // 100, and 40 gives 40.
        var ingest = await _repository.ListIngestJobsAsync(Math.Min(maximumCount, 100), cancellationToken)
            .ConfigureAwait(false);
        var watchFolders = await _repository.ListWatchFoldersAsync(cancellationToken).ConfigureAwait(false);
        var generatedAt = DateTimeOffset.UtcNow;
        var qc = await _repository.ListMediaQcJobsAsync(Math.Min(maximumCount, 100), cancellationToken)
            .ConfigureAwait(false);
        return new MediaLibrarySnapshot(
            items,
            ingest,
            watchFolders,
            generatedAt,
            qc,
            storageHealth,
            MediaStorageInspector.CurrentProcessIdentity,
            items.Count < maximumCount ? null : skip + items.Count);
    }

    /// <summary>
    /// Removes selected records that have no published schedule or channel use; records still in use are reported
    /// instead of removed.
    /// </summary>
    public async Task<MediaRemovalResult> DeleteAsync(
        IReadOnlyList<string> assetIds,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        // An empty list is allowed and returns a result with nothing deleted and nothing refused.
        ArgumentNullException.ThrowIfNull(assetIds);
        var deleted = new List<string>();
        var refused = new List<MediaInUse>();
        var removable = new List<MediaLibraryEntry>();
        // Duplicates are dropped with ordinal comparison, so ids that differ only in case are each
        // looked up.
        foreach (var assetId in assetIds.Distinct(StringComparer.Ordinal))
        {
            var entry = await _repository.GetMediaAsync(assetId, cancellationToken).ConfigureAwait(false);
            // Ids with no record appear in neither the deleted nor the refused list of the result.
            if (entry is null)
            {
                continue;
            }
            var uses = await _repository.ListPublishedUsesOfMediaAsync(assetId, cancellationToken).ConfigureAwait(false);
            var channels = await _repository.ListChannelUsesOfMediaAsync(assetId, cancellationToken)
                .ConfigureAwait(false);
            // Any published schedule use or any channel use is enough to refuse. Every candidate
            // is checked before anything is deleted, so a refusal does not stop the other
            // candidates from being removed.
            if (uses.Count > 0 || channels.Count > 0)
            {
                refused.Add(new MediaInUse(assetId, entry.Asset.Title, uses, channels));
            }
            else
            {
                removable.Add(entry);
            }
        }

        foreach (var entry in removable)
        {
            // A use can appear between the check above and this delete. The repository then
            // reports it as MediaAssetInUseException, which becomes a refusal with the dates and
            // channels it carries. Any other exception leaves the earlier deletions in place and
            // ends the loop.
            try
            {
                // This audit record is built inline rather than through Audit, so the actor is
                // passed exactly as given.
                await _repository.DeleteMediaAssetAsync(
                    entry.Asset.Id,
                    new OperatorAuditWrite(
                        actor,
                        "media.asset.delete",
                        entry.Asset.Id,
                        commandId,
                        "Succeeded",
                        "{}"),
                    cancellationToken).ConfigureAwait(false);
                deleted.Add(entry.Asset.Id);
            }
            catch (MediaAssetInUseException exception)
            {
                refused.Add(new MediaInUse(entry.Asset.Id, entry.Asset.Title, exception.BroadcastDates,
                    exception.ChannelNames));
            }
        }

        return new MediaRemovalResult(deleted, refused);
    }

    /// <summary>Queues imports of the given source paths through the repository.</summary>
    /// <param name="sourcePaths">Files to import.</param>
    public Task<IReadOnlyList<MediaIngestJob>> EnqueueAsync(
        IReadOnlyList<string> sourcePaths,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default) =>
        _repository.EnqueueIngestAsync(sourcePaths, actor, commandId, cancellationToken);

    /// <summary>Updates operator-controlled catalogue metadata with optimistic concurrency.</summary>
    /// <remarks>An omitted age rating keeps the asset's current rating.</remarks>
    public async Task<MediaAssetRecord> UpdateAssetAsync(
        string assetId,
        string title,
        string? externalId,
        string? category,
        IReadOnlyList<string> tags,
        string? description,
        bool doNotAir,
        DateTimeOffset? rightsStart,
        DateTimeOffset? rightsEnd,
        long expectedRevision,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default,
        MediaAgeRating? ageRating = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetId);
        ArgumentNullException.ThrowIfNull(tags);
        // The id is trimmed before lookup, and only the error message shows the untrimmed value.
        var entry = await _repository.GetMediaAsync(assetId.Trim(), cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Media item '{assetId}' no longer exists.");
        // The revision is checked before any field is validated, so a stale caller gets a conflict
        // even when its input is also invalid.
        if (entry.Asset.Revision != expectedRevision)
        {
            throw new PlayoutPersistenceConflictException(entry.Asset.Id, expectedRevision);
        }
        var cleanTitle = Required(title, 200, nameof(title));
        // Null, empty or whitespace optional values become null, which clears the stored field.
        var cleanExternalId = Optional(externalId, 128, nameof(externalId));
        var cleanCategory = Optional(category, 80, nameof(category));
        var cleanDescription = Optional(description, 2000, nameof(description));
        // Each tag is trimmed and must be non-blank and at most 50 characters long. Duplicates are
        // then removed case-insensitively, and the first spelling is kept. The 32-tag limit counts
        // after that, so 33 tags where two differ only in case pass.
        var cleanTags = tags.Select(tag => Required(tag, 50, nameof(tags)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (cleanTags.Length > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(tags), "Use no more than 32 tags.");
        }
        // The order is checked only when both bounds are given. Equal values are rejected, and a
        // single open bound is allowed.
        if (rightsStart is not null && rightsEnd is not null && rightsEnd <= rightsStart)
        {
            throw new ArgumentException("Rights end must be later than rights start.", nameof(rightsEnd));
        }

        // Rights bounds are stored in UTC. The checked increment throws OverflowException when the
        // expected revision is long.MaxValue.
        var updated = entry.Asset with
        {
            Title = cleanTitle,
            ExternalId = cleanExternalId,
            Category = cleanCategory,
            Tags = cleanTags,
            Description = cleanDescription,
            DoNotAir = doNotAir,
            RightsStart = rightsStart?.ToUniversalTime(),
            RightsEnd = rightsEnd?.ToUniversalTime(),
            AgeRating = ageRating ?? entry.Asset.AgeRating,
            UpdatedAt = DateTimeOffset.UtcNow,
            Revision = checked(expectedRevision + 1)
        };
        // Passing the expected revision lets the repository reject a concurrent save. The record
        // returned is the one built here, not one read back from the repository.
        await _repository.SaveMediaAssetAsync(
            updated,
            expectedRevision,
            Audit(actor, "media.asset.update", updated.Id, commandId),
            cancellationToken).ConfigureAwait(false);
        return updated;
    }

    /// <summary>Checks the current file location against the checked revision and records its availability.</summary>
    public async Task<MediaLibraryEntry> RefreshAvailabilityAsync(
        string assetId,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        // Fails with KeyNotFoundException when the asset has no current revision or location, so
        // both are non-null below.
        var current = await RequireMediaWithLocationAsync(assetId, cancellationToken).ConfigureAwait(false);
        long? size = null;
        DateTimeOffset? modifiedAt = null;
        MediaAvailabilityState state;
        string? reason;
        try
        {
            var file = new FileInfo(current.Location.CanonicalPath);
            if (!file.Exists)
            {
                state = MediaAvailabilityState.Missing;
                reason = "media.file.missing";
            }
            else
            {
                size = file.Length;
                modifiedAt = file.LastWriteTimeUtc;
                // The size is compared first, so a file of a different size is never hashed.
                // Convert.ToHexString gives uppercase hex, and the comparison is ordinal, so it
                // matches only a stored digest in the same case.
                var matches = file.Length == current.Revision.FileSize
                    && await HashFileAsync(file.FullName, cancellationToken).ConfigureAwait(false)
                        == current.Revision.FullSha256;
                // A file that exists but differs in size or digest is recorded as Moved with
                // reason media.file.changed, not as Missing.
                state = matches ? MediaAvailabilityState.Available : MediaAvailabilityState.Moved;
                reason = matches ? null : "media.file.changed";
            }
        }
        catch (UnauthorizedAccessException)
        {
            state = MediaAvailabilityState.Inaccessible;
            reason = "media.path.access_denied";
        }
        catch (IOException)
        {
            state = MediaAvailabilityState.Inaccessible;
            reason = "media.path.unavailable";
        }
        // Size and modification time are null unless the file existed. They hold the observed
        // file, even when it did not match.
        await _repository.RecordMediaAvailabilityAsync(
            current.Location.Id,
            state,
            size,
            modifiedAt,
            reason,
            Audit(actor, "media.availability.refresh", current.Asset.Id, commandId),
            cancellationToken).ConfigureAwait(false);
        // The entry is read again so the caller sees the availability state the repository just
        // stored.
        return await _repository.GetMediaAsync(current.Asset.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Media item '{assetId}' no longer exists.");
    }

    /// <summary>Relinks the asset to a replacement file that matches its checked revision.</summary>
    public async Task<MediaLibraryEntry> RelinkAsync(
        string assetId,
        string replacementPath,
        long expectedAssetRevision,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        var current = await RequireMediaWithLocationAsync(assetId, cancellationToken).ConfigureAwait(false);
        if (current.Asset.Revision != expectedAssetRevision)
        {
            throw new PlayoutPersistenceConflictException(current.Asset.Id, expectedAssetRevision);
        }
        // A relative path is resolved against the process's current directory. The resolved path
        // is what gets hashed and stored.
        var fullPath = Path.GetFullPath(replacementPath);
        var info = new FileInfo(fullPath);
        if (!info.Exists)
        {
            throw new FileNotFoundException("The selected replacement file does not exist.", fullPath);
        }
        // This is the same size-then-hash test as refresh. A replacement is accepted only when it
        // is byte-identical to the checked revision.
        var replacementMatches = info.Length == current.Revision.FileSize
            && await HashFileAsync(fullPath, cancellationToken).ConfigureAwait(false) == current.Revision.FullSha256;
        if (!replacementMatches)
        {
            // The message names the path as the caller gave it, not the resolved full path.
            throw new MediaRevisionMismatchException(replacementPath);
        }
        var root = Path.GetPathRoot(fullPath)
            ?? throw new ArgumentException("The selected replacement path has no storage root.", nameof(replacementPath));
        // The current revision id and the expected asset revision let the repository reject the
        // relink if either changed after this check. The root is stored as the storage root of the
        // new location.
        await _repository.RelinkMediaAsync(
            current.Asset.Id,
            current.Revision.Id,
            expectedAssetRevision,
            fullPath,
            Path.GetFullPath(root),
            info.Length,
            info.LastWriteTimeUtc,
            Audit(actor, "media.location.relink", current.Asset.Id, commandId),
            cancellationToken).ConfigureAwait(false);
        return await _repository.GetMediaAsync(current.Asset.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Media item '{assetId}' no longer exists.");
    }

    /// <summary>Creates an enabled watch folder over an existing directory.</summary>
    public async Task<MediaWatchFolder> CreateWatchFolderAsync(
        string name,
        string canonicalPath,
        bool includeSubfolders,
        TimeSpan stabilityWindow,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        ValidateWatchFolderInput(name, canonicalPath, stabilityWindow);
        var now = DateTimeOffset.UtcNow;
        // New folders get a random id, are enabled, have matching created and updated times, and
        // start at revision 0.
        var folder = new MediaWatchFolder($"watch-{Guid.NewGuid():N}", name.Trim(),
            Path.GetFullPath(canonicalPath), includeSubfolders, stabilityWindow, true, now, now, 0);
        await _repository.CreateWatchFolderAsync(folder,
            Audit(actor, "media.watch.create", folder.Id, commandId), cancellationToken).ConfigureAwait(false);
        return folder;
    }

    /// <summary>Updates watch-folder settings with optimistic concurrency.</summary>
    public async Task<MediaWatchFolder> UpdateWatchFolderAsync(
        MediaWatchFolder current,
        string name,
        string canonicalPath,
        bool includeSubfolders,
        TimeSpan stabilityWindow,
        bool enabled,
        long expectedRevision,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(current);
        ValidateWatchFolderInput(name, canonicalPath, stabilityWindow);
        // The revision is taken from the caller's copy, not read again here. The repository save
        // with expectedRevision is what catches a newer stored version.
        if (current.Revision != expectedRevision)
        {
            throw new PlayoutPersistenceConflictException(current.Id, expectedRevision);
        }
        var changed = current with
        {
            Name = name.Trim(),
            CanonicalPath = Path.GetFullPath(canonicalPath),
            IncludeSubfolders = includeSubfolders,
            StabilityWindow = stabilityWindow,
            Enabled = enabled,
            UpdatedAt = DateTimeOffset.UtcNow,
            Revision = checked(expectedRevision + 1)
        };
        await _repository.SaveWatchFolderAsync(changed, expectedRevision,
            Audit(actor, "media.watch.update", changed.Id, commandId), cancellationToken).ConfigureAwait(false);
        return changed;
    }

    /// <summary>Deletes a watch folder with optimistic concurrency.</summary>
    public Task DeleteWatchFolderAsync(
        string folderId,
        long expectedRevision,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default) =>
        _repository.DeleteWatchFolderAsync(folderId, expectedRevision,
            Audit(actor, "media.watch.delete", folderId, commandId), cancellationToken);

    /// <summary>
    /// Every audit from this helper is recorded as Succeeded with an empty JSON object. The actor
    /// is trimmed, and a null actor throws NullReferenceException.
    /// </summary>
    private static OperatorAuditWrite Audit(string actor, string action, string target, string commandId) =>
        new(actor.Trim(), action, target, commandId, "Succeeded", "{}");

    /// <summary>
    /// Trims the value and enforces the limit on the trimmed length. A blank value throws, so "  x
    /// " with limit 1 passes as "x".
    /// </summary>
    private static string Required(string value, int maximumLength, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", parameterName);
        }
        var clean = value.Trim();
        if (clean.Length > maximumLength)
        {
            throw new ArgumentOutOfRangeException(parameterName, $"Value is limited to {maximumLength} characters.");
        }
        return clean;
    }

    /// <summary>
    /// Works like Required, except that a blank value returns null instead of throwing.
    /// </summary>
    private static string? Optional(string? value, int maximumLength, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var clean = value.Trim();
        if (clean.Length > maximumLength)
        {
            throw new ArgumentOutOfRangeException(parameterName, $"Value is limited to {maximumLength} characters.");
        }
        return clean;
    }

    private async Task<MediaLibraryEntry> RequireMediaWithLocationAsync(
        string assetId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetId);
        var entry = await _repository.GetMediaAsync(assetId.Trim(), cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Media item '{assetId}' no longer exists.");
        // Both a revision and a location are needed, because refresh and relink compare the file
        // against the revision's size and digest.
        if (entry.Revision is null || entry.Location is null)
        {
            throw new KeyNotFoundException($"Media item '{assetId}' has no current file location.");
        }
        return entry;
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        // A 1 MiB buffer and sequential scan suit one full pass over large media. FileShare.Read
        // lets other readers open the file but blocks writers while it is hashed.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var digest = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(digest);
    }

    private static void ValidateWatchFolderInput(string name, string canonicalPath, TimeSpan stabilityWindow)
    {
        // The 80-character limit applies to the trimmed name, which matches the trimmed name that
        // is stored.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 80)
        {
            throw new ArgumentException("Watch folder name is required and limited to 80 characters.", nameof(name));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalPath);
        var fullPath = Path.GetFullPath(canonicalPath);
        // The directory must exist when the folder is created or updated. This check is not
        // repeated later.
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException($"Watch folder does not exist: {fullPath}");
        }
        // The stability window must be from 2 seconds to 1 hour, both ends included.
        if (stabilityWindow < TimeSpan.FromSeconds(2) || stabilityWindow > TimeSpan.FromHours(1))
        {
            throw new ArgumentOutOfRangeException(nameof(stabilityWindow));
        }
    }
}
