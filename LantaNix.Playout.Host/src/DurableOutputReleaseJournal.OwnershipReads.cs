/*
 * Reads the host's SQLite ownership journal and answers ownership questions: which channels are
 * bound, whether a channel may start on this host, the ownership context for one channel, and the
 * latest local transfer run. Most reads take the _gate lock, open a deferred transaction, verify
 * components and schema, call ReadFailureRows and ReadMarkers, and then parse rows, rejecting any
 * row that breaks an invariant with InvalidDataException. ReadOwnershipRows is the shared core. It
 * checks an index definition, loads binding operations, cross-checks current owner rows against
 * their committed bindings, and validates transfer history from schema version 4 onward. A
 * separate path upgrades schema 7 to 8, writing a marker file before creating the source-resume
 * and local run-order tables, and RegisterSourceResumeRun records a run through WriteTransfer.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

internal sealed partial class DurableOutputReleaseJournal
{
    /// <summary>
    /// Returns the sorted, distinct channel IDs named by any binding operation, in any state, plus
    /// any pending binding intent. For example, bindings on "b" and "a" and a pending intent on "a"
    /// give ["a", "b"]. Ordinal comparison keeps the order independent of culture.
    /// </summary>
    internal string[] ReadBoundChannelIds()
    {
        // Holding _gate keeps this read from interleaving with other journal operations that take
        // the same lock.
        lock (_gate)
        {
            using SqliteConnection connection = OpenConnection(false);
            using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
            // The same verification sequence runs before any rows are parsed. Ownership rows are
            // read only after the schema version matches SchemaVersion.
            VerifyComponents();
            VerifyDatabase(connection, SchemaVersion, transaction);
            ReadFailureRows(connection, transaction);
            ReadMarkers();
            OwnershipRows owners = ReadOwnershipRows(connection, transaction);
            return owners.Bindings.Values.Select(binding => binding.ChannelId)
                .Concat(ReadBindingIntentRows(connection, transaction, owners).Values
                    .Where(intent => intent.State == BindingIntentState.Pending)
                    .Select(intent => intent.ChannelId))
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToArray();
        }
    }
    /// <summary>
    /// Returns normally only when nothing blocks a start. Any pending work on the channel throws
    /// channel.ownership.pending. An owner on another host throws channel.ownership.other_host. A
    /// binding without a current owner throws channel.ownership.binding_required. A channel with no
    /// binding and no owner is allowed.
    /// </summary>
    internal void ThrowIfOwnershipBlocksStart(string channelId, string? permittedSourceCommand = null)
    {
        ValidateChannelId(channelId);
        OwnershipRows owners;
        lock (_gate)
        {
            VerifyComponents();
            using SqliteConnection connection = OpenConnection(false);
            using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
            VerifyDatabase(connection, SchemaVersion, transaction);
            ReadFailureRows(connection, transaction);
            ReadMarkers();
            owners = ReadOwnershipRows(connection, transaction);
            // A pending command for the channel is ignored only if its OperationId equals
            // permittedSourceCommand, RollbackRequested is set and ResumeRevoked is not. With the
            // default null, every pending command for the channel blocks.
            if (ReadTransferCommandRows(connection, transaction).Values.Any(command =>
                command.Request.ChannelId == channelId && command.State == TransferCommandState.Pending
                && (command.Request.OperationId != permittedSourceCommand || !command.RollbackRequested || command.ResumeRevoked)))
                throw new ChannelOwnershipBlockedException("channel.ownership.pending");
            // Transfer rows are re-read for each revert intent on this channel. The intent blocks
            // only while the transfer it refers to is still Committed.
            if (ReadTransferRevertRows(connection, transaction).Values.Any(intent =>
                intent.Request.ChannelId == channelId
                && ReadTransferRows(connection, transaction)[intent.Request.OperationId].State
                    == OwnershipTransferState.Committed))
                throw new ChannelOwnershipBlockedException("channel.ownership.pending");
            // A transfer that is Reserved or Released leaves ownership in flux, so it also counts
            // as pending.
            if (ReadTransferRows(connection, transaction).Values.Any(transfer =>
                transfer.ChannelId == channelId && transfer.State is OwnershipTransferState.Reserved
                    or OwnershipTransferState.Released))
                throw new ChannelOwnershipBlockedException("channel.ownership.pending");
            if (ReadBindingIntentRows(connection, transaction, owners).Values.Any(intent =>
                intent.ChannelId == channelId && intent.State == BindingIntentState.Pending))
                throw new ChannelOwnershipBlockedException("channel.ownership.pending");
        }
        // The remaining checks use the snapshot read under the lock. A Prepared binding still
        // blocks, even though ReadOwnershipRows already ensured a Prepared channel has no owner
        // row.
        if (owners.Bindings.Values.Any(binding =>
            binding.ChannelId == channelId && binding.State == InitialBindingState.Prepared))
            throw new ChannelOwnershipBlockedException("channel.ownership.pending");
        // With an owner row, only the owning host may start. This host returns at once, without
        // the binding check below.
        if (owners.Owners.TryGetValue(channelId, out ChannelCurrentOwner owner))
        {
            if (owner.OwnerHostId != HostId) throw new ChannelOwnershipBlockedException("channel.ownership.other_host");
            return;
        }
        // Reached only when there is no owner row. Committed bindings always have one, as
        // ReadOwnershipRows enforces, and Prepared bindings threw above, so any binding matched
        // here is in some other state.
        if (owners.Bindings.Values.Any(binding => binding.ChannelId == channelId))
            throw new ChannelOwnershipBlockedException("channel.ownership.binding_required");
    }
    /// <summary>
    /// Runs the same verification as the other reads and returns only the ownership rows.
    /// ReadChannelOwnershipContext calls it while already holding _gate, which works because C#
    /// lock is re-entrant for the same thread.
    /// </summary>
    private OwnershipRows ReadValidatedOwnership(string channelId)
    {
        ValidateChannelId(channelId);
        lock (_gate)
        {
            VerifyComponents();
            using SqliteConnection connection = OpenConnection(false);
            using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
            VerifyDatabase(connection, SchemaVersion, transaction);
            ReadFailureRows(connection, transaction);
            ReadMarkers();
            return ReadOwnershipRows(connection, transaction);
        }
    }
    /// <summary>
    /// Builds a consistent view of binding operations, keyed by operation ID, and current owners,
    /// keyed by channel. It must run inside the caller's transaction so every query sees one
    /// snapshot.
    /// </summary>
    private OwnershipRows ReadOwnershipRows(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        var bindings = new Dictionary<string, InitialChannelBinding>(StringComparer.Ordinal);
        var owners = new Dictionary<string, ChannelCurrentOwner>(StringComparer.Ordinal);
        // Tracks channels that already have a Prepared binding, so that a second Prepared binding,
        // or an owner row on such a channel, is rejected.
        var pendingChannels = new HashSet<string>(StringComparer.Ordinal);
        using (SqliteCommand indexCommand = connection.CreateCommand())
        {
            indexCommand.Transaction = transaction;
            indexCommand.CommandText = """
                SELECT sql FROM sqlite_schema WHERE type = 'index' AND name = 'one_prepared_binding_per_channel';
                """;
            // The stored index SQL must equal PendingBindingIndexSql character for character, so
            // any edit to the definition is rejected as well as a missing index.
            if (indexCommand.ExecuteScalar() as string != PendingBindingIndexSql)
                throw new InvalidDataException("The ownership admission index is missing or changed.");
        }
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT operation_id, channel_id, initial_owner_host_id, other_host_id, state, created_at FROM channel_binding_operation;
                """;
            using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    string operation = ReadText(reader, 0), channel = ReadText(reader, 1),
                        initial = ReadText(reader, 2), other = ReadText(reader, 3);
                    string state = ReadText(reader, 4);
                    ValidateCanonicalId(operation);
                    ValidateChannelId(channel);
                    ValidateBindingHosts(initial, other);
                    // The state text must parse, be a defined value, and convert back to exactly
                    // the same text. A numeric string or different casing therefore fails.
                    // created_at must be in round-trip "O" format. Duplicate operation IDs and a
                    // second Prepared binding on one channel are both rejected.
                    if (!Enum.TryParse(state, out InitialBindingState bindingState)
                        || !Enum.IsDefined(bindingState) || bindingState.ToString() != state
                        || !DateTimeOffset.TryParseExact(
                            ReadText(reader, 5), "O", CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out DateTimeOffset createdAt)
                        || !bindings.TryAdd(
                            operation, new InitialChannelBinding(
                                operation, channel, initial, other, bindingState, createdAt))
                        || (bindingState == InitialBindingState.Prepared && !pendingChannels.Add(channel)))
                        throw new InvalidDataException("The ownership journal contains an invalid binding operation.");
                }
            // Reuses the same command for the owner query, after the first reader has been
            // disposed.
            command.CommandText = """
                SELECT channel_id, peer_host_id, owner_host_id, epoch, binding_operation_id FROM channel_current_owner;
                """;
            using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    string channel = ReadText(reader, 0), peer = ReadText(reader, 1),
                        owner = ReadText(reader, 2), operation = ReadText(reader, 4);
                    ValidateChannelId(channel); ValidateCanonicalId(peer); ValidateCanonicalId(owner);
                    ValidateCanonicalId(operation);
                    // The epoch must be stored as an integer, not text or real, before GetInt64
                    // reads it.
                    if (reader.GetFieldType(3) != typeof(long)) throw new InvalidDataException("The ownership epoch is not an integer.");
                    long epoch = reader.GetInt64(3);
                    // The owner row is accepted only if every rule holds. The peer is never this
                    // host. The owner is this host or the peer. The epoch is at least 1. The
                    // referenced binding is Committed and on the same channel. The peer is the
                    // binding's host other than this one. The channel has no Prepared binding.
                    // There is one row per channel. For example, a binding with initial owner this
                    // host and other P requires peer P, and the owner may be either host.
                    if (peer == HostId || (owner != HostId && owner != peer) || epoch < 1
                        || !bindings.TryGetValue(operation, out InitialChannelBinding? binding)
                        || binding.State != InitialBindingState.Committed || binding.ChannelId != channel
                        || (binding.InitialOwnerHostId == HostId ? binding.OtherHostId : binding.InitialOwnerHostId) != peer
                        || pendingChannels.Contains(channel)
                        || !owners.TryAdd(channel, new ChannelCurrentOwner(channel, peer, owner, epoch, operation)))
                        throw new InvalidDataException("The ownership journal contains an inconsistent current owner.");
                }
            // This is the reverse check: every Committed binding must be the one its channel's
            // owner row points to. Two Committed bindings on one channel therefore always fail,
            // because an owner row names only one of them.
            foreach (InitialChannelBinding binding in bindings.Values
                .Where(binding => binding.State == InitialBindingState.Committed))
            {
                if (!owners.TryGetValue(binding.ChannelId, out ChannelCurrentOwner current)
                    || current.BindingOperationId != binding.OperationId)
                    throw new InvalidDataException("A committed channel owner is missing or ambiguous. It was not recreated.");
            }
            var rows = new OwnershipRows(bindings, owners);
            command.CommandText = "PRAGMA user_version;";
            // From user_version 4, ownership may have moved, so owners are checked against the
            // transfer history. Below 4, each owner must still be at epoch 1 and equal the
            // binding's initial owner. The bindings indexer cannot miss, because every owner's
            // operation was matched above.
            if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) >= 4)
            {
                ValidateTransferHistory(rows, ReadTransferRows(connection, transaction));
            }
            else if (owners.Values.Any(owner => owner.Epoch != 1
                || bindings[owner.BindingOperationId].InitialOwnerHostId != owner.OwnerHostId))
            {
                throw new InvalidDataException("The initial owner does not match its binding.");
            }
            return rows;
        }
    }
    /// <summary>
    /// Rejects a binding whose two hosts are equal, or that names neither host as this one. Because
    /// &amp;&amp; binds tighter than ||, the second test needs both hosts to differ from HostId.
    /// </summary>
    private void ValidateBindingHosts(string initialOwner, string other)
    {
        ValidateCanonicalId(initialOwner);
        ValidateCanonicalId(other);
        if (initialOwner == other || initialOwner != HostId && other != HostId)
            throw new InvalidDataException("The binding must name this host and one distinct persistent peer.");
    }
    /// <summary>
    /// Only the hyphenated "D" form of a non-empty Guid is accepted, and it must equal its own
    /// canonical formatting. ToString("D") yields lower-case hex, so upper-case or braced input
    /// fails.
    /// </summary>
    private static void ValidateCanonicalId(string value)
    {
        if (!Guid.TryParseExact(value, "D", out Guid identifier)
            || identifier == Guid.Empty || identifier.ToString("D") != value)
            throw new InvalidDataException("The ownership operation or host ID is invalid.");
    }
    /// <summary>
    /// A NULL value or a non-text storage class is rejected rather than converted, so numbers
    /// stored in text columns are not silently accepted.
    /// </summary>
    private static string ReadText(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal) || reader.GetFieldType(ordinal) != typeof(string))
            throw new InvalidDataException("The ownership journal contains a non-text identifier or field.");
        return reader.GetString(ordinal);
    }
    /// <summary>
    /// An unknown operation here is treated as a caller error (InvalidOperationException), not
    /// journal corruption.
    /// </summary>
    private static InitialChannelBinding RequiredBinding(OwnershipRows rows, string operationId)
    {
        if (!rows.Bindings.TryGetValue(operationId, out InitialChannelBinding? binding))
            throw new InvalidOperationException("The initial binding operation is unknown.");
        return binding;
    }
    /// <summary>
    /// Builds the ownership view that the protocol exchanges for one channel. It covers the current
    /// owner and epoch, the peer, any pending binding and any pending transfer command. The context
    /// is validated on both input and output.
    /// </summary>
    internal PlayoutChannelOwnershipContext ReadChannelOwnershipContext(string channelId)
    {
        PlayoutChannelOwnershipContextProtocol.Validate(
            new GetPlayoutChannelOwnershipRequest(channelId));
        lock (_gate)
        {
            OwnershipRows owners = ReadValidatedOwnership(channelId);
            owners.Owners.TryGetValue(channelId, out ChannelCurrentOwner? owner);
            // SingleOrDefault throws if more than one pending intent matches, so at most one
            // pending binding per channel is tolerated.
            ChannelBindingIntent? intent = ReadBindingIntents().SingleOrDefault(
                i => i.ChannelId == channelId && i.State == BindingIntentState.Pending);
            InitialChannelBinding? prepared = owners.Bindings.Values.SingleOrDefault(
                b => b.ChannelId == channelId && b.State == InitialBindingState.Prepared);
            // A pending intent takes precedence. A Prepared binding is used only when there is no
            // intent. When both exist, the check below requires them to describe the same
            // operation and hosts.
            PlayoutChannelBindingRequest? peerBinding = intent is null
                ? prepared is null ? null : new PlayoutChannelBindingRequest(
                    prepared.OperationId, channelId, prepared.InitialOwnerHostId, prepared.OtherHostId)
                : new PlayoutChannelBindingRequest(
                    intent.OperationId, channelId, intent.InitialOwnerHostId, intent.OtherHostId);
            if (intent is not null && prepared is not null &&
                (intent.OperationId != prepared.OperationId
                || intent.InitialOwnerHostId != prepared.InitialOwnerHostId
                || intent.OtherHostId != prepared.OtherHostId))
                throw new InvalidDataException("Pending binding identities disagree.");
            // At most one pending transfer command per channel is allowed. More than one makes
            // SingleOrDefault throw.
            AcceptedTransferCommand? command = ReadTransferCommands().SingleOrDefault(
                c => c.Request.ChannelId == channelId && c.State == TransferCommandState.Pending);
            // The peer comes from the owner row when there is one. Otherwise it is the binding
            // host that is not this host. For example, initial owner this host and other P give P.
            // With neither an owner nor a binding it stays null.
            string? peer = owner?.PeerHostId ?? (peerBinding is null ? null :
                peerBinding.InitialOwnerHostId == HostId ? peerBinding.OtherHostId : peerBinding.InitialOwnerHostId);
            var context = new PlayoutChannelOwnershipContext(
                channelId, HostId, peer, owner?.OwnerHostId, owner?.Epoch, peerBinding,
                command is null ? null : new PlayoutOwnershipTransferRequest(
                    command.Request.OperationId, channelId, command.Request.SourceHostId,
                    command.Request.TargetHostId, command.Request.ExpectedEpoch));
            PlayoutChannelOwnershipContextProtocol.Validate(context);
            return context;
        }
    }
    /// <summary>
    /// Unlike the other reads, this path does not call ReadFailureRows or ReadMarkers before
    /// reading. It returns null when the channel has no registered run order.
    /// </summary>
    internal OwnershipTransferRunReceipt? ReadLatestLocalTransferRun(string channelId)
    {
        ValidateChannelId(channelId);
        lock (_gate)
        {
            VerifyComponents();
            using SqliteConnection connection = OpenConnection(false);
            using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
            VerifyDatabase(connection, SchemaVersion, transaction);
            return ReadLatestLocalTransferRunRows(connection, transaction, channelId);
        }
    }
    private OwnershipTransferRunReceipt? ReadLatestLocalTransferRunRows(
        SqliteConnection connection, SqliteTransaction transaction, string channelId)
    {
        if (!ReadLocalRunOrderRows(connection, transaction).TryGetValue(channelId, out string? operation))
            return null;
        // Looks up the full run receipt for the operation that was registered last on the channel.
        return ReadTransferRunRows(connection, transaction)[operation];
    }
    /// <summary>
    /// Maps each channel to the operation registered last in sequence order. Below user_version 8
    /// the ordering table does not exist, so the map is empty. Later rows overwrite earlier ones:
    /// rows (1, c, A) and (5, c, B) give c -&gt; B.
    /// </summary>
    private Dictionary<string, string> ReadLocalRunOrderRows(
        SqliteConnection connection, SqliteTransaction transaction)
    {
        using SqliteCommand version = connection.CreateCommand();
        version.Transaction = transaction;
        version.CommandText = "PRAGMA user_version;";
        if (Convert.ToInt32(version.ExecuteScalar(), CultureInfo.InvariantCulture) < 8)
            return new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string type, string name, string sql) in new (string type, string name, string sql)[]
        {
            ("table", "local_transfer_run_order", LocalRunOrderSql),
            ("index", "local_run_channel_sequence", LocalRunOrderIndexSql)
        })
        {
            // The command is reused for three different statements, so parameters from the
            // previous lookup are cleared first.
            version.Parameters.Clear();
            version.CommandText = "SELECT sql FROM sqlite_schema WHERE type=$type AND name=$name;";
            version.Parameters.AddWithValue("$type", type);
            version.Parameters.AddWithValue("$name", name);
            if (version.ExecuteScalar() as string != sql)
                throw new InvalidDataException("The local runtime ordering schema is missing or changed.");
        }
        Dictionary<string, OwnershipTransferRunReceipt> rootsById = ReadRootTransferRunRows(connection, transaction);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        version.Parameters.Clear();
        version.CommandText = "SELECT sequence,channel_id,operation_id,root_run_id FROM local_transfer_run_order ORDER BY sequence;";
        using SqliteDataReader reader = version.ExecuteReader();
        long previous = 0;
        while (reader.Read())
        {
            string channel = ReadText(reader, 1), operation = ReadText(reader, 2), run = ReadText(reader, 3);
            ValidateChannelId(channel); ValidateCanonicalId(operation); ValidateCanonicalId(run);
            // Sequences must strictly increase and start above 0. Each operation may appear only
            // once. Each row must match its root run's ID and channel, and that run must belong to
            // this host.
            if (reader.GetFieldType(0) != typeof(long) || reader.GetInt64(0) <= previous || !seen.Add(operation)
                || !rootsById.TryGetValue(operation, out OwnershipTransferRunReceipt? root)
                || root.RunId != run
                || root.Request.ChannelId != channel
                || TransferRunOwnership.Host(root.Request, root.Purpose) != HostId)
                throw new InvalidDataException("The local run ordering does not match its immutable roots.");
            previous = reader.GetInt64(0);
            result[channel] = operation;
        }
        // Every operation seen was also found among the roots, so equal counts prove every root
        // run has an order row.
        if (seen.Count != rootsById.Count)
            throw new InvalidDataException("A typed runtime has no durable registration order.");
        return result;
    }
    /// <summary>
    /// Adds a run-order row inside the caller's transaction. Sequence is omitted, so SQLite assigns
    /// the INTEGER PRIMARY KEY. The UNIQUE columns reject a second row for the same operation or
    /// root run.
    /// </summary>
    private static void AppendLocalRunOrder(
        SqliteConnection connection, SqliteTransaction transaction,
        OwnershipTransferRequest request, string rootRunId)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO local_transfer_run_order(channel_id,operation_id,root_run_id) VALUES($channel,$operation,$run);
            """;
        command.Parameters.AddWithValue("$channel", request.ChannelId);
        command.Parameters.AddWithValue("$operation", request.OperationId);
        command.Parameters.AddWithValue("$run", rootRunId);
        _ = command.ExecuteNonQuery();
    }
    /// <summary>
    /// Versions 8 to 12 are only verified, version 7 is upgraded, and any other version is
    /// rejected. deferred: false takes the write lock before the version is read, so the checks and
    /// the DDL see the same state.
    /// </summary>
    private void UpgradeSourceResumeSchema()
    {
        lock (_gate)
        {
            VerifyComponents();
            using SqliteConnection connection = OpenConnection(false);
            using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
            using SqliteCommand version = connection.CreateCommand();
            version.Transaction = transaction;
            version.CommandText = "PRAGMA user_version;";
            int currentVersion = Convert.ToInt32(version.ExecuteScalar(), CultureInfo.InvariantCulture);
            if (currentVersion is >= 8 and <= 12)
            {
                VerifyDatabase(connection, currentVersion, transaction);
                return;
            }
            if (currentVersion != 7) throw new InvalidDataException("The source resume schema cannot be upgraded.");
            VerifyDatabase(connection, 7, transaction);
            ReadFailureRows(connection, transaction);
            ReadMarkers();
            // A leftover marker means an earlier upgrade started, and this code refuses to repeat
            // it rather than guess how far it got.
            if (Path.Exists(Path.Combine(_fenceDirectory, SourceResumeSchemaMarkerName)))
                throw new InvalidDataException("An interrupted source resume upgrade was not repeated.");
            version.CommandText = "SELECT count(*) FROM sqlite_schema WHERE name IN ('source_transfer_run','local_transfer_run_order','local_run_channel_sequence');";
            if (Convert.ToInt32(version.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                throw new InvalidDataException("A partial source resume schema was not overwritten.");
            // The marker is written before any DDL runs. If the transaction then fails, the next
            // attempt stops at the marker check above.
            WriteNewFlushed(Path.Combine(_fenceDirectory, SourceResumeSchemaMarkerName),
                Encoding.UTF8.GetBytes($"8\n{HostId}\n"));
            // The backfill inserts existing runs ordered by channel, expected epoch and operation
            // ID, so within a channel the highest epoch receives the latest sequence. Setting
            // user_version to 8 in the same batch ties the version to the new tables.
            version.CommandText = "CREATE TABLE source_transfer_run (\n    operation_id TEXT NOT NULL PRIMARY KEY,\n    run_id TEXT NOT NULL UNIQUE,\n    lifetime_id TEXT NOT NULL,\n    purpose TEXT NOT NULL CHECK(purpose IN ('SourceAfterAbort','SourceAfterRevert')),\n    first_frame INTEGER NOT NULL CHECK(first_frame IN (0,1)),\n    release_state TEXT NOT NULL CHECK(release_state IN ('Pending','Confirmed','Unconfirmed')),\n    failure_code TEXT) STRICT;" +
                "CREATE TABLE local_transfer_run_order (\n    sequence INTEGER NOT NULL PRIMARY KEY,\n    channel_id TEXT NOT NULL,\n    operation_id TEXT NOT NULL UNIQUE,\n    root_run_id TEXT NOT NULL UNIQUE) STRICT;" +
                "CREATE INDEX local_run_channel_sequence ON local_transfer_run_order(channel_id,sequence DESC);" +
                "INSERT INTO local_transfer_run_order(channel_id,operation_id,root_run_id)\n" +
                "SELECT t.channel_id,r.operation_id,r.run_id FROM channel_transfer_run r\nJOIN channel_ownership_transfer t ON t.operation_id=r.operation_id\n" +
                "ORDER BY t.channel_id,t.expected_epoch,r.operation_id;" +
                "\nPRAGMA user_version=8;";
            // Microsoft.Data.Sqlite runs every statement in the command text. Nothing becomes
            // visible until Commit.
            _ = version.ExecuteNonQuery();
            transaction.Commit();
        }
    }
    /// <summary>
    /// The marker must decode as strict UTF-8 and equal exactly "8\n" plus this host's ID plus
    /// "\n". A byte-order mark or another host's ID fails the comparison.
    /// </summary>
    private void VerifySourceResumeSchemaMarker()
    {
        string marker = new UTF8Encoding(false, true).GetString(
            ReadSmallFile(Path.Combine(_fenceDirectory, SourceResumeSchemaMarkerName)));
        if (marker != $"8\n{HostId}\n")
            throw new InvalidDataException("The source resume marker is missing, foreign or invalid.");
    }
    /// <summary>
    /// Records the resume run for a resolved transfer, on the source host only. The purpose must be
    /// a defined value other than None. All inputs are validated before the write starts.
    /// </summary>
    internal void RegisterSourceResumeRun(
        OwnershipTransferRequest request,
        PlayoutTransferRunPurpose purpose,
        string runId,
        string lifetimeId,
        string databaseGeneration,
        string configurationFingerprint)
    {
        ValidateTransferRequest(request); ValidateCanonicalId(runId); ValidateCanonicalId(lifetimeId);
        ValidateRunOrigin(databaseGeneration, configurationFingerprint);
        if (purpose == PlayoutTransferRunPurpose.None || !Enum.IsDefined(purpose) || HostId != request.SourceHostId)
            throw new InvalidOperationException("Only this operation's source may register its resolved resume.");
        WriteTransfer((connection, transaction, owners, transfers) =>
        {
            // Requires the stored transfer to equal this exact request and to be in the state that
            // purpose implies. No other pending transfer may exist on the channel.
            if (!transfers.TryGetValue(request.OperationId, out ChannelOwnershipTransfer? transfer)
                || transfer.Request != request || transfer.State != TransferRunOwnership.State(purpose)
                || transfers.Values.Any(t => t.ChannelId == request.ChannelId && IsPendingTransfer(t.State)))
                throw new InvalidOperationException("The exact resolved transfer is required before resuming its source.");
            // This host must currently own the channel at the epoch that TransferRunOwnership
            // derives for this purpose.
            RequireCurrentTransferOwner(request, owners.Owners[request.ChannelId], HostId,
                TransferRunOwnership.Epoch(request, purpose));
            var registration = new TransferRunRegistration(
                runId, lifetimeId, databaseGeneration, configurationFingerprint, purpose);
            // If the operation already has a run, the existing registration is checked against
            // this one instead of inserting a second. Otherwise the origin is checked before the
            // insert.
            if (ReadTransferRunRows(connection, transaction).ContainsKey(request.OperationId))
                RequireExistingRunRegistration(connection, transaction, request, registration);
            else
            {
                RequireAcceptedSourceResumeOrigin(connection, transaction, request,
                    databaseGeneration, configurationFingerprint);
                InsertRunRegistration(connection, transaction, request, registration);
            }
            return transfer;
        });
    }
}
