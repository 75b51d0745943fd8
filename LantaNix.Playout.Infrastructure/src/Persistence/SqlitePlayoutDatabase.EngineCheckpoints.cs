/*
 * Stores one engine checkpoint per channel in SQLite and changes it only by compare-and-swap,
 * alongside a migration to schema version 30 and a reader that fingerprints a database's schema.
 * Saving upserts the channel's row in a transaction and clears any recovery claim on it. Consuming
 * deletes the row, and claiming rewrites its run and recovery fields; both act only if every
 * stored column still equals the caller's expected checkpoint, with optional extra checks on
 * channel and rundown state. Save and the compare-and-swap path bind the transfer fields through
 * one shared helper, so stored values and compared values are encoded the same way.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase : IJournalRetentionRepository, ILiveInputAuthenticationRepository, ILiveInputCertificateAuthorityStore, IPlayoutDatabaseInitializer, IPlayoutChannelRepository, IChannelGroupRepository, IOperatorAuditRepository, ILiveInputRepository, IAtomicLiveInputRepository, ILiveInputSaveReceiptRepository, IPlayoutSecretStore, IAtomicOutputSecretRepository, IMediaLibraryRepository, IScheduleSourceCatalog, IRundownScheduleRepository, IOutputProfileRepository, IPlayoutInstallationRepository
{
    private static async Task<HashSet<string>> ReadBackupSchemaAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var members = new HashSet<string>(StringComparer.Ordinal);
        // Each query puts a literal kind first ('table', 'column', 'foreign_key'), so entries of
        // different kinds cannot produce the same line.
        string[] queries =
        {
            "SELECT 'table', name FROM sqlite_schema WHERE type='table' AND name NOT LIKE 'sqlite_%';",
            """
SELECT 'column', m.name, p.name, p.type, p."notnull", p.pk
FROM sqlite_schema m JOIN pragma_table_info(m.name) p
WHERE m.type='table' AND m.name NOT LIKE 'sqlite_%';
""",
            """
SELECT 'foreign_key', m.name, f.id, f.seq, f."table", f."from", f."to",
       f.on_update, f.on_delete, f.match
FROM sqlite_schema m JOIN pragma_foreign_key_list(m.name) f
WHERE m.type='table' AND m.name NOT LIKE 'sqlite_%';
"""
        };
        foreach (string text in queries)
        {
            SqliteCommand command = connection.CreateCommand();
            try
            {
                command.CommandText = text;
                DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
                try
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        string?[] values = new string?[reader.FieldCount];
                        for (int index = 0; index < values.Length; index++)
                            values[index] = reader.IsDBNull(index) ? "<null>" : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);
                        // Values are joined with " | ". For example, the age_rating column added
                        // below reads "column | media_asset | age_rating | TEXT | 1 | 0": notnull
                        // is 1 and pk is 0.
                        members.Add(string.Join(" | ", values));
                    }
                }
                finally { await reader.DisposeAsync(); }
            }
            finally { await command.DisposeAsync(); }
        }
        return members;
    }

    /// <summary>
    /// Runs every schema change, the user_version bump and the schema_migration record in one
    /// transaction, so a failure leaves the database at its previous version with nothing partly
    /// applied.
    /// </summary>
    internal static async Task ApplyComplianceMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using SqliteTransaction transaction = connection.BeginTransaction();
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The secondary-event table is rebuilt by rename, create, copy and drop, the usual
            // SQLite way to get column constraints that ALTER TABLE cannot change. The copy names
            // every column, so existing rows keep their values. The index is created only after
            // the renamed table is dropped, because that drop also removes the old index that has
            // the same name. The added NOT NULL columns have defaults because SQLite requires one
            // for such columns, so existing rows get 'Unrated' or 0.
            command.CommandText = @"ALTER TABLE rundown_secondary_event RENAME TO rundown_secondary_event_v27;
CREATE TABLE rundown_secondary_event (
    version_id TEXT NOT NULL REFERENCES rundown_version(id) ON DELETE CASCADE,
    id TEXT NOT NULL,
    parent_event_id TEXT,
    kind TEXT NOT NULL CHECK(kind IN ('Logo','Text','Crawl','Clock','Squeeze','AgeRating')),
    layer INTEGER NOT NULL CHECK(layer BETWEEN 0 AND 16),
    offset_frames INTEGER NOT NULL CHECK(offset_frames >= 0),
    duration_frames INTEGER CHECK(duration_frames IS NULL OR duration_frames > 0),
    template_id TEXT,
    failure_policy TEXT NOT NULL CHECK(failure_policy IN ('ContinueWithoutLayer','FailParentEvent')),
    enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),
    data_json TEXT NOT NULL,
    revision INTEGER NOT NULL CHECK(revision >= 0),
    fade_in_frames INTEGER NOT NULL DEFAULT 0 CHECK(fade_in_frames >= 0),
    fade_out_frames INTEGER NOT NULL DEFAULT 0 CHECK(fade_out_frames >= 0),
    PRIMARY KEY(version_id, id)
);
INSERT INTO rundown_secondary_event(
    version_id,id,parent_event_id,kind,layer,offset_frames,duration_frames,
    template_id,failure_policy,enabled,data_json,revision,fade_in_frames,fade_out_frames)
    SELECT version_id,id,parent_event_id,kind,layer,offset_frames,duration_frames,
           template_id,failure_policy,enabled,data_json,revision,fade_in_frames,fade_out_frames
    FROM rundown_secondary_event_v27;
DROP TABLE rundown_secondary_event_v27;
CREATE INDEX ix_rundown_secondary_event_parent
    ON rundown_secondary_event(version_id, parent_event_id);

ALTER TABLE media_asset ADD COLUMN age_rating TEXT NOT NULL DEFAULT 'Unrated'
    CHECK(age_rating IN ('Unrated','Zero','Six','Twelve','Sixteen','Eighteen'));

ALTER TABLE playout_channel ADD COLUMN require_age_rating INTEGER NOT NULL DEFAULT 0
    CHECK(require_age_rating IN (0,1));
ALTER TABLE playout_channel ADD COLUMN control_recording_folder TEXT;
ALTER TABLE playout_channel ADD COLUMN control_recording_retention_days INTEGER
    CHECK(control_recording_retention_days IS NULL
          OR control_recording_retention_days BETWEEN 1 AND 3650);

ALTER TABLE live_input ADD COLUMN normalise_loudness INTEGER NOT NULL DEFAULT 0
    CHECK(normalise_loudness IN (0,1));

ALTER TABLE as_run_entry ADD COLUMN operator_note TEXT;
PRAGMA user_version=30;";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The record is written inside the same transaction as the schema change, with a
            // round-trip ("O") UTC timestamp.
            command.CommandText = "INSERT INTO schema_migration(version,name,applied_at_utc) VALUES(30,'compliance_and_reporting',$now);";
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }


    /// <summary>
    /// A checkpoint's database generation is the same value the live-input save path keeps. Tagged
    /// checkpoints are compared against it on save and on consume.
    /// </summary>
    public Task<string> GetCheckpointDatabaseGenerationAsync(CancellationToken token = default)
        => GetLiveInputSaveGenerationAsync(token);

    /// <summary>
    /// Validates the checkpoint, checks that a tagged checkpoint's generation still matches this
    /// database, then upserts the channel's row. A checkpoint that already carries a recovery claim
    /// is refused, because recovery columns are written only by the claim path.
    /// </summary>
    public async Task SaveEngineCheckpointAsync(PlayoutEngineCheckpoint checkpoint, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(checkpoint.ChannelId);
        if (checkpoint.PlanFrame < 0 || checkpoint.FramesDelivered < 0)
            throw new ArgumentOutOfRangeException(nameof(checkpoint));
        checkpoint.Transfer?.Validate();
        if (checkpoint.Transfer?.RecoveryClaim is not null)
            throw new ArgumentException("Only checkpoint CAS can mint a recovery claim.", nameof(checkpoint));
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(WriteDurability.Normal, cancellationToken);
        await using SqliteTransaction transaction = connection.BeginTransaction();
        PlayoutCheckpointTransfer? reference = checkpoint.Transfer;
        // The generation is read inside the same transaction that performs the upsert. An untagged
        // checkpoint skips this check.
        if (reference is not null && await ReadLiveInputSaveGenerationAsync(connection, transaction, cancellationToken) != reference.DatabaseGeneration)
            throw new InvalidOperationException("The checkpoint belongs to a different database history.");
        await using SqliteCommand command = connection.CreateCommand(); command.Transaction = transaction;
        // channel_id is the conflict key, so each channel has at most one row. The three recovery
        // columns are set to NULL on update rather than copied from excluded, so any new save
        // discards an earlier claim.
        command.CommandText = """
INSERT INTO engine_checkpoint (
    channel_id, was_on_air, clean_shutdown, broadcast_date, execution_plan_id,
    current_action_id, current_event_id, plan_frame, frames_delivered, recorded_at_utc,
    transfer_host_id, transfer_operation_id, transfer_run_id, transfer_database_generation,
    transfer_recovery_parent_id, transfer_recovery_lifetime_id, transfer_recovery_configuration, transfer_run_purpose)
VALUES (
    $channel, $wasOnAir, $clean, $date, $plan,
    $action, $event, $frame, $delivered, $recorded, $transferHost, $transferOperation, $transferRun, $transferGeneration,
    $claimParent, $claimLifetime, $claimConfiguration, $transferPurpose)
ON CONFLICT(channel_id) DO UPDATE SET
    was_on_air = excluded.was_on_air,
    clean_shutdown = excluded.clean_shutdown,
    broadcast_date = excluded.broadcast_date,
    execution_plan_id = excluded.execution_plan_id,
    current_action_id = excluded.current_action_id,
    current_event_id = excluded.current_event_id,
    plan_frame = excluded.plan_frame,
    frames_delivered = excluded.frames_delivered,
    recorded_at_utc = excluded.recorded_at_utc,
    transfer_host_id = excluded.transfer_host_id,
    transfer_operation_id = excluded.transfer_operation_id,
    transfer_run_id = excluded.transfer_run_id,
    transfer_database_generation = excluded.transfer_database_generation,
    transfer_recovery_parent_id = NULL,
    transfer_recovery_lifetime_id = NULL,
    transfer_recovery_configuration = NULL,
    transfer_run_purpose = excluded.transfer_run_purpose;
""";
        // The channel id is trimmed here and again in the compare-and-swap path, so " ch1 " is
        // stored and matched as "ch1".
        command.Parameters.AddWithValue("$channel", checkpoint.ChannelId.Trim());
        command.Parameters.AddWithValue("$wasOnAir", checkpoint.WasOnAir ? 1 : 0);
        command.Parameters.AddWithValue("$clean", checkpoint.CleanShutdown ? 1 : 0);
        command.Parameters.AddWithValue("$date", (object?)checkpoint.BroadcastDate ?? DBNull.Value);
        command.Parameters.AddWithValue("$plan", (object?)checkpoint.ExecutionPlanId ?? DBNull.Value);
        command.Parameters.AddWithValue("$action", (object?)checkpoint.CurrentActionId ?? DBNull.Value);
        command.Parameters.AddWithValue("$event", (object?)checkpoint.CurrentEventId ?? DBNull.Value);
        command.Parameters.AddWithValue("$frame", checkpoint.PlanFrame);
        command.Parameters.AddWithValue("$delivered", checkpoint.FramesDelivered);
        // The time is converted to UTC and stored as round-trip text; a +02:00 time is written as
        // the same instant with +00:00. The compare-and-swap path formats expected.RecordedAt the
        // same way and compares text, so both sides must keep this exact formatting.
        command.Parameters.AddWithValue("$recorded", checkpoint.RecordedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        AddCheckpointTransferParameters(command, checkpoint.Transfer);
        await command.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Returns every stored checkpoint. Rows are ordered by the recorded-time text, which sorts
    /// chronologically because all rows share the same UTC round-trip format, and ties are broken
    /// by channel id.
    /// </summary>
    public async Task<IReadOnlyList<PlayoutEngineCheckpoint>> ListEngineCheckpointsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
SELECT channel_id, was_on_air, clean_shutdown, broadcast_date, execution_plan_id,
       current_action_id, current_event_id, plan_frame, frames_delivered, recorded_at_utc,
       transfer_host_id, transfer_operation_id, transfer_run_id, transfer_database_generation,
       transfer_recovery_parent_id, transfer_recovery_lifetime_id, transfer_recovery_configuration, transfer_run_purpose
FROM engine_checkpoint
ORDER BY recorded_at_utc, channel_id;
""";
        SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        await using (reader)
        {
            var result = new List<PlayoutEngineCheckpoint>();
            while (await reader.ReadAsync(cancellationToken))
                result.Add(new PlayoutEngineCheckpoint(
                    reader.GetString(0),
                    reader.GetInt32(1) != 0,
                    reader.GetInt32(2) != 0,
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.GetInt64(7),
                    reader.GetInt64(8),
                    DateTimeOffset.Parse(reader.GetString(9), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    ReadCheckpointTransfer(reader)));
            return result;
        }
    }

    /// <summary>
    /// Unguarded consume: the row is deleted only if it still equals expected.
    /// </summary>
    public Task<bool> TryConsumeEngineCheckpointAsync(PlayoutEngineCheckpoint expected, CancellationToken cancellationToken = default)
        => TryConsumeEngineCheckpointCoreAsync(expected, null, cancellationToken);

    /// <summary>
    /// Guarded consume: the guard is validated first, and the delete also requires the channel and
    /// rundown state described by the guard.
    /// </summary>
    public Task<bool> TryConsumeEngineCheckpointAsync(
        PlayoutEngineCheckpoint expected,
        PlayoutRecoveryCheckpointGuard guard,
        CancellationToken cancellationToken = default)
    {
        ValidateRecoveryGuard(guard);
        return TryConsumeEngineCheckpointCoreAsync(expected, guard, cancellationToken);
    }

    /// <summary>
    /// Accepts two shapes. One is no rundown at all: RundownId, RundownRevision and
    /// PublishedVersionId are all null. The other is a rundown: a non-blank RundownId with a
    /// revision of zero or more, in which case PublishedVersionId may be null or set.
    /// ChannelRevision must be zero or more in both shapes. For example, RundownId "" is neither
    /// null nor non-blank, and a null RundownId with revision 3 is not the empty shape, so both
    /// throw.
    /// </summary>
    private static void ValidateRecoveryGuard(PlayoutRecoveryCheckpointGuard guard)
    {
        ArgumentNullException.ThrowIfNull(guard);
        if (guard.ChannelRevision < 0)
            throw new ArgumentException("The recovery guard is inconsistent.", nameof(guard));

        bool noRundown = guard.RundownId is null;
        bool hasRundown = !string.IsNullOrWhiteSpace(guard.RundownId);
        bool noPublishedRevision = !guard.RundownRevision.HasValue;
        bool hasPublishedRevision = guard.RundownRevision is >= 0;
        bool noPublishedVersion = guard.PublishedVersionId is null;
        bool noRundownGuard = noRundown && noPublishedRevision && noPublishedVersion;
        bool hasRundownGuard = hasRundown && hasPublishedRevision;

        if (noRundownGuard || hasRundownGuard)
            return;

        throw new ArgumentException("The recovery guard is inconsistent.", nameof(guard));
    }

    /// <summary>
    /// Builds one DELETE, or an UPDATE when claimed is given, whose WHERE clause requires every
    /// stored column to equal expected. It returns true only when exactly one row changed; since
    /// channel_id is the conflict key, at most one row can match. Nullable columns use IS, so NULL
    /// matches NULL, where = would never match.
    /// </summary>
    private async Task<bool> TryConsumeEngineCheckpointCoreAsync(
        PlayoutEngineCheckpoint expected,
        PlayoutRecoveryCheckpointGuard? guard,
        CancellationToken cancellationToken,
        PlayoutCheckpointTransfer? claimed = null)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentException.ThrowIfNullOrWhiteSpace(expected.ChannelId);
        if (expected.PlanFrame < 0 || expected.FramesDelivered < 0)
            throw new ArgumentOutOfRangeException(nameof(expected));
        expected.Transfer?.Validate();
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        await using SqliteTransaction transaction = connection.BeginTransaction();
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction=transaction;
        // Only the claim path passes claimed. In that case the run id and the three recovery
        // columns are replaced, and the host, operation, generation and purpose columns are left
        // unchanged.
        command.CommandText = claimed is null ? "DELETE FROM engine_checkpoint" : "UPDATE engine_checkpoint SET transfer_run_id=$newRun,\n    transfer_recovery_parent_id=$newParent, transfer_recovery_lifetime_id=$newLifetime,\n    transfer_recovery_configuration=$newConfiguration";
        command.CommandText += """

WHERE channel_id = $channel
  AND was_on_air = $wasOnAir AND clean_shutdown = $clean
  AND broadcast_date IS $date AND execution_plan_id IS $plan
  AND current_action_id IS $action AND current_event_id IS $event
  AND plan_frame = $frame AND frames_delivered = $delivered
  AND recorded_at_utc = $recorded
  AND transfer_host_id IS $transferHost AND transfer_operation_id IS $transferOperation
  AND transfer_run_id IS $transferRun AND transfer_database_generation IS $transferGeneration
  AND COALESCE(transfer_run_purpose, CASE WHEN transfer_host_id IS NOT NULL THEN 'Target' END) IS $transferPurpose
  AND transfer_recovery_parent_id IS $claimParent AND transfer_recovery_lifetime_id IS $claimLifetime
  AND transfer_recovery_configuration IS $claimConfiguration
  AND ($transferGeneration IS NULL OR EXISTS (SELECT 1 FROM live_input_save_context
       WHERE singleton=1 AND generation=$transferGeneration))
""";
        // claimed comes only from TryClaimEngineCheckpointAsync, which compares the claim's parent
        // run with the source run before calling.
        if (claimed is not null) { command.Parameters.AddWithValue("$newRun",claimed.RunId); command.Parameters.AddWithValue("$newParent",claimed.RecoveryClaim!.ParentRunId); command.Parameters.AddWithValue("$newLifetime",claimed.RecoveryClaim.LifetimeId); command.Parameters.AddWithValue("$newConfiguration",claimed.RecoveryClaim.ConfigurationFingerprint); }
        if (guard is not null)
        {
            // Appended with AND after the base WHERE clause. The channel's revision must match the
            // guard. If the guard names no rundown, no rundown may exist for that channel and
            // date. If it names one, that rundown must exist with the same id, revision and
            // published version, where a NULL version matches only NULL through IS.
            command.CommandText += """

AND EXISTS (SELECT 1 FROM playout_channel c
            WHERE c.id = $channel AND c.revision = $channelRevision)
AND (($rundown IS NULL AND NOT EXISTS (
        SELECT 1 FROM rundown r WHERE r.channel_id = $channel AND r.broadcast_date = $guardDate))
     OR ($rundown IS NOT NULL AND EXISTS (
        SELECT 1 FROM rundown r WHERE r.channel_id = $channel AND r.broadcast_date = $guardDate
        AND r.id = $rundown AND r.revision = $rundownRevision
        AND r.published_version_id IS $publishedVersion)))
""";
            command.Parameters.AddWithValue("$channelRevision", guard.ChannelRevision);
            command.Parameters.AddWithValue("$guardDate", FormatDate(guard.BroadcastDate));
            command.Parameters.AddWithValue("$rundown", (object?)guard.RundownId ?? DBNull.Value);
            command.Parameters.AddWithValue("$rundownRevision", (object?)guard.RundownRevision ?? DBNull.Value);
            command.Parameters.AddWithValue("$publishedVersion", (object?)guard.PublishedVersionId ?? DBNull.Value);
        }
        // Parameters are named, so binding them after the text is assembled works, whichever
        // branches added clauses.
        command.Parameters.AddWithValue("$channel", expected.ChannelId.Trim());
        command.Parameters.AddWithValue("$wasOnAir", expected.WasOnAir ? 1 : 0);
        command.Parameters.AddWithValue("$clean", expected.CleanShutdown ? 1 : 0);
        command.Parameters.AddWithValue("$date", (object?)expected.BroadcastDate ?? DBNull.Value);
        command.Parameters.AddWithValue("$plan", (object?)expected.ExecutionPlanId ?? DBNull.Value);
        command.Parameters.AddWithValue("$action", (object?)expected.CurrentActionId ?? DBNull.Value);
        command.Parameters.AddWithValue("$event", (object?)expected.CurrentEventId ?? DBNull.Value);
        command.Parameters.AddWithValue("$frame", expected.PlanFrame);
        command.Parameters.AddWithValue("$delivered", expected.FramesDelivered);
        command.Parameters.AddWithValue("$recorded", expected.RecordedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        AddCheckpointTransferParameters(command, expected.Transfer);
        bool changed = await command.ExecuteNonQueryAsync(cancellationToken) == 1;
        await transaction.CommitAsync(cancellationToken);
        return changed;
    }



    /// <summary>
    /// Checks that claimed is the direct successor of expected's transfer before rewriting the row.
    /// Host, operation, generation and purpose must stay the same, the run id must change, and the
    /// claim's parent must be the source run. If the source was already claimed, the new lifetime
    /// must differ and the configuration fingerprint must stay the same. For example, a source with
    /// run R1 and lifetime L1 can be claimed with run R2, parent R1 and lifetime L2, but not with
    /// lifetime L1.
    /// </summary>
    public Task<bool> TryClaimEngineCheckpointAsync(PlayoutEngineCheckpoint expected,PlayoutCheckpointTransfer claimed,PlayoutRecoveryCheckpointGuard? guard=null,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(claimed);
        claimed.Validate();
        // An untagged checkpoint has no run for a claim to follow, so it cannot be claimed.
        PlayoutCheckpointTransfer source=expected.Transfer??throw new ArgumentException("Only a tagged checkpoint can be claimed.",nameof(expected));
        source.Validate();
        if(claimed.HostId!=source.HostId||claimed.OperationId!=source.OperationId||claimed.DatabaseGeneration!=source.DatabaseGeneration||claimed.Purpose!=source.Purpose||claimed.RunId==source.RunId||
           claimed.RecoveryClaim?.ParentRunId!=source.RunId||source.RecoveryClaim is not null&&(source.RecoveryClaim.LifetimeId==claimed.RecoveryClaim.LifetimeId||source.RecoveryClaim.ConfigurationFingerprint!=claimed.RecoveryClaim.ConfigurationFingerprint))
            throw new ArgumentException("The claim does not follow this exact checkpoint.",nameof(claimed));
        if(guard is not null)ValidateRecoveryGuard(guard);
        return TryConsumeEngineCheckpointCoreAsync(expected,guard,cancellationToken,claimed);
    }

    /// <summary>
    /// Binds the eight transfer parameters that both the upsert and the compare-and-swap WHERE
    /// clause use. A null transfer, or a transfer without a recovery claim, binds NULL to the
    /// missing values. Purpose is stored as its enum name, which is also what the COALESCE fallback
    /// 'Target' is compared with.
    /// </summary>
    private static void AddCheckpointTransferParameters(SqliteCommand command, PlayoutCheckpointTransfer? transfer)
    {
        command.Parameters.AddWithValue("$transferHost", (object?)transfer?.HostId ?? DBNull.Value);
        command.Parameters.AddWithValue("$transferOperation", (object?)transfer?.OperationId ?? DBNull.Value);
        command.Parameters.AddWithValue("$transferRun", (object?)transfer?.RunId ?? DBNull.Value);
        command.Parameters.AddWithValue("$transferGeneration", (object?)transfer?.DatabaseGeneration ?? DBNull.Value);
        command.Parameters.AddWithValue("$transferPurpose", (object?)transfer?.Purpose.ToString() ?? DBNull.Value);
        command.Parameters.AddWithValue("$claimParent", (object?)transfer?.RecoveryClaim?.ParentRunId ?? DBNull.Value);
        command.Parameters.AddWithValue("$claimLifetime", (object?)transfer?.RecoveryClaim?.LifetimeId ?? DBNull.Value);
        command.Parameters.AddWithValue("$claimConfiguration", (object?)transfer?.RecoveryClaim?.ConfigurationFingerprint ?? DBNull.Value);
    }
}
