/*
 * Stores the media QC job queue in SQLite and guards deletion of media assets. A job is enqueued
 * against an asset's current revision, and a repeat request returns the job already waiting or
 * running instead of adding a second one. A worker claims the next Pending job, moving it to
 * Running, then reports progress or an outcome. Each of these steps checks the job's revision
 * counter, and each write adds one to it, so a stale caller gets
 * PlayoutPersistenceConflictException. RecoverInterruptedMediaQcJobsAsync puts Running jobs back
 * in the queue, and CancelMediaQcJobAsync stops a job from an operator request. Asset deletion is
 * refused while any channel or published rundown uses the asset; otherwise it removes every
 * dependent row in one transaction.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Domain.Media;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase
{
    /// <summary>
    /// Validates the request, then, in one transaction, checks the revision is still current and
    /// looks for an existing job. Only when neither check stops it does it insert the job and its
    /// audit row. A duplicate request for the same asset, revision and mode gets back the existing
    /// Pending or Running job, and no audit row is written for it.
    /// </summary>
    public async Task<MediaQcJob> EnqueueMediaQcJobAsync(string assetId, string revisionId, string mode,
        string actor, string commandId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(revisionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(commandId);
        // The mode is trimmed but compared case-sensitively, so " Full " is accepted while "full"
        // is rejected.
        var normalizedMode = mode.Trim();
        if (normalizedMode is not ("Sampled" or "Full"))
            throw new ArgumentException("QC mode must be Sampled or Full.", nameof(mode));
        // 128 is the upper bound of the requested_by CHECK in the migration below. Rejecting here
        // gives an argument error instead of a constraint failure. The whitespace check above
        // already ensures the trimmed actor has at least one character.
        if (actor.Trim().Length > 128)
            throw new ArgumentOutOfRangeException(nameof(actor));
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        await using (var verify = connection.CreateCommand())
        {
            verify.Transaction = transaction;
            verify.CommandText =
                "SELECT COUNT(*) FROM media_asset WHERE id=$asset AND current_revision_id=$revision;";
            verify.Parameters.AddWithValue("$asset", assetId.Trim());
            verify.Parameters.AddWithValue("$revision", revisionId.Trim());
            // Any count other than 1 means the asset is missing or the given revision has been
            // superseded, and the request is refused before anything is written.
            if (Convert.ToInt64(await verify.ExecuteScalarAsync(cancellationToken),
                    System.Globalization.CultureInfo.InvariantCulture) != 1)
                throw new KeyNotFoundException(
                    $"Media revision '{revisionId}' is no longer current for '{assetId}'.");
        }

        // This lookup matches the columns of the partial unique index ux_media_qc_job_active. A
        // match here avoids an insert that the index would reject.
        MediaQcJob? active = null;
        await using (var verify = connection.CreateCommand())
        {
            verify.Transaction = transaction;
            verify.CommandText =
                """
                SELECT id,asset_id,revision_id,mode,state,progress_percent,error_code,error_message,
                       requested_by,created_at_utc,updated_at_utc,revision
                FROM media_qc_job WHERE asset_id=$asset AND revision_id=$revision AND mode=$mode AND state IN ('Pending','Running') LIMIT 1;
                """;
            verify.Parameters.AddWithValue("$asset", assetId.Trim());
            verify.Parameters.AddWithValue("$revision", revisionId.Trim());
            verify.Parameters.AddWithValue("$mode", normalizedMode);
            await using var reader = await verify.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
            if (await reader.ReadAsync(cancellationToken)) active = ReadMediaQcJob(reader);
        }

        if (active is not null)
        {
            // Nothing was written on this path; the commit only ends the transaction.
            await transaction.CommitAsync(cancellationToken);
            return active;
        }

        var now = DateTimeOffset.UtcNow;
        // The id is "media-qc-" followed by 32 hex digits from the "N" GUID format. The job starts
        // at progress 0 and revision 0, and its created and updated times are the same instant.
        var job = new MediaQcJob($"media-qc-{Guid.NewGuid():N}", assetId.Trim(), revisionId.Trim(),
            normalizedMode, MediaQcJobState.Pending, 0, null, null, actor.Trim(), now, now, 0);
        await using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            // The state, progress, error and revision values are literals in the SQL, and they
            // match the values given to the job record above. The returned object therefore equals
            // the stored row.
            insert.CommandText =
                """
                INSERT INTO media_qc_job(
                    id,asset_id,revision_id,mode,state,progress_percent,error_code,error_message,
                    requested_by,created_at_utc,updated_at_utc,revision)
                VALUES($id,$asset,$mediaRevision,$mode,'Pending',0,NULL,NULL,$actor,$created,$updated,0);
                """;
            insert.Parameters.AddWithValue("$id", job.Id);
            insert.Parameters.AddWithValue("$asset", job.AssetId);
            insert.Parameters.AddWithValue("$mediaRevision", job.RevisionId);
            insert.Parameters.AddWithValue("$mode", job.Mode);
            insert.Parameters.AddWithValue("$actor", job.RequestedBy);
            insert.Parameters.AddWithValue("$created", FormatInstant(job.CreatedAt));
            insert.Parameters.AddWithValue("$updated", FormatInstant(job.UpdatedAt));
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }
        // The audit row shares the transaction, so the job and its audit entry are committed
        // together or, if anything throws before the commit, neither is.
        await InsertAuditAsync(connection, transaction, new OperatorAuditWrite(job.RequestedBy,
            "media.qc.enqueue", job.AssetId, commandId.Trim(), "Succeeded",
            JsonSerializer.Serialize(new { job.Id, job.Mode, job.RevisionId })), cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return job;
    }

    /// <summary>
    /// Returns null when no job is Pending. Otherwise it reads one candidate and moves it to
    /// Running with an UPDATE that requires the revision and state it just read. If that UPDATE
    /// changes no row, it throws a conflict, and disposing the uncommitted transaction undoes it.
    /// </summary>
    public async Task<MediaQcJob?> ClaimNextMediaQcJobAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        await using var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText =
            """
            SELECT id,asset_id,revision_id,mode,state,progress_percent,error_code,error_message,
                   requested_by,created_at_utc,updated_at_utc,revision
            FROM media_qc_job WHERE state='Pending'
            ORDER BY CASE mode WHEN 'Full' THEN 0 ELSE 1 END,created_at_utc,id LIMIT 1;
            """;
        await using var reader = await read.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            await transaction.CommitAsync(cancellationToken);
            return null;
        }
        var pending = ReadMediaQcJob(reader);
        // The reader is closed explicitly so the read is finished before the UPDATE runs on the
        // same connection and transaction.
        await reader.DisposeAsync();
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText =
            """
            UPDATE media_qc_job SET state='Running',updated_at_utc=$now,revision=revision+1
            WHERE id=$id AND revision=$expected AND state='Pending';
            """;
        update.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        update.Parameters.AddWithValue("$id", pending.Id);
        update.Parameters.AddWithValue("$expected", pending.Revision);
        if (await update.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(pending.Id, pending.Revision);
        await transaction.CommitAsync(cancellationToken);
        // The result is built in memory rather than re-read. Its UpdatedAt is a new UtcNow taken
        // after the commit, so it can be slightly later than the stored updated_at_utc, which used
        // the earlier $now.
        return pending with
        {
            State = MediaQcJobState.Running,
            Revision = pending.Revision + 1,
            UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Resets every Running job to Pending, clearing its progress and errors and adding one to its
    /// revision, and returns the number of rows changed. No revision is checked here. A worker
    /// still holding an old revision gets a conflict on its next update, because both the revision
    /// and the state have changed.
    /// </summary>
    public async Task<int> RecoverInterruptedMediaQcJobsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE media_qc_job SET state='Pending',progress_percent=0,error_code=NULL,error_message=NULL,
                updated_at_utc=$now,revision=revision+1
            WHERE state='Running';
            """;
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Reports progress or an outcome for a Running job at the expected revision. Each success adds
    /// one to the stored revision, so the caller must pass the new value next time. For example,
    /// after a claim returns revision 1, a progress call with 1 leaves revision 2, and the next
    /// call must pass 2. Once a call stores a state other than Running, later calls conflict.
    /// </summary>
    public async Task UpdateMediaQcJobAsync(string jobId, long expectedRevision,
        MediaQcJobState state, int progressPercent, string? errorCode = null,
        string? errorMessage = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        if (state is MediaQcJobState.Pending or MediaQcJobState.Cancelled)
            throw new ArgumentException("Pending and cancelled transitions have dedicated operations.",
                nameof(state));
        // Same 0 to 100 range as the progress_percent CHECK in the table definition.
        if (progressPercent is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(progressPercent));
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE media_qc_job SET state=$state,progress_percent=$progress,error_code=$error,error_message=$message,
                updated_at_utc=$now,revision=revision+1
            WHERE id=$id AND revision=$expected AND state='Running';
            """;
        command.Parameters.AddWithValue("$state", state.ToString());
        command.Parameters.AddWithValue("$progress", progressPercent);
        command.Parameters.AddWithValue("$error", Db(errorCode));
        // The error message goes through Truncate with a 4096 limit before it is stored.
        command.Parameters.AddWithValue("$message", Db(Truncate(errorMessage, 4096)));
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("$id", jobId.Trim());
        command.Parameters.AddWithValue("$expected", expectedRevision);
        // A missing id, a stale revision and a job that is no longer Running all end here, and the
        // caller cannot tell them apart.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(jobId.Trim(), expectedRevision);
    }

    /// <summary>
    /// Cancels a Pending or Running job at the expected revision and clears its error fields while
    /// leaving its progress as it was. It then re-reads the row in the same transaction, so the
    /// returned job carries the stored state and the new revision, and writes the audit row. A
    /// worker still running a cancelled job gets a conflict on its next update, since the row is no
    /// longer Running.
    /// </summary>
    public async Task<MediaQcJob> CancelMediaQcJobAsync(string jobId, long expectedRevision,
        string actor, string commandId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(commandId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using (var cancel = connection.CreateCommand())
        {
            cancel.Transaction = transaction;
            cancel.CommandText =
                """
                UPDATE media_qc_job SET state='Cancelled',error_code=NULL,error_message=NULL,
                    updated_at_utc=$now,revision=revision+1
                WHERE id=$id AND revision=$expected AND state IN ('Pending','Running');
                """;
            cancel.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            cancel.Parameters.AddWithValue("$id", jobId.Trim());
            cancel.Parameters.AddWithValue("$expected", expectedRevision);
            if (await cancel.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new PlayoutPersistenceConflictException(jobId.Trim(), expectedRevision);
        }
        MediaQcJob job;
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText =
                """
                SELECT id,asset_id,revision_id,mode,state,progress_percent,error_code,error_message,
                       requested_by,created_at_utc,updated_at_utc,revision
                FROM media_qc_job WHERE id=$id;
                """;
            read.Parameters.AddWithValue("$id", jobId.Trim());
            await using var reader = await read.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
            // The row was just updated inside this transaction, so this throw only applies if the
            // read finds nothing; the throw leaves the transaction uncommitted.
            if (!await reader.ReadAsync(cancellationToken))
                throw new KeyNotFoundException($"Media QC job '{jobId}' no longer exists.");
            job = ReadMediaQcJob(reader);
        }
        await InsertAuditAsync(connection, transaction, new OperatorAuditWrite(actor.Trim(),
            "media.qc.cancel", job.AssetId, commandId.Trim(), "Succeeded",
            JsonSerializer.Serialize(new { job.Id, job.Mode })), cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return job;
    }

    public async Task<IReadOnlyList<string>> ListChannelUsesOfMediaAsync(string assetId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // Passing a null transaction runs the lookup on its own, outside any transaction.
        return await ReadChannelUsesAsync(connection, null, assetId, cancellationToken);
    }

    public async Task<IReadOnlyList<DateOnly>> ListPublishedUsesOfMediaAsync(string assetId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        return await ReadPublishedUsesAsync(connection, null, assetId, cancellationToken);
    }

    /// <summary>
    /// Reads channel and published-rundown uses inside the delete transaction. If there are any, it
    /// throws MediaAssetInUseException carrying both lists. Otherwise it removes every row that
    /// depends on the asset, writes the given audit entry, and commits everything at once.
    /// </summary>
    public async Task DeleteMediaAssetAsync(string assetId, OperatorAuditWrite audit,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetId);
        ArgumentNullException.ThrowIfNull(audit);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        var channelUses = await ReadChannelUsesAsync(connection, transaction, assetId, cancellationToken);
        var publishedUses = await ReadPublishedUsesAsync(connection, transaction, assetId, cancellationToken);
        if (channelUses.Count > 0 || publishedUses.Count > 0)
            throw new MediaAssetInUseException(publishedUses, channelUses);

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Rows are removed children first: availability observations before their locations,
            // then the other per-revision rows, then jobs. Next, supersedes_revision_id and
            // current_revision_id are set to NULL, so links between revisions, and from the asset
            // to its current revision, are cleared before the revisions are deleted. The asset row
            // is deleted last.
            command.CommandText =
                """
                DELETE FROM media_availability_observation WHERE location_id IN (
                    SELECT l.id FROM media_asset_location l
                    JOIN media_asset_revision r ON r.id = l.revision_id
                    WHERE r.asset_id = $asset);
                DELETE FROM media_asset_location WHERE revision_id IN (
                    SELECT id FROM media_asset_revision WHERE asset_id = $asset);
                DELETE FROM derived_media_artifact WHERE revision_id IN (
                    SELECT id FROM media_asset_revision WHERE asset_id = $asset);
                DELETE FROM media_approval_pointer WHERE revision_id IN (
                    SELECT id FROM media_asset_revision WHERE asset_id = $asset);
                DELETE FROM media_qc_run WHERE revision_id IN (
                    SELECT id FROM media_asset_revision WHERE asset_id = $asset);
                DELETE FROM media_qc_job WHERE asset_id = $asset;
                DELETE FROM media_ingest_job WHERE asset_id = $asset;
                UPDATE media_asset_revision SET supersedes_revision_id = NULL WHERE asset_id = $asset;
                UPDATE media_asset SET current_revision_id = NULL WHERE id = $asset;
                DELETE FROM media_asset_revision WHERE asset_id = $asset;
                DELETE FROM media_asset WHERE id = $asset;
                """;
            command.Parameters.AddWithValue("$asset", assetId.Trim());
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Creates media_qc_job and its indexes, sets user_version to 6 and records migration 6, all in
    /// one transaction, so a failure leaves none of them in place. The partial unique index allows
    /// at most one Pending or Running job per asset, revision and mode. Completed, Failed and
    /// Cancelled jobs fall outside it, so the same check can be queued again later.
    /// </summary>
    static async Task ApplyMediaQcQueueMigrationAsync(SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                CREATE TABLE media_qc_job(
                    id TEXT PRIMARY KEY,
                    asset_id TEXT NOT NULL REFERENCES media_asset(id) ON DELETE CASCADE,
                    revision_id TEXT NOT NULL REFERENCES media_asset_revision(id) ON DELETE CASCADE,
                    mode TEXT NOT NULL CHECK(mode IN ('Sampled','Full')),
                    state TEXT NOT NULL CHECK(state IN ('Pending','Running','Completed','Failed','Cancelled')),
                    progress_percent INTEGER NOT NULL CHECK(progress_percent BETWEEN 0 AND 100),
                    error_code TEXT,
                    error_message TEXT,
                    requested_by TEXT NOT NULL CHECK(length(requested_by) BETWEEN 1 AND 128),
                    created_at_utc TEXT NOT NULL,
                    updated_at_utc TEXT NOT NULL,
                    revision INTEGER NOT NULL CHECK(revision >= 0)
                );
                CREATE INDEX ix_media_qc_job_queue ON media_qc_job(state,created_at_utc,id);
                CREATE UNIQUE INDEX ux_media_qc_job_active
                    ON media_qc_job(asset_id,revision_id,mode)
                    WHERE state IN ('Pending','Running');
                """;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Setting user_version inside the transaction ties the version bump to the table's
            // creation.
            command.CommandText = "PRAGMA user_version=6;";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO schema_migration(version,name,applied_at_utc) VALUES(6,'media_qc_queue',$now);";
            command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Columns are looked up by name, so a query may list them in any order but must include all
    /// twelve. The state text must exactly match a MediaQcJobState name, or Enum.Parse throws.
    /// </summary>
    static MediaQcJob ReadMediaQcJob(SqliteDataReader reader) => new(reader.GetString(reader.GetOrdinal("id")),
        reader.GetString(reader.GetOrdinal("asset_id")),
        reader.GetString(reader.GetOrdinal("revision_id")),
        reader.GetString(reader.GetOrdinal("mode")),
        Enum.Parse<MediaQcJobState>(reader.GetString(reader.GetOrdinal("state"))),
        reader.GetInt32(reader.GetOrdinal("progress_percent")),
        OptionalString(reader, "error_code"), OptionalString(reader, "error_message"),
        reader.GetString(reader.GetOrdinal("requested_by")),
        ParseInstant(reader.GetString(reader.GetOrdinal("created_at_utc"))),
        ParseInstant(reader.GetString(reader.GetOrdinal("updated_at_utc"))),
        reader.GetInt64(reader.GetOrdinal("revision")));

    /// <summary>
    /// Returns the names of channels whose slate_revision_id, fallback_revision_id or
    /// filler_policy_id equals the id of any revision of the asset. Results are sorted by name,
    /// then id, and two channels with the same name both appear. The transaction may be null for a
    /// standalone read.
    /// </summary>
    static async Task<IReadOnlyList<string>> ReadChannelUsesAsync(SqliteConnection connection,
        SqliteTransaction? transaction, string assetId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT c.name FROM playout_channel c
            WHERE EXISTS (
                SELECT 1 FROM media_asset_revision r WHERE r.asset_id = $asset
                AND (r.id = c.slate_revision_id OR r.id = c.fallback_revision_id OR r.id = c.filler_policy_id))
            ORDER BY c.name, c.id;
            """;
        command.Parameters.AddWithValue("$asset", assetId.Trim());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var names = new List<string>();
        while (await reader.ReadAsync(cancellationToken)) names.Add(reader.GetString(0));
        return names;
    }

    /// <summary>
    /// Returns each broadcast date, once and in ascending order, for which a Published rundown
    /// version has an event sourced from any revision of the asset. The list is empty when there
    /// are no such uses. Dates are parsed with the invariant culture.
    /// </summary>
    static async Task<IReadOnlyList<DateOnly>> ReadPublishedUsesAsync(SqliteConnection connection,
        SqliteTransaction? transaction, string assetId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT DISTINCT d.broadcast_date
            FROM rundown_event e
            JOIN rundown_version v ON v.id = e.version_id
            JOIN rundown d ON d.id = v.rundown_id
            WHERE v.state = 'Published'
              AND e.source_kind = 'MediaAssetRevision'
              AND e.source_reference_id IN (
                  SELECT id FROM media_asset_revision WHERE asset_id = $asset)
            ORDER BY d.broadcast_date;
            """;
        command.Parameters.AddWithValue("$asset", assetId.Trim());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var dates = new List<DateOnly>();
        while (await reader.ReadAsync(cancellationToken))
            dates.Add(DateOnly.Parse(reader.GetString(0), System.Globalization.CultureInfo.InvariantCulture));
        return dates;
    }

    /// <summary>
    /// Reads the generation counter with Volatile.Read, so a reader on another thread does not get
    /// a cached older value.
    /// </summary>
    public long MediaRestrictionGeneration => Volatile.Read(ref _mediaRestrictionGeneration);

    /// <summary>
    /// Returns null when ReadMediaRevisionAsync finds no revision. Otherwise it returns the
    /// revision's do-not-air flag and rights window as a MediaRestrictionSnapshot.
    /// </summary>
    public async Task<Infrastructure.Engine.MediaRestrictionSnapshot?> ReadMediaRestrictionsAsync(
        string revisionId, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        var revision = await ReadMediaRevisionAsync(connection, revisionId, cancellationToken);
        return revision is null
            ? null
            : new Infrastructure.Engine.MediaRestrictionSnapshot(
                revision.DoNotAir, revision.RightsStart, revision.RightsEnd);
    }
}
