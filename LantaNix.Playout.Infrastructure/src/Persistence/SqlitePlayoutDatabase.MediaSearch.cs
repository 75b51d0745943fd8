/*
 * Reads and writes the media library in SQLite: the category catalog, storage roots, library
 * search and single-item lookup, metadata saves with optimistic concurrency, and recent ingest
 * jobs, plus two schema helpers used during migration and restore. The public methods other than
 * the search overload first await EnsureInitializedAsync and then open a connection of their own;
 * RememberMediaCategoriesAsync does so only after its input proves non-empty. Search and lookup
 * share one projection and turn each row into an entry through ReadMediaEntry. A successful
 * metadata save also advances the shared _mediaRestrictionGeneration counter.
 */
using System.Data;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Media;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase
    : IPlayoutInstallationRepository, IPlayoutChannelRepository, IChannelGroupRepository, ILiveInputRepository,
      ILiveInputAuthenticationRepository, ILiveInputCertificateAuthorityStore, IAtomicLiveInputRepository,
      ILiveInputSaveReceiptRepository, IAtomicOutputSecretRepository, IMediaLibraryRepository, IOutputProfileRepository, IRundownScheduleRepository,
      IJournalRetentionRepository, IOperatorAuditRepository, IPlayoutSecretStore, IPlayoutDatabaseInitializer, IScheduleSourceCatalog
{
    /// <summary>
    /// Runs on a staged restore file before it goes live. Schemas below user_version 36 are
    /// returned from untouched; otherwise the singleton save-context row gets a fresh random
    /// generation, and the write-ahead log is folded back into the main file. A snapshot at version
    /// 36 or later that lacks that row is rejected rather than silently restored.
    /// </summary>
    private static async Task RotateLiveInputSaveGenerationAsync(string stagedPath, CancellationToken token)
    {
        // ReadWrite mode opens only an existing file and will not create one at stagedPath.
        // Pooling is off, so disposing the connection really closes the file handle before the
        // caller moves or swaps the file.
        var builder = new SqliteConnectionStringBuilder(new SqliteConnectionStringBuilder { DataSource = stagedPath, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(token);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        // ExecuteScalar returns the single user_version value; 35 returns here, while 36 and later
        // continue to the update.
        if (Convert.ToInt32(await command.ExecuteScalarAsync(token)) < 36) return;
        command.CommandText = "UPDATE live_input_save_context SET generation=$generation WHERE singleton=1;";
        command.Parameters.AddWithValue("$generation", Guid.NewGuid().ToString("N"));
        if (await command.ExecuteNonQueryAsync(token) != 1)
        {
            throw new InvalidDataException("Restore snapshot has no live-input save context.");
        }
        // TRUNCATE copies the log into the database file and empties the log, so the new
        // generation lives in the staged file itself rather than in a sidecar log file. The first
        // result column is the busy flag, and any non-zero value means the checkpoint could not
        // finish.
        command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        command.Parameters.Clear();
        if (Convert.ToInt32(await command.ExecuteScalarAsync(token)) != 0)
        {
            throw new IOException("Restore snapshot save context could not be checkpointed.");
        }
    }

    /// <summary>
    /// Moves the schema to version 31 on a connection the caller has already opened. The table
    /// creation, the user_version bump and the schema_migration row share one transaction, so a
    /// failure at any step leaves none of them applied. Names are unique case-insensitively under
    /// NOCASE and must be 1 to 80 characters long.
    /// </summary>
    internal static async Task ApplyMediaCategoryMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        await using (var schema = connection.CreateCommand())
        {
            schema.Transaction = transaction;
            schema.CommandText = """
CREATE TABLE station_media_category(
    name TEXT PRIMARY KEY COLLATE NOCASE
        CHECK(length(name) BETWEEN 1 AND 80),
    created_at_utc TEXT NOT NULL
);
""" + "\r\nPRAGMA user_version=31;";
            await schema.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var migration = connection.CreateCommand())
        {
            migration.Transaction = transaction;
            migration.CommandText = "INSERT INTO schema_migration(version,name,applied_at_utc) VALUES(31,'station_media_categories',$now);";
            migration.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            await migration.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Builds the selectable list from three sources: names explicitly remembered, categories
    /// currently on assets, and categories on rundown blocks. The three queries run on one
    /// connection but outside a transaction. The combined list is passed through
    /// MediaCategoryCatalog.Merge and then Sorted before it is returned.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListMediaCategoriesAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        var stored = await ReadCategoryColumnAsync(connection, "SELECT name FROM station_media_category;", cancellationToken);
        var assets = await ReadCategoryColumnAsync(connection, "SELECT DISTINCT category FROM media_asset WHERE category IS NOT NULL;", cancellationToken);
        // Blocks keep their category forever, so a named category on aired history
        // must stay selectable and create its summary row.
        var history = await ReadCategoryColumnAsync(connection, "SELECT DISTINCT category FROM rundown_block WHERE category IS NOT NULL;", cancellationToken);
        return LantaNix.Playout.Domain.Media.MediaCategoryCatalog.Sorted(
            LantaNix.Playout.Domain.Media.MediaCategoryCatalog.Merge(stored, assets, history));
    }

    /// <summary>
    /// Stores new category names, keeping at most 200 rows in station_media_category. An input that
    /// merges to nothing returns before the database is touched. Names are inserted in the order
    /// Merge yields them until room runs out; for example, with 198 names stored and five new ones
    /// wanted, only the first two are written and the rest are dropped without error.
    /// </summary>
    public async Task RememberMediaCategoriesAsync(IEnumerable<string> categories, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(categories);
        var wanted = LantaNix.Playout.Domain.Media.MediaCategoryCatalog.Merge(categories);
        if (wanted.Count == 0)
        {
            return;
        }
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // The set uses culture-aware case folding, while the column's NOCASE collation folds only
        // ASCII letters. ON CONFLICT in the insert absorbs any name that the set treats as new but
        // the table already holds.
        var existing = new HashSet<string>(await ReadCategoryColumnAsync(connection, "SELECT name FROM station_media_category;", cancellationToken), StringComparer.CurrentCultureIgnoreCase);
        // A table already at or above 200 rows makes room zero or negative, so nothing is written
        // and no transaction is opened.
        var room = 200 - existing.Count;
        if (room <= 0)
        {
            return;
        }
        await using var transaction = connection.BeginTransaction();
        var now = FormatInstant(DateTimeOffset.UtcNow);
        foreach (var category in wanted)
        {
            if (room == 0)
            {
                break;
            }
            // Add returns false for a name already stored or already seen earlier in this call, so
            // each name costs at most one insert.
            if (!existing.Add(category))
            {
                continue;
            }
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO station_media_category(name,created_at_utc) VALUES($name,$now)
ON CONFLICT(name) DO NOTHING;
""";
            command.Parameters.AddWithValue("$name", category);
            command.Parameters.AddWithValue("$now", now);
            await command.ExecuteNonQueryAsync(cancellationToken);
            // Room is counted per insert attempted, including one that ON CONFLICT turned into a
            // no-op.
            room--;
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Collects the first column of every row as strings and skips NULL values, so the caller never
    /// receives a null entry.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ReadCategoryColumnAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var names = new List<string>();
        while (await reader.ReadAsync(cancellationToken))
        {
            if (!reader.IsDBNull(0))
            {
                names.Add(reader.GetString(0));
            }
        }
        return names;
    }

    /// <summary>
    /// Returns every storage root ordered case-insensitively by canonical root, with id breaking
    /// ties so the order is stable.
    /// </summary>
    public async Task<IReadOnlyList<MediaStorageRecord>> ListMediaStoragesAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,kind,canonical_root,enabled,revision FROM media_storage ORDER BY canonical_root COLLATE NOCASE,id;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<MediaStorageRecord>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Parsing is case-sensitive, and IsDefined also rejects numeric text such as "7",
            // which TryParse would otherwise accept as an undefined enum value. Either case stops
            // the whole listing with InvalidDataException.
            if (!Enum.TryParse<MediaStorageKind>(reader.GetString(1), ignoreCase: false, out var kind)
                || !Enum.IsDefined(kind))
            {
                throw new InvalidDataException($"Unknown media storage kind '{reader.GetString(1)}'.");
            }
            result.Add(new MediaStorageRecord(
                reader.GetString(0),
                kind,
                reader.GetString(2),
                reader.GetInt64(3) != 0L,
                reader.GetInt64(4)));
        }
        return result;
    }

    /// <summary>
    /// First-page form of the paged search, with nothing skipped.
    /// </summary>
    public Task<IReadOnlyList<MediaLibraryEntry>> SearchMediaAsync(
        string? query, int maximumCount, CancellationToken cancellationToken = default)
        => SearchMediaAsync(query, maximumCount, 0, cancellationToken);

    /// <summary>
    /// Pages through the library matching a free-text query. Each asset appears at most once,
    /// paired with its current revision, its newest non-superseded location, the latest
    /// availability observation for that location, the latest QC run with its issues as a JSON
    /// array, and the newest thumbnail. The approval flag is 1 only when the approval pointer names
    /// that latest QC run, so an approval of an older run reads as 0. Results are ordered by most
    /// recent update, then title, then id, which keeps OFFSET paging stable.
    /// </summary>
    public async Task<IReadOnlyList<MediaLibraryEntry>> SearchMediaAsync(string? query, int maximumCount, int skip, CancellationToken cancellationToken = default)
    {
        if (maximumCount is < 1 or > MaximumMediaSearchCount)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCount));
        }
        if (skip < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(skip));
        }
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT
    a.id AS asset_id,a.title,a.external_id,a.kind AS asset_kind,a.category,a.tags_json,
    a.description,a.do_not_air,a.age_rating,a.rights_start_utc,a.rights_end_utc,a.current_revision_id,
    a.created_at_utc AS asset_created,a.updated_at_utc AS asset_updated,a.revision AS asset_revision,
    r.id AS revision_id,r.file_size,r.source_modified_at_utc,r.quick_hash,r.full_sha256,r.probe_json,
    r.probe_runtime_manifest_sha256,r.probe_schema_version,r.probed_at_utc,
    r.created_at_utc AS revision_created,r.supersedes_revision_id,
    l.id AS location_id,l.storage_id,l.relative_path,l.canonical_path,l.first_seen_at_utc,
    l.last_seen_at_utc,l.superseded_at_utc,
    ao.status AS availability_status,ao.observed_at_utc AS availability_observed_at,
    ao.error_code AS availability_error_code,
    q.id AS qc_run_id,q.rule_set_version,q.verdict AS qc_verdict,q.decode_coverage_json,
    q.runtime_manifest_sha256 AS qc_runtime_sha256,q.checked_at_utc,q.checked_by,
    q.loudness_lufs,q.true_peak_dbtp,q.loudness_range_lu,
    COALESCE((
        SELECT json_group_array(json_object(
            'Id',qi.id,'Severity',qi.severity,'Code',qi.code,'DetailsJson',qi.details_json))
        FROM media_qc_issue qi WHERE qi.qc_run_id=q.id), '[]') AS qc_issues_json,
    CASE WHEN ap.qc_run_id=q.id THEN 1 ELSE 0 END AS is_approved_for_air,
    d.relative_path AS thumbnail_relative_path
FROM media_asset a
LEFT JOIN media_asset_revision r ON r.id=a.current_revision_id
LEFT JOIN media_asset_location l ON l.id=(
    SELECT ml.id FROM media_asset_location ml
    WHERE ml.revision_id=r.id AND ml.superseded_at_utc IS NULL
    ORDER BY ml.last_seen_at_utc DESC,ml.id LIMIT 1)
LEFT JOIN media_availability_observation ao ON ao.sequence=(
    SELECT MAX(mo.sequence) FROM media_availability_observation mo WHERE mo.location_id=l.id)
LEFT JOIN media_approval_pointer ap ON ap.revision_id=r.id
LEFT JOIN media_qc_run q ON q.id=(
    SELECT mq.id FROM media_qc_run mq
    WHERE mq.revision_id=r.id
    ORDER BY mq.checked_at_utc DESC,mq.id DESC LIMIT 1)
    AND q.revision_id=r.id
LEFT JOIN derived_media_artifact d ON d.id=(
    SELECT da.id FROM derived_media_artifact da
    WHERE da.revision_id=r.id AND da.kind='Thumbnail'
    ORDER BY da.created_at_utc DESC,da.id DESC LIMIT 1)
WHERE ($query = ''
    OR a.title LIKE $pattern ESCAPE '\'
    OR COALESCE(a.external_id, '') LIKE $pattern ESCAPE '\'
    OR COALESCE(a.category, '') LIKE $pattern ESCAPE '\'
    OR a.tags_json LIKE $pattern ESCAPE '\'
    OR COALESCE(l.canonical_path, '') LIKE $pattern ESCAPE '\')
ORDER BY a.updated_at_utc DESC, a.title COLLATE NOCASE, a.id
LIMIT $limit OFFSET $skip;
""";
        // Null and whitespace-only queries both become the empty string, which satisfies $query =
        // '' and matches every asset. A query such as "  news  " is trimmed to "news" and searched
        // as the pattern "%news%" across title, external id, category, the tags JSON text and the
        // canonical path.
        var normalized = query?.Trim() ?? string.Empty;
        command.Parameters.AddWithValue("$query", normalized);
        // Escape SQLite LIKE wildcards; otherwise a query for "%" returns everything.
        command.Parameters.AddWithValue("$pattern", $"%{EscapeLike(normalized)}%");
        // The limit is already bounded to 1 through MaximumMediaSearchCount, and skip is known to
        // be non-negative.
        command.Parameters.AddWithValue("$limit", maximumCount);
        command.Parameters.AddWithValue("$skip", skip);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<MediaLibraryEntry>();
        while (await reader.ReadAsync(cancellationToken))
        {
            result.Add(ReadMediaEntry(reader));
        }
        return result;
    }

    /// <summary>
    /// Fetches one asset with the same projection the search uses, looked up by its trimmed id. It
    /// returns null when no asset has that id, and it rejects a null, empty or whitespace-only id
    /// before opening a connection.
    /// </summary>
    public async Task<MediaLibraryEntry?> GetMediaAsync(string assetId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT
    a.id AS asset_id,a.title,a.external_id,a.kind AS asset_kind,a.category,a.tags_json,
    a.description,a.do_not_air,a.age_rating,a.rights_start_utc,a.rights_end_utc,a.current_revision_id,
    a.created_at_utc AS asset_created,a.updated_at_utc AS asset_updated,a.revision AS asset_revision,
    r.id AS revision_id,r.file_size,r.source_modified_at_utc,r.quick_hash,r.full_sha256,r.probe_json,
    r.probe_runtime_manifest_sha256,r.probe_schema_version,r.probed_at_utc,
    r.created_at_utc AS revision_created,r.supersedes_revision_id,
    l.id AS location_id,l.storage_id,l.relative_path,l.canonical_path,l.first_seen_at_utc,
    l.last_seen_at_utc,l.superseded_at_utc,
    ao.status AS availability_status,ao.observed_at_utc AS availability_observed_at,
    ao.error_code AS availability_error_code,
    q.id AS qc_run_id,q.rule_set_version,q.verdict AS qc_verdict,q.decode_coverage_json,
    q.runtime_manifest_sha256 AS qc_runtime_sha256,q.checked_at_utc,q.checked_by,
    q.loudness_lufs,q.true_peak_dbtp,q.loudness_range_lu,
    COALESCE((
        SELECT json_group_array(json_object(
            'Id',qi.id,'Severity',qi.severity,'Code',qi.code,'DetailsJson',qi.details_json))
        FROM media_qc_issue qi WHERE qi.qc_run_id=q.id), '[]') AS qc_issues_json,
    CASE WHEN ap.qc_run_id=q.id THEN 1 ELSE 0 END AS is_approved_for_air,
    d.relative_path AS thumbnail_relative_path
FROM media_asset a
LEFT JOIN media_asset_revision r ON r.id=a.current_revision_id
LEFT JOIN media_asset_location l ON l.id=(
    SELECT ml.id FROM media_asset_location ml
    WHERE ml.revision_id=r.id AND ml.superseded_at_utc IS NULL
    ORDER BY ml.last_seen_at_utc DESC,ml.id LIMIT 1)
LEFT JOIN media_availability_observation ao ON ao.sequence=(
    SELECT MAX(mo.sequence) FROM media_availability_observation mo WHERE mo.location_id=l.id)
LEFT JOIN media_approval_pointer ap ON ap.revision_id=r.id
LEFT JOIN media_qc_run q ON q.id=(
    SELECT mq.id FROM media_qc_run mq
    WHERE mq.revision_id=r.id
    ORDER BY mq.checked_at_utc DESC,mq.id DESC LIMIT 1)
    AND q.revision_id=r.id
LEFT JOIN derived_media_artifact d ON d.id=(
    SELECT da.id FROM derived_media_artifact da
    WHERE da.revision_id=r.id AND da.kind='Thumbnail'
    ORDER BY da.created_at_utc DESC,da.id DESC LIMIT 1) WHERE a.id = $id;
""";
        command.Parameters.AddWithValue("$id", assetId.Trim());
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadMediaEntry(reader) : null;
    }

    /// <summary>
    /// Applies one metadata change with optimistic concurrency. The record must carry exactly the
    /// next revision; for example, expectedRevision 4 requires asset.Revision 5. The update matches
    /// both id and the expected revision, so a missing asset or one already moved past 4 changes
    /// zero rows and raises a conflict. The transaction is then disposed without a commit, and no
    /// audit row is written.
    /// </summary>
    public async Task SaveMediaAssetAsync(MediaAssetRecord asset, long expectedRevision,
        OperatorAuditWrite audit, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(audit);
        if (asset.Revision != expectedRevision + 1L)
        {
            throw new ArgumentException("The media item must contain exactly one mutation.", nameof(asset));
        }
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE media_asset SET
    title=$title,external_id=$external,category=$category,tags_json=$tags,
    description=$description,do_not_air=$doNotAir,age_rating=$ageRating,
    rights_start_utc=$rightsStart,rights_end_utc=$rightsEnd,
    updated_at_utc=$updated,revision=$revision
WHERE id=$id AND revision=$expected;
""";
        command.Parameters.AddWithValue("$title", asset.Title);
        command.Parameters.AddWithValue("$external", Db(asset.ExternalId));
        command.Parameters.AddWithValue("$category", Db(asset.Category));
        // Tags are stored as serialized JSON text, and this is the text the search's LIKE clause
        // scans.
        command.Parameters.AddWithValue("$tags", JsonSerializer.Serialize(asset.Tags));
        command.Parameters.AddWithValue("$description", Db(asset.Description));
        command.Parameters.AddWithValue("$doNotAir", asset.DoNotAir ? 1 : 0);
        // The age rating is stored by its enum name rather than its numeric value.
        command.Parameters.AddWithValue("$ageRating", asset.AgeRating.ToString());
        command.Parameters.AddWithValue("$rightsStart", Db(asset.RightsStart is null ? null : FormatInstant(asset.RightsStart.Value)));
        command.Parameters.AddWithValue("$rightsEnd", Db(asset.RightsEnd is null ? null : FormatInstant(asset.RightsEnd.Value)));
        command.Parameters.AddWithValue("$updated", FormatInstant(asset.UpdatedAt));
        command.Parameters.AddWithValue("$revision", asset.Revision);
        command.Parameters.AddWithValue("$id", asset.Id);
        command.Parameters.AddWithValue("$expected", expectedRevision);
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            throw new PlayoutPersistenceConflictException(asset.Id, expectedRevision);
        }
        // The audit row shares the update's transaction, so either both the change and its audit
        // record commit or neither does.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // The counter advances only after a successful commit, never for a change that was rolled
        // back.
        Interlocked.Increment(ref _mediaRestrictionGeneration);
    }

    /// <summary>
    /// Returns the most recently created ingest jobs first, with id breaking ties, capped by the
    /// same bound the search uses. It offers no paging, so only the newest maximumCount jobs are
    /// reachable.
    /// </summary>
    public async Task<IReadOnlyList<MediaIngestJob>> ListIngestJobsAsync(int maximumCount, CancellationToken cancellationToken = default)
    {
        if (maximumCount is < 1 or > MaximumMediaSearchCount)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCount));
        }
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id,source_path,requested_by,state,progress_percent,stage_code,asset_id,revision_id,
       error_code,error_message,created_at_utc,updated_at_utc,revision
FROM media_ingest_job ORDER BY created_at_utc DESC, id LIMIT $limit;
""";
        command.Parameters.AddWithValue("$limit", maximumCount);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<MediaIngestJob>();
        while (await reader.ReadAsync(cancellationToken))
        {
            result.Add(ReadIngestJob(reader));
        }
        return result;
    }
}
