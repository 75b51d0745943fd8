/*
 * Stores media ingest work and media locations in SQLite: it queues source files as ingest jobs,
 * lets workers claim and advance them, commits finished ingests, relinks revisions to new file
 * paths, and records availability observations and QC runs. Each public method runs
 * EnsureInitializedAsync and opens its own connection, and writes that touch several tables share
 * one transaction, so job, media and audit rows commit or roll back together. Jobs and assets
 * carry a revision counter; updates filter on the expected revision and throw
 * PlayoutPersistenceConflictException when no row matches, so callers must pass back the revision
 * they last saw. The SQL encodes the job lifecycle: Pending, claimed into Inspecting, later states
 * set through UpdateIngestAsync, Completed only through CompleteIngestAsync, and in-flight states
 * returned to Pending by RecoverInterruptedIngestJobsAsync.
 */
using System.Text.Json;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase
{
    /// <summary>
    /// Creates one Pending job per distinct source path, plus a single audit row for the batch, all
    /// in one transaction. For example, the inputs "clip.mxf" and " CLIP.MXF " resolve to full
    /// paths that differ only in case, so the case-insensitive Distinct keeps one of them and one
    /// job is returned.
    /// </summary>
    public async Task<IReadOnlyList<MediaIngestJob>> EnqueueIngestAsync(
        IReadOnlyList<string> sourcePaths,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(commandId);

        // One blank entry fails the whole batch before anything is written. Paths are trimmed,
        // then relative paths are resolved against the process's current directory.
        var paths = sourcePaths.Select(path =>
            string.IsNullOrWhiteSpace(path)
                ? throw new ArgumentException(
                    "Media source paths cannot be empty.",
                    nameof(sourcePaths))
                : Path.GetFullPath(path.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The limit applies after duplicates are removed, so 600 entries that collapse to 500
        // distinct paths are accepted, while an empty list or all-duplicate input that leaves zero
        // paths is rejected.
        if (paths.Length is < 1 or > 500)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourcePaths),
                "Add between 1 and 500 files at a time.");
        }
        // The length limit is checked on the trimmed actor, and the trimmed form is what gets
        // stored on the jobs and the audit row.
        if (actor.Trim().Length > 128)
        {
            throw new ArgumentOutOfRangeException(nameof(actor));
        }

        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        var jobs = new List<MediaIngestJob>(paths.Length);
        // Every job in a batch gets the same created and updated instant, so ClaimNextIngestAsync,
        // which orders by updated_at_utc, sees them as tied.
        var now = DateTimeOffset.UtcNow;
        foreach (var path in paths)
        {
            // Ids are "ingest-" followed by 32 hex digits; jobs start at progress 0 and revision
            // 0, which is the revision ClaimNextIngestAsync later requires when it claims the job.
            var job = new MediaIngestJob(
                $"ingest-{Guid.NewGuid():N}", path, actor.Trim(),
                MediaIngestState.Pending, 0, "media.ingest.queued",
                AssetId: null, RevisionId: null,
                ErrorCode: null, ErrorMessage: null, now, now, 0);
            await InsertIngestJobAsync(connection, transaction, job, cancellationToken);
            jobs.Add(job);
        }
        // The audit entry records only the number of jobs created, not the paths, and has no
        // target id.
        await InsertAuditAsync(connection, transaction, new OperatorAuditWrite(
            actor.Trim(), "media.ingest.enqueue", null, commandId, "Succeeded",
            JsonSerializer.Serialize(new { count = jobs.Count })), cancellationToken);
        // Until this commit none of the jobs are visible; an exception earlier disposes the
        // transaction uncommitted, so no job from the batch is kept.
        await transaction.CommitAsync(cancellationToken);
        return jobs;
    }

    /// <summary>
    /// Returns true when the path still has a job in Pending or any in-flight state, or when an
    /// unsuperseded location at that path points to a revision with the same size and modified
    /// instant. Jobs that are Completed, Failed or Cancelled do not count, and path comparison is
    /// case-insensitive through COLLATE NOCASE.
    /// </summary>
    public async Task<bool> IsMediaFileCurrentOrPendingAsync(
        string canonicalPath, long fileSize, DateTimeOffset modifiedAt,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalPath);
        if (fileSize < 0) throw new ArgumentOutOfRangeException(nameof(fileSize));
        // Normalizing here makes a relative argument comparable with the full paths that enqueue
        // and relink store.
        var path = Path.GetFullPath(canonicalPath);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT CASE WHEN EXISTS(
                SELECT 1 FROM media_ingest_job j
                WHERE j.source_path=$path COLLATE NOCASE
                  AND j.state IN ('Pending','Inspecting','Hashing','Probing','QualityControl','Committing')
            ) OR EXISTS(
                SELECT 1
                FROM media_asset_location l
                JOIN media_asset_revision r ON r.id=l.revision_id
                WHERE l.canonical_path=$path COLLATE NOCASE
                  AND l.superseded_at_utc IS NULL
                  AND r.file_size=$size
                  AND r.source_modified_at_utc=$modified
            ) THEN 1 ELSE 0 END;
            """;
        command.Parameters.AddWithValue("$path", path);
        command.Parameters.AddWithValue("$size", fileSize);
        // The modified instant is compared as the string produced by FormatInstant, so it matches
        // only if the stored value was written with the same formatting.
        command.Parameters.AddWithValue("$modified", FormatInstant(modifiedAt));
        return Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken),
            CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// Returns the id of a revision with this full hash, or null when no row matches or the stored
    /// id is blank.
    /// </summary>
    public async Task<string?> FindRevisionIdByHashAsync(
        string fullSha256, CancellationToken cancellationToken = default)
    {
        // Accepts exactly 64 ASCII hex digits in either case; anything shorter, longer or
        // containing other characters throws before the database is opened.
        if (string.IsNullOrWhiteSpace(fullSha256) ||
            fullSha256.Length != 64 ||
            !fullSha256.All(char.IsAsciiHexDigit))
        {
            throw new ArgumentException("Media full hash must be SHA-256.", nameof(fullSha256));
        }
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT id FROM media_asset_revision WHERE full_sha256=$hash LIMIT 1;";
        // The hash is upper-cased before the lookup, so lowercase input matches rows whose hash is
        // stored in upper case.
        command.Parameters.AddWithValue("$hash", fullSha256.ToUpperInvariant());
        return await command.ExecuteScalarAsync(cancellationToken) is string id &&
            !string.IsNullOrWhiteSpace(id)
            ? id
            : null;
    }

    /// <summary>
    /// Always inserts an availability observation; only the Available and Accessible states also
    /// refresh the location's last-seen time. A null observedSize passes the range check, since a
    /// null never matches "&lt; 0".
    /// </summary>
    public async Task RecordMediaAvailabilityAsync(
        string locationId,
        MediaAvailabilityState state,
        long? observedSize,
        DateTimeOffset? observedModifiedAt,
        string? errorCode,
        OperatorAuditWrite? audit = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(locationId);
        if (observedSize is < 0) throw new ArgumentOutOfRangeException(nameof(observedSize));
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        var now = DateTimeOffset.UtcNow;
        await InsertAvailabilityObservationAsync(
            connection, transaction, locationId.Trim(), state, now, observedSize,
            observedModifiedAt, errorCode, cancellationToken);
        if (state is MediaAvailabilityState.Available or MediaAvailabilityState.Accessible)
        {
            await using var seen = connection.CreateCommand();
            seen.Transaction = transaction;
            seen.CommandText =
                "UPDATE media_asset_location SET last_seen_at_utc=$now WHERE id=$id;";
            seen.Parameters.AddWithValue("$now", FormatInstant(now));
            seen.Parameters.AddWithValue("$id", locationId.Trim());
            // If the location row is gone, this throws before commit, so the observation inserted
            // just above is rolled back as well.
            if (await seen.ExecuteNonQueryAsync(cancellationToken) != 1)
            {
                throw new KeyNotFoundException(
                    $"Media location '{locationId}' no longer exists.");
            }
        }
        // The audit row is optional here and joins the same transaction when given.
        if (audit is not null)
        {
            await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Points an existing revision at a file under a storage root: it verifies the asset is still
    /// at the expected revision, upserts the storage row, reuses or creates the active location for
    /// the path, records an Available observation and writes the audit entry, all in one
    /// transaction.
    /// </summary>
    public async Task RelinkMediaAsync(
        string assetId,
        string revisionId,
        long expectedAssetRevision,
        string canonicalPath,
        string storageRoot,
        long observedSize,
        DateTimeOffset observedModifiedAt,
        OperatorAuditWrite audit,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(revisionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(storageRoot);
        ArgumentNullException.ThrowIfNull(audit);
        if (observedSize < 0) throw new ArgumentOutOfRangeException(nameof(observedSize));
        var path = Path.GetFullPath(canonicalPath);
        var root = Path.GetFullPath(storageRoot);
        // The trailing separator stops a sibling folder from passing the prefix test: with root
        // "/media", "/media2/a.mxf" is rejected because it does not start with "/media/". A path
        // equal to the root itself is also rejected.
        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        if (!path.StartsWith(
            rootWithSeparator,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Media path is outside the selected storage root.",
                nameof(canonicalPath));
        }

        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        // Optimistic check: the count is 1 only if the asset exists, its current revision is the
        // given one, and its revision counter equals expectedAssetRevision; a stale counter or a
        // non-current revision raises a conflict.
        await using (var verify = connection.CreateCommand())
        {
            verify.Transaction = transaction;
            verify.CommandText = """
                SELECT COUNT(*) FROM media_asset
                WHERE id=$asset AND current_revision_id=$mediaRevision AND revision=$expected;
                """;
            verify.Parameters.AddWithValue("$asset", assetId.Trim());
            verify.Parameters.AddWithValue("$mediaRevision", revisionId.Trim());
            verify.Parameters.AddWithValue("$expected", expectedAssetRevision);
            if (Convert.ToInt64(await verify.ExecuteScalarAsync(cancellationToken),
                CultureInfo.InvariantCulture) != 1)
            {
                throw new PlayoutPersistenceConflictException(
                    assetId.Trim(), expectedAssetRevision);
            }
        }
        // The upsert is keyed on canonical_root, so an existing root keeps its row and revision
        // while being re-enabled and having its kind refreshed.
        var storageId = ComputeStorageId(root);
        await using (var storage = connection.CreateCommand())
        {
            storage.Transaction = transaction;
            storage.CommandText = """
                INSERT INTO media_storage(id,kind,canonical_root,enabled,revision)
                VALUES($id,$kind,$root,1,0)
                ON CONFLICT(canonical_root) DO UPDATE SET kind=excluded.kind,enabled=1;
                """;
            storage.Parameters.AddWithValue("$id", storageId);
            storage.Parameters.AddWithValue(
                "$kind", MediaStoragePath.Classify(root).ToString());
            storage.Parameters.AddWithValue("$root", root);
            await storage.ExecuteNonQueryAsync(cancellationToken);
        }
        // Both stay null when no unsuperseded location exists for this storage and path.
        string? locationId;
        string? locationRevision;
        await using (var existing = connection.CreateCommand())
        {
            existing.Transaction = transaction;
            existing.CommandText = """
                SELECT id,revision_id FROM media_asset_location
                WHERE storage_id=$storage AND canonical_path=$path AND superseded_at_utc IS NULL
                LIMIT 1;
                """;
            existing.Parameters.AddWithValue("$storage", storageId);
            existing.Parameters.AddWithValue("$path", path);
            await using var reader = await existing.ExecuteReaderAsync(
                CommandBehavior.SingleRow, cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                locationId = reader.GetString(0);
                locationRevision = reader.GetString(1);
            }
            else
            {
                locationId = null;
                locationRevision = null;
            }
        }
        // Finding the same revision already at the path only refreshes it; a different revision at
        // that path stops the relink.
        if (locationRevision is not null &&
            !locationRevision.Equals(revisionId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The selected file path already belongs to another media revision.",
                nameof(canonicalPath));
        }
        var now = DateTimeOffset.UtcNow;
        if (locationId is null)
        {
            // The relative path is taken against the root, so root "/media" and path
            // "/media/news/a.mxf" store "news/a.mxf", while the full path is also kept for
            // lookups.
            locationId = $"location-{Guid.NewGuid():N}";
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO media_asset_location(
                    id,revision_id,storage_id,relative_path,canonical_path,
                    first_seen_at_utc,last_seen_at_utc,superseded_at_utc)
                VALUES($id,$revision,$storage,$relative,$path,$now,$now,NULL);
                """;
            insert.Parameters.AddWithValue("$id", locationId);
            insert.Parameters.AddWithValue("$revision", revisionId.Trim());
            insert.Parameters.AddWithValue("$storage", storageId);
            insert.Parameters.AddWithValue("$relative", Path.GetRelativePath(root, path));
            insert.Parameters.AddWithValue("$path", path);
            insert.Parameters.AddWithValue("$now", FormatInstant(now));
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }
        else
        {
            await using var seen = connection.CreateCommand();
            seen.Transaction = transaction;
            seen.CommandText =
                "UPDATE media_asset_location SET last_seen_at_utc=$now WHERE id=$id;";
            seen.Parameters.AddWithValue("$now", FormatInstant(now));
            seen.Parameters.AddWithValue("$id", locationId);
            await seen.ExecuteNonQueryAsync(cancellationToken);
        }
        // A relink always records the file as Available with the observed size and modified time
        // and no error code.
        await InsertAvailabilityObservationAsync(
            connection, transaction, locationId, MediaAvailabilityState.Available,
            now, observedSize, observedModifiedAt, null, cancellationToken);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Claims the oldest Pending job by updated_at_utc and moves it to Inspecting at 5 percent,
    /// returning the claimed job or null.
    /// </summary>
    public async Task<MediaIngestJob?> ClaimNextIngestAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var select = connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText = """
            SELECT * FROM media_ingest_job WHERE state='Pending'
            ORDER BY updated_at_utc LIMIT 1;
            """;
        await using var reader = await select.ExecuteReaderAsync(cancellationToken);
        MediaIngestJob? job = null;
        while (await reader.ReadAsync(cancellationToken))
        {
            var current = ReadIngestJob(reader);
            // Paths using the Windows extended-length prefix \\?\ are not claimed; the row is
            // marked Failed with error code source_path_invalid instead.
            if (!current.SourcePath.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                job = current;
                break;
            }
            await using var reject = connection.CreateCommand();
            reject.Transaction = transaction;
            reject.CommandText = """
                UPDATE media_ingest_job SET state='Failed',progress_percent=100,
                    stage_code='media.ingest.failed',
                    error_code='source_path_invalid',
                    updated_at_utc=$now,revision=revision+1 WHERE id=$id;
                """;
            reject.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            reject.Parameters.AddWithValue("$id", current.Id);
            await reject.ExecuteNonQueryAsync(cancellationToken);
        }
        // Null is returned here when no Pending row was read or the row read was rejected.
        if (job is null) return null;

        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = """
            UPDATE media_ingest_job SET state='Inspecting',progress_percent=5,
                stage_code='media.ingest.inspecting',updated_at_utc=$now,revision=revision+1
            WHERE id=$id AND state='Pending' AND revision=$expected;
            """;
        update.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        update.Parameters.AddWithValue("$id", job.Id);
        // The expected revision is the one read inside this same transaction, so the update only
        // succeeds if nothing changed the row since that read.
        update.Parameters.AddWithValue("$expected", job.Revision);
        // If another claimer moved the job first, the update matches nothing and this method
        // returns null instead of the job.
        if (await update.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            await transaction.CommitAsync(cancellationToken);
            return null;
        }
        await transaction.CommitAsync(cancellationToken);
        // The returned copy mirrors the stored update; its Revision is the value callers must pass
        // as expectedRevision to UpdateIngestAsync or CompleteIngestAsync. UpdatedAt comes from a
        // fresh clock read, so it can differ slightly from the stored timestamp.
        return job with
        {
            State = MediaIngestState.Inspecting,
            ProgressPercent = 5,
            StageCode = "media.ingest.inspecting",
            UpdatedAt = DateTimeOffset.UtcNow,
            Revision = job.Revision + 1,
        };
    }

    /// <summary>
    /// Resets every job in an in-flight state back to Pending at 0 percent with errors cleared, and
    /// returns how many rows changed. There is no revision guard, so a claimer still holding the
    /// old revision gets a conflict on its next update.
    /// </summary>
    public async Task<int> RecoverInterruptedIngestJobsAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE media_ingest_job SET
                state='Pending', progress_percent=0, stage_code='media.ingest.recovered',
                error_code=NULL,error_message=NULL,updated_at_utc=$now,revision=revision+1
            WHERE state IN ('Inspecting','Hashing','Probing','QualityControl','Committing');
            """;
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Moves a job to any state except Completed, guarded by its revision. Rows already Completed
    /// or Cancelled are never changed, while a Failed row can still be updated.
    /// </summary>
    public async Task UpdateIngestAsync(
        string jobId,
        long expectedRevision,
        MediaIngestState state,
        int progressPercent,
        string stageCode,
        string? errorCode = null,
        string? errorMessage = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        ArgumentException.ThrowIfNullOrWhiteSpace(stageCode);
        if (progressPercent is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(progressPercent));
        }
        // Completion has to go through CompleteIngestAsync, which writes the media rows and the
        // job state in one transaction.
        if (state == MediaIngestState.Completed)
        {
            throw new ArgumentException(
                "Completed jobs require an atomic media commit.", nameof(state));
        }
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE media_ingest_job SET
                state=$state, progress_percent=$progress, stage_code=$stage,
                error_code=$errorCode, error_message=$errorMessage,
                updated_at_utc=$now, revision=revision+1
            WHERE id=$id AND revision=$expected AND state NOT IN ('Completed','Cancelled');
            """;
        command.Parameters.AddWithValue("$state", state.ToString());
        command.Parameters.AddWithValue("$progress", progressPercent);
        command.Parameters.AddWithValue("$stage", stageCode.Trim());
        command.Parameters.AddWithValue("$errorCode", Db(errorCode));
        // Error messages are cut to at most 4096 characters by Truncate before storage.
        command.Parameters.AddWithValue("$errorMessage", Db(Truncate(errorMessage, 4096)));
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("$id", jobId.Trim());
        command.Parameters.AddWithValue("$expected", expectedRevision);
        // Zero changed rows can mean a wrong id, a stale revision or a terminal state; all three
        // are reported as the same conflict.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            throw new PlayoutPersistenceConflictException(jobId.Trim(), expectedRevision);
        }
    }

    /// <summary>
    /// Validates the commit, resolves which asset and revision it belongs to, writes the media
    /// rows, then marks the job Completed, all in one transaction. Unlike UpdateIngestAsync, this
    /// also refuses jobs that are already Failed.
    /// </summary>
    public async Task CompleteIngestAsync(
        string jobId,
        long expectedRevision,
        MediaIngestCommit commit,
        OperatorAuditWrite audit,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        ArgumentNullException.ThrowIfNull(commit);
        ArgumentNullException.ThrowIfNull(audit);
        ValidateIngestCommit(commit);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        var identity = await ResolveMediaCommitIdentityAsync(
            connection, transaction, commit, cancellationToken);
        await PersistMediaCommitAsync(
            connection, transaction, identity, commit, cancellationToken);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE media_ingest_job SET
                    state='Completed', progress_percent=100, stage_code='media.ingest.completed',
                    asset_id=$asset, revision_id=$revisionId, error_code=NULL, error_message=NULL,
                    updated_at_utc=$now, revision=revision+1
                WHERE id=$id AND revision=$expected
                    AND state NOT IN ('Completed','Failed','Cancelled');
                """;
            command.Parameters.AddWithValue("$asset", identity.AssetId);
            command.Parameters.AddWithValue("$revisionId", identity.RevisionId);
            command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            command.Parameters.AddWithValue("$id", jobId.Trim());
            command.Parameters.AddWithValue("$expected", expectedRevision);
            // A failed job update throws before commit, so the media rows written by
            // PersistMediaCommitAsync in this transaction are discarded too.
            if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            {
                throw new PlayoutPersistenceConflictException(jobId.Trim(), expectedRevision);
            }
        }
        // The audit target is replaced with the resolved asset id, overriding any TargetId the
        // caller set.
        await InsertAuditAsync(
            connection,
            transaction,
            audit with { TargetId = identity.AssetId },
            cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Stores a QC run for an existing revision and writes its audit entry in one transaction. The
    /// trimmed revisionId must equal qcRun.RevisionId exactly, using an ordinal comparison with no
    /// trimming on the qcRun side.
    /// </summary>
    public async Task SaveMediaQcRunAsync(
        string revisionId,
        MediaQcRunRecord qcRun,
        bool approveForAir,
        OperatorAuditWrite audit,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(revisionId);
        ArgumentNullException.ThrowIfNull(qcRun);
        ArgumentNullException.ThrowIfNull(audit);
        if (!string.Equals(revisionId.Trim(), qcRun.RevisionId, StringComparison.Ordinal))
        {
            throw new ArgumentException("QC run belongs to another media revision.", nameof(qcRun));
        }
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using (var exists = connection.CreateCommand())
        {
            exists.Transaction = transaction;
            exists.CommandText =
                "SELECT COUNT(*) FROM media_asset_revision WHERE id=$revision;";
            exists.Parameters.AddWithValue("$revision", revisionId.Trim());
            // A count other than 1 means the revision row is gone, so nothing is written and the
            // transaction is not committed.
            if (Convert.ToInt32(await exists.ExecuteScalarAsync(cancellationToken),
                System.Globalization.CultureInfo.InvariantCulture) != 1)
            {
                throw new KeyNotFoundException($"Media revision '{revisionId}' no longer exists.");
            }
        }
        // The approval flag is passed along with the run; the retraction below runs only when it
        // is false.
        await InsertQcAsync(connection, transaction, revisionId.Trim(), qcRun, approveForAir,
            cancellationToken);
        // A run that is not approved for air retracts any earlier approval.
        if (!approveForAir)
        {
            await using var retract = connection.CreateCommand();
            retract.Transaction = transaction;
            retract.CommandText =
                "DELETE FROM media_approval_pointer WHERE revision_id=$revision;";
            retract.Parameters.AddWithValue("$revision", revisionId.Trim());
            await retract.ExecuteNonQueryAsync(cancellationToken);
        }
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
