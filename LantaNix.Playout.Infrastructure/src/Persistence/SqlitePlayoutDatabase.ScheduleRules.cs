using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase :
    IJournalRetentionRepository,
    ILiveInputAuthenticationRepository,
    ILiveInputCertificateAuthorityStore,
    IAtomicLiveInputRepository,
    ILiveInputSaveReceiptRepository,
    IAtomicOutputSecretRepository,
    IPlayoutDatabaseInitializer,
    IPlayoutChannelRepository,
    IChannelGroupRepository,
    IOperatorAuditRepository,
    IRundownScheduleRepository,
    IScheduleSourceCatalog,
    IMediaLibraryRepository,
    IOutputProfileRepository,
    ILiveInputRepository,
    IPlayoutInstallationRepository,
    IPlayoutSecretStore
{
    private async static Task ApplySecretStoreMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // If any statement throws before CommitAsync, disposing the uncommitted transaction rolls
        // back the new table and the version bump together, so the database stays at its earlier
        // version.
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // WITHOUT ROWID keys the table directly on reference. The CHECK rejects references that
        // are empty or only whitespace, and those longer than 200 characters after trimming.
        command.CommandText = """
CREATE TABLE playout_secret (
    reference TEXT PRIMARY KEY CHECK(length(trim(reference)) BETWEEN 1 AND 200),
    protected_value BLOB NOT NULL,
    version_id TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL
) WITHOUT ROWID;
PRAGMA user_version=13;
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
INSERT INTO schema_migration(version,name,applied_at_utc)
VALUES(13,'machine_bound_secret_store',$now);
""";
        // The "O" format writes a round-trip ISO 8601 timestamp with its UTC offset.
        migration.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Adds the start trigger columns to rundown_block and records version 17. Because the DEFAULT
    /// fills existing rows, blocks created before the migration read back as 'Scheduled' with no
    /// trigger_name.
    /// </summary>
    private async static Task ApplyArmedBlockMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The CHECK limits start_trigger to the two listed values. trigger_name may stay NULL, but
        // when set it must be 1 to 64 characters long.
        command.CommandText = """
ALTER TABLE rundown_block
  ADD COLUMN start_trigger TEXT NOT NULL DEFAULT 'Scheduled'
  CHECK(start_trigger IN ('Scheduled','ExternalMark'));
ALTER TABLE rundown_block
  ADD COLUMN trigger_name TEXT
  CHECK(trigger_name IS NULL OR length(trigger_name) BETWEEN 1 AND 64);
PRAGMA user_version=17;
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
INSERT INTO schema_migration(version,name,applied_at_utc)
VALUES(17,'armed_advertising_blocks',$now);
""";
        migration.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Adds three nullable loudness measurement columns to media_qc_run and records version 18. QC
    /// runs stored before this migration keep NULL in all three.
    /// </summary>
    private async static Task ApplyLoudnessMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
ALTER TABLE media_qc_run ADD COLUMN loudness_lufs REAL;
ALTER TABLE media_qc_run ADD COLUMN true_peak_dbtp REAL;
ALTER TABLE media_qc_run ADD COLUMN loudness_range_lu REAL;
PRAGMA user_version=18;
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
INSERT INTO schema_migration(version,name,applied_at_utc)
VALUES(18,'media_loudness',$now);
""";
        migration.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Adds a nullable applied_gain_db column to as_run_entry and records version 20, in the same
    /// transaction pattern as the other migrations.
    /// </summary>
    internal static async Task ApplyAsRunGainMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
ALTER TABLE as_run_entry ADD COLUMN applied_gain_db REAL NULL;
PRAGMA user_version=20;
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
INSERT INTO schema_migration(version,name,applied_at_utc)
VALUES(20,'as_run_applied_gain',$now);
""";
        migration.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Adds audio_normalisation to playout_channel and records version 19. Existing channels get
    /// 'Off', and the CHECK allows only 'Off' or 'EbuR128'.
    /// </summary>
    private async static Task ApplyAudioNormalisationMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
ALTER TABLE playout_channel
  ADD COLUMN audio_normalisation TEXT NOT NULL DEFAULT 'Off'
  CHECK(audio_normalisation IN ('Off','EbuR128'));
PRAGMA user_version=19;
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
INSERT INTO schema_migration(version,name,applied_at_utc)
VALUES(19,'channel_audio_normalisation',$now);
""";
        migration.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Returns every rule stored for one channel, or an empty list when none match. Each row is
    /// mapped through ReadScheduleRule.
    /// </summary>
    public async Task<IReadOnlyList<Domain.Schedule.ScheduleRule>> ListScheduleRulesAsync(
        string channelId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Rows are sorted by sort_order, then by name ignoring case, then by id. The id tiebreak
        // keeps the order stable when two rules share both an order and a name.
        command.CommandText = """
SELECT id,channel_id,name,kind,enabled,source_json,weekdays,start_time,start_is_promise,
       cursor_position,restart_at_end,minimum_gap_frames,maximum_items_per_gap,sort_order,revision
FROM schedule_rule WHERE channel_id=$channel ORDER BY sort_order,name COLLATE NOCASE,id;
""";
        // The channel id is trimmed before the lookup, so " ch1 " finds the rows stored under
        // "ch1".
        command.Parameters.AddWithValue("$channel", channelId.Trim());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rules = new List<Domain.Schedule.ScheduleRule>();
        while (await reader.ReadAsync(cancellationToken)) rules.Add(ReadScheduleRule(reader));
        return rules;
    }

    /// <summary>
    /// Looks up one rule by its trimmed id and returns null when no row matches.
    /// </summary>
    public async Task<Domain.Schedule.ScheduleRule?> GetScheduleRuleAsync(
        string ruleId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ruleId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id,channel_id,name,kind,enabled,source_json,weekdays,start_time,start_is_promise,
       cursor_position,restart_at_end,minimum_gap_frames,maximum_items_per_gap,sort_order,revision
FROM schedule_rule WHERE id=$id;
""";
        command.Parameters.AddWithValue("$id", ruleId.Trim());
        // SingleRow tells the provider that at most one row is expected, since id selects a single
        // rule.
        await using var reader = await command.ExecuteReaderAsync(
            System.Data.CommandBehavior.SingleRow,
            cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadScheduleRule(reader) : null;
    }

    /// <summary>
    /// Passes a null expected revision, which makes WriteScheduleRuleAsync insert a new row instead
    /// of updating one.
    /// </summary>
    public Task CreateScheduleRuleAsync(
        Domain.Schedule.ScheduleRule rule,
        OperatorAuditWrite audit,
        CancellationToken cancellationToken = default) =>
        WriteScheduleRuleAsync(rule, null, audit, cancellationToken);

    /// <summary>
    /// Passes the revision the caller last read. WriteScheduleRuleAsync then updates only if the
    /// stored row still has that revision.
    /// </summary>
    public Task SaveScheduleRuleAsync(
        Domain.Schedule.ScheduleRule rule,
        long expectedRevision,
        OperatorAuditWrite audit,
        CancellationToken cancellationToken = default) =>
        WriteScheduleRuleAsync(rule, expectedRevision, audit, cancellationToken);

    /// <summary>
    /// Deletes a rule only if its stored revision still equals expectedRevision, and writes the
    /// audit entry in the same transaction.
    /// </summary>
    public async Task DeleteScheduleRuleAsync(
        string ruleId,
        long expectedRevision,
        OperatorAuditWrite audit,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ruleId);
        ArgumentNullException.ThrowIfNull(audit);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM schedule_rule WHERE id=$id AND revision=$revision;";
        command.Parameters.AddWithValue("$id", ruleId.Trim());
        command.Parameters.AddWithValue("$revision", expectedRevision);
        // Zero affected rows means either the rule is gone or someone changed it since it was
        // read. Both cases raise the conflict exception, and the transaction is rolled back when
        // it is disposed.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(ruleId.Trim(), expectedRevision);
        // The audit row is written before the commit, so a failed audit insert also undoes the
        // delete.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Sets cursor_position for several rules in one transaction, followed by a single audit entry.
    /// Unlike the other writes, these updates do not check or change the revision.
    /// </summary>
    public async Task AdvanceScheduleRuleCursorsAsync(
        IReadOnlyDictionary<string, int> cursors,
        OperatorAuditWrite audit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cursors);
        ArgumentNullException.ThrowIfNull(audit);
        // An empty dictionary is rejected, so each call changes at least one rule before it writes
        // an audit row.
        if (cursors.Count == 0) throw new ArgumentOutOfRangeException(nameof(cursors));
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        foreach ((var ruleId, var cursor) in cursors)
        {
            // Each entry is checked inside the loop. A blank id or a negative cursor found after
            // earlier updates throws before the commit, so those earlier updates are rolled back
            // as well.
            ArgumentException.ThrowIfNullOrWhiteSpace(ruleId);
            ArgumentOutOfRangeException.ThrowIfNegative(cursor);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE schedule_rule SET cursor_position=$cursor WHERE id=$id;";
            command.Parameters.AddWithValue("$cursor", cursor);
            command.Parameters.AddWithValue("$id", ruleId.Trim());
            // A rule id that matches no row aborts the whole batch. No cursor change is committed
            // unless every listed rule exists.
            if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new InvalidOperationException("A schedule cursor target disappeared mid-transaction.");
        }
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Shared path for create and save: a null expectedRevision means INSERT, and any other value
    /// means an UPDATE guarded by the revision. The row change and its audit entry commit together.
    /// </summary>
    private async Task WriteScheduleRuleAsync(
        Domain.Schedule.ScheduleRule rule,
        long? expectedRevision,
        OperatorAuditWrite audit,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(audit);
        // A new rule must carry revision 0, which matches the literal 0 the INSERT writes.
        if (expectedRevision is null && rule.Revision != 0)
            throw new ArgumentException("A new rule must start at revision zero.", nameof(rule));
        // On save the rule must be exactly one revision ahead. For example, expectedRevision 4
        // needs rule.Revision 5: the UPDATE matches revision=4 and stores 5.
        if (expectedRevision is { } revision && rule.Revision != revision + 1)
            throw new ArgumentException("The rule must contain exactly one mutation.", nameof(rule));
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The UPDATE never changes channel_id or created_at_utc, so a saved rule stays on its
        // original channel and keeps its creation time.
        command.CommandText = expectedRevision is null
            ? """
INSERT INTO schedule_rule(
    id,channel_id,name,kind,enabled,source_json,weekdays,start_time,start_is_promise,
    cursor_position,restart_at_end,minimum_gap_frames,maximum_items_per_gap,sort_order,
    revision,created_at_utc,updated_at_utc)
VALUES($id,$channel,$name,$kind,$enabled,$source,$weekdays,$startTime,$promise,
    $cursor,$restart,$minimumGap,$maximumItems,$sortOrder,0,$now,$now);
"""
            : """
UPDATE schedule_rule SET name=$name,kind=$kind,enabled=$enabled,source_json=$source,
    weekdays=$weekdays,start_time=$startTime,start_is_promise=$promise,
    cursor_position=$cursor,restart_at_end=$restart,minimum_gap_frames=$minimumGap,
    maximum_items_per_gap=$maximumItems,sort_order=$sortOrder,
    revision=$revision,updated_at_utc=$now
WHERE id=$id AND revision=$expected;
""";
        command.Parameters.AddWithValue("$id", rule.Id);
        command.Parameters.AddWithValue("$channel", rule.ChannelId);
        command.Parameters.AddWithValue("$name", rule.Name);
        command.Parameters.AddWithValue("$kind", rule.Kind.ToString());
        command.Parameters.AddWithValue("$enabled", rule.Enabled ? 1 : 0);
        // Only RevisionIds, Category and Tag are serialized, as a StoredRuleSource JSON object;
        // ReadScheduleRule reverses this.
        command.Parameters.AddWithValue("$source", JsonSerializer.Serialize(new StoredRuleSource(
            rule.Source.RevisionIds,
            rule.Source.Category,
            rule.Source.Tag)));
        // Weekdays are stored as their DayOfWeek numbers joined by commas. Monday and Friday
        // become "1,5", and an empty set becomes an empty string.
        command.Parameters.AddWithValue("$weekdays", string.Join(',', rule.Weekdays.Select(day => ((int)day).ToString(
            CultureInfo.InvariantCulture))));
        // The start time is stored with whole-second precision as HH:mm:ss, so 06:30:15.500 is
        // saved as "06:30:15". A missing start time is stored as SQL NULL.
        command.Parameters.AddWithValue("$startTime",
            rule.StartTime?.ToString("HH:mm:ss", CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$promise", rule.StartTimeIsPromise ? 1 : 0);
        command.Parameters.AddWithValue("$cursor", rule.Cursor);
        command.Parameters.AddWithValue("$restart", rule.RestartAtEnd ? 1 : 0);
        command.Parameters.AddWithValue("$minimumGap", rule.MinimumGapFrames);
        command.Parameters.AddWithValue("$maximumItems", rule.MaximumItemsPerGap);
        command.Parameters.AddWithValue("$sortOrder", rule.SortOrder);
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        // $revision and $expected appear only in the UPDATE text, so they are bound only on that
        // path.
        if (expectedRevision is { } expected)
        {
            command.Parameters.AddWithValue("$revision", rule.Revision);
            command.Parameters.AddWithValue("$expected", expected);
        }
        // For an update, zero rows means the stored revision no longer matches. The exception
        // reports the expected revision, or 0 when inserting.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(rule.Id, expectedRevision ?? 0);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Rebuilds a domain rule from a row that includes every column the two SELECT statements list.
    /// The kind string is parsed back with Enum.Parse, because it was written with the enum's
    /// ToString.
    /// </summary>
    private static Domain.Schedule.ScheduleRule ReadScheduleRule(SqliteDataReader reader)
    {
        // JSON that deserializes to null becomes an empty source, and a null RevisionIds inside it
        // becomes an empty list.
        var source = JsonSerializer.Deserialize<StoredRuleSource>(
            reader.GetString(reader.GetOrdinal("source_json"))) ?? new StoredRuleSource([], null, null);
        // An empty weekdays string maps to an empty array. Otherwise each comma-separated number
        // is cast back to DayOfWeek, so "1,5" gives Monday and Friday.
        var weekdaysText = reader.GetString(reader.GetOrdinal("weekdays"));
        // A NULL start_time becomes a null TimeOnly. Otherwise the text is parsed with the same
        // HH:mm:ss format used when writing.
        var startTimeOrdinal = reader.GetOrdinal("start_time");
        // Boolean columns are stored as integers and read as "not zero". minimum_gap_frames is
        // read as a 64-bit value, and the other counters as 32-bit values.
        return new Domain.Schedule.ScheduleRule(
            reader.GetString(reader.GetOrdinal("id")),
            reader.GetString(reader.GetOrdinal("channel_id")),
            reader.GetString(reader.GetOrdinal("name")),
            Enum.Parse<Domain.Schedule.ScheduleRuleKind>(reader.GetString(reader.GetOrdinal("kind"))),
            new Domain.Schedule.ScheduleRuleSource(source.RevisionIds ?? [], source.Category, source.Tag),
            reader.GetInt64(reader.GetOrdinal("enabled")) != 0,
            weekdaysText.Length == 0 ? [] : weekdaysText.Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries).Select(value => (DayOfWeek)int.Parse(
                    value,
                    CultureInfo.InvariantCulture)).ToArray(),
            reader.IsDBNull(startTimeOrdinal) ? null : TimeOnly.ParseExact(
                reader.GetString(startTimeOrdinal),
                "HH:mm:ss",
                CultureInfo.InvariantCulture),
            reader.GetInt64(reader.GetOrdinal("start_is_promise")) != 0,
            reader.GetInt32(reader.GetOrdinal("cursor_position")),
            reader.GetInt64(reader.GetOrdinal("restart_at_end")) != 0,
            reader.GetInt64(reader.GetOrdinal("minimum_gap_frames")),
            reader.GetInt32(reader.GetOrdinal("maximum_items_per_gap")),
            reader.GetInt32(reader.GetOrdinal("sort_order")),
            reader.GetInt64(reader.GetOrdinal("revision")));
    }
    /// <summary>
    /// Adds moving_preview to playout_channel with default 'Off' and allowed values 'Off' and
    /// 'LowBitrate', then records version 23.
    /// </summary>
    internal static async Task ApplyMovingPreviewMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        // Each command is disposed at the end of its own block, and both commands run under the
        // same transaction before the single commit.
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
ALTER TABLE playout_channel
  ADD COLUMN moving_preview TEXT NOT NULL DEFAULT 'Off'
  CHECK(moving_preview IN ('Off','LowBitrate'));
PRAGMA user_version=23;
""";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO schema_migration(version,name,applied_at_utc) VALUES(23,'channel_moving_preview',$now);";
            command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }
}
