/*
 * Records and advances the durable ownership-transfer journal for a channel moving between two
 * bound hosts, and reads its status back from SQLite. Commit, abort and revert each pass a
 * transition callback to ChangeTransfer, which runs it inside WriteTransfer: one locked,
 * non-deferred transaction that checks the database before and after the change. The callback sees
 * the stored transfer, the channel's current owner and every transfer row, and returns the next
 * state. Returning the current state writes nothing, so retries are idempotent. Committed and
 * Reverted also move the channel owner and epoch, and ValidateTransferHistory replays that epoch
 * chain to check stored history.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

internal sealed partial class DurableOutputReleaseJournal
{
    /// <summary>The role, phase and state this host last presented for a settled transfer step.</summary>
    internal (LantaNixPlayoutRole Role, PlayoutTransferPhase Phase, string State)? LocalPresentation { get; private set; }

    /// <summary>
    /// AbortTransfer sets this when it returns early for an outcome already reported as actionable,
    /// so the host keeps the role, phase and state it showed.
    /// </summary>
    private void ApplyLocalRolePresentation(LantaNixPlayoutRole role, PlayoutTransferPhase phase, string state) =>
        LocalPresentation = (role, phase, state);

    /// <summary>
    /// The source commits only after its own Released step and the peer's Committed proof. The
    /// target commits from Reserved only when the peer's proof shows Released. The registration is
    /// inserted with the commit, or checked against the existing row on a retry.
    /// </summary>
    private ChannelOwnershipTransfer CommitTransferCore(
        OwnershipTransferRequest request,
        ChannelOwnershipTransfer peerProof,
        TransferRunRegistration registration)
        => ChangeTransfer(request, (current, owner, _) =>
        {
            // The proof must match this exact request before anything else is considered,
            // including on a retry after commit.
            RequireTransferPayload(peerProof.Request, request);
            // This check runs before the owner check because a commit moves the owner to the
            // target at ExpectedEpoch + 1. A repeated commit would otherwise fail that check.
            if (current.State == OwnershipTransferState.Committed) return current.State;
            RequireCurrentTransferOwner(request, owner, request.SourceHostId, request.ExpectedEpoch);
            // Source host: its local state must be Released and the peer must be Committed. Target
            // host: its local state must be Reserved and the peer must be Released.
            if (HostId == request.SourceHostId
                ? current.State != OwnershipTransferState.Released
                    || peerProof.State != OwnershipTransferState.Committed
                : current.State != OwnershipTransferState.Reserved
                    || peerProof.State != OwnershipTransferState.Released)
            {
                throw new InvalidOperationException(
                    "The other host has not confirmed the required transfer step.");
            }

            // ChangeTransfer performs the writes, which include moving the owner to the target.
            return OwnershipTransferState.Committed;
        }, registration);

    internal ChannelOwnershipTransfer AbortTransfer(
        OwnershipTransferRequest request,
        ChannelOwnershipTransfer? peerProof = null)
        => ChangeTransfer(request, (current, owner, _) =>
        {
            // When the shared check says the source-side cancellation is already actionable for
            // these local and peer states, the current state is returned unchanged. ChangeTransfer
            // then treats the call as a no-op, and the payload and state checks below are skipped.
            if (LocalRolePresentation.AlreadyActionableTerminalOutcome(
                LantaNixPlayoutRole.Source,
                PlayoutTransferPhase.Cancelled,
                current.State.ToString(),
                peerProof?.State.ToString()))
            {
                ApplyLocalRolePresentation(
                    LantaNixPlayoutRole.Source,
                    PlayoutTransferPhase.Cancelled,
                    current.State.ToString());
                return current.State;
            }

            if (peerProof is not null)
                RequireTransferPayload(peerProof.Request, request);
            // A repeated abort returns before the Reserved check, so a retry succeeds.
            if (current.State == OwnershipTransferState.Aborted) return current.State;
            // An abort is allowed only from Reserved. Without a peer proof the local abort
            // proceeds, but any proof given must itself show Aborted.
            if (current.State != OwnershipTransferState.Reserved
                || (peerProof is not null
                    && peerProof.State != OwnershipTransferState.Aborted))
                throw new InvalidOperationException(
                    "Both hosts must durably confirm the abort.");
            // The source must still own the channel at the reserved epoch, because nothing has
            // moved ownership yet.
            RequireCurrentTransferOwner(
                request, owner, request.SourceHostId, request.ExpectedEpoch);
            return OwnershipTransferState.Aborted;
        });

    internal ChannelOwnershipTransfer RevertTransfer(
        OwnershipTransferRequest request,
        bool outputsStopped,
        ChannelOwnershipTransfer? peerProof = null)
        => ChangeTransfer(request, (current, owner, transfers) =>
        {
            if (peerProof is not null)
                RequireTransferPayload(peerProof.Request, request);
            if (current.State == OwnershipTransferState.Reverted) return current.State;
            // A revert is refused while any other operation on the same channel is Reserved or
            // Released. This applies on both hosts and is checked before the host-specific rules.
            if (transfers.Values.Any(
                item => item.ChannelId == request.ChannelId
                    && item.Request.OperationId != request.OperationId
                    && IsPendingTransfer(item.State)))
                throw new InvalidOperationException(
                    "A newer transfer is already reserved.");

            // The target reverts only a committed transfer it now owns at ExpectedEpoch + 1, and
            // only after the caller confirms its outputs are stopped.
            if (HostId == request.TargetHostId)
            {
                RequireCurrentTransferOwner(
                    request,
                    owner,
                    request.TargetHostId,
                    request.ExpectedEpoch + 1);
                if (current.State != OwnershipTransferState.Committed
                    || !outputsStopped)
                    throw new InvalidOperationException(
                        "Rollback requires the target's confirmed output release.");
            }
            else
            {
                // The source needs the target's Reverted proof. It accepts either its Released
                // state (it never committed) or its Committed state.
                if (peerProof?.State != OwnershipTransferState.Reverted
                    || current.State is not (
                        OwnershipTransferState.Released
                        or OwnershipTransferState.Committed))
                    throw new InvalidOperationException(
                        "The target has not confirmed rollback.");
                // The expected owner follows the local state. For example, with ExpectedEpoch 4,
                // Released expects the source at epoch 4 and Committed expects the target at epoch
                // 5. In both cases ChangeTransfer then sets the source at epoch 6.
                RequireCurrentTransferOwner(
                    request,
                    owner,
                    current.State == OwnershipTransferState.Released
                        ? request.SourceHostId
                        : request.TargetHostId,
                    current.State == OwnershipTransferState.Released
                        ? request.ExpectedEpoch
                        : request.ExpectedEpoch + 1);
            }
            return OwnershipTransferState.Reverted;
        });

    /// <summary>
    /// Returns null when no row exists for the operation. The ID is validated before the lock is
    /// taken, so bad input never opens the database.
    /// </summary>
    internal ChannelOwnershipTransfer? ReadTransfer(string operationId)
    {
        ValidateCanonicalId(operationId);
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection();
            // A deferred transaction is enough for this read-only snapshot.
            using var transaction = connection.BeginTransaction(
                deferred: true);
            VerifyDatabase(connection, SchemaVersion, transaction);
            return ReadTransferRows(connection, transaction)
                .GetValueOrDefault(operationId);
        }
    }

    /// <summary>
    /// Drops the run receipt and keeps only the status.
    /// </summary>
    internal PlayoutOwnershipTransferStatus ReadTransferStatus(
        PlayoutOwnershipTransferRequest request)
        => ReadTransferRunStatus(request).Status;

    internal (PlayoutOwnershipTransferStatus Status, OwnershipTransferRunReceipt? Run)
        ReadTransferRunStatus(PlayoutOwnershipTransferRequest request)
    {
        // The public request is validated by the protocol and then again in its journal form, so
        // the same range and ID rules apply as for writes.
        PlayoutOwnershipTransferProtocol.ValidateRequest(request);
        var requestId = new OwnershipTransferRequest(
            request.OperationId,
            request.ChannelId,
            request.SourceHostId,
            request.TargetHostId,
            request.ExpectedEpoch);
        ValidateTransferRequest(requestId);
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction(deferred: true);
            VerifyDatabase(connection, SchemaVersion, transaction);
            var rows = ReadOwnershipRows(connection, transaction);
            var transfer = ReadTransferRows(connection, transaction)
                .GetValueOrDefault(request.OperationId);
            // A missing row is allowed and reported as "Unknown". A row that exists must carry
            // exactly this request.
            if (transfer is not null)
                RequireTransferPayload(transfer.Request, requestId);
            var owner = rows.Owners.GetValueOrDefault(request.ChannelId);
            // The peer is whichever host of the pair this host is not.
            var peerId = HostId == request.SourceHostId
                ? request.TargetHostId
                : request.SourceHostId;
            // A channel with no owner row passes this check. A channel bound to a different peer
            // is rejected.
            if (owner is not null && owner.PeerHostId != peerId)
                throw new InvalidOperationException(
                    "The transfer read names a different bound peer.");

            // The operator-stop flag can only be true when this host is the target, since only the
            // target's stop rows are read.
            var state = new PlayoutOwnershipTransferStatus(
                request,
                HostId,
                transfer?.State.ToString() ?? "Unknown",
                owner?.OwnerHostId,
                owner?.Epoch,
                HostId == requestId.TargetHostId
                    && ReadTargetOperatorStopRows(
                        connection, transaction).ContainsKey(requestId.OperationId));
            PlayoutOwnershipTransferProtocol.ValidateStatus(request, HostId, state);
            // Returns the run receipt stored for this operation, or null when there is none.
            return (state,
                ReadTransferRunRows(connection, transaction).GetValueOrDefault(request.OperationId));
        }
    }

    /// <summary>
    /// The only write path for transfer state changes. It can advance an existing reservation but
    /// never creates one.
    /// </summary>
    private ChannelOwnershipTransfer ChangeTransfer(
        OwnershipTransferRequest request,
        Func<ChannelOwnershipTransfer, ChannelCurrentOwner,
            Dictionary<string, ChannelOwnershipTransfer>, OwnershipTransferState> transition,
        TransferRunRegistration? registration = null)
    {
        ValidateTransferRequest(request);
        return WriteTransfer((connection, transaction, rows, transfers) =>
        {
            if (!transfers.TryGetValue(request.OperationId, out var transfer))
                throw new InvalidOperationException(
                    "The transfer has not been reserved.");
            RequireTransferPayload(transfer.Request, request);
            // The indexer throws when the channel has no owner row, which also aborts the
            // transaction.
            var owner = rows.Owners[request.ChannelId];
            var next = transition(transfer, owner, transfers);
            // A no-op makes no writes. A supplied registration must already match the stored run,
            // so a retry cannot attach a different run.
            if (next == transfer.State)
            {
                if (registration is not null)
                    RequireExistingRunRegistration(
                        connection,
                        transaction,
                        request,
                        registration);
                return transfer;
            }
            // A target commit is blocked if a target operator-stop row exists or the inbound row
            // has OperatorStopRequested set. The && binds tighter, so either condition alone is
            // enough to block.
            if (next == OwnershipTransferState.Committed && HostId == request.TargetHostId)
            {
                if (ReadTargetOperatorStopRows(connection, transaction)
                        .ContainsKey(request.OperationId)
                    || ReadTargetInboundRows(connection, transaction)
                        .TryGetValue(request.OperationId, out var withdrawn)
                        && withdrawn.OperatorStopRequested)
                    throw new InvalidOperationException(
                        "The operator withdrew this target transfer before Commit.");
            }
            // Recording Released is blocked only when a source command row exists without
            // ReleaseRequested. A missing command row does not block it.
            if (next == OwnershipTransferState.Released
                && ReadTransferCommandRows(connection, transaction)
                    .TryGetValue(request.OperationId, out var sourceCommand)
                && !sourceCommand.ReleaseRequested)
                throw new InvalidOperationException(
                    "The source cannot record release before its durable accepted release intent.");

            using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText =
                    "UPDATE channel_ownership_transfer SET state = $state WHERE operation_id = $operation;";
                update.Parameters.AddWithValue("$state", next.ToString());
                update.Parameters.AddWithValue("$operation", request.OperationId);
                update.ExecuteNonQuery();

                // Commit gives the channel to the target and revert returns it to the source.
                // Abort and Released leave the owner row unchanged.
                if (next is OwnershipTransferState.Committed
                    or OwnershipTransferState.Reverted)
                {
                    update.CommandText = """
                        UPDATE channel_current_owner
                        SET owner_host_id = $owner, epoch = $epoch
                        WHERE channel_id = $channel;
                        """;
                    update.Parameters.AddWithValue("$owner",
                        next == OwnershipTransferState.Committed
                            ? request.TargetHostId : request.SourceHostId);
                    // For example, with ExpectedEpoch 3, a commit gives the target epoch 4 and a
                    // revert gives the source epoch 5. ValidateTransferRequest caps the epoch at
                    // long.MaxValue - 2, so adding 2 cannot overflow.
                    update.Parameters.AddWithValue(
                        "$epoch",
                        request.ExpectedEpoch
                            + (next == OwnershipTransferState.Committed ? 1 : 2));
                    update.Parameters.AddWithValue("$channel", request.ChannelId);
                    // Exactly one owner row must change. Otherwise the exception rolls back the
                    // state update above.
                    if (update.ExecuteNonQuery() != 1)
                        throw new InvalidDataException(
                            "The transfer's owner is missing.");
                }

                // A run is registered only when the state actually changes, in the same
                // transaction as that change.
                if (registration is not null)
                    InsertRunRegistration(
                        connection, transaction, request, registration);

                // The new state is durable only after WriteTransfer commits. If that commit
                // throws, the caller gets the exception instead of this value.
                return transfer with { State = next };
            }
        });
    }

    /// <summary>
    /// The ownership and transfer snapshots are read inside the write transaction under _gate, so
    /// the mutation decides on current data. If the mutation or the second check throws, the
    /// transaction is disposed uncommitted and rolls back.
    /// </summary>
    private ChannelOwnershipTransfer WriteTransfer(
        Func<SqliteConnection, SqliteTransaction, OwnershipRows,
            Dictionary<string, ChannelOwnershipTransfer>, ChannelOwnershipTransfer> mutation)
    {
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            VerifyDatabase(connection, SchemaVersion, transaction);
            var result = mutation(
                connection, transaction,
                ReadOwnershipRows(connection, transaction),
                ReadTransferRows(connection, transaction));
            VerifyDatabase(connection, SchemaVersion, transaction);
            transaction.Commit();
            return result;
        }
    }
    /// <summary>
    /// A valid request has an epoch from 1 to long.MaxValue - 2, leaving room for the +2 of a
    /// revert, and a channel ID with no leading or trailing whitespace.
    /// </summary>
    private void ValidateTransferRequest(OwnershipTransferRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateCanonicalId(request.OperationId);
        ValidateChannelId(request.ChannelId);
        ValidateBindingHosts(request.SourceHostId, request.TargetHostId);
        if (request.ChannelId != request.ChannelId.Trim()
            || request.ExpectedEpoch is < 1 or > 9_223_372_036_854_775_805L)
            throw new InvalidDataException("The transfer epoch or channel ID is invalid.");
    }

    private static void RequireTransferPayload(
        OwnershipTransferRequest actual,
        OwnershipTransferRequest expected)
    {
        // Any difference in the request as compared by != rejects the proof.
        if (actual != expected)
            throw new InvalidOperationException(
                "The transfer proof belongs to a different immutable request.");
    }

    private static void RequireCurrentTransferOwner(
        OwnershipTransferRequest request,
        ChannelCurrentOwner owner,
        string ownerId,
        long epoch)
    {
        // Channel, owner host and epoch must all match. A change to any one means another transfer
        // has moved the channel.
        if (owner.ChannelId != request.ChannelId
            || owner.OwnerHostId != ownerId
            || owner.Epoch != epoch)
            throw new InvalidOperationException(
                "The channel owner changed after this transfer was reserved.");
    }

    /// <summary>
    /// Reserved and Released count as in flight. The other states used here (Committed, Aborted,
    /// Reverted) do not.
    /// </summary>
    private static bool IsPendingTransfer(OwnershipTransferState state)
        => state is OwnershipTransferState.Reserved
            or OwnershipTransferState.Released;

    private Dictionary<string, ChannelOwnershipTransfer> ReadTransferRows(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        var result = new Dictionary<string, ChannelOwnershipTransfer>(StringComparer.Ordinal);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The index definition must equal PendingTransferIndexSql exactly before any rows are
        // trusted. A missing index gives null and also fails.
        command.CommandText = """
            SELECT sql FROM sqlite_schema
            WHERE type = 'index' AND name = 'one_pending_transfer_per_channel';
            """;
        if (command.ExecuteScalar() as string != PendingTransferIndexSql)
            throw new InvalidDataException(
                "The pending transfer admission index is missing or changed.");
        command.CommandText = """
            SELECT operation_id, channel_id, source_host_id, target_host_id,
                expected_epoch, state, created_at
            FROM channel_ownership_transfer;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The epoch must be stored as an integer, not as text that could be converted.
            if (reader.GetFieldType(4) != typeof(long))
                throw new InvalidDataException("The transfer epoch is not an integer.");
            var request = new OwnershipTransferRequest(
                ReadText(reader, 0), ReadText(reader, 1), ReadText(reader, 2),
                ReadText(reader, 3), reader.GetInt64(4));
            ValidateTransferRequest(request);
            var stateText = ReadText(reader, 5);
            // The state text must be the exact enum name, so a numeric string such as "1" parses
            // but fails the ToString comparison. Released is valid only on the source host.
            // created_at must be in round-trip "O" format, and a duplicate operation ID fails
            // TryAdd.
            if (!Enum.TryParse<OwnershipTransferState>(stateText, out var state)
                || !Enum.IsDefined(state)
                || state.ToString() != stateText
                || (state == OwnershipTransferState.Released
                    && request.SourceHostId != HostId)
                || !DateTimeOffset.TryParseExact(
                    ReadText(reader, 6), "O", CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var createdAt)
                || !result.TryAdd(request.OperationId,
                    new ChannelOwnershipTransfer(request, state, createdAt)))
                throw new InvalidDataException(
                    "The transfer journal contains an invalid operation.");
        }

        return result;
    }

    private void ValidateTransferHistory(
        OwnershipRows rows,
        Dictionary<string, ChannelOwnershipTransfer> transfers)
    {
        // Every transfer needs an owner row for its channel, and no transfer may reuse a binding's
        // operation ID.
        if (transfers.Values.Any(
            item => !rows.Owners.ContainsKey(item.ChannelId)
                || rows.Bindings.ContainsKey(item.Request.OperationId)))
            throw new InvalidDataException(
                "A transfer has no binding or reuses a binding ID.");

        foreach (var owner in rows.Owners.Values)
        {
            // Replay starts from the binding's initial owner at epoch 1. The owner row is looked
            // up by its BindingOperationId, which must exist.
            var expectedOwner = rows.Bindings[owner.BindingOperationId].InitialOwnerHostId;
            var expectedEpoch = 1L;
            var branch = transfers.Values
                .Where(item => item.ChannelId == owner.ChannelId)
                .ToArray();
            var epochOwners = new Dictionary<long, string> { [1] = expectedOwner };
            // Settled transfers are applied in epoch order, and each must start at the current
            // epoch from the current owner. For example, A at epoch 1, then A to B committed gives
            // B at 2. A later B to A transfer that is reverted gives A at 3, then B at 4.
            foreach (var transfer in branch
                .Where(item => item.State is
                    OwnershipTransferState.Committed or OwnershipTransferState.Reverted)
                .OrderBy(item => item.Request.ExpectedEpoch))
            {
                if (transfer.Request.ExpectedEpoch != expectedEpoch
                    || transfer.Request.SourceHostId != expectedOwner)
                    throw new InvalidDataException(
                        "The ownership transfer history has a gap or conflicting branches.");
                expectedEpoch++;
                expectedOwner = transfer.Request.TargetHostId;
                epochOwners[expectedEpoch] = expectedOwner;
                if (transfer.State == OwnershipTransferState.Reverted)
                {
                    expectedEpoch++;
                    expectedOwner = transfer.Request.SourceHostId;
                    epochOwners[expectedEpoch] = expectedOwner;
                }
            }

            // The replayed result must equal the stored owner row, and each channel may have at
            // most one pending transfer.
            if (owner.Epoch != expectedEpoch
                || owner.OwnerHostId != expectedOwner
                || branch.Count(item => IsPendingTransfer(item.State)) > 1)
                throw new InvalidDataException(
                    "The current owner disagrees with the durable transfer history.");
            // Every transfer, aborted ones included, must involve only this host and the bound
            // peer, and must name as source the owner recorded for its epoch. Pending transfers
            // must also sit at the current epoch.
            foreach (var transfer in branch)
            {
                var request = transfer.Request;
                if ((request.SourceHostId != HostId
                        && request.SourceHostId != owner.PeerHostId)
                    || (request.TargetHostId != HostId
                        && request.TargetHostId != owner.PeerHostId)
                    || !epochOwners.TryGetValue(
                        request.ExpectedEpoch, out var requiredOwner)
                    || requiredOwner != request.SourceHostId
                    || (IsPendingTransfer(transfer.State)
                        && request.ExpectedEpoch != expectedEpoch))
                    throw new InvalidDataException(
                        "A transfer uses a foreign pair, stale epoch or invalid source owner.");
            }
        }
    }

    /// <summary>
    /// Each CHECK ties the command state to its flags. For example, Transferred requires release
    /// without rollback, Stopped requires a revoked resume, failure_code is present exactly for
    /// Failed, and outcome_run_id is present exactly for Transferred, Restored and Superseded.
    /// STRICT makes SQLite enforce the column types.
    /// </summary>
    private static readonly string CommandOutcomesSql = """
            CREATE TABLE source_transfer_command (
                operation_id TEXT NOT NULL PRIMARY KEY,
                channel_id TEXT NOT NULL,
                requester_host_id TEXT NOT NULL,
                database_generation TEXT NOT NULL,
                configuration_fingerprint TEXT NOT NULL,
                target_preparation_id TEXT,
                release_requested INTEGER NOT NULL CHECK(release_requested IN (0,1)),
                rollback_requested INTEGER NOT NULL CHECK(rollback_requested IN (0,1)),
                resume_revoked INTEGER NOT NULL CHECK(resume_revoked IN (0,1)),
                state TEXT NOT NULL CHECK(state IN ('Pending','Transferred','Stayed','Restored','Stopped','Failed','Superseded')),
                outcome_run_id TEXT,
                failure_code TEXT,
                created_at TEXT NOT NULL,
                CHECK(release_requested=0 OR target_preparation_id IS NOT NULL),
                CHECK(resume_revoked=0 OR rollback_requested=1),
                CHECK(state!='Transferred' OR (release_requested=1 AND rollback_requested=0)),
                CHECK(state NOT IN ('Stayed','Restored') OR (rollback_requested=1 AND resume_revoked=0)),
                CHECK(state!='Stopped' OR (rollback_requested=1 AND resume_revoked=1)),
                CHECK(state!='Failed' OR rollback_requested=1),
                CHECK(state!='Superseded' OR (release_requested=1 AND rollback_requested=1 AND resume_revoked=1)),
                CHECK((state='Failed')=(failure_code IS NOT NULL)),
                CHECK((state IN ('Transferred','Restored','Superseded'))=(outcome_run_id IS NOT NULL))) STRICT
            """;
    /// <summary>
    /// A flag must be stored as an integer that is 0 or 1. Any other type or value is rejected
    /// rather than coerced.
    /// </summary>
    private static bool ReadCommandFlag(SqliteDataReader reader, int i)
    {
        if (reader.GetFieldType(i) != typeof(long)
            || reader.GetInt64(i) is not (0 or 1))
            throw new InvalidDataException("The command intent flag is invalid.");
        return reader.GetInt64(i) == 1;
    }

    /// <summary>
    /// SQL NULL becomes null, and any other value goes through ReadText's checks.
    /// </summary>
    private static string? ReadOptionalText(SqliteDataReader reader, int i)
        => reader.IsDBNull(i) ? null : ReadText(reader, i);

    /// <summary>
    /// Bindings are keyed by binding operation ID and Owners by channel ID, matching how the
    /// lookups above use them.
    /// </summary>
    private sealed record OwnershipRows(
        Dictionary<string, InitialChannelBinding> Bindings,
        Dictionary<string, ChannelCurrentOwner> Owners);

    private sealed partial record TransferRunRegistration(
        string RunId,
        string LifetimeId,
        string DatabaseGeneration,
        string ConfigurationFingerprint,
        PlayoutTransferRunPurpose Purpose =
            PlayoutTransferRunPurpose.Startup);
}
