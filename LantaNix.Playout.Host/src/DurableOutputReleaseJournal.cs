/*
 * Stores binding-coordinator intents in a SQLite journal and upgrades that journal from schema
 * version 2 to 3 and from 11 to 12. Each operation takes the instance lock, opens a connection,
 * runs one transaction, verifies the database at the expected version and rebuilds ownership rows,
 * which every intent read is cross-checked against. Intent writes are idempotent per operation ID:
 * a repeat with the same payload returns or no-ops, while a differing payload throws. Each upgrade
 * first writes a marker file holding the target version and host ID, then runs its DDL. A leftover
 * marker with an unchanged version therefore blocks any retry instead of repeating a half-finished
 * upgrade.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Host;

internal sealed partial class DurableOutputReleaseJournal
{
    /// <summary>
    /// File and directory names are joined to the data directory by the constructor; every schema
    /// marker file lives inside the fence directory.
    /// </summary>
    internal const string DatabaseName = "playout-ownership.db";
    internal const string IdentityName = "playout-host.identity";
    internal const string PendingDirectoryName = "playout-ownership-fences";
    internal const string OwnershipSchemaMarkerName = "channel-ownership-v2.schema";
    internal const string TransferSchemaMarkerName = "channel-transfer-v4.schema";
    internal const string TransferRunSchemaMarkerName = "channel-transfer-run-v5.schema";
    internal const string TransferRecoverySchemaMarkerName = "channel-transfer-recovery-v6.schema";
    internal const string BindingIntentSchemaMarkerName = "binding-coordinator-v3.schema";
    /// <summary>
    /// Shown code writes marker contents only for the binding-intent marker ("3" plus host ID) and
    /// the command-outcome marker ("12" plus host ID); several of the other markers only block the
    /// version 2 upgrade when present.
    /// </summary>
    internal const string TransferRevertSchemaMarkerName = "channel-transfer-revert-v7.schema"; internal const string SourceResumeSchemaMarkerName = "source-transfer-resume-v8.schema"; internal const string TargetStopSchemaMarkerName = "target-operator-stop-v10.schema"; internal const string TransferCommandSchemaMarkerName = "source-transfer-command-v9.schema"; internal const string TransferInboundSchemaMarkerName = "target-inbound-request-v11.schema"; internal const string CommandOutcomesSchemaMarkerName = "source-command-outcomes-v12.schema";

    private const string IdentityHeader = "LantaNix host identity 1\n";
    /// <summary>
    /// The fully upgraded user_version; ordinary reads and writes verify the database against
    /// exactly this value.
    /// </summary>
    private const int SchemaVersion = 12;
    /// <summary>
    /// Must equal byte for byte the sql text SQLite keeps in sqlite_schema, because
    /// ReadBindingIntentRows compares the two with plain string equality; any whitespace change
    /// makes every intent read throw.
    /// </summary>
    private const string PendingIntentIndexSql = "CREATE UNIQUE INDEX one_pending_binding_intent_per_channel ON channel_binding_intent(channel_id) WHERE state = 'Pending'";
    /// <summary>
    /// Partial unique index: a channel may hold any number of finished transfers but at most one in
    /// Reserved or Released.
    /// </summary>
    private const string PendingTransferIndexSql = "CREATE UNIQUE INDEX one_pending_transfer_per_channel ON channel_ownership_transfer(channel_id) WHERE state IN ('Reserved', 'Released')";
    private const string PendingBindingIndexSql = "CREATE UNIQUE INDEX one_prepared_binding_per_channel ON channel_binding_operation(channel_id) WHERE state = 'Prepared'";
    private const string LocalRunOrderSql = "CREATE TABLE local_transfer_run_order (\n    sequence INTEGER NOT NULL PRIMARY KEY,\n    channel_id TEXT NOT NULL,\n    operation_id TEXT NOT NULL UNIQUE,\n    root_run_id TEXT NOT NULL UNIQUE) STRICT";
    private const string LocalRunOrderIndexSql = "CREATE INDEX local_run_channel_sequence ON local_transfer_run_order(channel_id,sequence DESC)";
    /// <summary>
    /// Release state starts as one of three fixed words, and purpose is limited to the two
    /// source-resume cases.
    /// </summary>
    private const string SourceResumeSql = "CREATE TABLE source_transfer_run (\n    operation_id TEXT NOT NULL PRIMARY KEY,\n    run_id TEXT NOT NULL UNIQUE,\n    lifetime_id TEXT NOT NULL,\n    purpose TEXT NOT NULL CHECK(purpose IN ('SourceAfterAbort','SourceAfterRevert')),\n    first_frame INTEGER NOT NULL CHECK(first_frame IN (0,1)),\n    release_state TEXT NOT NULL CHECK(release_state IN ('Pending','Confirmed','Unconfirmed')),\n    failure_code TEXT) STRICT";
    private const string TargetStopSql = "CREATE TABLE channel_transfer_operator_stop (\n    operation_id TEXT NOT NULL PRIMARY KEY,\n    channel_id TEXT NOT NULL,\n    created_at TEXT NOT NULL) STRICT";
    /// <summary>
    /// The CHECK clauses tie state to flags: Transferred needs release without rollback, Stayed and
    /// Restored need rollback without revoke, Stopped needs both, failure_code is set exactly when
    /// Failed, and outcome_run_id exactly when Transferred or Restored.
    /// ValidateCommandOutcomesUpgradeBoundary compares a live table against this text.
    /// </summary>
    private const string TransferCommandSql = "CREATE TABLE source_transfer_command (\n    operation_id TEXT NOT NULL PRIMARY KEY,\n    channel_id TEXT NOT NULL,\n    requester_host_id TEXT NOT NULL,\n    database_generation TEXT NOT NULL,\n    configuration_fingerprint TEXT NOT NULL,\n    target_preparation_id TEXT,\n    release_requested INTEGER NOT NULL CHECK(release_requested IN (0,1)),\n    rollback_requested INTEGER NOT NULL CHECK(rollback_requested IN (0,1)),\n    resume_revoked INTEGER NOT NULL CHECK(resume_revoked IN (0,1)),\n    state TEXT NOT NULL CHECK(state IN ('Pending','Transferred','Stayed','Restored','Stopped','Failed')),\n    outcome_run_id TEXT,\n    failure_code TEXT,\n    created_at TEXT NOT NULL,\n    CHECK(release_requested=0 OR target_preparation_id IS NOT NULL),\n    CHECK(resume_revoked=0 OR rollback_requested=1),\n    CHECK(state!='Transferred' OR (release_requested=1 AND rollback_requested=0)),\n    CHECK(state NOT IN ('Stayed','Restored') OR (rollback_requested=1 AND resume_revoked=0)),\n    CHECK(state!='Stopped' OR (rollback_requested=1 AND resume_revoked=1)),\n    CHECK(state!='Failed' OR rollback_requested=1),\n    CHECK((state='Failed')=(failure_code IS NOT NULL)),\n    CHECK((state IN ('Transferred','Restored'))=(outcome_run_id IS NOT NULL))) STRICT";
    private const string PendingTransferCommandIndexSql = "CREATE UNIQUE INDEX one_pending_source_command_per_channel ON source_transfer_command(channel_id) WHERE state='Pending'";
    /// <summary>
    /// stopped_at is present exactly when operator_stop is 1, and expected_epoch starts at 1.
    /// </summary>
    private const string TransferInboundSql = "CREATE TABLE target_transfer_inbound (\n    operation_id TEXT NOT NULL PRIMARY KEY,\n    channel_id TEXT NOT NULL,\n    source_host_id TEXT NOT NULL,\n    target_host_id TEXT NOT NULL,\n    expected_epoch INTEGER NOT NULL CHECK(expected_epoch>=1),\n    operator_stop INTEGER NOT NULL CHECK(operator_stop IN (0,1)),\n    created_at TEXT NOT NULL,\n    stopped_at TEXT,\n    CHECK((operator_stop=1)=(stopped_at IS NOT NULL))) STRICT";
    private const string RunOriginSql = "CREATE TABLE channel_transfer_run_origin (\n    run_id TEXT NOT NULL PRIMARY KEY,\n    database_generation TEXT NOT NULL,\n    configuration_fingerprint TEXT NOT NULL) STRICT";
    private const string SuccessorSql = "CREATE TABLE channel_transfer_successor (\n    operation_id TEXT NOT NULL,\n    run_id TEXT NOT NULL PRIMARY KEY,\n    parent_run_id TEXT NOT NULL UNIQUE,\n    lifetime_id TEXT NOT NULL,\n    database_generation TEXT NOT NULL,\n    configuration_fingerprint TEXT NOT NULL,\n    first_frame INTEGER NOT NULL CHECK(first_frame IN (0,1)),\n    release_state TEXT NOT NULL CHECK(release_state IN ('Pending','Confirmed','Unconfirmed')),\n    failure_code TEXT) STRICT";
    private const string TransferRevertSql = "CREATE TABLE channel_transfer_revert_intent (\n    operation_id TEXT NOT NULL PRIMARY KEY,\n    run_id TEXT NOT NULL,\n    lifetime_id TEXT NOT NULL,\n    created_at TEXT NOT NULL) STRICT";
    private const string TransferRunTableSql = "CREATE TABLE channel_transfer_run (\n    operation_id TEXT NOT NULL PRIMARY KEY,\n    run_id TEXT NOT NULL UNIQUE,\n    lifetime_id TEXT NOT NULL,\n    first_frame INTEGER NOT NULL CHECK(first_frame IN (0,1)),\n    release_state TEXT NOT NULL CHECK(release_state IN ('Pending','Confirmed','Unconfirmed')),\n    failure_code TEXT) STRICT";
    /// <summary>
    /// Serialises journal operations on this instance so that read-validate-write sequences do not
    /// interleave.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _databasePath;
    private readonly string _identityPath;
    private readonly string _fenceDirectory;

    /// <summary>
    /// For data directory "/data" the database is "/data/playout-ownership.db" and markers go under
    /// "/data/playout-ownership-fences".
    /// </summary>
    private DurableOutputReleaseJournal(string dataDirectory, string hostId)
    {
        HostId = hostId;
        _databasePath = Path.Combine(dataDirectory, DatabaseName);
        _identityPath = Path.Combine(dataDirectory, IdentityName);
        _fenceDirectory = Path.Combine(dataDirectory, PendingDirectoryName);
    }

    internal string HostId { get; }

    /// <summary>
    /// Any version from 3 to 12 is only verified and left as is; version 2 is upgraded to 3; every
    /// other version throws.
    /// </summary>
    private void UpgradeBindingIntentSchema()
    {
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(create: false);
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "PRAGMA user_version;";
            var version = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            // Returning here disposes the transaction without committing, which is harmless
            // because nothing was written.
            if (version is >= 3 and <= 12) { VerifyDatabase(connection, version, transaction); return; }
            if (version != 2) throw new InvalidDataException("The binding coordinator schema cannot be upgraded.");
            VerifyDatabase(connection, 2, transaction);
            ReadFailureRows(connection, transaction);
            ReadMarkers();
            // A marker for this or any later step alongside version 2 means an earlier attempt
            // stopped after writing its marker or the database was rolled back; both cases refuse
            // rather than rerun.
            if (Path.Exists(Path.Combine(_fenceDirectory, BindingIntentSchemaMarkerName)) || Path.Exists(Path.Combine(_fenceDirectory, TransferSchemaMarkerName)) || Path.Exists(Path.Combine(_fenceDirectory, TransferRunSchemaMarkerName)) || Path.Exists(Path.Combine(_fenceDirectory, TransferRecoverySchemaMarkerName)) || Path.Exists(Path.Combine(_fenceDirectory, TransferRevertSchemaMarkerName)) || Path.Exists(Path.Combine(_fenceDirectory, SourceResumeSchemaMarkerName))) throw new InvalidDataException("A binding coordinator upgrade was interrupted or downgraded. It was not repeated.");
            command.CommandText = "SELECT count(*) FROM sqlite_schema WHERE name IN ('channel_binding_intent', 'one_pending_binding_intent_per_channel', 'channel_ownership_transfer', 'one_pending_transfer_per_channel', 'channel_transfer_run', 'channel_transfer_run_origin', 'channel_transfer_successor','channel_transfer_revert_intent','source_transfer_run','local_transfer_run_order','local_run_channel_sequence');";
            // Any of the listed tables or indexes existing at version 2 means partial DDL, which
            // the CREATE statements below would collide with.
            if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0) throw new InvalidDataException("A partial binding coordinator schema was not overwritten.");
            // Written and flushed before the DDL: if the process dies before Commit, version stays
            // 2 with the marker present, and the check above stops a second attempt.
            WriteNewFlushed(Path.Combine(_fenceDirectory, BindingIntentSchemaMarkerName), Encoding.UTF8.GetBytes("3\n" + HostId + "\n"));
            // The table, its pending index and the version bump run in one transaction, so they
            // become visible together at Commit; the failure-code CHECK admits only the single
            // code that RejectUnpreparedBindingIntent writes.
            command.CommandText = "CREATE TABLE channel_binding_intent (\n    operation_id TEXT NOT NULL PRIMARY KEY,\n    channel_id TEXT NOT NULL,\n    initial_owner_host_id TEXT NOT NULL,\n    other_host_id TEXT NOT NULL,\n    state TEXT NOT NULL CHECK(state IN ('Pending', 'Completed', 'Rejected')),\n    created_at TEXT NOT NULL,\n    failure_code TEXT CHECK(failure_code IS NULL OR failure_code = 'channel.ownership.binding_target_active')) STRICT;CREATE UNIQUE INDEX one_pending_binding_intent_per_channel ON channel_binding_intent(channel_id) WHERE state = 'Pending'; PRAGMA user_version = 3;";
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    private void VerifyBindingIntentSchemaMarker()
    {
        // Decoding throws on invalid UTF-8, and the text must match exactly; for host "h1" the
        // only accepted content is "3\nh1\n".
        if (new UTF8Encoding(false, true).GetString(ReadSmallFile(Path.Combine(_fenceDirectory, BindingIntentSchemaMarkerName))) != "3\n" + HostId + "\n") throw new InvalidDataException("The binding coordinator marker is missing, foreign or invalid. It was not regenerated.");
    }

    /// <summary>
    /// Records a Pending intent for a binding, or returns the stored intent when the same operation
    /// ID is retried with an identical payload.
    /// </summary>
    internal ChannelBindingIntent AcceptBindingIntent(string operationId, string channelId, string initialOwner, string other)
    {
        // Argument validation runs before taking the lock, so malformed IDs fail without touching
        // the database.
        ValidateCanonicalId(operationId); ValidateChannelId(channelId); ValidateBindingHosts(initialOwner, other);
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(create: false);
            using var transaction = connection.BeginTransaction();
            VerifyDatabase(connection, SchemaVersion, transaction);
            var ownership = ReadOwnershipRows(connection, transaction);
            // Binding intents and ownership transfers share one operation-ID space.
            if (ReadTransferRows(connection, transaction).ContainsKey(operationId)) throw new InvalidOperationException("The operation ID already belongs to an ownership transfer.");
            var intents = ReadBindingIntentRows(connection, transaction, ownership);
            // The retry check comes before the conflict checks so that a repeated request is not
            // rejected because of its own Pending row; a stored Completed or Rejected intent is
            // returned unchanged.
            if (intents.TryGetValue(operationId, out var existing)) { RequireIntentPayload(existing, channelId, initialOwner, other); return existing; }
            // Refuses when another Pending intent covers the channel, the channel owner came from
            // another binding, or another committed binding exists for the channel.
            if (intents.Values.Any(intent => intent.ChannelId == channelId && intent.State == BindingIntentState.Pending) || ownership.Owners.TryGetValue(channelId, out var currentOwner) && currentOwner.BindingOperationId != operationId || ownership.Bindings.Values.Any(binding => binding.ChannelId == channelId && binding.State == InitialBindingState.Committed && binding.OperationId != operationId)) throw new InvalidOperationException("A different owner or accepted binding already controls this channel.");
            // A binding already recorded under this operation ID must carry the same channel and
            // hosts and must not be revoked.
            if (ownership.Bindings.TryGetValue(operationId, out var binding) && (binding.ChannelId != channelId || binding.InitialOwnerHostId != initialOwner || binding.OtherHostId != other || binding.State == InitialBindingState.Revoked)) throw new InvalidOperationException("The existing binding cannot accept this local intent.");
            // The same timestamp instance is stored and returned, so the caller's record matches
            // what later reads parse back.
            var accepted = new ChannelBindingIntent(operationId, channelId, initialOwner, other, BindingIntentState.Pending, DateTimeOffset.UtcNow, null);
            using var command = connection.CreateCommand();
            command.Transaction = transaction; command.CommandText = "INSERT INTO channel_binding_intent(operation_id, channel_id, initial_owner_host_id, other_host_id, state, created_at)\nVALUES($operation, $channel, $owner, $other, 'Pending', $at);";
            command.Parameters.AddWithValue("$operation", operationId); command.Parameters.AddWithValue("$channel", channelId); command.Parameters.AddWithValue("$owner", initialOwner);
            // Round-trip "O" format is the only form ReadBindingIntentRows accepts for created_at.
            command.Parameters.AddWithValue("$other", other); command.Parameters.AddWithValue("$at", accepted.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery(); transaction.Commit(); return accepted;
        }
    }

    /// <summary>
    /// Returns every intent oldest first; equal timestamps are ordered by ordinal operation ID so
    /// the order is deterministic.
    /// </summary>
    internal ChannelBindingIntent[] ReadBindingIntents()
    {
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(create: false);
            // A deferred transaction is enough here, since this path only reads.
            using var transaction = connection.BeginTransaction(deferred: true);
            VerifyDatabase(connection, SchemaVersion, transaction);
            return ReadBindingIntentRows(connection, transaction, ReadOwnershipRows(connection, transaction)).Values.OrderBy(intent => intent.CreatedAt).ThenBy(intent => intent.OperationId, StringComparer.Ordinal).ToArray();
        }
    }

    /// <summary>
    /// Marks an intent Completed once its local binding is committed; unknown IDs and already
    /// completed intents return without writing.
    /// </summary>
    internal void CompleteBindingIntent(string operationId)
    {
        ValidateCanonicalId(operationId);
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(create: false);
            using var transaction = connection.BeginTransaction();
            VerifyDatabase(connection, SchemaVersion, transaction);
            var ownership = ReadOwnershipRows(connection, transaction);
            // An unknown operation ID is a silent no-op, not an error.
            if (!ReadBindingIntentRows(connection, transaction, ownership).TryGetValue(operationId, out var intent)) return;
            // Checked before the Completed return, so a Rejected intent or one without a committed
            // binding always throws, even on a retry.
            if (intent.State == BindingIntentState.Rejected || !ownership.Bindings.TryGetValue(operationId, out var binding) || binding.State != InitialBindingState.Committed) throw new InvalidOperationException("The accepted binding cannot complete without its committed local agreement.");
            if (intent.State == BindingIntentState.Completed) return;
            using var command = connection.CreateCommand();
            command.Transaction = transaction; command.CommandText = "UPDATE channel_binding_intent SET state = 'Completed' WHERE operation_id = $operation;"; command.Parameters.AddWithValue("$operation", operationId);
            command.ExecuteNonQuery(); transaction.Commit();
        }
    }

    /// <summary>
    /// Returns true when the intent ends Rejected, including when it already was, and false when it
    /// is unknown, Completed, or already has a binding in any state.
    /// </summary>
    internal bool RejectUnpreparedBindingIntent(string operationId)
    {
        ValidateCanonicalId(operationId);
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(create: false);
            using var transaction = connection.BeginTransaction();
            VerifyDatabase(connection, SchemaVersion, transaction);
            var ownership = ReadOwnershipRows(connection, transaction);
            if (!ReadBindingIntentRows(connection, transaction, ownership).TryGetValue(operationId, out var intent)) return false;
            if (intent.State == BindingIntentState.Rejected) return true;
            // Any binding row for this operation, even an uncommitted one, means preparation
            // began, so rejection is refused.
            if (intent.State != BindingIntentState.Pending || ownership.Bindings.ContainsKey(operationId)) return false;
            using var command = connection.CreateCommand();
            // The failure code must be exactly this text, because both the table CHECK and the row
            // reader require it for Rejected rows.
            command.Transaction = transaction; command.CommandText = "UPDATE channel_binding_intent SET state = 'Rejected', failure_code = 'channel.ownership.binding_target_active'\nWHERE operation_id = $operation;"; command.Parameters.AddWithValue("$operation", operationId);
            command.ExecuteNonQuery(); transaction.Commit(); return true;
        }
    }

    /// <summary>
    /// Compares only channel and hosts; the stored creation time and state are kept from the first
    /// request.
    /// </summary>
    private static void RequireIntentPayload(ChannelBindingIntent intent, string channel, string owner, string other)
    {
        if (intent.ChannelId != channel || intent.InitialOwnerHostId != owner || intent.OtherHostId != other) throw new InvalidOperationException("The accepted binding ID belongs to another immutable request.");
    }

    /// <summary>
    /// Loads every intent keyed by operation ID and throws InvalidDataException on any row that
    /// breaks the format rules or disagrees with the ownership rows passed in.
    /// </summary>
    private Dictionary<string, ChannelBindingIntent> ReadBindingIntentRows(SqliteConnection connection, SqliteTransaction transaction, OwnershipRows ownership)
    {
        var rows = new Dictionary<string, ChannelBindingIntent>(StringComparer.Ordinal); var activeChannels = new HashSet<string>(StringComparer.Ordinal);
        using var index = connection.CreateCommand(); index.Transaction = transaction; index.CommandText = "SELECT sql FROM sqlite_schema WHERE type = 'index' AND name = 'one_pending_binding_intent_per_channel';";
        // The pending index is checked first because the one-pending-per-channel rule relies on
        // it.
        if (index.ExecuteScalar() as string != PendingIntentIndexSql) throw new InvalidDataException("The pending binding coordinator index is missing or changed.");
        using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = "SELECT operation_id, channel_id, initial_owner_host_id, other_host_id, state, created_at, failure_code FROM channel_binding_intent;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var operation = ReadText(reader, 0); var channel = ReadText(reader, 1); var owner = ReadText(reader, 2); var other = ReadText(reader, 3);
            ValidateCanonicalId(operation); ValidateChannelId(channel); ValidateBindingHosts(owner, other);
            var stateText = ReadText(reader, 4); var failure = reader.IsDBNull(6) ? null : ReadText(reader, 6);
            // State text must round-trip exactly: "1" parses as an enum value but its name
            // differs, so it is rejected. Rejected rows need the fixed failure code, other states
            // need null, and a second Pending row on one channel fails the set insert.
            if (!Enum.TryParse<BindingIntentState>(stateText, out var state) || !Enum.IsDefined(state) || state.ToString() != stateText || !DateTimeOffset.TryParseExact(ReadText(reader, 5), "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var created) || (state == BindingIntentState.Rejected ? failure != "channel.ownership.binding_target_active" : failure is not null) || state == BindingIntentState.Pending && !activeChannels.Add(channel)) throw new InvalidDataException("The accepted binding coordinator intent is invalid.");
            // A matching binding must agree on channel and hosts; Completed requires a committed
            // binding and Rejected requires none.
            var hasBinding = ownership.Bindings.TryGetValue(operation, out var ownershipBinding); if (hasBinding && (ownershipBinding.ChannelId != channel || ownershipBinding.InitialOwnerHostId != owner || ownershipBinding.OtherHostId != other) || state == BindingIntentState.Completed && (!hasBinding || ownershipBinding.State != InitialBindingState.Committed) || state == BindingIntentState.Rejected && hasBinding) throw new InvalidDataException("The accepted binding intent disagrees with local ownership history.");
            // Mirrors the acceptance conflict rules, so a Pending row on disk can never coexist
            // with another owner or committed binding.
            if (state == BindingIntentState.Pending && (ownership.Owners.TryGetValue(channel, out var ownerAgreement) && ownerAgreement.BindingOperationId != operation || ownership.Bindings.Values.Any(item => item.ChannelId == channel && item.State == InitialBindingState.Committed && item.OperationId != operation))) throw new InvalidDataException("A pending intent conflicts with another binding or current owner.");
            // Duplicate operation IDs are reported as ambiguous rather than silently overwritten.
            if (!rows.TryAdd(operation, new ChannelBindingIntent(operation, channel, owner, other, state, created, failure))) throw new InvalidDataException("The accepted binding intent ID is ambiguous.");
        }
        return rows;
    }



    /// <summary>
    /// Runs without the lock or a transaction. Below version 12 it throws if the outcome marker
    /// exists, a source_transfer_command table exists with text other than TransferCommandSql, or
    /// the renamed v11 table remains; a missing command table passes.
    /// </summary>
    private void ValidateCommandOutcomesUpgradeBoundary()
    {
        // At or above the target version there is nothing to check.
        VerifyComponents(); using var connection = OpenConnection(create:false); using var command = connection.CreateCommand(); command.CommandText="PRAGMA user_version;"; if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) >= SchemaVersion) return;
        command.CommandText="SELECT sql FROM sqlite_schema WHERE type='table' AND name='source_transfer_command';"; var parent=command.ExecuteScalar() as string; command.CommandText="SELECT count(*) FROM sqlite_schema WHERE name='source_transfer_command_v11';";
        // Each condition is residue of a half-applied rename or an earlier attempt whose
        // transaction never committed.
        if(Path.Exists(Path.Combine(_fenceDirectory,CommandOutcomesSchemaMarkerName)) || (parent is not null && parent!=TransferCommandSql) || Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture)!=0) throw new InvalidDataException("A partial source-command outcome upgrade was not overwritten.");
    }

    /// <summary>
    /// Rebuilds source_transfer_command at version 11 into the version 12 definition, keeping its
    /// rows; version 12 is only verified, any other version throws.
    /// </summary>
    private void UpgradeCommandOutcomesSchema()
    {
        lock (_gate)
        {
            VerifyComponents(); using var connection=OpenConnection(create:false); using var transaction=connection.BeginTransaction(); using var command=connection.CreateCommand(); command.Transaction=transaction;
            command.CommandText="PRAGMA user_version;"; var version=Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            if (version==SchemaVersion){VerifyDatabase(connection,SchemaVersion,transaction);return;}
            // Verified at 11 first, so the copy starts from a known table shape.
            if (version!=11) throw new InvalidDataException("The source-command outcome schema cannot be upgraded."); VerifyDatabase(connection,11,transaction);
            if (Path.Exists(Path.Combine(_fenceDirectory,CommandOutcomesSchemaMarkerName))) throw new InvalidDataException("An interrupted source-command outcome upgrade was not repeated.");
            // Written before the rebuild, so a crash or failed verification leaves the marker with
            // version still 11, and the check above blocks a repeat.
            WriteNewFlushed(Path.Combine(_fenceDirectory,CommandOutcomesSchemaMarkerName),Encoding.UTF8.GetBytes("12\n"+HostId+"\n"));
            // The index is dropped first because renaming a table keeps its indexes, so recreating
            // the same name would collide. Rows copy by position through SELECT *, so the new
            // definition's columns must match the old ones in order and count. The rebuilt
            // database is verified at 12 before Commit, so a mismatch throws and the whole rebuild
            // is discarded.
            command.CommandText="DROP INDEX one_pending_source_command_per_channel; ALTER TABLE source_transfer_command RENAME TO source_transfer_command_v11; "+CommandOutcomesSql+"; INSERT INTO source_transfer_command SELECT * FROM source_transfer_command_v11; DROP TABLE source_transfer_command_v11; CREATE UNIQUE INDEX one_pending_source_command_per_channel ON source_transfer_command(channel_id) WHERE state='Pending'; PRAGMA user_version=12;"; command.ExecuteNonQuery(); VerifyDatabase(connection,SchemaVersion,transaction); transaction.Commit();
        }
    }
    /// <summary>
    /// Same strict decoding and exact match as the binding marker; for host "h1" only "12\nh1\n"
    /// passes.
    /// </summary>
    private void VerifyCommandOutcomesSchemaMarker()
    {if(new UTF8Encoding(false,true).GetString(ReadSmallFile(Path.Combine(_fenceDirectory,CommandOutcomesSchemaMarkerName)))!="12\n"+HostId+"\n") throw new InvalidDataException("The source-command outcome marker is missing, foreign or invalid.");}
}
