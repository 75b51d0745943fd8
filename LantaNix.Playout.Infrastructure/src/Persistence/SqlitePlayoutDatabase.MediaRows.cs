/*
 * Translates media-library rows between SQLite and the domain records, and checks input before
 * media writes. The row readers expect a joined row in which revision, location, QC and loudness
 * columns may be NULL, and they build nested records only for the parts that are present. The
 * shared parsing helpers handle NULL columns and timestamp text for every reader. The validators
 * and the watch-folder binder run before inserts or updates, so bad input fails before any SQL
 * runs. The thumbnail path is resolved against a cache folder beside the database file, held in
 * `_databasePath`.
 */
using System.Text.Json;
using System.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Security;

using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase : IPlayoutDatabaseInitializer, IPlayoutInstallationRepository,
    IPlayoutSecretStore, IOutputProfileRepository, ILiveInputRepository, IAtomicLiveInputRepository,
    ILiveInputAuthenticationRepository,
    ILiveInputCertificateAuthorityStore, ILiveInputSaveReceiptRepository, IAtomicOutputSecretRepository,
    IPlayoutChannelRepository, IChannelGroupRepository, IOperatorAuditRepository, IRundownScheduleRepository,
    IScheduleSourceCatalog, IJournalRetentionRepository, IMediaLibraryRepository
{
    /// <summary>
    /// Appends one availability row using the caller's connection and transaction, so the
    /// observation commits or rolls back together with the caller's other writes.
    /// </summary>
    private static async Task InsertAvailabilityObservationAsync(SqliteConnection connection, SqliteTransaction transaction,
        string locationId, MediaAvailabilityState state, DateTimeOffset observedAt, long? observedSize,
        DateTimeOffset? observedModifiedAt, string? errorCode, CancellationToken cancellationToken)
    {
        await using var observation = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command is enlisted in that transaction.
        observation.Transaction = transaction;
        observation.CommandText = """
            INSERT INTO media_availability_observation(
                location_id,status,observed_at_utc,observed_size,observed_modified_at_utc,error_code)
            VALUES($location,$status,$now,$size,$modified,$error);
            """;
        observation.Parameters.AddWithValue("$location", locationId);
        // The state is stored under the schema's status names, and the readers map them back.
        observation.Parameters.AddWithValue("$status", AvailabilityStatus(state));
        observation.Parameters.AddWithValue("$now", FormatInstant(observedAt));
        observation.Parameters.AddWithValue("$size", Db(observedSize));
        // The modified time is formatted only when it is present; otherwise null goes through Db.
        observation.Parameters.AddWithValue("$modified",
            Db(observedModifiedAt is null ? null : FormatInstant(observedModifiedAt.Value)));
        observation.Parameters.AddWithValue("$error", Db(errorCode));
        await observation.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Derives a deterministic storage id from the normalised absolute root. The SHA-256 digest
    /// becomes 64 upper-case hex characters, and the first 24 of them (96 bits) are lower-cased and
    /// prefixed with "storage-", giving a 32-character id. Roots that resolve to the same full path
    /// get the same id, but roots that differ only in letter case do not.
    /// </summary>
    private static string ComputeStorageId(string canonicalRoot)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(canonicalRoot)));
        return "storage-" + Convert.ToHexString(digest)[..24].ToLowerInvariant();
    }
    /// <summary>
    /// Builds one library entry from a joined row that uses aliased column names such as
    /// asset_created and revision_created. It is an instance method only because thumbnail
    /// resolution needs the database path.
    /// </summary>
    private MediaLibraryEntry ReadMediaEntry(SqliteDataReader reader)
    {
        var assetCreated = ParseInstant(reader.GetString(reader.GetOrdinal("asset_created")));
        var asset = new MediaAssetRecord(
            reader.GetString(reader.GetOrdinal("asset_id")),
            reader.GetString(reader.GetOrdinal("title")),
            OptionalString(reader, "external_id"),
            Enum.Parse<MediaAssetKind>(reader.GetString(reader.GetOrdinal("asset_kind"))),
            OptionalString(reader, "category"),
            JsonSerializer.Deserialize<string[]>(reader.GetString(reader.GetOrdinal("tags_json"))) ?? [],
            OptionalString(reader, "description"), reader.GetInt64(reader.GetOrdinal("do_not_air")) != 0,
            OptionalInstant(reader, "rights_start_utc"), OptionalInstant(reader, "rights_end_utc"),
            OptionalString(reader, "current_revision_id"), assetCreated,
            ParseInstant(reader.GetString(reader.GetOrdinal("asset_updated"))),
            reader.GetInt64(reader.GetOrdinal("asset_revision")),
            Enum.Parse<MediaAgeRating>(reader.GetString(reader.GetOrdinal("age_rating")), ignoreCase: false));
        // A NULL revision id means the asset has no revision yet, so revision, location and QC are
        // null and the entry is never approved for air.
        if (reader.IsDBNull(reader.GetOrdinal("revision_id")))
        {
            return new MediaLibraryEntry(asset, null, null, null, false, null);
        }
        // JSON "null" would deserialize to null, so it is rejected here instead of producing a
        // revision without metadata.
        var metadata = JsonSerializer.Deserialize<MediaTechnicalMetadata>(reader.GetString(reader.GetOrdinal("probe_json")))
            ?? throw new InvalidDataException("Stored media probe metadata is empty.");
        var revision = new MediaAssetRevisionRecord(
            reader.GetString(reader.GetOrdinal("revision_id")), asset.Id,
            reader.GetInt64(reader.GetOrdinal("file_size")), OptionalInstant(reader, "source_modified_at_utc"),
            OptionalString(reader, "quick_hash"), reader.GetString(reader.GetOrdinal("full_sha256")), metadata,
            reader.GetString(reader.GetOrdinal("probe_runtime_manifest_sha256")),
            reader.GetInt32(reader.GetOrdinal("probe_schema_version")),
            ParseInstant(reader.GetString(reader.GetOrdinal("probed_at_utc"))),
            ParseInstant(reader.GetString(reader.GetOrdinal("revision_created"))),
            OptionalString(reader, "supersedes_revision_id"));
        // A revision can exist without a location. With no joined availability row, the state
        // defaults to Available and the observed time to DateTimeOffset.MinValue, which marks the
        // state as never observed.
        var location = reader.IsDBNull(reader.GetOrdinal("location_id")) ? null : new MediaLocationRecord(
            reader.GetString(reader.GetOrdinal("location_id")), revision.Id,
            reader.GetString(reader.GetOrdinal("storage_id")), reader.GetString(reader.GetOrdinal("relative_path")),
            reader.GetString(reader.GetOrdinal("canonical_path")), ParseInstant(reader.GetString(reader.GetOrdinal("first_seen_at_utc"))),
            ParseInstant(reader.GetString(reader.GetOrdinal("last_seen_at_utc"))),
            OptionalInstant(reader, "superseded_at_utc"),
            reader.IsDBNull(reader.GetOrdinal("availability_status"))
                ? MediaAvailabilityState.Available
                : ParseAvailabilityStatus(reader.GetString(reader.GetOrdinal("availability_status"))),
            reader.IsDBNull(reader.GetOrdinal("availability_observed_at"))
                ? DateTimeOffset.MinValue
                : ParseInstant(reader.GetString(reader.GetOrdinal("availability_observed_at"))),
            OptionalString(reader, "availability_error_code"));
        // QC is optional per revision. The loudness group is keyed on loudness_lufs alone, and
        // true peak and loudness range are read on the assumption that they are set whenever it
        // is.
        var qc = reader.IsDBNull(reader.GetOrdinal("qc_run_id")) ? null : new MediaQcRunRecord(
            reader.GetString(reader.GetOrdinal("qc_run_id")), revision.Id,
            reader.GetString(reader.GetOrdinal("rule_set_version")), Enum.Parse<MediaQcVerdict>(reader.GetString(reader.GetOrdinal("qc_verdict"))),
            reader.GetString(reader.GetOrdinal("decode_coverage_json")), reader.GetString(reader.GetOrdinal("qc_runtime_sha256")),
            ParseInstant(reader.GetString(reader.GetOrdinal("checked_at_utc"))),
            reader.GetString(reader.GetOrdinal("checked_by")),
            JsonSerializer.Deserialize<MediaQcIssueRecord[]>(reader.GetString(reader.GetOrdinal("qc_issues_json"))) ?? [],
            reader.IsDBNull(reader.GetOrdinal("loudness_lufs")) ? null : new MediaLoudnessRecord(
                reader.GetDouble(reader.GetOrdinal("loudness_lufs")), reader.GetDouble(reader.GetOrdinal("true_peak_dbtp")),
                reader.GetDouble(reader.GetOrdinal("loudness_range_lu"))));
        // A thumbnail path that resolves outside the cache folder comes back as null, so the entry
        // shows no thumbnail.
        return new MediaLibraryEntry(asset, revision, location, qc, reader.GetInt64(reader.GetOrdinal("is_approved_for_air")) != 0,
            ResolveMediaCachePath(OptionalString(reader, "thumbnail_relative_path")));
    }
    /// <summary>
    /// Maps one ingest-job row. Progress is read as a 32-bit integer, and the optional asset,
    /// revision and error columns become null when they are NULL.
    /// </summary>
    private static MediaIngestJob ReadIngestJob(SqliteDataReader reader)
    {
        return new MediaIngestJob(
            reader.GetString(reader.GetOrdinal("id")), reader.GetString(reader.GetOrdinal("source_path")),
            reader.GetString(reader.GetOrdinal("requested_by")), Enum.Parse<MediaIngestState>(reader.GetString(reader.GetOrdinal("state"))),
            reader.GetInt32(reader.GetOrdinal("progress_percent")), reader.GetString(reader.GetOrdinal("stage_code")),
            OptionalString(reader, "asset_id"), OptionalString(reader, "revision_id"),
            OptionalString(reader, "error_code"), OptionalString(reader, "error_message"),
            ParseInstant(reader.GetString(reader.GetOrdinal("created_at_utc"))),
            ParseInstant(reader.GetString(reader.GetOrdinal("updated_at_utc"))), reader.GetInt64(reader.GetOrdinal("revision")));
    }
    /// <summary>
    /// Inverse of BindWatchFolder. The window is stored in whole milliseconds, and the 0/1 integer
    /// flags count any non-zero value as true.
    /// </summary>
    private static MediaWatchFolder ReadWatchFolder(SqliteDataReader reader)
    {
        return new MediaWatchFolder(
            reader.GetString(reader.GetOrdinal("id")), reader.GetString(reader.GetOrdinal("name")),
            reader.GetString(reader.GetOrdinal("canonical_path")), reader.GetInt64(reader.GetOrdinal("include_subfolders")) != 0,
            TimeSpan.FromMilliseconds(reader.GetInt64(reader.GetOrdinal("stability_window_ms"))),
            reader.GetInt64(reader.GetOrdinal("enabled")) != 0,
            ParseInstant(reader.GetString(reader.GetOrdinal("created_at_utc"))),
            ParseInstant(reader.GetString(reader.GetOrdinal("updated_at_utc"))), reader.GetInt64(reader.GetOrdinal("revision")));
    }
    /// <summary>
    /// The name is trimmed and the path expanded to an absolute path, so a relative path is stored
    /// in a different form from the one that was passed in.
    /// </summary>
    private static void BindWatchFolder(SqliteCommand command, MediaWatchFolder folder)
    {
        command.Parameters.AddWithValue("$id", folder.Id);
        command.Parameters.AddWithValue("$name", folder.Name.Trim());
        command.Parameters.AddWithValue("$path", Path.GetFullPath(folder.CanonicalPath));
        command.Parameters.AddWithValue("$recursive", folder.IncludeSubfolders ? 1 : 0);
        // `checked` throws OverflowException instead of wrapping, and the cast drops fractional
        // milliseconds: a window of 2.5 s is stored as 2500.
        command.Parameters.AddWithValue("$stability", checked((long)folder.StabilityWindow.TotalMilliseconds));
        command.Parameters.AddWithValue("$enabled", folder.Enabled ? 1 : 0);
        command.Parameters.AddWithValue("$created", FormatInstant(folder.CreatedAt));
        command.Parameters.AddWithValue("$updated", FormatInstant(folder.UpdatedAt));
        command.Parameters.AddWithValue("$revision", folder.Revision);
    }
    private static void ValidateWatchFolder(MediaWatchFolder folder, long? expectedRevision)
    {
        ArgumentNullException.ThrowIfNull(folder);
        // The name must have 1 to 80 characters after trimming, so " a " passes and a padded
        // 81-character name is judged by its trimmed length.
        if (string.IsNullOrWhiteSpace(folder.Id) || string.IsNullOrWhiteSpace(folder.Name) || folder.Name.Trim().Length is < 1 or > 80)
        {
            throw new ArgumentException("Watch folder id and name are required; name is limited to 80 characters.", nameof(folder));
        }
        // Called only to throw on a path that cannot be resolved; the result is discarded.
        _ = Path.GetFullPath(folder.CanonicalPath);
        // Both bounds are inclusive: exactly 2 seconds and exactly 1 hour are accepted.
        if (folder.StabilityWindow < TimeSpan.FromSeconds(2) || folder.StabilityWindow > TimeSpan.FromHours(1))
        {
            throw new ArgumentOutOfRangeException(nameof(folder), "Stability window must be between 2 seconds and 1 hour.");
        }
        // For an update, the incoming revision must be exactly one past the stored one: stored 4
        // requires 5. With no expected revision, as on create, no revision check runs.
        if (expectedRevision is { } expected && folder.Revision != expected + 1)
        {
            throw new ArgumentException("The watch folder must contain exactly one mutation.", nameof(folder));
        }
    }
    private static void ValidateIngestCommit(MediaIngestCommit commit)
    {
        if (string.IsNullOrWhiteSpace(commit.SuggestedTitle) || commit.SuggestedTitle.Trim().Length is < 1 or > 200)
        {
            throw new ArgumentException("Media title is required and limited to 200 characters.", nameof(commit));
        }
        // The check only holds at call time; the file can still disappear before the write
        // finishes.
        if (!File.Exists(commit.CanonicalPath))
        {
            throw new FileNotFoundException("Media disappeared before the atomic commit.", commit.CanonicalPath);
        }
        // IsAsciiHexDigit accepts both letter cases, so any 64-character hex string passes.
        if (commit.Revision.FullSha256.Length != 64 || !commit.Revision.FullSha256.All(char.IsAsciiHexDigit))
        {
            throw new ArgumentException("Media full hash must be SHA-256.", nameof(commit));
        }
        // Revision ids may contain only ASCII letters, digits, '-' and '_'; an empty or whitespace
        // id is rejected first.
        if (string.IsNullOrWhiteSpace(commit.Revision.Id) || !commit.Revision.Id.All(static character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '_'))
        {
            throw new ArgumentException("Media revision id is required and contains unsupported characters.", nameof(commit));
        }
        if (commit.QcRun.RuntimeSha256.Length != 64 || !commit.QcRun.RuntimeSha256.All(char.IsAsciiHexDigit))
        {
            throw new ArgumentException("QC runtime hash must be SHA-256.", nameof(commit));
        }
        // Each derived artifact must belong to this revision, carry a 64-character hex hash and a
        // kind, and use a relative path with no ".." segment under either separator style.
        // "thumbs/../x.png" fails, while "a..b/x.png" passes because only whole segments are
        // compared.
        if (commit.DerivedArtifacts.Any(artifact =>
            artifact.RevisionId != commit.Revision.Id || artifact.Sha256.Length != 64 ||
            !artifact.Sha256.All(char.IsAsciiHexDigit) || string.IsNullOrWhiteSpace(artifact.Kind) ||
            Path.IsPathRooted(artifact.RelativePath) || artifact.RelativePath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]).Any(part => part == "..")))
        {
            throw new ArgumentException("Derived media artifact metadata is invalid.", nameof(commit));
        }
    }
    private string? ResolveMediaCachePath(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }
        // The cache root is the "media-cache" folder beside the database file.
        var root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_databasePath)!, "media-cache"));
        // Stored paths use '/', which is converted so the join works on any platform before
        // GetFullPath collapses "." and ".." segments.
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // Matching against the root plus a separator stops a sibling such as "media-cache-old"
        // from passing the prefix test. It also makes a path that resolves to the root itself,
        // such as ".", return null.
        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) ? candidate : null;
    }
    /// <summary>
    /// The backslash is escaped first so the backslashes added for '%' and '_' are not doubled.
    /// "50%_off" becomes "50\%\_off", which matches literally only where the SQL uses LIKE with
    /// ESCAPE '\'.
    /// </summary>
    private static string EscapeLike(string value) => value
        .Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
    private static string? OptionalString(SqliteDataReader reader, string name)
    {
        // GetOrdinal throws if the column is missing from the result, so each reader needs its
        // query to select every name it asks for.
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
    private static DateTimeOffset? OptionalInstant(SqliteDataReader reader, string name)
        => OptionalString(reader, name) is { } text ? ParseInstant(text) : null;
    /// <summary>
    /// Invariant culture keeps parsing independent of the machine locale, and RoundtripKind keeps
    /// the offset written in ISO-8601 text. Malformed text throws FormatException.
    /// </summary>
    private static DateTimeOffset ParseInstant(string value) => DateTimeOffset.Parse(
        value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
    /// <summary>
    /// Cuts to at most `maximum` UTF-16 characters: ("abcdef", 3) gives "abc", and null or short
    /// values come back unchanged.
    /// </summary>
    private static string? Truncate(string? value, int maximum)
        => value is null || value.Length <= maximum ? value : value[..maximum];
    public async Task<IReadOnlyList<MediaQcJob>> ListMediaQcJobsAsync(int maximumCount,
        CancellationToken cancellationToken = default)
    {
        // The count is limited to the range 1 to MaximumMediaSearchCount before any database work.
        if (maximumCount is < 1 or > MaximumMediaSearchCount)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCount));
        }
        // The schema must be initialised before the table is queried; each call then opens its own
        // connection.
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Jobs come newest first, and id breaks ties between equal creation times so paging order
        // stays stable. An empty table gives an empty list.
        command.CommandText = """
            SELECT id,asset_id,revision_id,mode,state,progress_percent,error_code,error_message,
                   requested_by,created_at_utc,updated_at_utc,revision
            FROM media_qc_job ORDER BY created_at_utc DESC,id LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$limit", maximumCount);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var jobs = new List<MediaQcJob>();
        while (await reader.ReadAsync(cancellationToken))
        {
            jobs.Add(ReadMediaQcJob(reader));
        }
        return jobs;
    }
}
