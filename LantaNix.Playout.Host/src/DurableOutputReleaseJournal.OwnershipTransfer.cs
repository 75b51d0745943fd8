/*
 * Extends the durable output journal with transfer run history. It provides two one-step schema
 * upgrades: user_version 5 to 6 adds run origins and successor runs, and 6 to 7 adds revert
 * intents. It also provides readers that resolve each operation's current run, registration of a
 * recovered successor run, and recording of a target's withdrawal intent. Each public path takes
 * _gate, verifies components and the database version, and works inside one SQLite transaction.
 * ReadTransferRunRows is the shared resolver: it merges root runs with their origins and successor
 * rows, checks the chain, and returns the newest leaf per operation, which the writers compare
 * with the caller's expected receipt before writing.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using LantaNix.Playout.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Host;

internal sealed partial class DurableOutputReleaseJournal
{
    /// <summary>
    /// Moves a version 5 database to version 6 once. Versions 6 through 12 are only verified, and
    /// any other version is refused. The marker file is flushed before the DDL commits, so a crash
    /// between the two leaves a version 5 database beside a marker, which the marker check below
    /// turns into a hard failure instead of a silent retry.
    /// </summary>
    private void UpgradeTransferRecoverySchema()
    {
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(create: false);
            // An immediate, non-deferred transaction takes the write lock before the version is
            // read, so the version check and the DDL see the same database state.
            using var transaction = connection.BeginTransaction(deferred: false);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "PRAGMA user_version;";
            var version = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            if (version is 6 or 7 or 8 or 9 or 10 or 11 or 12)
            {
                VerifyDatabase(connection, version, transaction);
                return;
            }
            if (version != 5)
            {
                throw new InvalidDataException(
                    "The transfer recovery schema cannot be upgraded.");
            }

            VerifyDatabase(connection, 5, transaction);
            // The results are discarded; if either read throws, the upgrade stops before the
            // marker or tables are written.
            _ = ReadFailureRows(connection, transaction);
            _ = ReadMarkers();
            // A marker from this or a later upgrade while the database still reads version 5 means
            // an earlier upgrade wrote its marker but never committed, and that state is not
            // upgraded again.
            if (Path.Exists(Path.Combine(
                    _fenceDirectory, TransferRecoverySchemaMarkerName)) ||
                Path.Exists(Path.Combine(
                    _fenceDirectory, TransferRevertSchemaMarkerName)) ||
                Path.Exists(Path.Combine(
                    _fenceDirectory, SourceResumeSchemaMarkerName)))
            {
                throw new InvalidDataException(
                    "An interrupted transfer recovery upgrade was not repeated.");
            }
            // These names cover the schema objects created by this and later upgrades; any of them
            // present at version 5 means partial schema, which is refused.
            command.CommandText =
                "SELECT count(*) FROM sqlite_schema WHERE name IN " +
                "('channel_transfer_run_origin','channel_transfer_successor'," +
                "'channel_transfer_revert_intent','source_transfer_run'," +
                "'local_transfer_run_order','local_run_channel_sequence');";
            if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
            {
                throw new InvalidDataException(
                    "A partial transfer recovery schema was not overwritten.");
            }

            // The marker holds the target version and this host's id, each followed by a newline;
            // for host id h1 the text is "6\nh1\n".
            WriteNewFlushed(Path.Combine(_fenceDirectory,
                TransferRecoverySchemaMarkerName), Encoding.UTF8.GetBytes(
                    $"6\n{HostId}\n"));
            // Both table definitions and the version bump run as one batch inside the transaction,
            // so the commit publishes them together; ReadTransferRunRows later compares the stored
            // table SQL with these same constants.
            command.CommandText =
                $"{RunOriginSql};{SuccessorSql}; " +
                "PRAGMA user_version=6;";
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    /// <summary>
    /// The decoder throws on invalid UTF-8, and the text must equal exactly what the upgrade wrote,
    /// so a marker for another host or version, or with extra bytes, fails.
    /// </summary>
    private void VerifyTransferRecoverySchemaMarker()
    {
        var content = new UTF8Encoding(false, true).GetString(ReadSmallFile(Path.Combine(
            _fenceDirectory, TransferRecoverySchemaMarkerName)));
        if (content != $"6\n{HostId}\n")
        {
            throw new InvalidDataException(
                "The transfer recovery marker is missing, foreign or invalid.");
        }
    }

    /// <summary>
    /// Returns the current leaf run of one operation, or null when it has no run. The deferred
    /// transaction only reads, and the database must already be at SchemaVersion.
    /// </summary>
    internal OwnershipTransferRunReceipt? ReadCurrentTransferRun(
        string operationId)
    {
        ValidateCanonicalId(operationId);
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(create: false);
            using var transaction = connection.BeginTransaction(deferred: true);
            VerifyDatabase(connection, SchemaVersion, transaction);
            return ReadTransferRunRows(connection, transaction).GetValueOrDefault(operationId);
        }
    }

    /// <summary>
    /// Returns the channel's latest local run only while this host owns the channel and the run's
    /// epoch, derived from its request and purpose, equals the owner's epoch; a run from an earlier
    /// ownership reads as null.
    /// </summary>
    internal OwnershipTransferRunReceipt? ReadCurrentChannelTransferRun(
        string channelId)
    {
        ValidateChannelId(channelId);
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(create: false);
            using var transaction = connection.BeginTransaction(deferred: true);
            VerifyDatabase(connection, SchemaVersion, transaction);
            if (!ReadOwnershipRows(connection, transaction).Owners.TryGetValue(
                    channelId, out var owner) || owner.OwnerHostId != HostId)
            {
                return null;
            }
            var receipt = ReadLatestLocalTransferRunRows(
                connection, transaction, channelId);
            return receipt is not null &&
                TransferRunOwnership.Epoch(receipt.Request, receipt.Purpose) == owner.Epoch
                    ? receipt
                    : null;
        }
    }

    /// <summary>
    /// Records a new runtime lifetime that continues expectedParent for the same operation. It
    /// returns a receipt with no first frame, Pending release, no failure and the parent's origin.
    /// The parent must still be the exact current leaf and must be neither Unconfirmed nor failed.
    /// A Pending parent is accepted only with previousOutputsVerified, and it is then set to
    /// Confirmed in the same transaction before the successor row is inserted.
    /// </summary>
    internal OwnershipTransferRunReceipt RegisterRecoveredTransferRun(
        OwnershipTransferRunReceipt expectedParent, string runId,
        string lifetimeId, bool previousOutputsVerified)
    {
        ValidateCanonicalId(runId);
        ValidateCanonicalId(lifetimeId);
        var request = expectedParent.Request;
        // A pre-run receipt is not itself runtime lineage. Its unchanged
        // descendant may become the first owner only after it reads this
        // parent's exact immutable database generation and fingerprint.
        ValidateRunOrigin(
            expectedParent.DatabaseGeneration, expectedParent.ConfigurationFingerprint);
        // ValidateRunOrigin passes when both values are null, so this check is what rejects a
        // parent that has no origin.
        if (expectedParent.DatabaseGeneration is null)
        {
            throw new InvalidOperationException(
                "The old run has no recovery origin.");
        }
        var recoveredRun = new OwnershipTransferRunReceipt(
            request, runId, lifetimeId, false, TransferRunRelease.Pending, null,
            expectedParent.DatabaseGeneration, expectedParent.ConfigurationFingerprint,
            expectedParent.RunId, expectedParent.Purpose);
        // Every check below reads durable state inside the write transaction, so a receipt that
        // went stale after the caller read it is still caught.
        WriteTransfer((connection, transaction, owners, transfers) =>
        {
            var described = ReadTransferRunRows(
                connection, transaction).GetValueOrDefault(request.OperationId);
            // The channel's latest local run must belong to this operation; a later logical run on
            // the same channel blocks recovery of this one.
            if (ReadLatestLocalTransferRunRows(connection, transaction, request.ChannelId)
                    ?.Request.OperationId != request.OperationId)
            { throw new InvalidOperationException("A newer logical runtime superseded this recovery operation."); }
            if (ReadTransferRevertRows(connection, transaction).ContainsKey(request.OperationId))
            { throw new InvalidOperationException("The target run was withdrawn and cannot recover."); }
            if (expectedParent.Purpose == PlayoutTransferRunPurpose.ChannelMigration &&
                ReadTargetOperatorStopRows(connection, transaction).ContainsKey(
                    request.OperationId))
            { throw new InvalidOperationException("The operator stopped this target run. Recovery was not registered."); }
            // Record equality with expectedParent rejects any change since the caller read it. The
            // new lifetime must differ from the parent's, which ReadTransferRunRows also requires.
            // The transfer must be in the state its purpose implies, and no transfer may be
            // pending on the channel.
            if (described != expectedParent || described.LifetimeId == lifetimeId ||
                described.Release == TransferRunRelease.Unconfirmed || described.FailureCode is not null ||
                (described.Release == TransferRunRelease.Pending
                 && !previousOutputsVerified)
                 || transfers[request.OperationId].State !=
                     TransferRunOwnership.State(described.Purpose)
                 || transfers.Values.Any(t => t.ChannelId == request.ChannelId &&
                     IsPendingTransfer(t.State)))
            { throw new InvalidOperationException("The current transfer run does not permit recovery."); }
            // The channel must be owned by this host at the epoch the purpose assigns to the
            // request, and the run's own host must also be this host.
            RequireCurrentTransferOwner(request, owners.Owners[request.ChannelId],
                HostId, TransferRunOwnership.Epoch(request, described.Purpose));
            RequireAcceptedSourceRecovery(connection, transaction, described);
            if (HostId != TransferRunOwnership.Host(request, described.Purpose))
            { throw new InvalidOperationException("Only the run's owner recovers its runtime."); }
            using var command = connection.CreateCommand(); command.Transaction = transaction;
            command.Parameters.AddWithValue("$parent", described.RunId);
            // A Pending parent is confirmed in the table that holds it: the successor table when
            // it has a parent, otherwise the migration or source root table chosen by purpose. The
            // chain check in ReadTransferRunRows requires a Confirmed parent, so without this step
            // the inserted row could not be read back.
            if (described.Release == TransferRunRelease.Pending)
            {
                var table = described.ParentRunId is not null ? "channel_transfer_successor" :
                    described.Purpose == PlayoutTransferRunPurpose.ChannelMigration
                        ? "channel_transfer_run" : "source_transfer_run";
                command.CommandText = $"UPDATE {table} SET release_state='Confirmed'" +
                    " WHERE run_id=$parent;";
                // Exactly one row must change; zero means the parent's receipt row is gone.
                if (command.ExecuteNonQuery() != 1)
                { throw new InvalidDataException("The previous runtime receipt is missing."); }
            }
            // $parent, bound above to the parent's run id, is reused as parent_run_id; first_frame
            // 0, Pending and no failure code match recoveredRun.
            command.CommandText =
                "INSERT INTO channel_transfer_successor(operation_id,run_id,parent_run_id,lifetime_id,database_generation,\n" +
                "    configuration_fingerprint,first_frame,release_state,failure_code)\n" +
                "VALUES($operation,$run,$parent,$lifetime,$generation,$configuration,0,'Pending',NULL);";
            command.Parameters.AddWithValue("$operation", request.OperationId);
            command.Parameters.AddWithValue("$run", runId);
            command.Parameters.AddWithValue("$lifetime", lifetimeId);
            command.Parameters.AddWithValue(
                "$generation", described.DatabaseGeneration);
            command.Parameters.AddWithValue(
                "$configuration", described.ConfigurationFingerprint);
            // The transfer is returned as it was read; only the run tables change.
            command.ExecuteNonQuery(); return transfers[request.OperationId];
        });
        return recoveredRun;
    }

    /// <summary>
    /// Builds the current run of each operation from the root receipts of ReadRootTransferRunRows,
    /// overlaid with origin rows and followed through successor rows to the newest leaf. Below
    /// version 6 there are no origin or successor tables, so the roots are returned as they are.
    /// Malformed values, unknown operations, duplicates, branches, breaks in the chain and cycles
    /// throw instead of yielding a partial history.
    /// </summary>
    private Dictionary<string, OwnershipTransferRunReceipt> ReadTransferRunRows(
        SqliteConnection connection, SqliteTransaction transaction)
    {
        var rows = ReadRootTransferRunRows(connection, transaction);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA user_version;";
        if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) < 6) { return rows; }
        // The stored CREATE TABLE text must equal the upgrade's constants exactly, so an altered
        // table stops every read.
        foreach (var schema in new[] { ("channel_transfer_run_origin", RunOriginSql),
                 ("channel_transfer_successor", SuccessorSql) })
        {
            command.CommandText = "SELECT sql FROM sqlite_schema WHERE type='table'" +
                " AND name=$table;";
            command.Parameters.Clear(); command.Parameters.AddWithValue("$table", schema.Item1);
            if (command.ExecuteScalar() is not string sql || sql != schema.Item2)
            { throw new InvalidDataException("The recovery run schema is missing or changed."); }
        }
        command.Parameters.Clear();
        // Origins and successors refer to runs, so the roots are re-keyed by run id; successors
        // are added later, so any run in the history can be found by id.
        var roots = rows.Values.ToDictionary(r => r.RunId, StringComparer.Ordinal);
        command.CommandText = "SELECT run_id,database_generation,configuration_fingerprint" +
            " FROM channel_transfer_run_origin;";
        using (var origins = command.ExecuteReader())
        {
            while (origins.Read())
            {
                var runId = ReadText(origins, 0);
                var generation = ReadText(origins, 1);
                var fingerprint = ReadText(origins, 2);
                ValidateRunOrigin(generation, fingerprint);
                if (!roots.TryGetValue(runId, out var previousRoot))
                { throw new InvalidDataException("The recovery origin has no root run."); }
                // The record is replaced by a copy that carries the origin; all other root fields
                // stay as read.
                roots[runId] = previousRoot with
                {
                    DatabaseGeneration = generation,
                    ConfigurationFingerprint = fingerprint
                };
            }
        }
        // A migration root may lack an origin, but a root of any other purpose must have one after
        // the overlay.
        if (roots.Values.Any(r => r.Purpose != PlayoutTransferRunPurpose.ChannelMigration &&
            r.DatabaseGeneration is null))
        { throw new InvalidDataException("A source resume root is missing its durable origin."); }
        var parents = new Dictionary<string, OwnershipTransferRunReceipt>(
            StringComparer.Ordinal);
        command.CommandText = "SELECT operation_id,run_id,parent_run_id,lifetime_id,database_generation," +
            "configuration_fingerprint,first_frame,release_state,failure_code FROM channel_transfer_successor;";
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var operationId = ReadText(reader, 0);
                var runId = ReadText(reader, 1);
                var parentRunId = ReadText(reader, 2);
                var lifetimeId = ReadText(reader, 3);
                var generation = ReadText(reader, 4);
                var fingerprint = ReadText(reader, 5);
                ValidateCanonicalId(operationId); ValidateCanonicalId(runId);
                ValidateCanonicalId(parentRunId); ValidateCanonicalId(lifetimeId);
                ValidateRunOrigin(generation, fingerprint);
                var failureCode = reader.IsDBNull(8) ? null : ReadText(reader, 8);
                ValidateRunFailureCode(failureCode);
                // first_frame must be stored as integer 0 or 1. release_state must be the exact
                // name of a defined TransferRunRelease member; the ToString comparison rejects
                // numeric or padded text that Enum.TryParse would accept.
                if (!rows.TryGetValue(operationId, out var request) ||
                    reader.GetFieldType(6) != typeof(long) ||
                    reader.GetInt64(6) is not 0 and not 1 ||
                    !Enum.TryParse<TransferRunRelease>(
                        ReadText(reader, 7), out var release) ||
                    !Enum.IsDefined(release) ||
                    release.ToString() != reader.GetString(7))
                { throw new InvalidDataException(
                    "The successor run receipt has an invalid operation or state."); }
                // The successor takes the root's request and purpose; a first_frame of 1 becomes
                // true.
                var receipt = new OwnershipTransferRunReceipt(request.Request, runId,
                    lifetimeId, reader.GetInt64(6) == 1, release, failureCode,
                    generation, fingerprint, parentRunId, request.Purpose);
                // Run ids must be unique across roots and successors, and a parent may have at
                // most one child, so each operation's history is one line.
                if (!roots.TryAdd(runId, receipt) ||
                    !parents.TryAdd(parentRunId, receipt))
                { throw new InvalidDataException("The recovery history has duplicate runs or branches."); }
            }
        }
        // Each successor must follow a Confirmed, unfailed parent for the same request, with the
        // same origin and a different lifetime, which are the rows RegisterRecoveredTransferRun
        // writes.
        foreach (var successor in roots.Values.Where(r => r.ParentRunId is not null))
        {
            if (!roots.TryGetValue(
                    successor.ParentRunId!, out var parent) ||
                parent.Request != successor.Request ||
                parent.Release != TransferRunRelease.Confirmed ||
                parent.FailureCode is not null ||
                parent.DatabaseGeneration != successor.DatabaseGeneration ||
                parent.ConfigurationFingerprint != successor.ConfigurationFingerprint ||
                parent.LifetimeId == successor.LifetimeId)
            { throw new InvalidDataException(
                "The successor run does not follow its exact released parent."); }
            // Walks from the parent toward its root with the successor already marked as seen. For
            // S2 with parent S1 and root R it adds S2, S1 and R, then stops at R's null parent. A
            // repeated id is a cycle, and a missing ancestor is refused.
            var seen = new HashSet<string>(StringComparer.Ordinal)
                { successor.RunId };
            for (var cursor = parent; ; cursor = roots[cursor.ParentRunId!])
            {
                if (!seen.Add(cursor.RunId)) { throw new InvalidDataException(
                    "The recovery history contains a cycle."); }
                if (cursor.ParentRunId is null) { break; }
                if (!roots.ContainsKey(cursor.ParentRunId))
                { throw new InvalidDataException(
                    "The recovery parent is missing."); }
            }
        }
        // For each root the parents map is followed child by child; root R with successors S1
        // (parent R) and S2 (parent S1) resolves to S2 under R's operation id.
        var leaves = new Dictionary<string, OwnershipTransferRunReceipt>(
            StringComparer.Ordinal);
        foreach (var root in rows.Values)
        {
            var leaf = roots[root.RunId];
            while (parents.TryGetValue(leaf.RunId, out var child))
            { leaf = child; }
            leaves.Add(root.Request.OperationId, leaf);
        }
        return leaves;
    }

    /// <summary>
    /// Both values null means no recorded origin and passes. Otherwise the generation must be a
    /// non-empty GUID in the lowercase 32-digit form Guid.ToString("N") produces, and the
    /// fingerprint must be 64 lowercase hex characters, so a single null or uppercase digits fail.
    /// </summary>
    private static void ValidateRunOrigin(
        string? generation, string? fingerprint)
    {
        if (generation is null && fingerprint is null) { return; }
        if (!Guid.TryParseExact(generation, "N", out var uuid) ||
            uuid == Guid.Empty || generation != uuid.ToString("N") ||
            fingerprint is null || fingerprint.Length != 64 ||
            fingerprint.Any(c => c is not ((>= '0' and <= '9') or
             (>= 'a' and <= 'f'))))
        { throw new InvalidDataException(
            "The transfer run database history or configuration fingerprint" +
            " is invalid."); }
    }

    /// <summary>
    /// Applies the version 6 to 7 upgrade in the same way as the recovery upgrade, adding only the
    /// revert-intent table. Versions 7 through 12 are only verified, and a revert or source-resume
    /// marker present at version 6 stops it.
    /// </summary>
    private void UpgradeTransferRevertSchema()
    {
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(create: false);
            using var transaction = connection.BeginTransaction(deferred: false);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "PRAGMA user_version;";
            var version = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            if (version is 7 or 8 or 9 or 10 or 11 or 12)
            {
                VerifyDatabase(connection, version, transaction);
                return;
            }
            if (version != 6)
            {
                throw new InvalidDataException(
                    "The transfer revert schema cannot be upgraded.");
            }

            VerifyDatabase(connection, 6, transaction);
            _ = ReadFailureRows(connection, transaction);
            _ = ReadMarkers();
            if (Path.Exists(Path.Combine(
                    _fenceDirectory, TransferRevertSchemaMarkerName)) ||
                Path.Exists(Path.Combine(
                    _fenceDirectory, SourceResumeSchemaMarkerName)))
            {
                throw new InvalidDataException(
                    "An interrupted transfer revert upgrade was not repeated.");
            }
            // The version 6 objects exist by now, so only names created by this and later upgrades
            // must be absent.
            command.CommandText =
                "SELECT count(*) FROM sqlite_schema WHERE name IN " +
                "('channel_transfer_revert_intent','source_transfer_run'," +
                "'local_transfer_run_order','local_run_channel_sequence');";
            if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
            {
                throw new InvalidDataException(
                    "A partial transfer revert schema was not overwritten.");
            }

            // Same marker layout as version 6; for host id h1 the text is "7\nh1\n".
            WriteNewFlushed(Path.Combine(_fenceDirectory,
                TransferRevertSchemaMarkerName), Encoding.UTF8.GetBytes(
                    $"7\n{HostId}\n"));
            // STRICT makes SQLite enforce the TEXT column types, and the primary key allows one
            // intent per operation.
            command.CommandText =
                "CREATE TABLE channel_transfer_revert_intent (\n" +
                "    operation_id TEXT NOT NULL PRIMARY KEY,\n" +
                "    run_id TEXT NOT NULL,\n" +
                "    lifetime_id TEXT NOT NULL,\n" +
                "    created_at TEXT NOT NULL) STRICT; " +
                "PRAGMA user_version=7;";
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    /// <summary>
    /// The same exact-content check as the recovery marker, for version 7.
    /// </summary>
    private void VerifyTransferRevertSchemaMarker()
    {
        var content = new UTF8Encoding(false, true).GetString(ReadSmallFile(Path.Combine(
            _fenceDirectory, TransferRevertSchemaMarkerName)));
        if (content != $"7\n{HostId}\n")
        {
            throw new InvalidDataException(
                "The transfer revert marker is missing, foreign or invalid.");
        }
    }

    /// <summary>
    /// Durably records that the target host withdraws a committed transfer's current run, or
    /// returns the intent already stored, so repeated calls yield the same intent and timestamp.
    /// </summary>
    internal OwnershipTransferRevertIntent BeginTransferRevert(
        OwnershipTransferRunReceipt expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ValidateTransferRequest(expected.Request);
        ValidateCanonicalId(expected.RunId);
        ValidateCanonicalId(expected.LifetimeId);
        OwnershipTransferRevertIntent? result = null;
        WriteTransfer((connection, transaction, owners, transfers) =>
        {
            var request = expected.Request;
            // A later target restart may durably supersede this run; the
            // revert can proceed only if this exact leaf is still current.
            if (HostId != request.TargetHostId || !transfers.TryGetValue(
                    request.OperationId, out var transfer) ||
                transfer.Request != request ||
                transfer.State != OwnershipTransferState.Committed ||
                transfers.Values.Any(t => t.ChannelId == request.ChannelId &&
                    t.Request.OperationId != request.OperationId &&
                    IsPendingTransfer(t.State)))
            {
                throw new InvalidOperationException(
                    "This target operation no longer permits withdrawal.");
            }
            // The target must hold the channel at ExpectedEpoch + 1, one past the epoch the
            // request expected.
            RequireCurrentTransferOwner(
                request, owners.Owners[request.ChannelId], HostId,
                request.ExpectedEpoch + 1);
            var runs = ReadTransferRunRows(connection, transaction);
            var intents = ReadTransferRevertRows(connection, transaction);
            var current = runs.GetValueOrDefault(request.OperationId);
            var existing = intents.GetValueOrDefault(request.OperationId);
            // Without a stored intent the current leaf must equal expected in every field. Once an
            // intent exists, only request, run id and lifetime are compared, so a retry still
            // succeeds after a release change other than Unconfirmed.
            if (current?.Request != request || current.RunId != expected.RunId ||
                current.LifetimeId != expected.LifetimeId ||
                current.Release == TransferRunRelease.Unconfirmed ||
                (existing is null && current != expected))
            { throw new InvalidOperationException(
                "The exact current target run is required for withdrawal."); }
            // A repeated call returns the stored intent with its original CreatedAt and writes
            // nothing.
            if (existing is not null)
            {
                result = existing;
                return transfer;
            }
            result = new OwnershipTransferRevertIntent(request, current.RunId,
                current.LifetimeId, DateTimeOffset.UtcNow);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO channel_transfer_revert_intent" +
                "(operation_id,run_id,lifetime_id,created_at) VALUES" +
                "($operation,$run,$lifetime,$at);";
            command.Parameters.AddWithValue("$operation", request.OperationId);
            command.Parameters.AddWithValue("$run", current.RunId);
            command.Parameters.AddWithValue("$lifetime", current.LifetimeId);
            // The round-trip "O" format stores the full timestamp and offset as text.
            command.Parameters.AddWithValue("$at", result.CreatedAt.ToString(
                "O", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
            return transfer;
        });
        // The callback sets result on both of its successful paths.
        return result!;
    }

    /// <summary>
    /// Reads an operation's revert intent without writing. An intent stored under the same
    /// operation id with a different request throws instead of being returned.
    /// </summary>
    internal OwnershipTransferRevertIntent? ReadTransferRevertIntent(
        OwnershipTransferRequest request)
    {
        ValidateTransferRequest(request);
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(create: false);
            using var transaction = connection.BeginTransaction(deferred: true);
            VerifyDatabase(connection, SchemaVersion, transaction);
            var intent = ReadTransferRevertRows(connection, transaction)
                .GetValueOrDefault(request.OperationId);
            if (intent is not null && intent.Request != request)
            { throw new InvalidOperationException(
                "The withdrawal has another immutable payload."); }
            return intent;
        }
    }
}
