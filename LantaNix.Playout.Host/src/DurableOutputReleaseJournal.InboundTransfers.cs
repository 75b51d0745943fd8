/*
 * Keeps SQLite records of accepted source transfer commands and of transfer requests received by
 * the target host, as part of the journal's wider ownership-transfer history. Most methods follow
 * the same pattern: hold _gate, verify components, open a connection and transaction, check the
 * stored schema, read and cross-check rows against ownership, transfer and binding rows, write,
 * verify the database again, then commit. The readers throw InvalidDataException when any row
 * contradicts that history. The inbound table comes from a 10-to-11 schema upgrade that writes a
 * flushed marker file in the fence directory before the table, so an interrupted upgrade can be
 * detected later. Operator stops are first set as flags on inbound rows and later copied into the
 * channel operator-stop table.
 */
using System.Buffers;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using LantaNix.Playout.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;

namespace LantaNix.Playout.Host;
internal sealed partial class DurableOutputReleaseJournal
{
    /// <summary>
    /// Applies change to one accepted command and stores the result. With a request, that
    /// operation's command is used. With a null request, the single Pending command on
    /// pendingChannel is used. Returns null when no pending command exists, even though the return
    /// type is non-nullable.
    /// </summary>
    private AcceptedTransferCommand ChangeTransferCommand(OwnershipTransferRequest? request,
        string? pendingChannel,Func<AcceptedTransferCommand,AcceptedTransferCommand> change)
    {
        // Validation runs before the lock, so a malformed request fails without opening the
        // database.
        if(request is not null)ValidateTransferRequest(request);
        // The non-deferred transaction asks for the write lock at the start, so the reads and the
        // update below see one consistent state.
        lock(_gate)
        {
            VerifyComponents();
            using SqliteConnection connection=OpenConnection(false);
            using SqliteTransaction transaction=connection.BeginTransaction(false);
            VerifyDatabase(connection,SchemaVersion,transaction);
            // Operator stops are recorded inside the same transaction before the command is read.
            // They are committed on every successful path, including the no-command and no-change
            // returns.
            if(pendingChannel!=null)
            {
                RecordInboundOperatorStops(connection,transaction,pendingChannel);
                RecordTargetOperatorStops(connection,transaction,pendingChannel);
            }
            Dictionary<string,AcceptedTransferCommand> rows=ReadTransferCommandRows(connection,transaction);
            // SingleOrDefault throws if more than one Pending command exists for the channel,
            // rather than picking one.
            AcceptedTransferCommand? current=request is null
                ? rows.Values.SingleOrDefault(c=>c.Request.ChannelId==pendingChannel &&
                    c.State==TransferCommandState.Pending)
                : rows.GetValueOrDefault(request.OperationId);
            if(current is null)
            {
                // A caller that names an operation must find its command. The channel-only form
                // treats absence as a normal outcome and still commits the recorded stops.
                if(request is not null)
                    throw new InvalidOperationException("No accepted command owns this transfer.");
                VerifyDatabase(connection,SchemaVersion,transaction);
                transaction.Commit();
                return null!;
            }
            // The stored command must hold exactly the request it was accepted with.
            if(request!=null && current.Request!=request)
                throw new InvalidOperationException("The accepted command has a different immutable request.");
            AcceptedTransferCommand next=change(current);
            // A delegate that returns a value equal to current by == causes no UPDATE, only a
            // verify and commit.
            if(next==current)
            {
                VerifyDatabase(connection,SchemaVersion,transaction);
                transaction.Commit();
                return current;
            }
            // These guards apply only when a Pending command becomes terminal. Later changes
            // between terminal states skip them.
            if(current.State==TransferCommandState.Pending && next.State!=TransferCommandState.Pending)
            {
                // Superseded is allowed only when the transfer is Committed and the target now
                // owns the channel at one epoch past the expected one. For example, expected epoch
                // 4 requires the target to own the channel at epoch 5.
                if(next.State==TransferCommandState.Superseded)
                {
                    ChannelCurrentOwner owner=ReadOwnershipRows(connection,transaction).Owners[
                        current.Request.ChannelId];
                    if(ReadTransferRows(connection,transaction)[current.Request.OperationId].State!=
                        OwnershipTransferState.Committed || owner.OwnerHostId!=current.Request.TargetHostId ||
                        owner.Epoch!=current.Request.ExpectedEpoch+1)
                        throw new InvalidOperationException(
                            "A superseded target outcome requires its exact current committed ownership.");
                }
                OwnershipTransferRunReceipt? run=ReadLatestLocalTransferRunRows(
                    connection,transaction,current.Request.ChannelId);
                // A null run fails the first comparison, because null differs from the request. So
                // Restored also requires that a local run exists, its ID is the outcome run, it
                // saw a first frame, it is not preroll, its release is still Pending, and it has
                // no failure.
                if(next.State==TransferCommandState.Restored)
                {
                    if(run?.Request!=current.Request || run.RunId!=next.OutcomeRunId ||
                        !run.FirstFrameObserved || run.Purpose==PlayoutTransferRunPurpose.Preroll ||
                        run.Release!=TransferRunRelease.Pending || run.FailureCode!=null)
                        throw new InvalidOperationException(
                            "Restored requires this source's current successful frame-bearing run.");
                }
                // The `is ... or ...` pattern binds tighter than &&. A Stopped, Failed or
                // Superseded outcome therefore throws only when a latest run exists and its
                // release is not Confirmed, for example a run still Pending. When there is no run,
                // these outcomes are allowed.
                if(next.State is TransferCommandState.Stopped or TransferCommandState.Failed
                    or TransferCommandState.Superseded && run!=null &&
                    run.Release!=TransferRunRelease.Confirmed)
                    throw new InvalidOperationException(
                        "The command cannot acknowledge a stopped source before its known owning run was released.");
            }
            // Every mutable column is rewritten from next. The request columns, state history and
            // created_at are not touched.
            using(SqliteCommand update=connection.CreateCommand())
            {
                update.Transaction=transaction;
                update.CommandText="UPDATE source_transfer_command SET target_preparation_id=$preparation,release_requested=$release,rollback_requested=$rollback,\n    resume_revoked=$revoked,state=$state,outcome_run_id=$run,failure_code=$failure WHERE operation_id=$operation;";
                update.Parameters.AddWithValue("$preparation",next.TargetPreparationId??(object)DBNull.Value);
                update.Parameters.AddWithValue("$release",next.ReleaseRequested?1:0);
                update.Parameters.AddWithValue("$rollback",next.RollbackRequested?1:0);
                update.Parameters.AddWithValue("$revoked",next.ResumeRevoked?1:0);
                update.Parameters.AddWithValue("$state",next.State.ToString());
                update.Parameters.AddWithValue("$run",next.OutcomeRunId??(object)DBNull.Value);
                update.Parameters.AddWithValue("$failure",next.FailureCode??(object)DBNull.Value);
                update.Parameters.AddWithValue("$operation",current.Request.OperationId);
                // Exactly one row must change. Throwing here disposes the uncommitted transaction,
                // so the stops recorded above are rolled back as well.
                if(update.ExecuteNonQuery()!=1)
                    throw new InvalidDataException("The accepted command disappeared.");
                VerifyDatabase(connection,SchemaVersion,transaction);
                transaction.Commit();
                return next;
            }
        }
    }
    private static void RequirePendingCommand(AcceptedTransferCommand command)
    {
        if(command.State!=TransferCommandState.Pending)
            throw new InvalidOperationException(
                "A terminal transfer command cannot request another effect.");
    }
    /// <summary>
    /// Null means no failure. Otherwise the code must be 1 to 256 ASCII letters, digits, '-', '.'
    /// or '_'. For example, "render-timeout.2" passes, while "render timeout" fails because of the
    /// space.
    /// </summary>
    private static void ValidateCommandFailure(string? code)
    {
        if(code is not null && (code.Length<1 || code.Length>256 || code.Any(c=>!char.IsAsciiLetterOrDigit(c) &&
            c is not '-' and not '.' and not '_')))
            throw new InvalidDataException("The accepted command failure code is invalid.");
    }
    /// <summary>
    /// Loads every accepted command keyed by operation ID with ordinal comparison, rebuilding each
    /// request from its transfer reservation rather than from the command row.
    /// </summary>
    private Dictionary<string,AcceptedTransferCommand> ReadTransferCommandRows(
        SqliteConnection connection,SqliteTransaction transaction)
    {
        using SqliteCommand version=connection.CreateCommand();
        version.Transaction=transaction;
        version.CommandText="PRAGMA user_version;";
        int stored=Convert.ToInt32(version.ExecuteScalar(),CultureInfo.InvariantCulture);
        // Databases below user version 9 are treated as having no commands, so the returned
        // dictionary is empty.
        if(stored<9)return new(StringComparer.Ordinal);
        // The stored CREATE text must match exactly. The expected table text depends on whether
        // the database has reached SchemaVersion, and the one-pending-per-channel index text is
        // checked too.
        foreach((string type,string name,string expected) in new[]
        {("table","source_transfer_command",stored>=SchemaVersion?CommandOutcomesSql:TransferCommandSql),
         ("index","one_pending_source_command_per_channel",PendingTransferCommandIndexSql)})
        {
            // The same SqliteCommand is reused for every query here, so its parameters are cleared
            // before each new text.
            version.Parameters.Clear();
            version.CommandText="SELECT sql FROM sqlite_schema WHERE type=$type AND name=$name;";
            version.Parameters.AddWithValue("$type",type);
            version.Parameters.AddWithValue("$name",name);
            if(version.ExecuteScalar() as string!=expected)
                throw new InvalidDataException("The accepted transfer command schema is missing or changed.");
        }
        Dictionary<string,ChannelOwnershipTransfer> transfers=ReadTransferRows(connection,transaction);
        Dictionary<string,AcceptedTransferCommand> commands=new(StringComparer.Ordinal);
        version.Parameters.Clear();
        version.CommandText="SELECT operation_id,channel_id,requester_host_id,database_generation,configuration_fingerprint,target_preparation_id,release_requested,rollback_requested,resume_revoked,state,outcome_run_id,failure_code,created_at FROM source_transfer_command;";
        using SqliteDataReader reader=version.ExecuteReader();
        while(reader.Read())
        {
            string operation=ReadText(reader,0);
            // Each command must sit on a transfer with the same operation ID and channel. A
            // command row with no reservation is corruption, not a skipped row.
            if(!transfers.TryGetValue(operation,out ChannelOwnershipTransfer? transfer) ||
                ReadText(reader,1)!=transfer.ChannelId)
                throw new InvalidDataException("The accepted command has no exact transfer reservation.");
            TransferCommandRegistration registration=new(ReadText(reader,2),ReadText(reader,3),ReadText(reader,4));
            ValidateCommandRegistration(transfer.Request,registration);
            string stateText=ReadText(reader,9);
            // Requiring state.ToString() to equal the stored text rejects numeric or otherwise
            // non-canonical spellings that TryParse would accept. For example, a stored "3" fails
            // even when 3 is a defined value.
            if(!Enum.TryParse(stateText,out TransferCommandState state) ||
                !Enum.IsDefined(state) || state.ToString()!=stateText ||
                !DateTimeOffset.TryParseExact(ReadText(reader,12),"O",CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,out DateTimeOffset createdAt))
                throw new InvalidDataException("The accepted command state or timestamp is invalid.");
            AcceptedTransferCommand command=new(transfer.Request,registration.RequesterHostId,
                registration.DatabaseGeneration,registration.ConfigurationFingerprint,
                reader.IsDBNull(5)?null:reader.GetString(5),reader.GetInt64(6)!=0,reader.GetInt64(7)!=0,
                reader.GetInt64(8)!=0,state,reader.IsDBNull(10)?null:reader.GetString(10),
                reader.IsDBNull(11)?null:reader.GetString(11),createdAt);
            if(command.TargetPreparationId!=null)ValidateCanonicalId(command.TargetPreparationId);
            if(command.OutcomeRunId!=null)ValidateCanonicalId(command.OutcomeRunId);
            ValidateCommandFailure(command.FailureCode);
            // Transferred and Superseded require a Committed transfer. Stayed, Restored, Stopped
            // and Failed require an Aborted or Reverted one. Pending is not constrained. A
            // duplicate operation ID also fails through TryAdd.
            if(state is TransferCommandState.Transferred or TransferCommandState.Superseded &&
                transfer.State!=OwnershipTransferState.Committed ||
                state is TransferCommandState.Stayed or TransferCommandState.Restored or
                TransferCommandState.Stopped or TransferCommandState.Failed &&
                transfer.State is not (OwnershipTransferState.Aborted or OwnershipTransferState.Reverted) ||
                !commands.TryAdd(operation,command))
                throw new InvalidDataException("The accepted command outcome contradicts its transfer history.");
        }
        return commands;
    }
    /// <summary>
    /// Runs without _gate or a transaction. Below user version 11, an existing marker file or
    /// inbound table means an earlier upgrade stopped partway, so startup is refused.
    /// </summary>
    private void ValidateTransferInboundUpgradeBoundary()
    {
        VerifyComponents();
        using SqliteConnection connection=OpenConnection(false);
        using SqliteCommand command=connection.CreateCommand();
        command.CommandText="PRAGMA user_version;";
        if(Convert.ToInt32(command.ExecuteScalar(),CultureInfo.InvariantCulture)>=11)return;
        command.CommandText="SELECT count(*) FROM sqlite_schema WHERE name='target_transfer_inbound';";
        if(Path.Exists(Path.Combine(_fenceDirectory,TransferInboundSchemaMarkerName))||
            Convert.ToInt32(command.ExecuteScalar(),CultureInfo.InvariantCulture)!=0)
            throw new InvalidDataException("A partial target inbound upgrade was not overwritten.");
    }
    /// <summary>
    /// Upgrades a version 10 database to 11 by adding the target inbound table. Versions 11 and
    /// SchemaVersion are only verified, and the uncommitted transaction is simply disposed.
    /// </summary>
    private void UpgradeTransferInboundSchema()
    {
        lock(_gate)
        {
            VerifyComponents();
            using SqliteConnection connection=OpenConnection(false);
            using SqliteTransaction transaction=connection.BeginTransaction();
            using SqliteCommand command=connection.CreateCommand();
            command.Transaction=transaction;
            command.CommandText="PRAGMA user_version;";
            int stored=Convert.ToInt32(command.ExecuteScalar(),CultureInfo.InvariantCulture);
            if(stored is 11 or SchemaVersion)
            {
                VerifyDatabase(connection,stored,transaction);
                return;
            }
            // Only version 10 is accepted as a starting point. Any other value, including versions
            // between 11 and SchemaVersion, is refused.
            if(stored!=10)throw new InvalidDataException("The target inbound schema cannot be upgraded.");
            VerifyDatabase(connection,10,transaction);
            command.CommandText="SELECT count(*) FROM sqlite_schema WHERE name='target_transfer_inbound';";
            // A marker or table that already exists at version 10 means an earlier attempt died
            // partway. The upgrade is not retried over it.
            if(Path.Exists(Path.Combine(_fenceDirectory,TransferInboundSchemaMarkerName))||
                Convert.ToInt32(command.ExecuteScalar(),CultureInfo.InvariantCulture)!=0)
                throw new InvalidDataException("An interrupted target inbound upgrade was not repeated.");
            // The marker is written and flushed before the table is created. A crash after this
            // point but before the commit leaves the marker next to a version 10 database, which
            // both boundary checks reject.
            WriteNewFlushed(Path.Combine(_fenceDirectory,TransferInboundSchemaMarkerName),
                Encoding.UTF8.GetBytes("11\n"+HostId+"\n"));
            // The table creation and the user_version bump run in one command text within the
            // transaction, so they commit together.
            command.CommandText="CREATE TABLE target_transfer_inbound (\n    operation_id TEXT NOT NULL PRIMARY KEY,\n    channel_id TEXT NOT NULL,\n    source_host_id TEXT NOT NULL,\n    target_host_id TEXT NOT NULL,\n    expected_epoch INTEGER NOT NULL CHECK(expected_epoch>=1),\n    operator_stop INTEGER NOT NULL CHECK(operator_stop IN (0,1)),\n    created_at TEXT NOT NULL,\n    stopped_at TEXT,\n    CHECK((operator_stop=1)=(stopped_at IS NOT NULL))) STRICT; PRAGMA user_version=11;";
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }
    /// <summary>
    /// The marker must decode as strict UTF-8, because invalid bytes throw. It must also equal
    /// exactly "11", a newline, this host's ID and a newline, which ties the marker to this host.
    /// </summary>
    private void VerifyTransferInboundSchemaMarker()
    {
        string expected="11\n"+HostId+"\n";
        if(new UTF8Encoding(false,true).GetString(ReadSmallFile(Path.Combine(_fenceDirectory,
            TransferInboundSchemaMarkerName)))!=expected)
            throw new InvalidDataException(
                "The target inbound schema marker is missing, foreign or invalid.");
    }
    /// <summary>
    /// Records a peer's transfer request on the target host. The call is idempotent: a repeated
    /// operation ID returns the stored row after its payload is checked against the new request.
    /// </summary>
    internal TargetInboundRequest RegisterTargetInbound(OwnershipTransferRequest request)
    {
        ValidateTransferRequest(request);
        if(HostId!=request.TargetHostId)
            throw new InvalidOperationException("Only the exact target can receive this peer request.");
        lock(_gate)
        {
            VerifyComponents();
            using SqliteConnection connection=OpenConnection(false);
            using SqliteTransaction transaction=connection.BeginTransaction(false);
            VerifyDatabase(connection,SchemaVersion,transaction);
            if(ReadTargetInboundRows(connection,transaction).TryGetValue(
                request.OperationId,out TargetInboundRequest? existing))
            {
                RequireTransferPayload(existing.Request,request);
                return existing;
            }
            OwnershipRows rows=ReadOwnershipRows(connection,transaction);
            Dictionary<string,ChannelOwnershipTransfer> transfers=ReadTransferRows(connection,transaction);
            // An operation ID already used by an initial binding or binding intent cannot be
            // reused for an inbound transfer.
            if(rows.Bindings.ContainsKey(request.OperationId)||
                ReadBindingIntentRows(connection,transaction,rows).ContainsKey(request.OperationId))
                throw new InvalidOperationException("The inbound ID belongs to initial binding history.");
            if(transfers.TryGetValue(request.OperationId,out ChannelOwnershipTransfer? transfer))
                RequireTransferPayload(transfer.Request,request);
            // The channel's peer must be the source. Ownership must then be either the source at
            // the expected epoch or, once the transfer has committed, this host at epoch+1. For
            // example, with expected epoch 4, source@4 passes, this@5 passes only when Committed,
            // and source@5 fails.
            if(!rows.Owners.TryGetValue(request.ChannelId,out ChannelCurrentOwner? owner) ||
                owner.PeerHostId!=request.SourceHostId || ((owner.OwnerHostId!=request.SourceHostId ||
                owner.Epoch!=request.ExpectedEpoch) && (transfer?.State!=OwnershipTransferState.Committed ||
                owner.OwnerHostId!=HostId || owner.Epoch!=request.ExpectedEpoch+1)))
                throw new InvalidOperationException(
                    "The current bound pair and epoch do not permit this inbound target request.");
            // New rows start with no operator stop and a creation time in UTC. The stored text is
            // the "O" form of that same value, so it reads back equal.
            TargetInboundRequest intake=new(request,false,DateTimeOffset.UtcNow,null);
            using SqliteCommand insert=connection.CreateCommand();
            insert.Transaction=transaction;
            insert.CommandText="INSERT INTO target_transfer_inbound(operation_id,channel_id,source_host_id,target_host_id,expected_epoch,operator_stop,created_at) VALUES($operation,$channel,$source,$target,$epoch,0,$at);";
            insert.Parameters.AddWithValue("$operation",request.OperationId);
            insert.Parameters.AddWithValue("$channel",request.ChannelId);
            insert.Parameters.AddWithValue("$source",request.SourceHostId);
            insert.Parameters.AddWithValue("$target",request.TargetHostId);
            insert.Parameters.AddWithValue("$epoch",request.ExpectedEpoch);
            insert.Parameters.AddWithValue("$at",intake.CreatedAt.ToString("O",CultureInfo.InvariantCulture));
            insert.ExecuteNonQuery();
            VerifyDatabase(connection,SchemaVersion,transaction);
            transaction.Commit();
            return intake;
        }
    }
    /// <summary>
    /// Read-only lookup in a deferred transaction. Returns null when this host never registered the
    /// operation, and otherwise checks the stored request against the one given.
    /// </summary>
    internal TargetInboundRequest? ReadTargetInbound(OwnershipTransferRequest request)
    {
        ValidateTransferRequest(request);
        if(HostId!=request.TargetHostId)
            throw new InvalidOperationException("Only the exact target reports this intake.");
        lock(_gate)
        {
            VerifyComponents();
            using SqliteConnection connection=OpenConnection(false);
            using SqliteTransaction transaction=connection.BeginTransaction(true);
            VerifyDatabase(connection,SchemaVersion,transaction);
            TargetInboundRequest? intake=
                ReadTargetInboundRows(connection,transaction).GetValueOrDefault(request.OperationId);
            if(intake!=null)RequireTransferPayload(intake.Request,request);
            return intake;
        }
    }
    /// <summary>
    /// Flags every still-live inbound request on channel as operator-stopped. A request counts as
    /// live when its transfer is absent, Reserved or Committed, and ownership is still source@epoch
    /// or this host@epoch+1. Rows for aborted or reverted transfers are left unchanged.
    /// </summary>
    private void RecordInboundOperatorStops(
        SqliteConnection connection,SqliteTransaction transaction,string channel)
    {
        // Without a current owner row for the channel, no intake is flagged.
        if(!ReadOwnershipRows(connection,transaction).Owners.TryGetValue(channel,out ChannelCurrentOwner? owner))return;
        Dictionary<string,ChannelOwnershipTransfer> transfers=ReadTransferRows(connection,transaction);
        foreach(TargetInboundRequest intake in ReadTargetInboundRows(connection,transaction).Values.Where(r=>
            r.Request.ChannelId==channel && !r.OperatorStopRequested &&
            (!transfers.TryGetValue(r.Request.OperationId,out ChannelOwnershipTransfer? transfer) ||
            transfer.State is OwnershipTransferState.Reserved or OwnershipTransferState.Committed) &&
            (owner.OwnerHostId==r.Request.SourceHostId && owner.Epoch==r.Request.ExpectedEpoch ||
            owner.OwnerHostId==HostId && owner.Epoch==r.Request.ExpectedEpoch+1)))
        {
            using SqliteCommand command=connection.CreateCommand();
            command.Transaction=transaction;
            // The operator_stop=0 guard keeps an existing stop time from being overwritten. Each
            // row receives its own UtcNow timestamp.
            command.CommandText="UPDATE target_transfer_inbound SET operator_stop=1,stopped_at=$at WHERE operation_id=$operation AND operator_stop=0;";
            command.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O",CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$operation",intake.Request.OperationId);
            command.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// On the target host only, copies an operator stop already flagged on the intake into
    /// channel_transfer_operator_stop. ON CONFLICT DO NOTHING makes repeated calls leave the first
    /// row in place.
    /// </summary>
    private void MaterializeInboundOperatorStop(
        SqliteConnection connection,SqliteTransaction transaction,OwnershipTransferRequest request)
    {
        if(HostId!=request.TargetHostId ||
            !ReadTargetInboundRows(connection,transaction).TryGetValue(request.OperationId,
            out TargetInboundRequest? intake) || !intake.OperatorStopRequested)
            return;
        RequireTransferPayload(intake.Request,request);
        using SqliteCommand command=connection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText="INSERT INTO channel_transfer_operator_stop(operation_id,channel_id,created_at) VALUES($operation,$channel,$at) ON CONFLICT(operation_id) DO NOTHING;";
        command.Parameters.AddWithValue("$operation",request.OperationId);
        command.Parameters.AddWithValue("$channel",request.ChannelId);
        // The null-forgiving use is backed by ReadTargetInboundRows, which rejects any row whose
        // stop flag and stopped_at disagree.
        command.Parameters.AddWithValue("$at",intake.StoppedAt!.Value.ToString("O",CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Loads this host's inbound requests keyed by operation ID. Below user version 11 the result
    /// is empty, so callers also work on databases that have not been upgraded.
    /// </summary>
    private Dictionary<string,TargetInboundRequest> ReadTargetInboundRows(
        SqliteConnection connection,SqliteTransaction transaction)
    {
        using SqliteCommand version=connection.CreateCommand();
        version.Transaction=transaction;
        version.CommandText="PRAGMA user_version;";
        if(Convert.ToInt32(version.ExecuteScalar(),CultureInfo.InvariantCulture)<11)
            return new(StringComparer.Ordinal);
        version.CommandText="SELECT sql FROM sqlite_schema WHERE type='table' AND name='target_transfer_inbound';";
        if(version.ExecuteScalar() as string!=TransferInboundSql)
            throw new InvalidDataException("The target inbound schema is missing or changed.");
        Dictionary<string,ChannelOwnershipTransfer> transfers=ReadTransferRows(connection,transaction);
        OwnershipRows rows=ReadOwnershipRows(connection,transaction);
        Dictionary<string,ChannelBindingIntent> intents=ReadBindingIntentRows(connection,transaction,rows);
        Dictionary<string,TargetInboundRequest> inbound=new(StringComparer.Ordinal);
        version.CommandText="SELECT operation_id,channel_id,source_host_id,target_host_id,expected_epoch,operator_stop,created_at,stopped_at FROM target_transfer_inbound;";
        using SqliteDataReader reader=version.ExecuteReader();
        while(reader.Read())
        {
            OwnershipTransferRequest request=new(ReadText(reader,0),ReadText(reader,1),
                ReadText(reader,2),ReadText(reader,3),reader.GetInt64(4));
            ValidateTransferRequest(request);
            // The flag must be stored as an integer 0 or 1. Text or other storage classes are
            // rejected even when they would convert.
            if(reader.GetFieldType(5)!=typeof(long) || reader.GetInt64(5) is not (0 or 1))
                throw new InvalidDataException("The target inbound withdrawal flag is invalid.");
            bool stop=reader.GetInt64(5)==1;
            DateTimeOffset? stoppedAt=null;
            if(!reader.IsDBNull(7))
            {
                if(!DateTimeOffset.TryParseExact(ReadText(reader,7),"O",
                    CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out DateTimeOffset stored))
                    throw new InvalidDataException("The inbound withdrawal timestamp is invalid.");
                stoppedAt=stored;
            }
            // Each row must target this host, have a stop flag matching stopped_at, belong to a
            // channel whose peer is the source, avoid binding and intent IDs, and have a parsable
            // created_at. Any transfer with the same ID must carry an equal request, and the
            // operation ID must not repeat. The owner's epoch is not compared here.
            if(HostId!=request.TargetHostId || stop!=stoppedAt.HasValue ||
                !rows.Owners.TryGetValue(request.ChannelId,out ChannelCurrentOwner? owner) ||
                owner.PeerHostId!=request.SourceHostId || rows.Bindings.ContainsKey(request.OperationId) ||
                intents.ContainsKey(request.OperationId) ||
                !DateTimeOffset.TryParseExact(ReadText(reader,6),"O",CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,out DateTimeOffset createdAt) ||
                transfers.TryGetValue(request.OperationId,out ChannelOwnershipTransfer? transfer) &&
                    transfer.Request!=request || !inbound.TryAdd(request.OperationId,
                new(request,stop,createdAt,stoppedAt)))
                throw new InvalidDataException("The target inbound history has a foreign or changed immutable operation.");
        }
        return inbound;
    }
}
