using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Security;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase
    : IPlayoutDatabaseInitializer, IPlayoutChannelRepository, IOutputProfileRepository, ILiveInputRepository, IPlayoutInstallationRepository,
      IAtomicLiveInputRepository, ILiveInputSaveReceiptRepository, IAtomicOutputSecretRepository, ILiveInputAuthenticationRepository, ILiveInputCertificateAuthorityStore, IMediaLibraryRepository, IJournalRetentionRepository, IScheduleSourceCatalog, IChannelGroupRepository,
      IOperatorAuditRepository, IRundownScheduleRepository, IPlayoutSecretStore
{
    /// <summary>
    /// Writes one execution_plan row without committing, so the caller's transaction decides
    /// whether it persists. The JSON is produced once, and that same string is both stored and
    /// hashed, so a later read passes the integrity check only if the stored text is byte-for-byte
    /// unchanged.
    /// </summary>
    private static async Task InsertPlanAsync(SqliteConnection connection, SqliteTransaction transaction, ExecutionPlan plan, CancellationToken cancellationToken)
    {
        var payload = PlanCodec.Serialize(plan);
        // Lowercase hex SHA-256 of the UTF-8 payload. ReadPlanPayload recomputes this value the
        // same way and compares it ordinally.
        var hash = Sha256(payload);
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless
        // the command is given that transaction.
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO execution_plan(
                id, channel_id, rundown_version_id, broadcast_date, rundown_content_hash,
                channel_format_hash, minimum_protocol_version, integrity_hash,
                payload_json, payload_sha256, created_at_utc)
            VALUES (
                $id, $channel, $version, $date, $rundownHash,
                $formatHash, $protocol, $integrity,
                $payload, $payloadHash, $createdAt);
            """;
        command.Parameters.AddWithValue("$id", plan.Id);
        command.Parameters.AddWithValue("$channel", plan.ChannelId);
        command.Parameters.AddWithValue("$version", plan.RundownVersionId);
        // The date is stored as yyyy-MM-dd text, which sorts in calendar order as a string and
        // matches what ReadRundown and ParseDate parse back.
        command.Parameters.AddWithValue("$date", FormatDate(plan.BroadcastDate));
        command.Parameters.AddWithValue("$rundownHash", plan.RundownContentHash);
        command.Parameters.AddWithValue("$formatHash", plan.ChannelFormatHash);
        command.Parameters.AddWithValue("$protocol", plan.MinimumProtocolVersion);
        command.Parameters.AddWithValue("$integrity", plan.IntegrityHash);
        command.Parameters.AddWithValue("$payload", payload);
        command.Parameters.AddWithValue("$payloadHash", hash);
        // The creation time comes from the clock at write time, not from the plan. The "O" format
        // keeps the offset and seven fractional digits.
        command.Parameters.AddWithValue("$createdAt", FormatInstant(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Reads at most one plan. The caller's clause text is appended after the table name and must
    /// use $value as its only parameter. Returns null when no row matches, and otherwise returns
    /// the verified plan from ReadPlanPayload, which throws on any mismatch.
    /// </summary>
    private static async Task<ExecutionPlan?> ReadPlanAsync(
        SqliteConnection connection,
        string whereClause,
        string value,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT id, payload_json, payload_sha256, integrity_hash FROM execution_plan " +
                              whereClause + ";";
        command.Parameters.AddWithValue("$value", value);
        // SingleRow lets the provider stop after the first row. Without an ORDER BY in the clause,
        // a clause that matches several rows yields whichever row SQLite returns first.
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadPlanPayload(reader) : null;
    }

    /// <summary>
    /// Runs two checks before returning a plan. The recomputed hash of the stored JSON must equal
    /// payload_sha256, and the deserialized plan's Id and IntegrityHash must equal the row's id and
    /// integrity_hash columns. Either failure throws InvalidDataException, so a caller never
    /// receives a partly trusted plan.
    /// </summary>
    private static ExecutionPlan ReadPlanPayload(SqliteDataReader reader)
    {
        var id = GetString(reader, "id");
        var payload = GetString(reader, "payload_json");
        var storedHash = GetString(reader, "payload_sha256");
        // Sha256 always yields lowercase hex, so a stored hash in any other case fails this
        // ordinal comparison.
        if (!string.Equals(Sha256(payload), storedHash, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Execution plan '{id}' payload failed its integrity check.");
        }
        var plan = PlanCodec.Deserialize(payload);
        // A payload whose own hash matches can still sit in the wrong row. This check rejects JSON
        // whose Id or IntegrityHash disagrees with the columns it was selected by.
        if (plan.Id != id || !string.Equals(plan.IntegrityHash, GetString(reader, "integrity_hash"), StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Execution plan '{id}' metadata does not match its payload.");
        }
        return plan;
    }

    /// <summary>
    /// Columns are read by name, so the SELECT must return id, channel_id, broadcast_date,
    /// published_version_id and revision. Any broadcast_date not exactly in yyyy-MM-dd form makes
    /// ParseExact throw FormatException.
    /// </summary>
    private static Rundown ReadRundown(SqliteDataReader reader) => new(
        GetString(reader, "id"), GetString(reader, "channel_id"),
        DateOnly.ParseExact(GetString(reader, "broadcast_date"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
        GetNullableString(reader, "published_version_id"), GetInt64(reader, "revision"));

    /// <summary>
    /// Maps a rundown_version row, reading nullable columns as null. state is parsed by exact enum
    /// name. content_hash_version is read as a 64-bit value and narrowed to int by an unchecked
    /// cast.
    /// </summary>
    private static VersionRow ReadVersionRow(SqliteDataReader reader) => new(
        GetString(reader, "id"), GetString(reader, "rundown_id"), reader.GetInt32(reader.GetOrdinal("version_number")),
        GetNullableString(reader, "based_on_version_id"), ParseEnum<RundownVersionState>(reader, "state"),
        GetString(reader, "created_by"), ParseInstant(reader, "created_at_utc"),
        GetNullableString(reader, "published_by"), ParseNullableInstant(reader, "published_at_utc"),
        GetNullableString(reader, "validation_summary_json"), GetNullableString(reader, "content_hash"),
        GetString(reader, "draft_content_hash"),
        GetInt64(reader, "revision"), (int)GetInt64(reader, "content_hash_version"));

    /// <summary>
    /// The target start comes from the three target_start_date, target_start_time and
    /// target_start_occurrence columns through ReadLocal. A NULL target_start_date yields no target
    /// start even if the other two columns hold values.
    /// </summary>
    private static BlockRow ReadBlockRow(SqliteDataReader reader) => new(
        GetString(reader, "id"), GetString(reader, "name"), GetString(reader, "order_key"),
        GetNullableString(reader, "category"), ReadLocal(reader, "target_start"), GetNullableInt64(reader, "target_duration_frames"),
        ParseEnum<BlockHardEndPolicy>(reader, "hard_end_policy"), GetNullableString(reader, "filler_policy_override"),
        ParseEnum<BlockStartTrigger>(reader, "start_trigger"), GetNullableString(reader, "trigger_name"),
        GetInt64(reader, "revision"));

    /// <summary>
    /// Splits a scheduled local time into three parameters named "$" + prefix + Date, Time and
    /// Occurrence. For the prefix "targetStart", these are $targetStartDate, $targetStartTime and
    /// $targetStartOccurrence. A null value binds SQL NULL to all three, which ReadLocal reads back
    /// as null.
    /// </summary>
    private static void BindLocal(SqliteCommand command, string prefix, ScheduledLocalTime? value)
    {
        command.Parameters.AddWithValue("$" + prefix + "Date", Db(value is null ? null : FormatDate(value.Date)));
        // Seven fractional digits keep full TimeOnly tick precision, so 06:30 is written as
        // 06:30:00.0000000, exactly the shape ReadLocal's ParseExact requires.
        command.Parameters.AddWithValue("$" + prefix + "Time", Db(value?.Time.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture)));
        // The occurrence is stored by its enum member name and read back case-sensitively by
        // ParseEnum.
        command.Parameters.AddWithValue("$" + prefix + "Occurrence", Db(value?.AmbiguousOccurrence.ToString()));
    }

    /// <summary>
    /// Only the date column decides whether a value exists. Once a date is present, the time and
    /// occurrence columns must be non-null and well-formed, or the reads and parses throw.
    /// </summary>
    private static ScheduledLocalTime? ReadLocal(SqliteDataReader reader, string prefix)
    {
        var date = GetNullableString(reader, prefix + "_date");
        if (date is null) return null;
        var time = GetString(reader, prefix + "_time");
        return new ScheduledLocalTime(
            DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture),
            TimeOnly.ParseExact(time, "HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            ParseEnum<AmbiguousLocalTimeOccurrence>(reader, prefix + "_occurrence"));
    }

    private static string FormatDate(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Strict counterpart of FormatDate. Any other shape, such as a value carrying a time part,
    /// throws FormatException.
    /// </summary>
    private static DateOnly ParseDate(string value) => DateOnly.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The round-trip "O" form carries the offset and seven fractional digits. ParseInstant and
    /// ParseNullableInstant accept only this exact shape.
    /// </summary>
    private static string FormatInstant(DateTimeOffset value) => value.ToString("O", CultureInfo.InvariantCulture);
    private static DateTimeOffset ParseInstant(SqliteDataReader reader, string column) =>
        DateTimeOffset.ParseExact(GetString(reader, column), "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private static DateTimeOffset? ParseNullableInstant(SqliteDataReader reader, string column)
    {
        var value = GetNullableString(reader, column);
        return value is null ? null : DateTimeOffset.ParseExact(value, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    /// <summary>
    /// Maps a C# null to DBNull.Value so the parameter is bound as SQL NULL. Non-null values pass
    /// through unchanged.
    /// </summary>
    private static object Db(object? value) => value ?? DBNull.Value;
    private static bool IsNull(SqliteDataReader reader, string column) => reader.IsDBNull(reader.GetOrdinal(column));
    /// <summary>
    /// The ordinal is looked up by name on every call, so a column missing from the SELECT throws.
    /// Columns that may be NULL go through the Nullable helpers, which test IsDBNull first.
    /// </summary>
    private static string GetString(SqliteDataReader reader, string column) => reader.GetString(reader.GetOrdinal(column));
    private static string? GetNullableString(SqliteDataReader reader, string column) => IsNull(reader, column) ? null : GetString(reader, column);
    private static long GetInt64(SqliteDataReader reader, string column) => reader.GetInt64(reader.GetOrdinal(column));
    private static long? GetNullableInt64(SqliteDataReader reader, string column) => IsNull(reader, column) ? null : GetInt64(reader, column);

    /// <summary>
    /// Parses the stored member name case-sensitively. An unknown or differently cased name throws
    /// ArgumentException.
    /// </summary>
    private static T ParseEnum<T>(SqliteDataReader reader, string column) where T : struct, Enum =>
        Enum.Parse<T>(GetString(reader, column), ignoreCase: false);

    private static T? ParseNullableEnum<T>(SqliteDataReader reader, string column) where T : struct, Enum
    {
        var value = GetNullableString(reader, column);
        return value is null ? null : Enum.Parse<T>(value, ignoreCase: false);
    }

    /// <summary>
    /// Produces 64 lowercase hex characters from the UTF-8 bytes of the string. Both the plan
    /// writer and the plan reader use this helper, so both sides hash the same way.
    /// </summary>
    private static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// An immediate transaction (deferred: false) takes SQLite's write lock at the start. The
    /// schema batch, user_version 4 and the migration row then commit together. If any step throws,
    /// the transaction is disposed uncommitted and rolled back, leaving user_version unchanged, so
    /// the migration can be retried.
    /// </summary>
    private static async Task ApplyScheduleMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = ScheduleSchemaSql;
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var version = connection.CreateCommand();
        version.Transaction = transaction;
        version.CommandText = "PRAGMA user_version=4;";
        await version.ExecuteNonQueryAsync(cancellationToken);
        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        // The CRLF inside the literal only separates the two clauses of a single INSERT statement.
        migration.CommandText = "INSERT INTO schema_migration(version, name, applied_at_utc)\r\nVALUES (4, 'immutable_rundown_schedule', $now);";
        migration.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Reports only whether machine secret protection works here, without touching the database.
    /// </summary>
    public bool IsAvailable => MachineSecretProtector.IsAvailable;

    /// <summary>
    /// Secrets are encrypted before the database is touched. When machine protection is
    /// unavailable, the method returns ProtectionUnavailable without initializing the database or writing
    /// anything.
    /// </summary>
    public async Task<PlayoutSecretFailure> SetAsync(string reference, string value, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reference);
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Both limits count UTF-16 characters of the raw input and are checked before encryption,
        // so an oversize value throws rather than returning a failure code.
        if (reference.Length > 200) throw new ArgumentOutOfRangeException(nameof(reference), "Secret reference is limited to 200 characters.");
        if (value.Length > 512) throw new ArgumentOutOfRangeException(nameof(value), "Secret value is limited to 512 characters.");
        var protectedValue = MachineSecretProtector.Protect(value);
        // A null from Protect means the value could not be encrypted on this machine. The method
        // returns before EnsureInitializedAsync, so nothing is created or written.
        if (protectedValue is null) return PlayoutSecretFailure.ProtectionUnavailable;
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Upsert keyed on reference: a second call with the same reference overwrites the
        // protected value. Every call gets a fresh version_id, so DescribeAsync shows a change
        // even when the same value is stored again.
        command.CommandText = """
            INSERT INTO playout_secret(reference, protected_value, version_id, updated_at_utc)
            VALUES($reference, $value, $version, $now)
            ON CONFLICT(reference) DO UPDATE SET
              protected_value=$value, version_id=$version, updated_at_utc=$now;
            """;
        command.Parameters.AddWithValue("$reference", reference);
        command.Parameters.AddWithValue("$value", protectedValue);
        command.Parameters.AddWithValue("$version", Guid.NewGuid().ToString("N"));
        // The "O" format is culture-invariant, so this text has the same shape as FormatInstant's
        // output and parses back in DescribeAsync.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
        return PlayoutSecretFailure.None;
    }

    /// <summary>
    /// Deletes the row if present. An unknown reference affects no rows and completes without error
    /// or result.
    /// </summary>
    public async Task DeleteAsync(string reference, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reference);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM playout_secret WHERE reference=$reference;";
        command.Parameters.AddWithValue("$reference", reference);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns only the version id and the update time, never the protected value, or null when no
    /// row has this reference. The timestamp is parsed with DateTimeOffset.Parse, which accepts the
    /// round-trip text SetAsync writes.
    /// </summary>
    public async Task<PlayoutSecretDescriptor?> DescribeAsync(string reference, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reference);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT version_id, updated_at_utc FROM playout_secret WHERE reference=$reference;";
        command.Parameters.AddWithValue("$reference", reference);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        return new PlayoutSecretDescriptor(reference, reader.GetString(0),
            DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture));
    }

    public async Task<(string? Value, PlayoutSecretFailure Failure)> ResolveAsync(string reference, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reference);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT protected_value FROM playout_secret WHERE reference=$reference;";
        command.Parameters.AddWithValue("$reference", reference);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // NotFound and Undecryptable are kept distinct. A row that exists but cannot be decrypted on
        // this machine reports Undecryptable, not NotFound.
        if (!await reader.ReadAsync(cancellationToken)) return (null, PlayoutSecretFailure.NotFound);
        // The cast assumes the column holds a BLOB. A null from Unprotect means the row exists but
        // cannot be decrypted here, and that case is reported as Undecryptable.
        var value = MachineSecretProtector.Unprotect((byte[])reader.GetValue(0));
        return value is null ? (null, PlayoutSecretFailure.Undecryptable) : (value, PlayoutSecretFailure.None);
    }

    /// <summary>
    /// Adds repeat_count to rundown_event. The NOT NULL DEFAULT 1 gives every existing row a count
    /// of 1, and the CHECK keeps counts within 1 to 99. The ALTER, user_version 14 and the
    /// migration row commit or roll back together.
    /// </summary>
    private static async Task ApplyScheduleRepeatMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            ALTER TABLE rundown_event
              ADD COLUMN repeat_count INTEGER NOT NULL DEFAULT 1
              CHECK(repeat_count BETWEEN 1 AND 99);
            PRAGMA user_version=14;
            """;
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
            INSERT INTO schema_migration(version,name,applied_at_utc)
            VALUES(14,'schedule_event_repeat',$now);
            """;
        migration.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    private static async Task ApplySecondaryEventMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Secondary events are keyed by (version_id, id) and are deleted along with their
        // rundown_version through the cascade. The index on (version_id, parent_event_id) serves
        // lookups of the layers that belong to one event within a version.
        command.CommandText = """
            CREATE TABLE rundown_secondary_event (
                version_id TEXT NOT NULL REFERENCES rundown_version(id) ON DELETE CASCADE,
                id TEXT NOT NULL,
                parent_event_id TEXT,
                kind TEXT NOT NULL CHECK(kind IN ('Logo','Text','Crawl','Clock')),
                layer INTEGER NOT NULL CHECK(layer BETWEEN 0 AND 16),
                offset_frames INTEGER NOT NULL CHECK(offset_frames >= 0),
                duration_frames INTEGER CHECK(duration_frames IS NULL OR duration_frames > 0),
                template_id TEXT,
                failure_policy TEXT NOT NULL CHECK(failure_policy IN ('ContinueWithoutLayer','FailParentEvent')),
                enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),
                data_json TEXT NOT NULL,
                revision INTEGER NOT NULL CHECK(revision >= 0),
                PRIMARY KEY(version_id, id)
            );
            CREATE INDEX ix_rundown_secondary_event_parent
                ON rundown_secondary_event(version_id, parent_event_id);

            -- A decoration layer that could not be produced is a result an as-run has to be able
            -- to hold. The table is rebuilt rather than left with a constraint that would reject
            -- the row and lose the record entirely.
            ALTER TABLE as_run_entry RENAME TO as_run_entry_v14;
            CREATE TABLE as_run_entry (
                id TEXT PRIMARY KEY,
                channel_id TEXT NOT NULL,
                broadcast_date TEXT NOT NULL,
                execution_plan_id TEXT NOT NULL,
                action_id TEXT NOT NULL,
                event_id TEXT,
                planned_start_frame INTEGER NOT NULL CHECK(planned_start_frame >= 0),
                planned_end_frame INTEGER NOT NULL CHECK(planned_end_frame > planned_start_frame),
                actual_start_utc TEXT NOT NULL,
                actual_end_utc TEXT NOT NULL,
                actual_start_frame INTEGER NOT NULL CHECK(actual_start_frame >= 0),
                actual_end_frame INTEGER NOT NULL CHECK(actual_end_frame >= actual_start_frame),
                result TEXT NOT NULL CHECK(result IN
                    ('Completed','Interrupted','Failed','Fallback','Joined','Slate','Skipped','GraphicsFailed')),
                error_code TEXT,
                correlation_id TEXT NOT NULL,
                recorded_at_utc TEXT NOT NULL
            );
            INSERT INTO as_run_entry SELECT * FROM as_run_entry_v14;
            DROP TABLE as_run_entry_v14;
            CREATE INDEX ix_as_run_channel_start ON as_run_entry(channel_id, actual_start_utc DESC);
            PRAGMA user_version=15;
            """;
        // The copy uses SELECT *, which depends on as_run_entry_v14 having the same sixteen
        // columns in the same order as the rebuilt table. The renamed table's index is dropped
        // with it, which frees the ix_as_run_channel_start name for re-creation. The rebuilt
        // result CHECK accepts 'GraphicsFailed'.
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
            INSERT INTO schema_migration(version,name,applied_at_utc)
            VALUES(15,'secondary_events',$now);
            """;
        migration.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Drops three preset columns and discards whatever they held. SQLite refuses DROP COLUMN on a
    /// column used by an index or constraint. In that case the error propagates, the transaction
    /// rolls back, and user_version stays at its previous value.
    /// </summary>
    private static async Task ApplyDropPresetColumnsMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // All three drops and user_version 16 run as one batch in the transaction, so a failure on
        // any drop rolls back every drop in the batch.
        command.CommandText = """
            ALTER TABLE rundown_block DROP COLUMN graphics_preset_id;
            ALTER TABLE rundown_event DROP COLUMN audio_preset_id;
            ALTER TABLE rundown_event DROP COLUMN graphics_preset_id;
            PRAGMA user_version=16;
            """;
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
            INSERT INTO schema_migration(version,name,applied_at_utc)
            VALUES(16,'drop_preset_columns',$now);
            """;
        migration.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
