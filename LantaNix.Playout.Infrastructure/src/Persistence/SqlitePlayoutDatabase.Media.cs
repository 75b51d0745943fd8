/*
 * Stores the media library in SQLite: watch-folder reads and changes guarded by revision numbers,
 * plus private helpers that apply the media-library schema step, record ingest jobs and persist an
 * ingested file as asset, revision, storage, location, availability, QC and artifact rows. Each
 * public mutation opens its own connection and transaction, runs its statement, writes the
 * operator audit row in that same transaction and only then commits. If a revision check fails, or
 * the audit insert throws, the transaction is disposed without a commit and nothing is kept. The
 * private write helpers take the caller's connection and transaction, so several of them can share
 * one atomic unit.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Domain.Media;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase :
    IMediaLibraryRepository
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<MediaWatchFolder>> ListWatchFoldersAsync(
        CancellationToken cancellationToken = default)
    {
        // Schema setup runs before a connection is opened, so the table queried below exists even
        // on a new database file.
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Names are sorted without regard to case, and the id breaks ties, so two folders named
        // "News" and "news" still come back in a fixed order.
        command.CommandText = """
SELECT id,name,canonical_path,include_subfolders,stability_window_ms,enabled,
       created_at_utc,updated_at_utc,revision
FROM media_watch_folder ORDER BY name COLLATE NOCASE, id;
""";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<MediaWatchFolder>();
        while (await reader.ReadAsync(cancellationToken)) result.Add(ReadWatchFolder(reader));
        return result;
    }

    /// <inheritdoc />
    public async Task CreateWatchFolderAsync(
        MediaWatchFolder folder,
        OperatorAuditWrite audit,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any database work, so bad input never opens a connection. A null
        // expected revision marks this as a create.
        ValidateWatchFolder(folder, null);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command that is not enlisted in the connection's open
        // transaction, so every command here sets Transaction.
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO media_watch_folder(
    id,name,canonical_path,include_subfolders,stability_window_ms,enabled,
    created_at_utc,updated_at_utc,revision)
VALUES($id,$name,$path,$recursive,$stability,$enabled,$created,$updated,$revision);
""";
        BindWatchFolder(command, folder);
        await command.ExecuteNonQueryAsync(cancellationToken);
        // The audit row goes into the same transaction as the folder row, so either both are
        // stored or neither is.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task SaveWatchFolderAsync(
        MediaWatchFolder folder,
        long expectedRevision,
        OperatorAuditWrite audit,
        CancellationToken cancellationToken = default)
    {
        // The UPDATE leaves created_at_utc alone and matches the row only while its stored
        // revision equals expectedRevision.
        ValidateWatchFolder(folder, expectedRevision);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE media_watch_folder SET
    name=$name,canonical_path=$path,include_subfolders=$recursive,
    stability_window_ms=$stability,enabled=$enabled,updated_at_utc=$updated,revision=$revision
WHERE id=$id AND revision=$expected;
""";
        BindWatchFolder(command, folder);
        // $expected is the revision the caller read, and $revision, set by BindWatchFolder from
        // the folder, is the value written. For example, with a stored revision of 3, expected 3
        // and folder.Revision 4, the row is updated; a second writer still sending expected 3 then
        // matches nothing.
        command.Parameters.AddWithValue("$expected", expectedRevision);
        // A count other than one covers both a missing id and a changed revision, and both are
        // reported as a conflict. The throw comes before the audit insert and the commit, so the
        // transaction rolls back when it is disposed.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(folder.Id, expectedRevision);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task DeleteWatchFolderAsync(
        string folderId,
        long expectedRevision,
        OperatorAuditWrite audit,
        CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace ids throw before any database work.
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
DELETE FROM media_watch_folder WHERE id=$id AND revision=$expected;
""";
        // The id is trimmed, and the same trimmed value is reported in the conflict exception
        // below.
        command.Parameters.AddWithValue("$id", folderId.Trim());
        command.Parameters.AddWithValue("$expected", expectedRevision);
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(folderId.Trim(), expectedRevision);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Applies the schema script, sets user_version to 5 and records migration 5 in
    /// schema_migration, all in one transaction. A failure in any step therefore leaves neither the
    /// tables, the version number nor the history row behind.
    /// </summary>
    private static async Task ApplyMediaLibraryMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        await using (var schema = connection.CreateCommand())
        {
            schema.Transaction = transaction;
            schema.CommandText = MediaLibrarySchemaSql;
            await schema.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var pragma = connection.CreateCommand())
        {
            pragma.Transaction = transaction;
            pragma.CommandText = "PRAGMA user_version=5;";
            await pragma.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var migration = connection.CreateCommand())
        {
            migration.Transaction = transaction;
            migration.CommandText = """
INSERT INTO schema_migration(version,name,applied_at_utc)
VALUES(5,'media_library_ingest_jobs',$now);
""";
            migration.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            await migration.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Writes a new ingest job inside the caller's transaction. The result columns (asset,
    /// revision, error code and message) always start as NULL, and the state is stored by its enum
    /// name.
    /// </summary>
    private static async Task InsertIngestJobAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MediaIngestJob job,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO media_ingest_job(
    id,source_path,requested_by,state,progress_percent,stage_code,asset_id,revision_id,
    error_code,error_message,created_at_utc,updated_at_utc,revision)
VALUES($id,$path,$actor,$state,$progress,$stage,NULL,NULL,NULL,NULL,$created,$updated,$revision);
""";
        command.Parameters.AddWithValue("$id", job.Id);
        command.Parameters.AddWithValue("$path", job.SourcePath);
        command.Parameters.AddWithValue("$actor", job.RequestedBy);
        command.Parameters.AddWithValue("$state", job.State.ToString());
        command.Parameters.AddWithValue("$progress", job.ProgressPercent);
        command.Parameters.AddWithValue("$stage", job.StageCode);
        command.Parameters.AddWithValue("$created", FormatInstant(job.CreatedAt));
        command.Parameters.AddWithValue("$updated", FormatInstant(job.UpdatedAt));
        command.Parameters.AddWithValue("$revision", job.Revision);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Persists one ingest result inside the caller's transaction. Every timestamp written here
    /// comes from the single `now`, so all rows of one commit share one instant. The steps are
    /// ordered so that each row exists before anything refers to it: the asset, then the revision,
    /// the storage root and the location, then the observation, QC and artifacts. Last, the asset's
    /// current revision pointer is moved.
    /// </summary>
    private static async Task PersistMediaCommitAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MediaCommitIdentity identity,
        MediaIngestCommit commit,
        CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // A new asset starts with placeholder catalogue fields: no category, tags '[]', do_not_air
        // 0, no rights window, current_revision_id NULL and revision 0. The final UPDATE in this
        // method fills in current_revision_id.
        if (identity.IsNewAsset)
        {
            await using var asset = connection.CreateCommand();
            asset.Transaction = transaction;
            asset.CommandText = """
INSERT INTO media_asset(
    id,title,external_id,kind,category,tags_json,description,do_not_air,
    rights_start_utc,rights_end_utc,current_revision_id,created_at_utc,updated_at_utc,revision)
VALUES($id,$title,NULL,$kind,NULL,'[]',NULL,0,NULL,NULL,NULL,$now,$now,0);
""";
            asset.Parameters.AddWithValue("$id", identity.AssetId);
            asset.Parameters.AddWithValue("$title", commit.SuggestedTitle);
            asset.Parameters.AddWithValue("$kind", commit.Kind.ToString());
            asset.Parameters.AddWithValue("$now", FormatInstant(now));
            await asset.ExecuteNonQueryAsync(cancellationToken);
        }

        if (identity.IsNewRevision)
            await InsertRevisionAsync(connection, transaction, identity, commit, cancellationToken);
        // When the path held an earlier revision that differs from this one, every open location
        // at that path is closed, whatever its storage. For example, previous "r1" and new "r2"
        // close the "r1" location, so the insert below adds a fresh row and does not update the
        // old one.
        if (identity.PreviousRevisionId is not null &&
            identity.PreviousRevisionId != identity.RevisionId)
        {
            await using var supersede = connection.CreateCommand();
            supersede.Transaction = transaction;
            supersede.CommandText =
                "UPDATE media_asset_location SET superseded_at_utc=$now " +
                "WHERE canonical_path=$path AND superseded_at_utc IS NULL;";
            supersede.Parameters.AddWithValue("$now", FormatInstant(now));
            supersede.Parameters.AddWithValue("$path", commit.CanonicalPath);
            await supersede.ExecuteNonQueryAsync(cancellationToken);
        }

        // Storage rows are upserted by canonical_root. A root seen before is re-enabled and gets
        // its kind classified again.
        var storageId = ComputeStorageId(commit.StorageRoot);
        await using (var storage = connection.CreateCommand())
        {
            storage.Transaction = transaction;
            storage.CommandText = """
INSERT INTO media_storage(id,kind,canonical_root,enabled,revision)
VALUES($id,$kind,$root,1,0)
ON CONFLICT(canonical_root) DO UPDATE SET kind=excluded.kind,enabled=1;
""";
            storage.Parameters.AddWithValue("$id", storageId);
            storage.Parameters.AddWithValue("$kind",
                MediaStoragePath.Classify(commit.StorageRoot).ToString());
            storage.Parameters.AddWithValue("$root", commit.StorageRoot);
            await storage.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var location = connection.CreateCommand())
        {
            location.Transaction = transaction;
            // The conflict target is the partial unique key on open locations (storage_id,
            // canonical_path). An existing open row keeps its id and first_seen time and only
            // takes the new revision and last_seen time. The generated GUID id is used only when a
            // new row is inserted.
            location.CommandText = """
INSERT INTO media_asset_location(
    id,revision_id,storage_id,relative_path,canonical_path,first_seen_at_utc,last_seen_at_utc,superseded_at_utc)
VALUES($id,$revision,$storage,$relative,$path,$now,$now,NULL)
ON CONFLICT(storage_id,canonical_path) WHERE superseded_at_utc IS NULL
DO UPDATE SET revision_id=excluded.revision_id,last_seen_at_utc=excluded.last_seen_at_utc;
""";
            location.Parameters.AddWithValue("$id", "location-" + Guid.NewGuid().ToString("N"));
            location.Parameters.AddWithValue("$revision", identity.RevisionId);
            location.Parameters.AddWithValue("$storage", storageId);
            // The relative path is the canonical path taken relative to the storage root. For
            // example, root /media and path /media/news/a.mxf give news/a.mxf.
            location.Parameters.AddWithValue("$relative",
                Path.GetRelativePath(commit.StorageRoot, commit.CanonicalPath));
            location.Parameters.AddWithValue("$path", commit.CanonicalPath);
            location.Parameters.AddWithValue("$now", FormatInstant(now));
            await location.ExecuteNonQueryAsync(cancellationToken);
        }

        string locationId;
        // The id is read back because the upsert above may have kept an existing row's id instead
        // of the newly generated one.
        await using (var locationScalar = connection.CreateCommand())
        {
            locationScalar.Transaction = transaction;
            locationScalar.CommandText = "SELECT id FROM media_asset_location " +
                                         "WHERE canonical_path=$path AND superseded_at_utc IS NULL LIMIT 1;";
            locationScalar.Parameters.AddWithValue("$path", commit.CanonicalPath);
            var scalar = await locationScalar.ExecuteScalarAsync(cancellationToken);
            locationId = Convert.ToString(scalar, CultureInfo.InvariantCulture)
                         ?? throw new InvalidDataException("The committed media location could not be read.");
        }

        // Each commit adds one availability observation that marks the location Online, with the
        // size and source modification time taken from the revision.
        await using (var observation = connection.CreateCommand())
        {
            observation.Transaction = transaction;
            observation.CommandText = """
INSERT INTO media_availability_observation(
    location_id,status,observed_at_utc,observed_size,observed_modified_at_utc,error_code)
VALUES($location,'Online',$now,$size,$modified,NULL);
""";
            observation.Parameters.AddWithValue("$location", locationId);
            observation.Parameters.AddWithValue("$now", FormatInstant(now));
            observation.Parameters.AddWithValue("$size", commit.Revision.FileSize);
            observation.Parameters.AddWithValue("$modified",
                Db(commit.Revision.SourceModifiedAt is { } value ? FormatInstant(value) : null));
            await observation.ExecuteNonQueryAsync(cancellationToken);
        }

        // QC is stored under the committed revision id, which covers both a newly inserted
        // revision and one that already existed.
        await InsertQcAsync(connection, transaction, identity.RevisionId, commit.QcRun, commit.ApproveForAir, cancellationToken);
        foreach (var artifact in commit.DerivedArtifacts)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT OR IGNORE INTO derived_media_artifact(
    id,revision_id,kind,relative_path,sha256,created_at_utc)
VALUES($id,$revision,$kind,$path,$hash,$created);
""";
            // Artifact ids join the lower-cased kind and the revision id, for example "Proxy" and
            // "rev-1" give "proxy-rev-1". With INSERT OR IGNORE, committing the same revision
            // again keeps the first artifact of each kind.
            command.Parameters.AddWithValue("$id", artifact.Kind.ToLowerInvariant() + "-" + identity.RevisionId);
            command.Parameters.AddWithValue("$revision", identity.RevisionId);
            command.Parameters.AddWithValue("$kind", artifact.Kind);
            // Backslashes become forward slashes and hashes are upper-cased, so stored values do
            // not depend on the platform or on hex case.
            command.Parameters.AddWithValue("$path", artifact.RelativePath.Replace('\\', '/'));
            command.Parameters.AddWithValue("$hash", artifact.Sha256.ToUpperInvariant());
            command.Parameters.AddWithValue("$created", FormatInstant(artifact.CreatedAt));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await using var current = connection.CreateCommand();
        current.Transaction = transaction;
        // IS NOT treats NULL as a value, so a new asset with a NULL current_revision_id is
        // updated. A commit of the revision that is already current changes nothing and does not
        // raise the asset's revision counter.
        current.CommandText = """
UPDATE media_asset SET current_revision_id=$revision,updated_at_utc=$now,revision=revision+1
WHERE id=$asset AND current_revision_id IS NOT $revision;
""";
        current.Parameters.AddWithValue("$revision", identity.RevisionId);
        current.Parameters.AddWithValue("$now", FormatInstant(now));
        current.Parameters.AddWithValue("$asset", identity.AssetId);
        await current.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Writes the revision row and one media_stream row per probed stream. supersedes_revision_id
    /// links to the identity's previous revision, or holds NULL when there is none. Both SHA-256
    /// values are upper-cased before storage.
    /// </summary>
    private static async Task InsertRevisionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MediaCommitIdentity identity,
        MediaIngestCommit commit,
        CancellationToken cancellationToken)
    {
        var revision = commit.Revision;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO media_asset_revision(
    id,asset_id,file_size,source_modified_at_utc,quick_hash,full_sha256,probe_json,
    probe_runtime_manifest_sha256,probe_schema_version,probed_at_utc,created_at_utc,supersedes_revision_id)
VALUES($id,$asset,$size,$modified,$quick,$full,$probe,$runtime,$schema,$probed,$created,$supersedes);
""";
        command.Parameters.AddWithValue("$id", revision.Id);
        command.Parameters.AddWithValue("$asset", identity.AssetId);
        command.Parameters.AddWithValue("$size", revision.FileSize);
        command.Parameters.AddWithValue("$modified",
            Db(revision.SourceModifiedAt is { } modified ? FormatInstant(modified) : null));
        command.Parameters.AddWithValue("$quick", Db(revision.QuickHash));
        command.Parameters.AddWithValue("$full", revision.FullSha256.ToUpperInvariant());
        // The whole technical metadata object is stored as probe_json, and each stream is also
        // serialized on its own in the loop below.
        command.Parameters.AddWithValue("$probe", System.Text.Json.JsonSerializer.Serialize(revision.TechnicalMetadata));
        command.Parameters.AddWithValue("$runtime", revision.ProbeRuntimeSha256.ToUpperInvariant());
        command.Parameters.AddWithValue("$schema", revision.ProbeSchemaVersion);
        command.Parameters.AddWithValue("$probed", FormatInstant(revision.ProbedAt));
        command.Parameters.AddWithValue("$created", FormatInstant(revision.CreatedAt));
        command.Parameters.AddWithValue("$supersedes", Db(identity.PreviousRevisionId));
        await command.ExecuteNonQueryAsync(cancellationToken);
        // Streams are keyed by revision id and stream index, as the probe reported them.
        foreach (var stream in revision.TechnicalMetadata.Streams)
        {
            await using var streamCommand = connection.CreateCommand();
            streamCommand.Transaction = transaction;
            streamCommand.CommandText =
                "INSERT INTO media_stream(revision_id,stream_index,kind,metadata_json) " +
                "VALUES($revision,$index,$kind,$json);";
            streamCommand.Parameters.AddWithValue("$revision", revision.Id);
            streamCommand.Parameters.AddWithValue("$index", stream.Index);
            streamCommand.Parameters.AddWithValue("$kind", stream.Kind.ToString());
            streamCommand.Parameters.AddWithValue("$json", System.Text.Json.JsonSerializer.Serialize(stream));
            await streamCommand.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Records a QC run and its issues for a revision, and can also point the revision's approval
    /// at this run. The run and issue inserts use INSERT OR IGNORE on their ids, so replaying the
    /// same run adds no duplicates and changes no stored values.
    /// </summary>
    private static async Task InsertQcAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string revisionId,
        MediaQcRunRecord qc,
        bool approve,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT OR IGNORE INTO media_qc_run(
    id,revision_id,rule_set_version,verdict,decode_coverage_json,
    runtime_manifest_sha256,checked_at_utc,checked_by,
    loudness_lufs,true_peak_dbtp,loudness_range_lu)
VALUES($id,$revision,$rules,$verdict,$coverage,$runtime,$checked,$by,
    $lufs,$peak,$range);
""";
        command.Parameters.AddWithValue("$id", qc.Id);
        command.Parameters.AddWithValue("$revision", revisionId);
        command.Parameters.AddWithValue("$rules", qc.RuleSetVersion);
        command.Parameters.AddWithValue("$verdict", qc.Verdict.ToString());
        command.Parameters.AddWithValue("$coverage", qc.DecodeCoverageJson);
        command.Parameters.AddWithValue("$runtime", qc.RuntimeSha256.ToUpperInvariant());
        command.Parameters.AddWithValue("$checked", FormatInstant(qc.CheckedAt));
        command.Parameters.AddWithValue("$by", qc.CheckedBy);
        // When no loudness measurement exists, all three loudness columns are stored as NULL.
        command.Parameters.AddWithValue("$lufs", qc.Loudness?.IntegratedLufs ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$peak", qc.Loudness?.TruePeakDbtp ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$range", qc.Loudness?.LoudnessRangeLu ?? (object)DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken);
        foreach (var issue in qc.Issues)
        {
            await using var issueCommand = connection.CreateCommand();
            issueCommand.Transaction = transaction;
            issueCommand.CommandText =
                "INSERT OR IGNORE INTO media_qc_issue(id,qc_run_id,severity,code,details_json) " +
                "VALUES($id,$run,$severity,$code,$details);";
            issueCommand.Parameters.AddWithValue("$id", issue.Id);
            issueCommand.Parameters.AddWithValue("$run", qc.Id);
            issueCommand.Parameters.AddWithValue("$severity", issue.Severity);
            issueCommand.Parameters.AddWithValue("$code", issue.Code);
            issueCommand.Parameters.AddWithValue("$details", issue.DetailsJson);
            await issueCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        // Without approval, the run and its issues are stored and the approval pointer is left as
        // it was.
        if (!approve) return;
        await using var approval = connection.CreateCommand();
        approval.Transaction = transaction;
        // Each revision has at most one approval pointer. A first approval inserts it with
        // revision 0, and each later approval moves it to the new run and adds one, so a second
        // approval leaves revision 1. The approver is the run's CheckedBy, and the approval time
        // is the current time, not the time of the check.
        approval.CommandText = """
INSERT INTO media_approval_pointer(revision_id,qc_run_id,approved_at_utc,approved_by,revision)
VALUES($revision,$run,$now,$by,0)
ON CONFLICT(revision_id) DO UPDATE SET
    qc_run_id=excluded.qc_run_id,approved_at_utc=excluded.approved_at_utc,
    approved_by=excluded.approved_by,revision=media_approval_pointer.revision+1;
""";
        approval.Parameters.AddWithValue("$revision", revisionId);
        approval.Parameters.AddWithValue("$run", qc.Id);
        approval.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        approval.Parameters.AddWithValue("$by", qc.CheckedBy);
        await approval.ExecuteNonQueryAsync(cancellationToken);
    }
}
