using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Schedule;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

/// <summary>Versioned SQLite database that also implements the local secret provider.</summary>
public sealed partial class SqlitePlayoutDatabase : IPlayoutDatabaseInitializer,
    IPlayoutChannelRepository, IChannelGroupRepository, IJournalRetentionRepository, IOperatorAuditRepository, IRundownScheduleRepository, IScheduleSourceCatalog, IMediaLibraryRepository, IOutputProfileRepository, ILiveInputRepository,
    IPlayoutInstallationRepository, IPlayoutSecretStore, ILiveInputAuthenticationRepository,
    ILiveInputCertificateAuthorityStore, IAtomicLiveInputRepository, ILiveInputSaveReceiptRepository, IAtomicOutputSecretRepository
{
    public async Task<IReadOnlyList<PlayoutAlertRecord>> ListAlertsAsync(string channelId, bool includeResolved, int limit = 200, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        // Accepts 1 through 5000 rows inclusive; 0 or 5001 throws before any database work is
        // done.
        if (limit is < 1 or > 5000) throw new ArgumentOutOfRangeException(nameof(limit));
        // The schema must be in place before the connection is opened and playout_alert is
        // queried.
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // When $resolved is 1 the state test is always true; otherwise Resolved rows are dropped.
        // Rows sort Critical first, then Warning, then everything else (Info), newest
        // last_occurred_at_utc first within each severity, with id DESC as a stable tie-break.
        // LIMIT applies after sorting, so with the default 200 the critical alerts are kept ahead
        // of older or lesser ones.
        command.CommandText = """
SELECT id, deduplication_key, channel_id, severity, state, code, message_key, detail,
       first_occurred_at_utc, last_occurred_at_utc, occurrence_count,
       acknowledged_by, acknowledged_at_utc, acknowledgement_comment,
       resolved_at_utc, correlation_id
FROM playout_alert
WHERE channel_id = $channel AND ($resolved = 1 OR state <> 'Resolved')
ORDER BY CASE severity WHEN 'Critical' THEN 0 WHEN 'Warning' THEN 1 ELSE 2 END,
         last_occurred_at_utc DESC, id DESC
LIMIT $limit;
""";
        // The id is trimmed before binding, so a caller passing " ch1 " matches rows stored as
        // "ch1".
        command.Parameters.AddWithValue("$channel", channelId.Trim());
        // The flag is bound as 1 or 0 because the SQL compares $resolved with the integer 1.
        command.Parameters.AddWithValue("$resolved", includeResolved ? 1 : 0);
        command.Parameters.AddWithValue("$limit", limit);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<PlayoutAlertRecord>();
        while (await reader.ReadAsync(cancellationToken)) result.Add(ReadAlert(reader));
        return result;
    }

    public async Task<PlayoutAlertRecord?> GetAlertAsync(string alertId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(alertId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id, deduplication_key, channel_id, severity, state, code, message_key, detail,
       first_occurred_at_utc, last_occurred_at_utc, occurrence_count,
       acknowledged_by, acknowledged_at_utc, acknowledgement_comment,
       resolved_at_utc, correlation_id
FROM playout_alert WHERE id = $id;
""";
        // No matching row yields null rather than an exception.
        command.Parameters.AddWithValue("$id", alertId.Trim());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadAlert(reader) : null;
    }

    /// <summary>
    /// Maps ordinals 0 to 15 of both alert SELECT lists in order. Only detail (7) and the
    /// acknowledgement and resolution columns (11 to 14) are checked with IsDBNull; the rest are
    /// read directly, matching the NOT NULL columns of playout_alert. Timestamp columns go through
    /// ParseUtc.
    /// </summary>
    private static PlayoutAlertRecord ReadAlert(SqliteDataReader reader) => new(
        reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
        reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.IsDBNull(7) ? null : reader.GetString(7),
        ParseUtc(reader.GetString(8)), ParseUtc(reader.GetString(9)), reader.GetInt32(10),
        reader.IsDBNull(11) ? null : reader.GetString(11),
        reader.IsDBNull(12) ? null : ParseUtc(reader.GetString(12)),
        reader.IsDBNull(13) ? null : reader.GetString(13),
        reader.IsDBNull(14) ? null : ParseUtc(reader.GetString(14)), reader.GetString(15));

    /// <summary>
    /// Adds the named parameters an outage insert or update expects; the command text must use
    /// these exact names. Blank required strings throw through RequiredValue, and parameters added
    /// before the failing one stay on the command. The end time is not bound here.
    /// </summary>
    private static void BindOutage(SqliteCommand command, PlayoutOutputOutage outage)
    {
        command.Parameters.AddWithValue("$id", RequiredValue(outage.Id, nameof(outage.Id)));
        command.Parameters.AddWithValue("$channel", RequiredValue(outage.ChannelId, nameof(outage.ChannelId)));
        command.Parameters.AddWithValue("$variant", RequiredValue(outage.VariantId, nameof(outage.VariantId)));
        command.Parameters.AddWithValue("$endpoint", RequiredValue(outage.EndpointId, nameof(outage.EndpointId)));
        command.Parameters.AddWithValue("$started", Utc(outage.StartedAt));
        command.Parameters.AddWithValue("$policy", RequiredValue(outage.FailurePolicy, nameof(outage.FailurePolicy)));
        command.Parameters.AddWithValue("$confidence", RequiredValue(outage.Confidence, nameof(outage.Confidence)));
        // A missing error code is stored as SQL NULL via DBNull.Value, which the nullable
        // error_code column allows.
        command.Parameters.AddWithValue("$error", outage.ErrorCode is null ? DBNull.Value : outage.ErrorCode);
        command.Parameters.AddWithValue("$correlation", RequiredValue(outage.CorrelationId, nameof(outage.CorrelationId)));
    }

    /// <summary>
    /// Returns the trimmed value, so " enc-1 " becomes "enc-1"; null throws ArgumentNullException
    /// and empty or whitespace throws ArgumentException, both reporting the given parameter name.
    /// </summary>
    private static string RequiredValue(string value, string parameter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameter);
        return value.Trim();
    }

    /// <summary>
    /// Shifts to a zero offset and writes the round-trip "O" form, which always carries seven
    /// fractional digits and a +00:00 suffix. Because every stored value then has the same width
    /// and offset, text comparisons such as ended_at_utc &gt;= started_at_utc and ORDER BY ... DESC
    /// follow chronological order.
    /// </summary>
    private static string Utc(DateTimeOffset value)
        => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the offset written in the text, so values produced by Utc come back with
    /// a zero offset.
    /// </summary>
    private static DateTimeOffset ParseUtc(string value)
        => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Creates the as-run journal, output outage and alert tables and moves the schema to version
    /// 10.
    /// </summary>
    private static async Task ApplyOperationsJournalMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // deferred: false begins the transaction immediately, taking the write lock before any DDL
        // runs.
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Each table's channel_id declares ON DELETE CASCADE against playout_channel.
        // ux_output_outage_active allows at most one outage with a NULL ended_at_utc per endpoint,
        // so inserting a second open outage for the same endpoint fails. ux_playout_alert_active
        // allows one Open or Acknowledged alert per deduplication key while Resolved alerts may
        // repeat it. Planned end must exceed planned start, but actual end may equal actual start.
        command.CommandText = """
CREATE TABLE as_run_entry (
    id TEXT PRIMARY KEY,
    channel_id TEXT NOT NULL REFERENCES playout_channel(id) ON DELETE CASCADE,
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
    result TEXT NOT NULL CHECK(result IN ('Completed','Interrupted','Failed','Fallback','Joined','Slate')),
    error_code TEXT,
    correlation_id TEXT NOT NULL,
    recorded_at_utc TEXT NOT NULL
);
CREATE INDEX ix_as_run_channel_start ON as_run_entry(channel_id, actual_start_utc DESC);

CREATE TABLE output_outage (
    id TEXT PRIMARY KEY,
    channel_id TEXT NOT NULL REFERENCES playout_channel(id) ON DELETE CASCADE,
    variant_id TEXT NOT NULL,
    endpoint_id TEXT NOT NULL,
    started_at_utc TEXT NOT NULL,
    ended_at_utc TEXT,
    failure_policy TEXT NOT NULL,
    confidence TEXT NOT NULL,
    error_code TEXT,
    correlation_id TEXT NOT NULL,
    CHECK(ended_at_utc IS NULL OR ended_at_utc >= started_at_utc)
);
CREATE UNIQUE INDEX ux_output_outage_active ON output_outage(endpoint_id) WHERE ended_at_utc IS NULL;
CREATE INDEX ix_output_outage_channel_start ON output_outage(channel_id, started_at_utc DESC);

CREATE TABLE playout_alert (
    id TEXT PRIMARY KEY,
    deduplication_key TEXT NOT NULL,
    channel_id TEXT NOT NULL REFERENCES playout_channel(id) ON DELETE CASCADE,
    severity TEXT NOT NULL CHECK(severity IN ('Info','Warning','Critical')),
    state TEXT NOT NULL CHECK(state IN ('Open','Acknowledged','Resolved')),
    code TEXT NOT NULL,
    message_key TEXT NOT NULL,
    detail TEXT,
    first_occurred_at_utc TEXT NOT NULL,
    last_occurred_at_utc TEXT NOT NULL,
    occurrence_count INTEGER NOT NULL CHECK(occurrence_count > 0),
    acknowledged_by TEXT,
    acknowledged_at_utc TEXT,
    acknowledgement_comment TEXT,
    resolved_at_utc TEXT,
    correlation_id TEXT NOT NULL
);
CREATE UNIQUE INDEX ux_playout_alert_active ON playout_alert(deduplication_key) WHERE state IN ('Open','Acknowledged');
CREATE INDEX ix_playout_alert_channel_state ON playout_alert(channel_id, state, last_occurred_at_utc DESC);
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var version = connection.CreateCommand();
        version.Transaction = transaction;
        // The version is set inside the same transaction, so it only persists if the commit
        // succeeds.
        version.CommandText = "PRAGMA user_version=10;";
        await version.ExecuteNonQueryAsync(cancellationToken);
        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
INSERT INTO schema_migration(version, name, applied_at_utc)
VALUES (10, 'operations_journal_alerts', $now);
""";
        // The migration timestamp uses the same round-trip UTC format as Utc.
        migration.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Moves the schema to version 24: rebuilds as_run_entry so result also accepts Skipped,
    /// DayRolledOver and Overran, and adds an scte35_enabled flag to output_endpoint. The copy
    /// reads applied_gain_db from the old table, so the source table must already have that column.
    /// </summary>
    internal static async Task ApplyAsRunDayRolledOverMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // SQLite cannot change a CHECK constraint in place, so the table is renamed, recreated,
        // refilled and dropped. The old index moves with the renamed table and is deleted along
        // with it, which is why ix_as_run_channel_start is created again on the new table. Here
        // user_version is set inside the script rather than by a separate command.
        command.CommandText = """
ALTER TABLE as_run_entry RENAME TO as_run_entry_v23;

CREATE TABLE as_run_entry (
    id TEXT PRIMARY KEY,
    channel_id TEXT NOT NULL REFERENCES playout_channel(id) ON DELETE CASCADE,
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
    result TEXT NOT NULL CHECK(result IN ('Completed','Interrupted','Failed','Fallback','Joined','Slate','Skipped','DayRolledOver','Overran')),
    error_code TEXT,
    correlation_id TEXT NOT NULL,
    recorded_at_utc TEXT NOT NULL,
    applied_gain_db REAL NULL
);

INSERT INTO as_run_entry (
    id, channel_id, broadcast_date, execution_plan_id, action_id, event_id,
    planned_start_frame, planned_end_frame, actual_start_utc, actual_end_utc,
    actual_start_frame, actual_end_frame, result, error_code, correlation_id, recorded_at_utc,
    applied_gain_db)
SELECT
    id, channel_id, broadcast_date, execution_plan_id, action_id, event_id,
    planned_start_frame, planned_end_frame, actual_start_utc, actual_end_utc,
    actual_start_frame, actual_end_frame, result, error_code, correlation_id, recorded_at_utc,
    applied_gain_db
FROM as_run_entry_v23;

DROP TABLE as_run_entry_v23;
CREATE INDEX ix_as_run_channel_start ON as_run_entry(channel_id, actual_start_utc DESC);

ALTER TABLE output_endpoint
  ADD COLUMN scte35_enabled INTEGER NOT NULL DEFAULT 0 CHECK(scte35_enabled IN (0,1));
PRAGMA user_version=24;
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
INSERT INTO schema_migration(version, name, applied_at_utc)
VALUES (24, 'day_rollover_and_scte35_output', $now);
""";
        migration.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        // Commit makes the rebuilt table, the added column, version 24 and its schema_migration
        // row visible together.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Moves the schema to version 26 with the same rename, recreate, copy and drop sequence,
    /// adding ClockJump to the accepted result values. The copied column list, including
    /// applied_gain_db, must match the version 24 layout.
    /// </summary>
    internal static async Task ApplyAsRunClockJumpMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The intermediate table name must not already exist, or the rename fails and the whole
        // transaction is left uncommitted.
        command.CommandText = """
ALTER TABLE as_run_entry RENAME TO as_run_entry_v25;

CREATE TABLE as_run_entry (
    id TEXT PRIMARY KEY,
    channel_id TEXT NOT NULL REFERENCES playout_channel(id) ON DELETE CASCADE,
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
    result TEXT NOT NULL CHECK(result IN ('Completed','Interrupted','Failed','Fallback','Joined','Slate','Skipped','DayRolledOver','Overran','ClockJump')),
    error_code TEXT,
    correlation_id TEXT NOT NULL,
    recorded_at_utc TEXT NOT NULL,
    applied_gain_db REAL NULL
);

INSERT INTO as_run_entry (
    id, channel_id, broadcast_date, execution_plan_id, action_id, event_id,
    planned_start_frame, planned_end_frame, actual_start_utc, actual_end_utc,
    actual_start_frame, actual_end_frame, result, error_code, correlation_id, recorded_at_utc,
    applied_gain_db)
SELECT
    id, channel_id, broadcast_date, execution_plan_id, action_id, event_id,
    planned_start_frame, planned_end_frame, actual_start_utc, actual_end_utc,
    actual_start_frame, actual_end_frame, result, error_code, correlation_id, recorded_at_utc,
    applied_gain_db
FROM as_run_entry_v25;

DROP TABLE as_run_entry_v25;
CREATE INDEX ix_as_run_channel_start ON as_run_entry(channel_id, actual_start_utc DESC);
PRAGMA user_version=26;
""";
        await command.ExecuteNonQueryAsync(cancellationToken);

        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
INSERT INTO schema_migration(version, name, applied_at_utc)
VALUES (26, 'as_run_clock_jump', $now);
""";
        migration.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        // Until this commit the renamed table and the new version number are not visible to other
        // connections.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Moves the schema from version 10 to 11 by rebuilding as_run_entry so result also accepts
    /// Skipped. Only the sixteen columns created at version 10 are copied, without applied_gain_db.
    /// </summary>
    private static async Task ApplyAsRunSkippedResultMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Every existing row is copied unchanged; rows already satisfy the wider CHECK because it
        // only adds a value.
        command.CommandText = """
ALTER TABLE as_run_entry RENAME TO as_run_entry_v10;

CREATE TABLE as_run_entry (
    id TEXT PRIMARY KEY,
    channel_id TEXT NOT NULL REFERENCES playout_channel(id) ON DELETE CASCADE,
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
    result TEXT NOT NULL CHECK(result IN ('Completed','Interrupted','Failed','Fallback','Joined','Slate','Skipped')),
    error_code TEXT,
    correlation_id TEXT NOT NULL,
    recorded_at_utc TEXT NOT NULL
);

INSERT INTO as_run_entry (
    id, channel_id, broadcast_date, execution_plan_id, action_id, event_id,
    planned_start_frame, planned_end_frame, actual_start_utc, actual_end_utc,
    actual_start_frame, actual_end_frame, result, error_code, correlation_id, recorded_at_utc)
SELECT
    id, channel_id, broadcast_date, execution_plan_id, action_id, event_id,
    planned_start_frame, planned_end_frame, actual_start_utc, actual_end_utc,
    actual_start_frame, actual_end_frame, result, error_code, correlation_id, recorded_at_utc
FROM as_run_entry_v10;

DROP TABLE as_run_entry_v10;
CREATE INDEX ix_as_run_channel_start ON as_run_entry(channel_id, actual_start_utc DESC);
PRAGMA user_version=11;
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
        await using var migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
INSERT INTO schema_migration(version, name, applied_at_utc)
VALUES (11, 'as_run_skipped_result', $now);
""";
        // The recorded version 11 matches the user_version the script sets, keeping the migration
        // log and the header in step.
        migration.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
