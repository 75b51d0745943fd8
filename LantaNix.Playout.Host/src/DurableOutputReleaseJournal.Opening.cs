/*
 * Keeps a per-host journal in one data directory made of three parts: an identity file, a SQLite
 * database, and a fence directory of per-channel marker files plus schema marker files. Open
 * creates all three only when none exists, then re-reads the identity and runs boundary checks and
 * schema upgrades in a fixed order before one full validating read. Every operation takes _gate,
 * checks that the three parts still exist and carry this HostId, opens a fresh connection,
 * verifies integrity, schema version and identity, and only then reads or writes. Unconfirmed
 * output stops are stored twice, as a flushed fence file first and then a row, and reads merge
 * both sources. Initial channel bindings move from Prepared to either Committed, which creates an
 * epoch-1 owner row, or Revoked.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
namespace LantaNix.Playout.Host;

/// <summary>
/// Durably remembers channels whose output outcome cannot be proven. The host identity is created only
/// with an absent SQLite file and no host files.
/// </summary>
internal sealed partial class DurableOutputReleaseJournal
{
    /// <summary>
    /// Creates a fresh journal or reopens an existing one, then brings its schema forward and
    /// proves the whole store readable before handing it out; any inconsistency surfaces as an
    /// exception here rather than on first use.
    /// </summary>
    internal static DurableOutputReleaseJournal Open(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        var fullPath = Path.GetFullPath(dataDirectory);
        Directory.CreateDirectory(fullPath);
        var databasePath = Path.Combine(fullPath, DatabaseName);
        var identityPath = Path.Combine(fullPath, IdentityName);
        var fenceDirectory = Path.Combine(fullPath, PendingDirectoryName);

        // Creation runs only when all three parts are absent. If any one of them survives, nothing
        // is regenerated, so a lost identity file or database later fails in ReadIdentity or
        // VerifyComponents instead of being replaced with a new host ID.
        if (!Path.Exists(databasePath) && !Path.Exists(identityPath) && !Path.Exists(fenceDirectory))
        {
            // The fence directory comes first, so a crash during creation leaves at least one part
            // present and the check above will not silently create a second identity.
            Directory.CreateDirectory(fenceDirectory);
            var hostId = Guid.NewGuid().ToString("D");
            // WriteNewFlushed uses CreateNew, so an identity file that appeared in the meantime
            // makes this throw instead of being overwritten; the bytes reach the disk before the
            // database exists.
            WriteNewFlushed(identityPath, Encoding.UTF8.GetBytes(IdentityHeader + hostId + "\n"));
            var created = new DurableOutputReleaseJournal(fullPath, hostId);
            // This is the only ReadWrite-Create open; every other connection uses ReadWrite, so a
            // missing database file fails instead of coming back empty.
            using var connection = created.OpenConnection(create: true);
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Schema version 1: the CHECK constraints allow exactly one identity row, reject blank
            // channel IDs, and accept only the single failure code that Record writes.
            command.CommandText = """
                CREATE TABLE host_identity (
                    singleton INTEGER NOT NULL PRIMARY KEY CHECK(singleton = 1),
                    host_id TEXT NOT NULL);
                CREATE TABLE output_release_failures (
                    channel_id TEXT NOT NULL PRIMARY KEY CHECK(length(trim(channel_id)) > 0),
                    recorded_at TEXT NOT NULL,
                    code TEXT NOT NULL CHECK(code = 'channel.output.stop_unconfirmed'));
                INSERT INTO host_identity(singleton, host_id) VALUES(1, $host);
                PRAGMA user_version = 1;
                """;
            command.Parameters.AddWithValue("$host", hostId);
            command.ExecuteNonQuery();
            // Tables, identity row and user_version 1 commit together, so a version-1 database
            // never exists without its tables.
            transaction.Commit();
        }

        // The identity is read back from disk even right after creation, so both paths continue
        // with a value that passed the same format checks.
        var journalHostId = ReadIdentity(identityPath);
        var journal = new DurableOutputReleaseJournal(fullPath, journalHostId);
        // The boundary checks run before any upgrade step, and the upgrades then run in a fixed
        // order; UpgradeOwnershipSchema below moves version 1 to 2 and only verifies when the
        // version is already 2 or later.
        journal.ValidateCommandOutcomesUpgradeBoundary();
        journal.ValidateTransferInboundUpgradeBoundary();
        journal.ValidateTargetStopUpgradeBoundary();
        journal.ValidateTransferCommandUpgradeBoundary();
        journal.UpgradeOwnershipSchema();
        journal.UpgradeBindingIntentSchema();
        journal.UpgradeTransferSchema();
        journal.UpgradeTransferRunSchema();
        journal.UpgradeTransferRecoverySchema();
        journal.UpgradeTransferRevertSchema();
        journal.UpgradeSourceResumeSchema();
        journal.UpgradeTransferCommandSchema();
        journal.UpgradeTargetStopSchema();
        journal.UpgradeTransferInboundSchema();
        journal.UpgradeCommandOutcomesSchema();
        // The result is discarded; the call runs the full verification at the current
        // SchemaVersion and parses every failure row and fence, so a damaged journal is never
        // returned.
        journal.ReadFailures();
        return journal;
    }

    /// <summary>
    /// Returns the sorted, deduplicated union of channel IDs found in fence files and in failure
    /// rows. A channel whose fence was written but whose row insert failed still appears.
    /// </summary>
    internal string[] ReadFailures()
    {
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection();
            // A deferred transaction keeps the verification and the row read on one consistent
            // snapshot of the database.
            using var transaction = connection.BeginTransaction(deferred: true);
            VerifyDatabase(connection, transaction: transaction);
            var result = new HashSet<string>(ReadMarkers(), StringComparer.Ordinal);
            result.UnionWith(ReadFailureRows(connection, transaction));
            // Ordinal sorting makes the output order independent of culture and of which source a
            // channel came from.
            return result.Order(StringComparer.Ordinal).ToArray();
        }
    }

    /// <summary>
    /// Reads every failure row and rejects the whole read if any row has a blank or oversized
    /// channel ID, a recorded_at that does not parse exactly in round-trip "O" format, or any other
    /// code.
    /// </summary>
    static string[] ReadFailureRows(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        var result = new List<string>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT channel_id, recorded_at, code FROM output_release_failures;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = ReadText(reader, 0);
            ValidateChannelId(id);
            if (!DateTimeOffset.TryParseExact(
                    ReadText(reader, 1), "O", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out _) ||
                ReadText(reader, 2) != "channel.output.stop_unconfirmed")
            {
                throw new InvalidDataException("The output release journal contains an invalid failure record.");
            }
            result.Add(id);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Records a channel whose output stop could not be confirmed. Repeated calls are harmless: the
    /// fence is written only once and the insert ignores an existing row, which keeps its first
    /// recorded_at.
    /// </summary>
    internal void Record(string channelId)
    {
        ValidateChannelId(channelId);
        lock (_gate)
        {
            VerifyComponents();
            // The fence goes to disk before the row, so a failure between the two steps still
            // leaves the channel visible to ReadFailures.
            var path = MarkerPath(channelId);
            // The fence holds "1", the host ID and the base64 channel ID, each ending in a
            // newline, which is the four-part layout ReadMarker expects after splitting.
            if (!File.Exists(path))
                WriteNewFlushed(path, Encoding.UTF8.GetBytes("1\n" + HostId + "\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(channelId)) + "\n"));
            else
                ReadMarker(path);
            // A single statement with no explicit transaction commits on its own.
            using var connection = OpenConnection();
            VerifyDatabase(connection);
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO output_release_failures(channel_id, recorded_at, code)
                VALUES($channel, $at, 'channel.output.stop_unconfirmed')
                ON CONFLICT(channel_id) DO NOTHING;
                """;
            command.Parameters.AddWithValue("$channel", channelId);
            // UTC in round-trip "O" format, the exact format ReadFailureRows requires when
            // parsing.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The identity file is re-read on every call, so a replaced identity, a removed database or a
    /// removed fence directory stops all operations instead of letting them run against a fresh
    /// store.
    /// </summary>
    void VerifyComponents()
    {
        if (ReadIdentity(_identityPath) != HostId || !File.Exists(_databasePath) || !Directory.Exists(_fenceDirectory))
            throw new InvalidDataException("The host output release journal is missing or belongs to another host. It was not reset.");
    }

    /// <summary>
    /// Decodes with a UTF-8 decoder that throws on invalid bytes, then requires the header prefix,
    /// one trailing newline, and a GUID between them.
    /// </summary>
    static string ReadIdentity(string path)
    {
        var bytes = ReadSmallFile(path);
        var text = new UTF8Encoding(false, true).GetString(bytes);
        if (!text.StartsWith(IdentityHeader, StringComparison.Ordinal) || !text.EndsWith('\n'))
            throw new InvalidDataException("The persistent host identity is invalid. It was not regenerated.");
        // Slices out the text between the header and the final newline.
        var value = text[IdentityHeader.Length..^1];
        // The round-trip comparison accepts only the lowercase hyphenated form that ToString("D")
        // produces, so an uppercase or braced GUID fails; the all-zero GUID is also rejected.
        if (!Guid.TryParseExact(value, "D", out var guid) || guid == Guid.Empty || guid.ToString("D") != value)
            throw new InvalidDataException("The persistent host identity is invalid. It was not regenerated.");
        return value;
    }

    /// <summary>
    /// Every file in the fence directory that is not one of the named schema markers is treated as
    /// a channel fence, so a stray file makes ReadMarker throw rather than being skipped.
    /// </summary>
    string[] ReadMarkers() =>
        Directory.GetFiles(_fenceDirectory)
            .Where(path => Path.GetFileName(path) != OwnershipSchemaMarkerName &&
                Path.GetFileName(path) != BindingIntentSchemaMarkerName &&
                Path.GetFileName(path) != TransferSchemaMarkerName &&
                Path.GetFileName(path) != TransferRunSchemaMarkerName &&
                Path.GetFileName(path) != TransferRecoverySchemaMarkerName &&
                Path.GetFileName(path) != TransferRevertSchemaMarkerName &&
                Path.GetFileName(path) != SourceResumeSchemaMarkerName &&
                Path.GetFileName(path) != TransferCommandSchemaMarkerName &&
                Path.GetFileName(path) != TargetStopSchemaMarkerName &&
                Path.GetFileName(path) != TransferInboundSchemaMarkerName &&
                Path.GetFileName(path) != CommandOutcomesSchemaMarkerName)
            .Select(ReadMarker)
            .ToArray();

    /// <summary>
    /// Parses and checks one channel fence and returns its channel ID.
    /// </summary>
    string ReadMarker(string path)
    {
        var parts = new UTF8Encoding(false, true).GetString(ReadSmallFile(path)).Split('\n');
        // Splitting "1\nHOST\nB64\n" on newlines gives four parts with an empty last one; a
        // missing or extra newline, a different version or a foreign host ID fails here.
        if (parts.Length != 4 || parts[0] != "1" || parts[1] != HostId || parts[3].Length != 0)
            throw new InvalidDataException("An output release fence has an invalid identity or format.");
        // Base64 that is invalid, or bytes that are not valid UTF-8, throw here rather than
        // yielding a partial ID.
        var id = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(parts[2]));
        ValidateChannelId(id);
        // The file name must equal the hash of the decoded ID, so a fence that was renamed or
        // copied under another channel's name is rejected.
        if (!string.Equals(Path.GetFileName(path), Path.GetFileName(MarkerPath(id)), StringComparison.Ordinal))
            throw new InvalidDataException("An output release fence does not match its channel.");
        return id;
    }

    /// <summary>
    /// The file name is the uppercase hex SHA-256 of the UTF-8 channel ID (64 characters) plus
    /// ".fence", so any channel ID maps to a valid, fixed-length file name.
    /// </summary>
    string MarkerPath(string id) => Path.Combine(_fenceDirectory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))) + ".fence");
    /// <summary>
    /// The 4096-byte cap keeps the largest fence within ReadSmallFile's limit: 4096 bytes encode to
    /// 5464 base64 characters, and adding "1", the 36-character host ID and three newlines gives
    /// 5504 bytes, under 8192.
    /// </summary>
    static void ValidateChannelId(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || Encoding.UTF8.GetByteCount(id) > 4096)
            throw new InvalidDataException("An output release fence has an invalid channel ID.");
    }

    /// <summary>
    /// Rejects files over 8192 bytes before allocating the buffer; ReadExactly throws if the file
    /// yields fewer bytes than its reported length.
    /// </summary>
    static byte[] ReadSmallFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 8192) throw new InvalidDataException("The host identity or release fence exceeds its format limit.");
        var result = new byte[checked((int)stream.Length)];
        stream.ReadExactly(result);
        return result;
    }

    /// <summary>
    /// CreateNew makes this throw if the file exists, so it never overwrites, and flushToDisk
    /// pushes the bytes to storage before returning.
    /// </summary>
    static void WriteNewFlushed(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Each call opens its own unpooled, private-cache connection, so every operation sees the
    /// current file rather than state cached by an earlier connection; DefaultTimeout is 1 second.
    /// </summary>
    SqliteConnection OpenConnection(bool create = false)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = 1
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // synchronous EXTRA is the strongest durability setting, and trusted_schema OFF limits
            // which functions schema objects such as triggers or views can call.
            command.CommandText = "PRAGMA synchronous = EXTRA; PRAGMA trusted_schema = OFF;";
            command.ExecuteNonQuery();
            command.CommandText = "PRAGMA journal_mode;";
            // Only the rollback journal in delete mode is accepted; a database switched to another
            // mode, such as WAL, is refused.
            if (!string.Equals(command.ExecuteScalar() as string, "delete", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The output release journal uses an unsupported journaling mode.");
            return connection;
        }
        catch
        {
            // The connection is disposed on any failure so a half-configured handle never leaks;
            // the original exception is rethrown.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks integrity, the exact schema version, and that exactly one identity row matches
    /// HostId, then applies every version-specific check up to expectedSchema, so higher versions
    /// run all lower checks too.
    /// </summary>
    void VerifyDatabase(SqliteConnection connection, int expectedSchema = SchemaVersion, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA quick_check;";
        if (!string.Equals(command.ExecuteScalar() as string, "ok", StringComparison.Ordinal))
            throw new InvalidDataException("The host output release journal failed its integrity check.");
        command.CommandText = "PRAGMA user_version;";
        if (Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) != expectedSchema)
            throw new InvalidDataException("The host output release journal has an unsupported schema.");
        command.CommandText = "SELECT host_id FROM host_identity WHERE singleton = 1;";
        if (!string.Equals(command.ExecuteScalar() as string, HostId, StringComparison.Ordinal))
            throw new InvalidDataException("The output release journal belongs to another host.");
        command.CommandText = "SELECT count(*) FROM host_identity;";
        if (Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) != 1)
            throw new InvalidDataException("The output release journal has an ambiguous host identity.");
        // LIMIT 0 reads no rows but still fails if the table or any of the three columns is
        // missing.
        command.CommandText = "SELECT channel_id, recorded_at, code FROM output_release_failures LIMIT 0;";
        using (command.ExecuteReader()) { }
        // From version 2 on, each level requires its schema marker file and reads its rows through
        // helpers that throw on invalid data.
        if (expectedSchema >= 2)
        {
            VerifyOwnershipSchemaMarker();
            var rows = ReadOwnershipRows(connection, transaction);
            if (expectedSchema >= 3)
            {
                VerifyBindingIntentSchemaMarker();
                var intents = ReadBindingIntentRows(connection, transaction, rows);
                // From version 4 on, an ID used by a binding intent must not also name an
                // ownership transfer.
                if (expectedSchema >= 4 && intents.Keys.Intersect(ReadTransferRows(connection, transaction).Keys).Any())
                    throw new InvalidDataException("A transfer ID aliases an initial binding intent.");
            }

            if (expectedSchema >= 4)
                VerifyTransferSchemaMarker();
            if (expectedSchema >= 5)
            {
                VerifyTransferRunSchemaMarker();
                ReadTransferRunRows(connection, transaction);
            }
            if (expectedSchema >= 6)
                VerifyTransferRecoverySchemaMarker();
            if (expectedSchema >= 7)
            {
                VerifyTransferRevertSchemaMarker();
                ReadTransferRevertRows(connection, transaction);
            }
            if (expectedSchema >= 8)
            {
                VerifySourceResumeSchemaMarker();
                ReadLocalRunOrderRows(connection, transaction);
            }
            if (expectedSchema >= 9)
            {
                VerifyTransferCommandSchemaMarker();
                ReadTransferCommandRows(connection, transaction);
            }
            if (expectedSchema >= 10)
            {
                VerifyTargetStopSchemaMarker();
                ReadTargetOperatorStopRows(connection, transaction);
            }
            if (expectedSchema >= 11)
            {
                VerifyTransferInboundSchemaMarker();
                ReadTargetInboundRows(connection, transaction);
            }
            if (expectedSchema >= SchemaVersion)
            {
                VerifyCommandOutcomesSchemaMarker();
            }
        }
    }

    /// <summary>
    /// Moves a version-1 journal to version 2 inside one transaction; a journal already at 2 or
    /// later is only verified at its own version and left unchanged.
    /// </summary>
    void UpgradeOwnershipSchema()
    {
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "PRAGMA user_version;";
            var existing = Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            if (existing is >= 2 and <= SchemaVersion)
            {
                VerifyDatabase(connection, existing, transaction);
                return;
            }
            // Any version other than 1 at this point, including 0 or one above SchemaVersion, is
            // refused rather than reset.
            if (existing != 1)
                throw new InvalidDataException("The ownership journal has an unsupported schema. It was not reset.");
            // Before changing anything, the version-1 store is fully validated: database, failure
            // rows and every fence.
            VerifyDatabase(connection, 1, transaction);
            ReadFailureRows(connection, transaction);
            ReadMarkers();
            // Version 1 with any later marker file present means an earlier upgrade wrote its
            // marker but never committed, or the database was rolled back; in both cases the
            // upgrade is refused rather than repeated.
            if (Path.Exists(Path.Combine(_fenceDirectory, OwnershipSchemaMarkerName)) ||
                Path.Exists(Path.Combine(_fenceDirectory, BindingIntentSchemaMarkerName)) ||
                Path.Exists(Path.Combine(_fenceDirectory, TransferSchemaMarkerName)) ||
                Path.Exists(Path.Combine(_fenceDirectory, TransferRunSchemaMarkerName)) ||
                Path.Exists(Path.Combine(_fenceDirectory, TransferRecoverySchemaMarkerName)) ||
                Path.Exists(Path.Combine(_fenceDirectory, TransferRevertSchemaMarkerName)) ||
                Path.Exists(Path.Combine(_fenceDirectory, SourceResumeSchemaMarkerName)))
                throw new InvalidDataException("An ownership upgrade was interrupted or downgraded. It was not repeated.");
            // None of the tables or indexes created by this or later upgrades may already exist,
            // so a partial schema is never built over.
            command.CommandText = "SELECT count(*) FROM sqlite_schema WHERE name IN ('channel_current_owner', 'channel_binding_operation', 'one_prepared_binding_per_channel', 'channel_binding_intent', 'one_pending_binding_intent_per_channel', 'channel_ownership_transfer', 'one_pending_transfer_per_channel', 'channel_transfer_run', 'channel_transfer_run_origin', 'channel_transfer_successor','channel_transfer_revert_intent','source_transfer_run','local_transfer_run_order','local_run_channel_sequence');";
            if (Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) != 0)
                throw new InvalidDataException("An incomplete ownership schema was not overwritten.");
            // The marker is written and flushed before the tables commit; a crash between the two
            // leaves version 1 with a marker, which the check above then refuses.
            WriteNewFlushed(Path.Combine(_fenceDirectory, OwnershipSchemaMarkerName), Encoding.UTF8.GetBytes("2\n" + HostId + "\n"));
            // STRICT enforces column types; the partial unique index allows at most one Prepared
            // binding per channel, and each owner row points to exactly one binding operation with
            // an epoch of at least 1.
            command.CommandText = """
                CREATE TABLE channel_binding_operation (
                    operation_id TEXT NOT NULL PRIMARY KEY,
                    channel_id TEXT NOT NULL,
                    initial_owner_host_id TEXT NOT NULL,
                    other_host_id TEXT NOT NULL,
                    state TEXT NOT NULL CHECK(state IN ('Prepared', 'Committed', 'Revoked')),
                    created_at TEXT NOT NULL) STRICT;
                CREATE TABLE channel_current_owner (
                    channel_id TEXT NOT NULL PRIMARY KEY,
                    peer_host_id TEXT NOT NULL,
                    owner_host_id TEXT NOT NULL,
                    epoch INTEGER NOT NULL CHECK(epoch >= 1),
                    binding_operation_id TEXT NOT NULL UNIQUE
                        REFERENCES channel_binding_operation(operation_id)) STRICT;
                CREATE UNIQUE INDEX one_prepared_binding_per_channel ON channel_binding_operation(channel_id) WHERE state = 'Prepared';
                PRAGMA user_version = 2;
                """;
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }
    
    /// <summary>
    /// The marker must hold exactly "2", newline, this HostId, newline; no other content is
    /// accepted.
    /// </summary>
    void VerifyOwnershipSchemaMarker()
    {
        var expected = "2\n" + HostId + "\n";
        if (new UTF8Encoding(false, true).GetString(ReadSmallFile(Path.Combine(_fenceDirectory, OwnershipSchemaMarkerName))) != expected)
            throw new InvalidDataException("The ownership schema marker is missing, foreign or invalid. It was not regenerated.");
    }

    /// <summary>
    /// Creates a Prepared binding or returns the one already stored under this operation ID. A
    /// repeat call with the same payload returns the existing binding in whatever state it now has,
    /// without writing; a different payload throws.
    /// </summary>
    internal InitialChannelBinding PrepareInitialBinding(string operationId, string channelId,
        string initialOwnerHostId, string otherHostId)
    {
        ValidateCanonicalId(operationId); ValidateChannelId(channelId);
        ValidateBindingHosts(initialOwnerHostId, otherHostId);
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            VerifyDatabase(connection, transaction: transaction);
            var ownership = ReadOwnershipRows(connection, transaction);
            // Transfer IDs and binding IDs share one namespace, so an ID already used by a
            // transfer is refused.
            if (ReadTransferRows(connection, transaction).ContainsKey(operationId))
                throw new InvalidOperationException("The operation ID already belongs to an ownership transfer.");
            var intents = ReadBindingIntentRows(connection, transaction, ownership);
            if (intents.TryGetValue(operationId, out var priorIntent))
            {
                // A recorded intent under this ID must carry the same payload, and a rejected
                // intent blocks any later prepare.
                RequireIntentPayload(priorIntent, channelId, initialOwnerHostId, otherHostId);
                if (priorIntent.State == BindingIntentState.Rejected)
                    throw new InvalidOperationException("A rejected accepted binding ID cannot prepare later.");
            }
            // A pending intent under a different operation ID reserves the channel.
            if (intents.Values.Any(item => item.ChannelId == channelId && item.State == BindingIntentState.Pending &&
                item.OperationId != operationId))
                throw new InvalidOperationException("A different accepted binding controls this channel.");
            if (ownership.Bindings.TryGetValue(operationId, out var existing))
            {
                if (existing.ChannelId != channelId || existing.InitialOwnerHostId != initialOwnerHostId ||
                    existing.OtherHostId != otherHostId)
                    throw new InvalidOperationException("The binding operation ID already belongs to a different request.");
                return existing;
            }
            // A channel gets a new binding only if it has no owner yet and no Prepared binding;
            // revoked bindings do not block.
            if (ownership.Owners.ContainsKey(channelId) || ownership.Bindings.Values.Any(binding =>
                    binding.ChannelId == channelId && binding.State == InitialBindingState.Prepared))
                throw new InvalidOperationException("This channel already has an owner or an unfinished binding.");
            var binding = new InitialChannelBinding(operationId, channelId,
                initialOwnerHostId, otherHostId, InitialBindingState.Prepared, DateTimeOffset.UtcNow);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO channel_binding_operation(operation_id, channel_id, initial_owner_host_id,
                    other_host_id, state, created_at)
                VALUES($operation, $channel, $owner, $other, 'Prepared', $at);
                """;
            command.Parameters.AddWithValue("$operation", operationId);
            command.Parameters.AddWithValue("$channel", channelId);
            command.Parameters.AddWithValue("$owner", initialOwnerHostId);
            command.Parameters.AddWithValue("$other", otherHostId);
            // CreatedAt is stored in round-trip "O" format.
            command.Parameters.AddWithValue("$at", binding.CreatedAt.ToString("O",
                System.Globalization.CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
            transaction.Commit();
            return binding;
        }
    }

    /// <summary>
    /// Turns a Prepared binding into the channel's first owner at epoch 1; a repeat call on a
    /// Committed binding returns the stored owner without writing.
    /// </summary>
    internal ChannelCurrentOwner CommitInitialBinding(string operationId)
    {
        ValidateCanonicalId(operationId);
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            VerifyDatabase(connection, transaction: transaction);
            var rows = ReadOwnershipRows(connection, transaction);
            var binding = RequiredBinding(rows, operationId);
            // A revoked binding stays revoked, so a commit that arrives after an abort is refused.
            if (binding.State == InitialBindingState.Revoked)
                throw new InvalidOperationException("The initial binding was revoked. A delayed commit is forbidden.");
            if (binding.State == InitialBindingState.Committed) return rows.Owners[binding.ChannelId];
            if (rows.Owners.ContainsKey(binding.ChannelId))
                throw new InvalidOperationException("The initial owner has already been established.");
            // The peer is the host in the binding that is not this host: with this host as initial
            // owner, the other host becomes the peer; otherwise the initial owner does.
            var peer = binding.InitialOwnerHostId == HostId
                ? binding.OtherHostId : binding.InitialOwnerHostId;
            var owner = new ChannelCurrentOwner(binding.ChannelId, peer,
                binding.InitialOwnerHostId, 1, operationId);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The owner insert and the state change commit together, so a Committed binding always
            // has its owner row.
            command.CommandText = """
                INSERT INTO channel_current_owner(channel_id, peer_host_id, owner_host_id, epoch, binding_operation_id)
                VALUES($channel, $peer, $owner, 1, $operation);
                UPDATE channel_binding_operation SET state = 'Committed' WHERE operation_id = $operation;
                """;
            command.Parameters.AddWithValue("$channel", binding.ChannelId);
            command.Parameters.AddWithValue("$peer", peer);
            command.Parameters.AddWithValue("$owner", binding.InitialOwnerHostId);
            command.Parameters.AddWithValue("$operation", operationId);
            command.ExecuteNonQuery();
            transaction.Commit();
            return owner;
        }
    }

    /// <summary>
    /// Revokes a Prepared binding; revoking again does nothing, and a Committed binding cannot be
    /// revoked. The row is kept rather than deleted so that a later commit still sees Revoked and
    /// fails.
    /// </summary>
    internal void AbortInitialBinding(string operationId)
    {
        ValidateCanonicalId(operationId);
        lock (_gate)
        {
            VerifyComponents();
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            VerifyDatabase(connection, transaction: transaction);
            var binding = RequiredBinding(ReadOwnershipRows(connection, transaction), operationId);
            if (binding.State == InitialBindingState.Committed)
                throw new InvalidOperationException("A committed binding cannot be removed by ordinary abort.");
            if (binding.State == InitialBindingState.Revoked) return;
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE channel_binding_operation SET state = 'Revoked' WHERE operation_id = $operation;";
            command.Parameters.AddWithValue("$operation", operationId);
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    /// <summary>
    /// Returns null when no binding has this operation ID.
    /// </summary>
    internal InitialChannelBinding? ReadInitialBinding(string operationId, string channelId)
    {
        ValidateCanonicalId(operationId);
        return ReadValidatedOwnership(channelId).Bindings.GetValueOrDefault(operationId);
    }

    /// <summary>
    /// Returns null when the channel has no committed owner.
    /// </summary>
    internal ChannelCurrentOwner? ReadOwner(string channelId)
        => ReadValidatedOwnership(channelId).Owners.GetValueOrDefault(channelId);

    /// <summary>
    /// True if any binding in any state, including Revoked, ever named this channel.
    /// </summary>
    internal bool HasOwnershipHistory(string channelId) => ReadValidatedOwnership(channelId).Bindings.Values.Any(binding => binding.ChannelId == channelId);
}
