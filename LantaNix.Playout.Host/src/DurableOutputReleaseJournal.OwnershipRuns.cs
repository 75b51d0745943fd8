/*
 * Keeps the durable SQLite journal's records for source resume runs, target operator stops and
 * accepted transfer commands. Every read checks each row against the stored transfer rows and this
 * host's id. Any mismatch throws InvalidDataException, so a damaged or foreign journal is refused
 * instead of being partly used. Two schema upgrades exist: 8 to 9 adds the command table and 9 to
 * 10 adds the operator-stop table. Each writes a marker file in the fence directory before its DDL
 * commits, and a matching boundary check refuses a database below the target version that already
 * shows the marker or the new objects. Command changes go through ChangeTransferCommand with a
 * delegate that applies the command's state rules before the table's CHECK constraints see the
 * row.
 */
using LantaNix.Playout.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace LantaNix.Playout.Host;

internal sealed partial class DurableOutputReleaseJournal
{
    /// <summary>
    /// Adds one receipt per source_transfer_run row to result, keyed by operation id. runIds is
    /// shared with the caller, so a run id the caller already collected, or one repeated in this
    /// table, is rejected because runIds.Add returns false.
    /// </summary>
    private void ReadSourceResumeRoots(SqliteConnection connection, SqliteTransaction transaction, Dictionary<string, OwnershipTransferRunReceipt> result, HashSet<string> runIds)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA user_version;";
        // Databases before version 8 have no source_transfer_run table, so nothing is added and no
        // error is raised.
        if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) < 8) return;
        command.CommandText = "SELECT sql FROM sqlite_schema WHERE type='table' AND name='source_transfer_run';";
        // The stored CREATE statement must equal SourceResumeSql exactly. A missing table yields
        // null and fails the same comparison.
        if (command.ExecuteScalar() as string != SourceResumeSql) throw new InvalidDataException("The source resume schema is missing or changed.");
        // Loaded once, before the reader opens, so every receipt row is checked against the same
        // set of transfers.
        var transfers = ReadTransferRows(connection, transaction);
        command.CommandText = "SELECT operation_id,run_id,lifetime_id,purpose,first_frame,release_state,failure_code FROM source_transfer_run;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var operationId = ReadText(reader, 0);
            var runId = ReadText(reader, 1);
            var lifetimeId = ReadText(reader, 2);
            var purposeText = ReadText(reader, 3);
            ValidateCanonicalId(operationId); ValidateCanonicalId(runId); ValidateCanonicalId(lifetimeId);
            // Each enum text must parse and print back identically, so a numeric string that
            // parses but prints as a name is refused. first_frame must be stored as an integer 0
            // or 1. The transfer must exist, name this host as source and be in the state
            // TransferRunOwnership.State gives for the purpose.
            if (!Enum.TryParse(purposeText, out PlayoutTransferRunPurpose purpose) || purpose == PlayoutTransferRunPurpose.None
                || !Enum.IsDefined(purpose) || purpose.ToString() != purposeText
                || reader.GetFieldType(4) != typeof(long) || reader.GetInt64(4) is not (0 or 1)
                || !Enum.TryParse(ReadText(reader, 5), out TransferRunRelease release) || !Enum.IsDefined(release)
                || release.ToString() != reader.GetString(5) || !transfers.TryGetValue(operationId, out var transfer)
                || transfer.Request.SourceHostId != HostId
                || transfer.State != TransferRunOwnership.State(purpose) || !runIds.Add(runId))
                throw new InvalidDataException("A source resume receipt has an invalid identity, purpose or resolved operation.");
            // A NULL failure_code means no failure. Any text goes through ValidateRunFailureCode.
            var failure = reader.IsDBNull(6) ? null : ReadText(reader, 6);
            ValidateRunFailureCode(failure);
            // Dictionary.Add throws if the operation id is already in result, so two receipts for
            // one operation never pass silently.
            result.Add(operationId, new OwnershipTransferRunReceipt(transfer.Request, runId, lifetimeId, reader.GetInt64(4) == 1, release, failure,
                Purpose: purpose));
        }
    }

    /// <summary>
    /// Runs on its own connection without a transaction. For a database still below version 10 it
    /// requires that neither the fence-directory marker nor a channel_transfer_operator_stop object
    /// exists. Either one means an earlier upgrade wrote its marker or table but never reached
    /// version 10.
    /// </summary>
    private void ValidateTargetStopUpgradeBoundary()
    {
        VerifyComponents();
        using var connection = OpenConnection(false);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        // At 10 or later the upgrade finished, so the marker and table are expected.
        if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) >= 10) return;
        command.CommandText = "SELECT count(*) FROM sqlite_schema WHERE name=" +
                              "'channel_transfer_operator_stop';";
        if (Path.Exists(Path.Combine(_fenceDirectory, TargetStopSchemaMarkerName)) ||
            Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
            throw new InvalidDataException("A partial target operator-stop upgrade was not overwritten.");
    }

    /// <summary>
    /// Moves a version 9 database to 10 by adding the operator-stop table. Versions 10 to 12 are
    /// only verified, so repeated calls do nothing further, and any other version throws.
    /// </summary>
    private void UpgradeTargetStopSchema()
    {
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(false);
            // false requests a non-deferred transaction, which takes the write lock up front so
            // the version read and the upgrade cannot interleave with another writer.
            using var transaction = connection.BeginTransaction(false);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "PRAGMA user_version;";
            var version = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            if (version is 10 or 11 or 12)
            {
                VerifyDatabase(connection, version, transaction);
                return;
            }
            if (version != 9) throw new InvalidDataException("The target operator-stop schema cannot be upgraded.");
            VerifyDatabase(connection, 9, transaction);
            command.CommandText = "SELECT count(*) FROM sqlite_schema WHERE name=" +
                                  "'channel_transfer_operator_stop';";
            // The same leftover test as ValidateTargetStopUpgradeBoundary, repeated inside the
            // write transaction just before the upgrade starts.
            if (Path.Exists(Path.Combine(_fenceDirectory, TargetStopSchemaMarkerName)) ||
                Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                throw new InvalidDataException("An interrupted target operator-stop upgrade was not repeated.");
            // The marker is flushed to disk before the DDL commits. If the process stops between
            // the two, the database stays at 9 with the marker present. This method and
            // ValidateTargetStopUpgradeBoundary then refuse to continue instead of repeating the
            // step.
            WriteNewFlushed(Path.Combine(_fenceDirectory, TargetStopSchemaMarkerName),
                System.Text.Encoding.UTF8.GetBytes("10\n" + HostId + "\n"));
            // Table creation and the version bump share the transaction, so both become visible
            // together on commit.
            command.CommandText = TargetStopSql + "; PRAGMA user_version=10;";
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    /// <summary>
    /// The decoder is strict, so invalid UTF-8 throws a decoding exception instead of
    /// InvalidDataException. Content must be exactly "10", a newline, this host id and a newline,
    /// so a marker written by another host fails.
    /// </summary>
    private void VerifyTargetStopSchemaMarker()
    {
        if (new System.Text.UTF8Encoding(false, true).GetString(
                ReadSmallFile(Path.Combine(_fenceDirectory, TargetStopSchemaMarkerName))) !=
            "10\n" + HostId + "\n")
            throw new InvalidDataException("The target operator-stop schema marker is missing, foreign or invalid.");
    }

    /// <summary>
    /// Returns the operator stop recorded for this operation, or null. Only the operation's target
    /// host may ask.
    /// </summary>
    internal TargetOperatorStop? ReadTargetOperatorStop(OwnershipTransferRequest request)
    {
        ValidateTransferRequest(request);
        if (HostId != request.TargetHostId)
            throw new InvalidOperationException("Only this transfer's target reports its operator stop.");
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(false);
            // true starts a deferred transaction, which is enough because this path only reads.
            using var transaction = connection.BeginTransaction(true);
            VerifyDatabase(connection, SchemaVersion, transaction);
            var transfer = ReadTransferRows(connection, transaction).GetValueOrDefault(request.OperationId);
            // If the journal knows this operation, the caller's request must match its stored
            // payload. An unknown operation can only return null, because
            // ReadTargetOperatorStopRows rejects stop rows that have no transfer.
            if (transfer != null) RequireTransferPayload(transfer.Request, request);
            return ReadTargetOperatorStopRows(connection, transaction).GetValueOrDefault(request.OperationId);
        }
    }

    /// <summary>
    /// Makes two separate checks, each under its own lock and transaction: first a recorded
    /// operator stop, then an inbound request flagged OperatorStopRequested. Each has its own
    /// message.
    /// </summary>
    internal void RequireTargetTransferNotStopped(OwnershipTransferRequest request)
    {
        if (ReadTargetOperatorStop(request) != null)
            throw new InvalidOperationException("The operator withdrew this target operation. A new transfer command is required.");
        if (ReadTargetInbound(request)?.OperatorStopRequested == true)
            throw new InvalidOperationException("The operator withdrew this incoming target request before preparation.");
    }

    /// <summary>
    /// Runs inside the caller's transaction and adds a stop row for each transfer on the channel
    /// that targets this host and still matches the current owner. It does nothing if the channel
    /// has no owner row.
    /// </summary>
    private void RecordTargetOperatorStops(SqliteConnection connection, SqliteTransaction transaction, string channel)
    {
        if (!ReadOwnershipRows(connection, transaction).Owners.TryGetValue(channel, out var owner)) return;
        // Example: with ExpectedEpoch 4, a Reserved transfer qualifies only while its source still
        // owns the channel at epoch 4. A Committed one qualifies only once this host owns it at
        // epoch 5. A transfer whose owner or epoch has moved on is left alone.
        var transfers = ReadTransferRows(connection, transaction).Values
            .Where(t => t.ChannelId == channel && t.Request.TargetHostId == HostId &&
                ((t.State == OwnershipTransferState.Reserved && owner.OwnerHostId == t.Request.SourceHostId && owner.Epoch == t.Request.ExpectedEpoch) ||
                 (t.State == OwnershipTransferState.Committed && owner.OwnerHostId == HostId && owner.Epoch == t.Request.ExpectedEpoch + 1)));
        // Read once before the loop. Operations already stopped are skipped, and ON CONFLICT DO
        // NOTHING keeps a repeated insert to one row.
        var stops = ReadTargetOperatorStopRows(connection, transaction);
        foreach (var transfer in transfers)
        {
            if (stops.ContainsKey(transfer.Request.OperationId)) continue;
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO channel_transfer_operator_stop(operation_id,channel_id,created_at) " +
                                 "VALUES($operation,$channel,$at) ON CONFLICT(operation_id) DO NOTHING;";
            insert.Parameters.AddWithValue("$operation", transfer.Request.OperationId);
            insert.Parameters.AddWithValue("$channel", channel);
            // Round-trip "O" text in UTC, the format ReadTargetOperatorStopRows parses back with
            // RoundtripKind.
            insert.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns stops keyed by operation id with ordinal comparison, and an empty map before version
    /// 10. Each row must name a known transfer targeting this host, repeat that transfer's channel,
    /// carry a parseable "O" timestamp and be unique. Any failure rejects the whole history.
    /// </summary>
    private Dictionary<string, TargetOperatorStop> ReadTargetOperatorStopRows(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA user_version;";
        if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) < 10)
            return new(StringComparer.Ordinal);
        command.CommandText = "SELECT sql FROM sqlite_schema WHERE type='table' AND " +
                              "name='channel_transfer_operator_stop';";
        // The stored CREATE statement must match TargetStopSql exactly. A missing table gives null
        // and fails the same way.
        if (command.ExecuteScalar() as string != TargetStopSql)
            throw new InvalidDataException("The target operator-stop schema is missing or changed.");
        var transfers = ReadTransferRows(connection, transaction);
        var result = new Dictionary<string, TargetOperatorStop>(StringComparer.Ordinal);
        command.CommandText = "SELECT operation_id,channel_id,created_at FROM channel_transfer_operator_stop;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var operation = ReadText(reader, 0);
            // TryAdd returns false for a second row with the same operation id, which counts as
            // invalid history like the other checks.
            if (!transfers.TryGetValue(operation, out var transfer) ||
                transfer.Request.TargetHostId != HostId || ReadText(reader, 1) != transfer.ChannelId ||
                !DateTimeOffset.TryParseExact(ReadText(reader, 2), "O", CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var createdAt) ||
                !result.TryAdd(operation, new(transfer.Request, createdAt)))
                throw new InvalidDataException("The target operator-stop history has an invalid operation, channel, host or timestamp.");
        }
        return result;
    }

    /// <summary>
    /// Pre-check for the 8 to 9 upgrade. Below 9, neither the marker nor the
    /// source_transfer_command table nor its partial index may already exist.
    /// </summary>
    private void ValidateTransferCommandUpgradeBoundary()
    {
        VerifyComponents();
        using var connection = OpenConnection(false);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) >= 9) return;
        command.CommandText = "SELECT count(*) FROM sqlite_schema WHERE name IN " +
                              "('source_transfer_command','one_pending_source_command_per_channel');";
        if (Path.Exists(Path.Combine(_fenceDirectory, TransferCommandSchemaMarkerName)) ||
            Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
            throw new InvalidDataException("A partial accepted-transfer command upgrade was not overwritten.");
    }

    /// <summary>
    /// Moves a version 8 database to 9 by adding the accepted-command table and index, using the
    /// same marker-then-DDL order as UpgradeTargetStopSchema.
    /// </summary>
    private void UpgradeTransferCommandSchema()
    {
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(false);
            using var transaction = connection.BeginTransaction(false);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "PRAGMA user_version;";
            var version = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            // Databases already at 9 through 12 are only verified and left unchanged.
            if (version is 9 or 10 or 11 or 12)
            {
                VerifyDatabase(connection, version, transaction);
                return;
            }
            if (version != 8) throw new InvalidDataException("The accepted-transfer command schema cannot be upgraded.");
            VerifyDatabase(connection, 8, transaction);
            command.CommandText = "SELECT count(*) FROM sqlite_schema WHERE name IN " +
                                  "('source_transfer_command','one_pending_source_command_per_channel');";
            if (Path.Exists(Path.Combine(_fenceDirectory, TransferCommandSchemaMarkerName)) ||
                Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                throw new InvalidDataException("An interrupted accepted-transfer command upgrade was not repeated.");
            // The marker is flushed before the DDL commits. An interrupted upgrade leaves version
            // 8 with a marker, which this method and ValidateTransferCommandUpgradeBoundary then
            // refuse.
            WriteNewFlushed(Path.Combine(_fenceDirectory, TransferCommandSchemaMarkerName),
                System.Text.Encoding.UTF8.GetBytes("9\n" + HostId + "\n"));
            // The CHECKs mean release needs a preparation id and resume_revoked needs
            // rollback_requested. Transferred needs release without rollback; Stayed and Restored
            // need rollback without revocation; Stopped needs both; Failed needs rollback.
            // failure_code is set only for Failed, and outcome_run_id only for Transferred and
            // Restored. The partial unique index allows one Pending row per channel while finished
            // rows accumulate. STRICT rejects mistyped values.
            command.CommandText = "CREATE TABLE source_transfer_command (\n" +
                                  "    operation_id TEXT NOT NULL PRIMARY KEY,\n" +
                                  "    channel_id TEXT NOT NULL,\n" +
                                  "    requester_host_id TEXT NOT NULL,\n" +
                                  "    database_generation TEXT NOT NULL,\n" +
                                  "    configuration_fingerprint TEXT NOT NULL,\n" +
                                  "    target_preparation_id TEXT,\n" +
                                  "    release_requested INTEGER NOT NULL CHECK(release_requested IN (0,1)),\n" +
                                  "    rollback_requested INTEGER NOT NULL CHECK(rollback_requested IN (0,1)),\n" +
                                  "    resume_revoked INTEGER NOT NULL CHECK(resume_revoked IN (0,1)),\n" +
                                  "    state TEXT NOT NULL CHECK(state IN ('Pending','Transferred','Stayed','Restored','Stopped','Failed')),\n" +
                                  "    outcome_run_id TEXT,\n" +
                                  "    failure_code TEXT,\n" +
                                  "    created_at TEXT NOT NULL,\n" +
                                  "    CHECK(release_requested=0 OR target_preparation_id IS NOT NULL),\n" +
                                  "    CHECK(resume_revoked=0 OR rollback_requested=1),\n" +
                                  "    CHECK(state!='Transferred' OR (release_requested=1 AND rollback_requested=0)),\n" +
                                  "    CHECK(state NOT IN ('Stayed','Restored') OR (rollback_requested=1 AND resume_revoked=0)),\n" +
                                  "    CHECK(state!='Stopped' OR (rollback_requested=1 AND resume_revoked=1)),\n" +
                                  "    CHECK(state!='Failed' OR rollback_requested=1),\n" +
                                  "    CHECK((state='Failed')=(failure_code IS NOT NULL)),\n" +
                                  "    CHECK((state IN ('Transferred','Restored'))=(outcome_run_id IS NOT NULL))) STRICT;" +
                                  "CREATE UNIQUE INDEX one_pending_source_command_per_channel ON source_transfer_command(channel_id) WHERE state='Pending';" +
                                  " PRAGMA user_version=9;";
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    private void VerifyTransferCommandSchemaMarker()
    {
        if (new System.Text.UTF8Encoding(false, true).GetString(
            ReadSmallFile(Path.Combine(_fenceDirectory, TransferCommandSchemaMarkerName))) !=
            "9\n" + HostId + "\n")
            throw new InvalidDataException("The accepted-transfer command marker is missing, foreign or invalid.");
    }

    /// <summary>
    /// Checks the registration, reserves through ReserveTransferCore, then re-reads the commands
    /// under a new lock. Single throws if no command row exists for the operation afterward.
    /// </summary>
    internal AcceptedTransferCommand AcceptTransferCommand(OwnershipTransferRequest request, TransferCommandRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        ValidateCommandRegistration(request, registration);
        ReserveTransferCore(request, registration);
        return ReadTransferCommands().Single(c => c.Request.OperationId == request.OperationId);
    }

    /// <summary>
    /// This host must be the request's source, and the requester must be exactly the source or the
    /// target. A third host is refused even with a valid request.
    /// </summary>
    private void ValidateCommandRegistration(OwnershipTransferRequest request, TransferCommandRegistration registration)
    {
        ValidateTransferRequest(request);
        ValidateRunOrigin(registration.DatabaseGeneration, registration.ConfigurationFingerprint);
        ValidateCanonicalId(registration.RequesterHostId);
        if (HostId != request.SourceHostId ||
            (registration.RequesterHostId != request.SourceHostId &&
             registration.RequesterHostId != request.TargetHostId))
            throw new InvalidOperationException("Only this source accepts a command from one of its exact participants.");
    }

    /// <summary>
    /// For an operation that already has a command, the stored request, requester, generation and
    /// fingerprint must equal the new call. A missing row also throws, so an older transfer without
    /// a command cannot gain one here.
    /// </summary>
    private void RequireExistingTransferCommand(SqliteConnection connection, SqliteTransaction transaction,
        OwnershipTransferRequest request, TransferCommandRegistration registration)
    {
        ValidateCommandRegistration(request, registration);
        if (!ReadTransferCommandRows(connection, transaction).TryGetValue(request.OperationId, out var command) ||
            command.Request != request || command.RequesterHostId != registration.RequesterHostId ||
            command.DatabaseGeneration != registration.DatabaseGeneration ||
            command.ConfigurationFingerprint != registration.ConfigurationFingerprint)
            throw new InvalidOperationException(
                "A pre-existing transfer cannot be retroactively accepted or change its immutable command.");
    }

    /// <summary>
    /// New commands start Pending with no preparation and all flags 0, which satisfies every CHECK.
    /// A second Pending command on the same channel breaks the partial unique index and the insert
    /// fails, as does a repeated operation id through the primary key.
    /// </summary>
    private void InsertTransferCommand(SqliteConnection connection, SqliteTransaction transaction,
        OwnershipTransferRequest request, TransferCommandRegistration registration)
    {
        ValidateCommandRegistration(request, registration);
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO source_transfer_command(operation_id,channel_id,requester_host_id,database_generation," +
                             "configuration_fingerprint,\n    release_requested,rollback_requested,resume_revoked,state,created_at)\n" +
                             "VALUES($operation,$channel,$requester,$generation,$fingerprint,0,0,0,'Pending',$at);";
        insert.Parameters.AddWithValue("$operation", request.OperationId);
        insert.Parameters.AddWithValue("$channel", request.ChannelId);
        insert.Parameters.AddWithValue("$requester", registration.RequesterHostId);
        insert.Parameters.AddWithValue("$generation", registration.DatabaseGeneration);
        insert.Parameters.AddWithValue("$fingerprint", registration.ConfigurationFingerprint);
        insert.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        insert.ExecuteNonQuery();
    }

    internal AcceptedTransferCommand[] ReadTransferCommands()
    {
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection(false);
            using var transaction = connection.BeginTransaction(true);
            VerifyDatabase(connection, SchemaVersion, transaction);
            // Ordered by creation time, with ties broken by ordinal operation id so the order is
            // stable.
            return ReadTransferCommandRows(connection, transaction).Values
                .OrderBy(c => c.CreatedAt).ThenBy(c => c.Request.OperationId, StringComparer.Ordinal).ToArray();
        }
    }

    /// <summary>
    /// Repeating the same preparation id returns the command unchanged, even after it left Pending.
    /// Otherwise the id may be set only once, before release or rollback.
    /// </summary>
    internal AcceptedTransferCommand SetTransferCommandPreparation(OwnershipTransferRequest request, string preparationId)
    {
        ValidateCanonicalId(preparationId);
        return ChangeTransferCommand(request, null, current =>
        {
            if (current.TargetPreparationId == preparationId) return current;
            RequirePendingCommand(current);
            if (current.TargetPreparationId != null || current.ReleaseRequested || current.RollbackRequested)
                throw new InvalidOperationException("The accepted target preparation cannot be replaced.");
            return current with { TargetPreparationId = preparationId };
        });
    }

    /// <summary>
    /// Release is allowed only after a preparation is accepted and before any rollback or
    /// revocation, which also satisfies the table's release CHECK.
    /// </summary>
    internal AcceptedTransferCommand RequestTransferCommandRelease(OwnershipTransferRequest request)
    {
        return ChangeTransferCommand(request, null, current =>
        {
            RequirePendingCommand(current);
            if (current.TargetPreparationId == null || current.RollbackRequested || current.ResumeRevoked)
                throw new InvalidOperationException("Source release requires the accepted target preparation and an unretracted command.");
            return current with { ReleaseRequested = true };
        });
    }

    /// <summary>
    /// Only a Pending command can be rolled back. Calling again while still Pending just sets the
    /// flag again.
    /// </summary>
    internal AcceptedTransferCommand RequestTransferCommandRollback(OwnershipTransferRequest request)
    {
        return ChangeTransferCommand(request, null, current =>
        {
            RequirePendingCommand(current);
            return current with { RollbackRequested = true };
        });
    }

    /// <summary>
    /// Sets rollback together with revocation because the table requires rollback_requested
    /// whenever resume_revoked is 1.
    /// </summary>
    internal AcceptedTransferCommand RevokeTransferCommandSourceResume(OwnershipTransferRequest request)
    {
        return ChangeTransferCommand(request, null, current =>
        {
            RequirePendingCommand(current);
            return current with { RollbackRequested = true, ResumeRevoked = true };
        });
    }

    /// <summary>
    /// Identifies the command by channel instead of by request. Unlike
    /// RevokeTransferCommandSourceResume, its delegate does not call RequirePendingCommand itself.
    /// </summary>
    internal AcceptedTransferCommand RevokePendingTransferSourceResume(string channelId)
    {
        ValidateChannelId(channelId);
        return ChangeTransferCommand(null, channelId, current =>
            current with { RollbackRequested = true, ResumeRevoked = true });
    }

    /// <summary>
    /// An operation without a command passes. Otherwise a new source resume needs a Pending command
    /// with rollback requested, no revocation and the same generation and fingerprint as the
    /// resume.
    /// </summary>
    private void RequireAcceptedSourceResumeOrigin(SqliteConnection connection,
        SqliteTransaction transaction, OwnershipTransferRequest request,
        string generation, string fingerprint)
    {
        if (!ReadTransferCommandRows(connection, transaction).TryGetValue(request.OperationId, out var command)) return;
        if (command.Request != request || command.State != TransferCommandState.Pending ||
            !command.RollbackRequested || command.ResumeRevoked ||
            command.DatabaseGeneration != generation || command.ConfigurationFingerprint != fingerprint)
            throw new InvalidOperationException("The accepted command does not authorize a new resume of this source configuration.");
    }

    /// <summary>
    /// Returns null when the operation has no command. Otherwise the command must match the request
    /// and still be Pending with release requested and no rollback or revocation.
    /// </summary>
    internal AcceptedTransferCommand? RequireAcceptedTransferRelease(OwnershipTransferRequest request)
    {
        var command = ReadTransferCommands().SingleOrDefault(c =>
            c.Request.OperationId == request.OperationId);
        if (command != null && (command.Request != request || command.State != TransferCommandState.Pending ||
            !command.ReleaseRequested || command.RollbackRequested || command.ResumeRevoked))
            throw new InvalidOperationException("This accepted command no longer authorizes stopping its source for transfer.");
        return command;
    }

    /// <summary>
    /// Purpose None and operations without a command pass. Otherwise the command must match the
    /// parent's request and origin, and a Restored command is accepted whatever its flags.
    /// </summary>
    private void RequireAcceptedSourceRecovery(SqliteConnection connection,
        SqliteTransaction transaction, OwnershipTransferRunReceipt parent)
    {
        if (parent.Purpose == PlayoutTransferRunPurpose.None) return;
        if (!ReadTransferCommandRows(connection, transaction).TryGetValue(parent.Request.OperationId, out var command))
            return;
        // A revoked Pending authorization may not reopen exact source access.
        if (command.Request != parent.Request ||
            command.DatabaseGeneration != parent.DatabaseGeneration ||
            command.ConfigurationFingerprint != parent.ConfigurationFingerprint ||
            (command.State != TransferCommandState.Restored &&
             (command.State != TransferCommandState.Pending || !command.RollbackRequested || command.ResumeRevoked)))
            throw new InvalidOperationException("The accepted source command was superseded or its recovery was revoked.");
    }

    /// <summary>
    /// Closes a Pending command with a final state. Repeating the identical closeout returns the
    /// stored command, and any different closeout throws.
    /// </summary>
    internal AcceptedTransferCommand CompleteTransferCommand(OwnershipTransferRequest request,
        TransferCommandState outcome, string? outcomeRunId = null, string? failureCode = null)
    {
        if (!Enum.IsDefined(outcome) || outcome == TransferCommandState.Pending)
            throw new ArgumentOutOfRangeException(nameof(outcome));
        if (outcomeRunId != null) ValidateCanonicalId(outcomeRunId);
        ValidateCommandFailure(failureCode);
        return ChangeTransferCommand(request, null, current =>
        {
            // Once completed, only an exact repeat of the outcome, run id and failure code is
            // accepted.
            if (current.State != TransferCommandState.Pending)
            {
                if (current.State != outcome || current.OutcomeRunId != outcomeRunId || current.FailureCode != failureCode)
                    throw new InvalidOperationException("A completed transfer command is immutable.");
                return current;
            }
            // Each outcome needs particular flags. Example: release requested without rollback
            // allows Transferred, while rollback plus revocation allows Stopped. Superseded needs
            // release, rollback and revocation all set.
            var validOutcome =
                (outcome == TransferCommandState.Transferred && current.ReleaseRequested && !current.RollbackRequested) ||
                (outcome is TransferCommandState.Stayed or TransferCommandState.Restored &&
                    current.RollbackRequested && !current.ResumeRevoked) ||
                (outcome == TransferCommandState.Stopped && current.RollbackRequested && current.ResumeRevoked) ||
                (outcome == TransferCommandState.Superseded &&
                    current.ReleaseRequested && current.RollbackRequested && current.ResumeRevoked) ||
                (outcome == TransferCommandState.Failed && current.RollbackRequested);
            // The failure code must be present only when the outcome is Failed. The run id is tied
            // the same way to Transferred, Restored and Superseded. Example: Stopped with no run
            // id and no failure code passes, but the same call with a run id is refused.
            var validCloseout = validOutcome && outcome == TransferCommandState.Failed == (failureCode != null);
            if (validCloseout) validCloseout = outcome is TransferCommandState.Transferred or
                TransferCommandState.Restored or TransferCommandState.Superseded == (outcomeRunId != null);
            if (!validCloseout)
                throw new InvalidOperationException("The outcome contradicts the durable decision, source withdrawal or result fields.");
            return current with { State = outcome, OutcomeRunId = outcomeRunId, FailureCode = failureCode };
        });
    }
}
