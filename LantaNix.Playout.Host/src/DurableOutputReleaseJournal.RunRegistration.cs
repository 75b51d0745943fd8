/*
 * Keeps channel ownership-transfer state and the runs that follow a transfer in SQLite, with
 * schema upgrades and row checks. UpgradeTransferSchema (version 3 to 4) and
 * UpgradeTransferRunSchema (4 to 5) first write a flushed marker file holding the version and host
 * id, then create tables and bump user_version in one transaction; the Verify*Marker methods later
 * demand that exact text. ReserveTransfer inserts a Reserved row, ReleaseTransfer moves it to
 * Released on the source, and the commit methods go through CommitTransferCore, optionally with a
 * run registration. ObserveTransferRunFrame and CompleteTransferRun then update that run until its
 * release is final. The readers compare stored table SQL and every row field, throwing
 * InvalidDataException on any mismatch.
 */
using System.Globalization;
using System.Text;
using LantaNix.Playout.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Host;

internal sealed partial class DurableOutputReleaseJournal
{
    /// <summary>
    /// Returns the withdrawal intents keyed by operation id, using ordinal comparison. Each row
    /// must name a transfer aimed at this host that is Committed or Reverted, and the run and
    /// lifetime ids must equal the run recorded for that operation. A duplicate operation id makes
    /// result.Add throw.
    /// </summary>
    private Dictionary<string, OwnershipTransferRevertIntent> ReadTransferRevertRows(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "PRAGMA user_version;";
            // Databases below user_version 7 yield an empty map instead of querying a table that
            // the version check treats as absent.
            if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) < 7)
                return new Dictionary<string, OwnershipTransferRevertIntent>(
                    StringComparer.Ordinal);
            // The stored CREATE text must equal TransferRevertSql exactly; a missing table gives
            // null, which also fails the comparison and throws.
            command.CommandText = "SELECT sql FROM sqlite_schema WHERE type='table' AND name='channel_transfer_revert_intent';";
            if (command.ExecuteScalar() as string !=
                TransferRevertSql)
                throw new InvalidDataException("The withdrawal schema is missing or changed.");

            var transfers = ReadTransferRows(connection, transaction);
            var runs = ReadTransferRunRows(connection, transaction);
            var owners = ReadOwnershipRows(connection, transaction).Owners;
            var result = new Dictionary<string, OwnershipTransferRevertIntent>(
                StringComparer.Ordinal);
            command.CommandText = "SELECT operation_id,run_id,lifetime_id,created_at FROM channel_transfer_revert_intent;";
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var operation = ReadText(reader, 0);
                    var runId = ReadText(reader, 1);
                    var lifetimeId = ReadText(reader, 2);
                    ValidateCanonicalId(operation);
                    ValidateCanonicalId(runId);
                    ValidateCanonicalId(lifetimeId);
                    // Only Committed transfers get the owner check, because && binds tighter than
                    // ||. Example: a Committed transfer with ExpectedEpoch 3 needs the channel
                    // owned by this host at epoch 4, which the commit produced. A Reverted
                    // transfer skips this check, since ownership may have moved back.
                    if (!DateTimeOffset.TryParseExact(ReadText(reader, 3),
                            "O",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind,
                            out var createdAt) ||
                        !transfers.TryGetValue(operation, out var transfer) ||
                        transfer.Request.TargetHostId != HostId ||
                        transfer.State is not
                            (OwnershipTransferState.Committed or
                                OwnershipTransferState.Reverted) ||
                        !runs.TryGetValue(operation, out var run) ||
                        run.RunId != runId || run.LifetimeId != lifetimeId ||
                        transfer.State == OwnershipTransferState.Committed &&
                        (!owners.TryGetValue(transfer.ChannelId,
                                out var owner) || owner.OwnerHostId != HostId ||
                            owner.Epoch !=
                                transfer.Request.ExpectedEpoch + 1))
                        throw new InvalidDataException(
                            "The withdrawal intent does not match its exact target run and operation.");
                    result.Add(operation,
                        new OwnershipTransferRevertIntent(transfer.Request,
                            runId,
                            lifetimeId,
                            createdAt));
                }

            return result;
        }
    }

    /// <summary>
    /// Only version 4 is upgraded. Versions 5 through 12 are verified and left unchanged, and any
    /// other version throws. The marker file is written before the transaction commits. If the
    /// process stops between the two, the next run still sees version 4 with the marker present and
    /// throws rather than repeating the upgrade.
    /// </summary>
    private void UpgradeTransferRunSchema()
    {
        lock (_gate)
        {
            VerifyComponents();
            using (var connection = OpenConnection(false))
            using (var transaction = connection.BeginTransaction())
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "PRAGMA user_version;";
                var version = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                // The early return disposes the transaction without committing, so verification
                // here changes nothing.
                if (version is >= 5 and <= 12)
                {
                    VerifyDatabase(connection, version, transaction);
                    return;
                }
                if (version != 4)
                    throw new InvalidDataException("The transfer run schema cannot be upgraded.");

                VerifyDatabase(connection, 4, transaction);
                var _ = ReadFailureRows(connection, transaction);
                ReadMarkers();
                // Any marker from this or a later upgrade means a previous attempt got partway, so
                // the upgrade is refused.
                if (Path.Exists(Path.Combine(_fenceDirectory,
                        TransferRunSchemaMarkerName)) ||
                    Path.Exists(Path.Combine(_fenceDirectory,
                        TransferRecoverySchemaMarkerName)) ||
                    Path.Exists(Path.Combine(_fenceDirectory,
                        TransferRevertSchemaMarkerName)) ||
                    Path.Exists(Path.Combine(_fenceDirectory,
                        SourceResumeSchemaMarkerName)))
                    throw new InvalidDataException(
                        "An interrupted transfer run upgrade was not repeated.");
                // Counts tables and indexes that only later versions create; a nonzero count means
                // leftovers the CREATE statements would collide with.
                command.CommandText = "SELECT count(*) FROM sqlite_schema WHERE name IN ('channel_transfer_run','channel_transfer_run_origin','channel_transfer_successor','channel_transfer_revert_intent','source_transfer_run','local_transfer_run_order','local_run_channel_sequence');";
                if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                    throw new InvalidDataException("A partial transfer run schema was not overwritten.");
                // Marker content is the target version and host id on separate lines, for example
                // "5\nh1\n" for host h1; VerifyTransferRunSchemaMarker compares against exactly
                // this.
                WriteNewFlushed(Path.Combine(_fenceDirectory,
                        TransferRunSchemaMarkerName),
                    Encoding.UTF8.GetBytes("5\n" + HostId + "\n"));
                // Table creation and the user_version change run in the same transaction, so they
                // commit together or not at all.
                command.CommandText = TransferRunTableSql +
                    "; PRAGMA user_version = 5;";
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }
    }

    /// <summary>
    /// The strict decoder throws on invalid UTF-8 bytes. A marker written by another host differs
    /// in the host-id line and is rejected.
    /// </summary>
    private void VerifyTransferRunSchemaMarker()
    {
        if (new UTF8Encoding(false, true).GetString(ReadSmallFile(Path.Combine(_fenceDirectory,
                TransferRunSchemaMarkerName))) != "5\n" + HostId + "\n")
            throw new InvalidDataException("The transfer run schema marker is missing, foreign or invalid.");
    }

    /// <summary>
    /// Commits the transfer and records the run the target host starts for it, as a PlannedInbound
    /// registration. The ids and run origin are validated before any write. A source or third host
    /// calling this gets InvalidOperationException.
    /// </summary>
    internal void CommitTransferAndRegisterRun(
        OwnershipTransferRequest request,
        ChannelOwnershipTransfer sourceRelease,
        string runId,
        string lifetimeId,
        string? databaseGeneration = null,
        string? configurationFingerprint = null)
    {
        ValidateCanonicalId(runId);
        ValidateCanonicalId(lifetimeId);
        ValidateRunOrigin(databaseGeneration, configurationFingerprint);
        if (HostId != request.TargetHostId)
            throw new InvalidOperationException("Only the target registers the transfer run.");
        CommitTransferCore(request,
            sourceRelease,
            new TransferRunRegistration(runId, lifetimeId, databaseGeneration, configurationFingerprint, PlayoutTransferRunPurpose.PlannedInbound));
    }

    /// <summary>
    /// Writes a new run row inside the commit transaction. It is refused unless the latest local
    /// run on the channel has Confirmed release, so a new run never overlaps a runtime whose output
    /// release is unknown. Example: a predecessor still Pending or Unconfirmed blocks registration.
    /// A channel with no earlier run passes.
    /// </summary>
    private void InsertRunRegistration(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OwnershipTransferRequest request,
        TransferRunRegistration registration)
    {
        var predecessor = ReadLatestLocalTransferRunRows(connection,
            transaction,
            request.ChannelId);
        if (predecessor is not null && predecessor.Release != TransferRunRelease.Confirmed)
            throw new InvalidOperationException("The previous local runtime has not confirmed release; a new root was not registered.");
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // PlannedInbound runs go to channel_transfer_run, which has no purpose column. All other
        // purposes go to source_transfer_run with the purpose stored as its enum name. Both start
        // at first_frame 0 and Pending.
        command.CommandText = registration.Purpose == PlayoutTransferRunPurpose.PlannedInbound
            ? "INSERT INTO channel_transfer_run(operation_id, run_id, lifetime_id, first_frame, release_state, failure_code)\n" +
              "VALUES($operation, $run, $lifetime, 0, 'Pending', NULL);"
            : "INSERT INTO source_transfer_run(operation_id,run_id,lifetime_id,purpose,first_frame,release_state,failure_code)\n" +
              "VALUES($operation,$run,$lifetime,$purpose,0,'Pending',NULL);";
        command.Parameters.AddWithValue("$operation", request.OperationId);
        command.Parameters.AddWithValue("$run", registration.RunId);
        command.Parameters.AddWithValue("$lifetime", registration.LifetimeId);
        if (registration.Purpose != PlayoutTransferRunPurpose.PlannedInbound)
            command.Parameters.AddWithValue("$purpose", registration.Purpose.ToString());
        command.ExecuteNonQuery();
        // The command and its parameters are reused: the origin insert depends on the $run
        // parameter already bound for the run insert.
        if (registration.DatabaseGeneration is not null)
        {
            command.CommandText = "INSERT INTO channel_transfer_run_origin(run_id,database_generation,configuration_fingerprint) VALUES($run,$generation,$configuration);";
            command.Parameters.AddWithValue("$generation", registration.DatabaseGeneration);
            command.Parameters.AddWithValue("$configuration", registration.ConfigurationFingerprint);
            command.ExecuteNonQuery();
        }
        // Also records this run in the host's local per-channel order.
        // ReadLatestLocalTransferRunRows depends on that order when it finds the predecessor for
        // the next registration.
        AppendLocalRunOrder(connection, transaction, request, registration.RunId);
    }

    /// <summary>
    /// Used when a commit is repeated: the stored run must match the new registration field by
    /// field. If no run row exists, existing?.Request is null, which differs from request, so it
    /// throws too.
    /// </summary>
    private void RequireExistingRunRegistration(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OwnershipTransferRequest request,
        TransferRunRegistration registration)
    {
        var existing = ReadTransferRunRows(connection, transaction)
            .GetValueOrDefault(request.OperationId);
        if (existing?.Request != request || existing.RunId != registration.RunId ||
            existing.LifetimeId != registration.LifetimeId ||
            existing.DatabaseGeneration != registration.DatabaseGeneration ||
            existing.ConfigurationFingerprint != registration.ConfigurationFingerprint ||
            existing.Purpose != registration.Purpose)
            throw new InvalidOperationException("The committed transfer has no matching retained run registration.");
    }

    internal void ObserveTransferRunFrame(
        OwnershipTransferRequest request,
        string runId,
        string lifetimeId)
    {
        // Marks that the run produced a frame and leaves the release state as it is.
        UpdateTransferRun(request,
            runId,
            lifetimeId,
            true,
            null,
            null);
    }

    internal void CompleteTransferRun(
        OwnershipTransferRequest request,
        string runId,
        string lifetimeId,
        bool releaseConfirmed,
        string? failureCode)
    {
        // Records the final release outcome. After this, only an identical repeat of the same
        // completion is accepted.
        UpdateTransferRun(request,
            runId,
            lifetimeId,
            false,
            releaseConfirmed
                ? TransferRunRelease.Confirmed
                : TransferRunRelease.Unconfirmed,
            failureCode);
    }

    /// <summary>
    /// Applies a first-frame or completion update to the run registered for a committed operation,
    /// inside WriteTransfer. The stored payload, run id and lifetime id must all match. A run whose
    /// release is no longer Pending is frozen.
    /// </summary>
    private void UpdateTransferRun(
        OwnershipTransferRequest request,
        string runId,
        string lifetimeId,
        bool firstFrame,
        TransferRunRelease? release,
        string? failureCode)
    {
        ValidateCanonicalId(runId);
        ValidateCanonicalId(lifetimeId);
        ValidateRunFailureCode(failureCode);
        WriteTransfer((connection, transaction, _, transfers) =>
        {
            if (!transfers.TryGetValue(request.OperationId,
                    out var committed))
                throw new InvalidOperationException(
                    "The transfer run has no committed operation.");
            RequireTransferPayload(committed.Request, request);
            var run = ReadTransferRunRows(connection, transaction)
                .GetValueOrDefault(request.OperationId);
            if (run is null || run.RunId != runId || run.LifetimeId != lifetimeId)
                throw new InvalidOperationException(
                    "A different run or host lifetime owns this observation.");
            // The non-short-circuit | still evaluates firstFrame. Example: a stored Confirmed run
            // accepts CompleteTransferRun(true) with the same failure code and returns unchanged.
            // A later ObserveTransferRunFrame passes release null, which differs from Confirmed,
            // so it throws.
            if (run.Release != TransferRunRelease.Pending &&
                ((run.Release != release) | firstFrame ||
                    failureCode != run.FailureCode))
                throw new InvalidOperationException(
                    "A completed transfer run receipt cannot be changed.");
            if (run.Release != TransferRunRelease.Pending)
                return committed;
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Successor runs, which carry a parent run id, live in their own table. Root runs are
            // split by purpose, matching where InsertRunRegistration wrote them.
            var table = run.ParentRunId is not null
                ? "channel_transfer_successor"
                : run.Purpose == PlayoutTransferRunPurpose.PlannedInbound
                    ? "channel_transfer_run"
                    : "source_transfer_run";
            command.CommandText = $"UPDATE {table} " +
                "SET first_frame=$frame, release_state=$release, failure_code=$failure " +
                "WHERE operation_id=$operation AND run_id=$run;";
            // first_frame is sticky: once 1 it stays 1, even for a completion that passes false.
            command.Parameters.AddWithValue("$frame",
                run.FirstFrameObserved || firstFrame ? 1 : 0);
            // A frame observation passes no release, so the row keeps Pending.
            command.Parameters.AddWithValue("$release",
                (release ?? run.Release).ToString());
            // An already stored failure code wins over a new one, and null becomes SQL NULL.
            command.Parameters.AddWithValue("$failure",
                run.FailureCode ?? failureCode ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$operation", request.OperationId);
            command.Parameters.AddWithValue("$run", runId);
            command.ExecuteNonQuery();
            return committed;
        });
    }

    /// <summary>
    /// Returns root run receipts keyed by operation id. Rows come from channel_transfer_run here
    /// and from the source-resume table via ReadSourceResumeRoots. The runIds set is shared with
    /// that call, so a run id repeated anywhere across both tables is rejected.
    /// </summary>
    private Dictionary<string, OwnershipTransferRunReceipt> ReadRootTransferRunRows(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        var result = new Dictionary<string, OwnershipTransferRunReceipt>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT sql FROM sqlite_schema WHERE type = 'table' AND name = 'channel_transfer_run';";
            if (command.ExecuteScalar() as string != TransferRunTableSql)
                throw new InvalidDataException("The transfer run receipt schema is missing or changed.");
            var transfers = ReadTransferRows(connection, transaction);
            command.CommandText = "SELECT operation_id, run_id, lifetime_id, first_frame, release_state, failure_code FROM channel_transfer_run;";
            using var reader = command.ExecuteReader();
            var runIds = new HashSet<string>(StringComparer.Ordinal);
            while (reader.Read())
            {
                var operation = ReadText(reader, 0);
                var runId = ReadText(reader, 1);
                var lifetimeId = ReadText(reader, 2);
                ValidateCanonicalId(operation);
                ValidateCanonicalId(runId);
                ValidateCanonicalId(lifetimeId);
                // first_frame must be stored as an integer 0 or 1. The release text must be a
                // defined enum name spelled exactly: "1" parses and is defined, but its ToString
                // is the name, not "1", so it is rejected. The operation must be a Committed or
                // Reverted transfer aimed at this host.
                if (reader.GetFieldType(3) != typeof(long) ||
                    reader.GetInt64(3) is not (0 or 1) ||
                    !Enum.TryParse<TransferRunRelease>(ReadText(reader, 4), out var release) ||
                    !Enum.IsDefined(release) || release.ToString() != reader.GetString(4) ||
                    !transfers.TryGetValue(operation, out var committed) ||
                    committed.Request.TargetHostId != HostId ||
                    committed.State is not (OwnershipTransferState.Committed or OwnershipTransferState.Reverted) ||
                    !runIds.Add(runId))
                    throw new InvalidDataException("A transfer run receipt has an invalid identity, state or operation.");
                var failureCode = reader.IsDBNull(5) ? null : ReadText(reader, 5);
                ValidateRunFailureCode(failureCode);
                result.Add(operation, new OwnershipTransferRunReceipt(
                    committed.Request,
                    runId,
                    lifetimeId,
                    reader.GetInt64(3) == 1,
                    release,
                    failureCode));
            }
            // The reader is disposed explicitly here. Otherwise the using declaration would hold
            // it open until the block ends, while the next call runs more commands on the same
            // connection and transaction.
            reader.Dispose();
            ReadSourceResumeRoots(connection, transaction, result, runIds);
            return result;
        }
    }

    /// <summary>
    /// Null means no failure. Otherwise the code needs 1 to 256 characters, each an ASCII letter, a
    /// digit, '-', '.' or '_'. Example: "decoder.timeout-2" passes, while "bad code" fails on the
    /// space.
    /// </summary>
    private static void ValidateRunFailureCode(string? code)
    {
        if (code is not null &&
            (code.Length is < 1 or > 256 || code.Any(c =>
                !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_')))
            throw new InvalidDataException("The transfer run failure code is invalid.");
    }

    /// <summary>
    /// Upgrades version 3 to 4 in the same marker-first order as UpgradeTransferRunSchema. Versions
    /// 4 through 12 are only verified. A marker from any transfer upgrade, including later ones,
    /// means an interrupted or rolled-back upgrade and throws.
    /// </summary>
    private void UpgradeTransferSchema()
    {
        lock (_gate)
        {
            VerifyComponents();
            using (var connection = OpenConnection(false))
            using (var transaction = connection.BeginTransaction())
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "PRAGMA user_version;";
                var version = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (version is >= 4 and <= 12)
                {
                    VerifyDatabase(connection, version, transaction);
                    return;
                }
                if (version != 3)
                    throw new InvalidDataException("The ownership transfer schema cannot be upgraded.");

                VerifyDatabase(connection, version, transaction);
                var _ = ReadFailureRows(connection, transaction);
                ReadMarkers();
                if (Path.Exists(Path.Combine(_fenceDirectory, TransferSchemaMarkerName)) ||
                    Path.Exists(Path.Combine(_fenceDirectory, TransferRunSchemaMarkerName)) ||
                    Path.Exists(Path.Combine(_fenceDirectory,
                        TransferRecoverySchemaMarkerName)) ||
                    Path.Exists(Path.Combine(_fenceDirectory,
                        TransferRevertSchemaMarkerName)) ||
                    Path.Exists(Path.Combine(_fenceDirectory,
                        SourceResumeSchemaMarkerName)))
                    throw new InvalidDataException("A transfer upgrade was interrupted or downgraded. It was not repeated.");
                command.CommandText = "SELECT count(*) FROM sqlite_schema WHERE name IN ('channel_ownership_transfer', 'one_pending_transfer_per_channel', 'channel_transfer_run', 'channel_transfer_run_origin', 'channel_transfer_successor','channel_transfer_revert_intent','source_transfer_run','local_transfer_run_order','local_run_channel_sequence');";
                if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                    throw new InvalidDataException("An incomplete transfer schema was not overwritten.");

                WriteNewFlushed(Path.Combine(_fenceDirectory, TransferSchemaMarkerName),
                    Encoding.UTF8.GetBytes("4\n" + HostId + "\n"));
                // STRICT enforces the declared column types. The partial unique index allows at
                // most one Reserved or Released transfer per channel, so a second pending
                // reservation fails in the database as well as in ReserveTransferCore.
                command.CommandText = "CREATE TABLE channel_ownership_transfer (\n" +
                    "    operation_id TEXT NOT NULL PRIMARY KEY,\n" +
                    "    channel_id TEXT NOT NULL,\n" +
                    "    source_host_id TEXT NOT NULL,\n" +
                    "    target_host_id TEXT NOT NULL,\n" +
                    "    expected_epoch INTEGER NOT NULL CHECK(expected_epoch >= 1),\n" +
                    "    state TEXT NOT NULL CHECK(state IN ('Reserved', 'Released', 'Committed', 'Aborted', 'Reverted')),\n" +
                    "    created_at TEXT NOT NULL) STRICT;" +
                    "CREATE UNIQUE INDEX one_pending_transfer_per_channel ON channel_ownership_transfer(channel_id) WHERE state IN ('Reserved', 'Released'); " +
                    "PRAGMA user_version = 4;";
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }
    }

    /// <summary>
    /// Expects exactly "4\n" followed by this host id and "\n", in strict UTF-8.
    /// </summary>
    private void VerifyTransferSchemaMarker()
    {
        if (new UTF8Encoding(false, true).GetString(ReadSmallFile(Path.Combine(_fenceDirectory,
                TransferSchemaMarkerName))) != "4\n" + HostId + "\n")
            throw new InvalidDataException("The transfer schema marker is missing, foreign or invalid.");
    }

    internal ChannelOwnershipTransfer ReserveTransfer(OwnershipTransferRequest request)
    {
        return ReserveTransferCore(request, null);
    }

    /// <summary>
    /// Repeating a known operation id returns the stored transfer, once its payload, and any
    /// accepted command, match the earlier call. Otherwise a Reserved row is inserted only if the
    /// channel is free of unfinished work.
    /// </summary>
    private ChannelOwnershipTransfer ReserveTransferCore(
        OwnershipTransferRequest request,
        TransferCommandRegistration? acceptedCommand)
    {
        ValidateTransferRequest(request);
        return WriteTransfer((connection, transaction, rows, transfers) =>
        {
            if (transfers.TryGetValue(request.OperationId, out var current))
            {
                RequireTransferPayload(current.Request, request);
                if (acceptedCommand is not null)
                    RequireExistingTransferCommand(connection,
                        transaction,
                        request,
                        acceptedCommand);
                return current;
            }

            // Operation ids must not clash with binding ids, nor with pending binding intents.
            if (rows.Bindings.ContainsKey(request.OperationId) ||
                ReadBindingIntentRows(connection, transaction, rows).ContainsKey(request.OperationId))
                throw new InvalidOperationException("The operation ID already belongs to a binding.");
            // Owner, epoch and peer must match the request from this host's view. Example: for
            // source A and target B, host A needs PeerHostId B and host B needs PeerHostId A. No
            // pending transfer, pending transfer command, unresolved Committed withdrawal intent,
            // or pending binding intent may exist for the channel.
            if (!rows.Owners.TryGetValue(request.ChannelId, out var owner) ||
                owner.OwnerHostId != request.SourceHostId ||
                owner.Epoch != request.ExpectedEpoch ||
                owner.PeerHostId != (HostId == request.SourceHostId
                    ? request.TargetHostId
                    : request.SourceHostId) ||
                transfers.Values.Any(item =>
                    item.ChannelId == request.ChannelId && IsPendingTransfer(item.State)) ||
                ReadTransferCommandRows(connection, transaction).Values.Any(item =>
                    item.Request.ChannelId == request.ChannelId &&
                    item.State == TransferCommandState.Pending) ||
                ReadTransferRevertRows(connection, transaction).Values.Any(item =>
                    item.Request.ChannelId == request.ChannelId &&
                    transfers[item.Request.OperationId].State ==
                        OwnershipTransferState.Committed) ||
                ReadBindingIntentRows(connection, transaction, rows).Values.Any(item =>
                    item.ChannelId == request.ChannelId &&
                    item.State == BindingIntentState.Pending))
                throw new InvalidOperationException("The current owner or an unfinished operation does not permit this transfer.");

            // CreatedAt is stored in the "O" round-trip format, the same format the readers parse
            // back with TryParseExact.
            var created = new ChannelOwnershipTransfer(
                request, OwnershipTransferState.Reserved, DateTimeOffset.UtcNow);
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    "INSERT INTO channel_ownership_transfer(operation_id, channel_id, source_host_id, target_host_id, expected_epoch, state, created_at)\n" +
                    "VALUES($operation, $channel, $source, $target, $epoch, 'Reserved', $at);";
                command.Parameters.AddWithValue("$operation", request.OperationId);
                command.Parameters.AddWithValue("$channel", request.ChannelId);
                command.Parameters.AddWithValue("$source", request.SourceHostId);
                command.Parameters.AddWithValue("$target", request.TargetHostId);
                command.Parameters.AddWithValue("$epoch", request.ExpectedEpoch);
                command.Parameters.AddWithValue("$at",
                    created.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
                // The accepted command row and the inbound operator stop are written in the same
                // transaction as the reservation, so they commit or roll back together.
                if (acceptedCommand is not null)
                    InsertTransferCommand(connection, transaction, request, acceptedCommand);
                MaterializeInboundOperatorStop(connection, transaction, request);
                return created;
            }
        });
    }

    /// <summary>
    /// Runs on the source host only. Released or Committed returns the current state unchanged, so
    /// repeats are idempotent. From Reserved, the owner must still match the request and
    /// outputsStopped must be true. Aborted or Reverted transfers throw.
    /// </summary>
    internal ChannelOwnershipTransfer ReleaseTransfer(
        OwnershipTransferRequest request,
        bool outputsStopped)
    {
        return ChangeTransfer(request, (current, owner, _) =>
        {
            if (HostId != request.SourceHostId)
                throw new InvalidOperationException("Only the source can record its release.");
            if (current.State is OwnershipTransferState.Released or OwnershipTransferState.Committed)
                return current.State;
            RequireCurrentTransferOwner(request, owner, request.SourceHostId, request.ExpectedEpoch);
            if (!outputsStopped || current.State != OwnershipTransferState.Reserved)
                throw new InvalidOperationException("A confirmed source output release is required.");
            return OwnershipTransferState.Released;
        }, null);
    }

    /// <summary>
    /// Commits using the peer's proof and registers no run, unlike CommitTransferAndRegisterRun.
    /// </summary>
    internal ChannelOwnershipTransfer CommitTransfer(
        OwnershipTransferRequest request,
        ChannelOwnershipTransfer peerProof)
    {
        return CommitTransferCore(request, peerProof, null);
    }
}
