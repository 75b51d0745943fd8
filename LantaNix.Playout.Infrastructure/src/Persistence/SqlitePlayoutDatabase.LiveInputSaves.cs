/*
 * Maps live inputs to and from the live_input table, runs the migrations that create that table
 * (version 12), add its authentication columns (version 33) and add save receipts (version 36),
 * and sends every protected-edit create or save into WriteLiveInputAsync. Receipted saves pair an
 * operation id with a database generation kept in a one-row context table. Reserving a receipt
 * takes the caller's transaction, and a reused operation id fails on the primary key. A receipt
 * can later be read back only while the stored generation still equals the operation's generation.
 * Protected values are encrypted before they are written to playout_secret, and stored
 * query-parameter credentials can be re-checked against a changed source.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Inputs;
using LantaNix.Playout.Infrastructure.Security;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase : IJournalRetentionRepository, ILiveInputAuthenticationRepository, ILiveInputCertificateAuthorityStore, IAtomicLiveInputRepository, ILiveInputSaveReceiptRepository, IAtomicOutputSecretRepository, IPlayoutDatabaseInitializer, IPlayoutChannelRepository, IChannelGroupRepository, IOperatorAuditRepository, IRundownScheduleRepository, IScheduleSourceCatalog, IMediaLibraryRepository, IOutputProfileRepository, ILiveInputRepository, IPlayoutInstallationRepository, IPlayoutSecretStore
{
    /// <summary>
    /// Binds every live_input column parameter, so the caller's command text must use these exact
    /// names. Booleans become 0 or 1 and enums become their names, because the table's CHECK
    /// constraints accept only those values. Optional values go through Db.
    /// </summary>
    private static void BindLiveInput(SqliteCommand command, LiveInput item)
    {
        command.Parameters.AddWithValue("$id", item.Id);
        command.Parameters.AddWithValue("$channel", item.ChannelId);
        command.Parameters.AddWithValue("$name", item.Name);
        command.Parameters.AddWithValue("$enabled", item.Enabled ? 1 : 0);
        // The enum name text has to appear in the protocol CHECK list of the version 12 migration,
        // or the write fails.
        command.Parameters.AddWithValue("$protocol", item.Protocol.ToString());
        command.Parameters.AddWithValue("$uri", item.SourceUri);
        command.Parameters.AddWithValue("$audio", item.AudioMode.ToString());
        command.Parameters.AddWithValue("$connect", item.ConnectTimeoutMilliseconds);
        command.Parameters.AddWithValue("$loss", item.LossTimeoutMilliseconds);
        command.Parameters.AddWithValue("$preroll", item.PrerollMilliseconds);
        command.Parameters.AddWithValue("$return", item.ReturnPolicy.ToString());
        command.Parameters.AddWithValue("$srtMode", Db(item.SrtMode?.ToString()));
        command.Parameters.AddWithValue("$srtLatency", Db(item.SrtLatencyMilliseconds));
        command.Parameters.AddWithValue("$srtStreamId", Db(item.SrtStreamId));
        command.Parameters.AddWithValue("$secretRef", Db(item.PassphraseSecretReference));
        command.Parameters.AddWithValue("$rtspTransport", Db(item.RtspTransport?.ToString()));
        command.Parameters.AddWithValue("$normaliseLoudness", item.NormaliseLoudness ? 1 : 0);
        command.Parameters.AddWithValue("$revision", item.Revision);
        command.Parameters.AddWithValue("$authMode", item.AuthenticationMode.ToString());
        command.Parameters.AddWithValue("$authRef", Db(item.AuthenticationSecretReference));
        command.Parameters.AddWithValue("$caRef", Db(item.CertificateAuthorityReference));
        command.Parameters.AddWithValue("$caHash", Db(item.CertificateAuthorityFingerprint));
    }

    /// <summary>
    /// Columns are looked up by name, so the SELECT may list them in any order but must include all
    /// of them. Argument order follows the LiveInput constructor, which takes revision before
    /// normalise_loudness, the reverse of the order in BindLiveInput.
    /// </summary>
    private static LiveInput ReadLiveInput(SqliteDataReader reader) => new(
        reader.GetString(reader.GetOrdinal("id")),
        reader.GetString(reader.GetOrdinal("channel_id")),
        reader.GetString(reader.GetOrdinal("name")),
        reader.GetInt64(reader.GetOrdinal("enabled")) != 0,
        ParseOutputEnum<LiveInputProtocol>(reader, "protocol"),
        reader.GetString(reader.GetOrdinal("source_uri")),
        ParseOutputEnum<LiveInputAudioMode>(reader, "audio_mode"),
        reader.GetInt32(reader.GetOrdinal("connect_timeout_ms")),
        reader.GetInt32(reader.GetOrdinal("loss_timeout_ms")),
        reader.GetInt32(reader.GetOrdinal("preroll_ms")),
        ParseOutputEnum<LiveInputReturnPolicy>(reader, "return_policy"),
        OptionalEnum<LiveInputSrtMode>(reader, "srt_mode"),
        OptionalInt(reader, "srt_latency_ms"),
        OptionalString(reader, "srt_stream_id"),
        OptionalString(reader, "passphrase_secret_ref"),
        OptionalEnum<LiveInputRtspTransport>(reader, "rtsp_transport"),
        reader.GetInt64(reader.GetOrdinal("revision")),
        reader.GetInt64(reader.GetOrdinal("normalise_loudness")) != 0,
        ParseOutputEnum<LiveInputAuthenticationMode>(reader, "authentication_mode"),
        OptionalString(reader, "authentication_secret_ref"),
        OptionalString(reader, "certificate_authority_ref"),
        OptionalString(reader, "certificate_authority_sha256"));

    /// <summary>
    /// Existing rows get mode 'None' and a NULL reference, which satisfies the new CHECK. The CHECK
    /// ties mode to protocol: UsernamePassword is allowed on Rtsp, Rtmp and Hls, while BearerToken,
    /// Cookie and QueryParameter are allowed only on Hls. An Srt or Udp input can therefore hold
    /// only 'None', and any other mode needs a reference that is 1 to 128 characters long once
    /// trimmed.
    /// </summary>
    private static async Task ApplyLiveInputAuthenticationMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
ALTER TABLE live_input ADD COLUMN authentication_mode TEXT NOT NULL DEFAULT 'None'
    CHECK(authentication_mode IN ('None','UsernamePassword','BearerToken','Cookie','QueryParameter'));
ALTER TABLE live_input ADD COLUMN authentication_secret_ref TEXT
    CHECK((authentication_mode='None' AND authentication_secret_ref IS NULL)
       OR (authentication_mode<>'None' AND authentication_secret_ref IS NOT NULL
           AND length(trim(authentication_secret_ref)) BETWEEN 1 AND 128
           AND ((authentication_mode='UsernamePassword' AND protocol IN ('Rtsp','Rtmp','Hls'))
             OR (authentication_mode IN ('BearerToken','Cookie','QueryParameter') AND protocol='Hls'))));
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
        // Runs on the same transaction as the ALTER statements, so the version bump and the
        // migration record are committed only together with the new columns.
        command.CommandText = "PRAGMA user_version=33;";
        await command.ExecuteNonQueryAsync(cancellationToken);
        command.CommandText = """
INSERT INTO schema_migration(version,name,applied_at_utc)
    VALUES(33,'protected_live_input_authentication',$now);
""";
        // The parameter is added only now because just the insert uses $now.
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Creates the live_input table with row-level rules. Srt rows need a mode and a latency.
    /// Non-Srt rows must leave all four SRT columns NULL, so a Udp row with srt_latency_ms 200 is
    /// rejected. Only Rtsp rows carry a transport. The unique index compares names without case
    /// within a channel, so "Studio" and "studio" on the same channel collide.
    /// </summary>
    private static async Task ApplyLiveInputMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
CREATE TABLE live_input (
    id TEXT PRIMARY KEY,
    channel_id TEXT NOT NULL REFERENCES playout_channel(id) ON DELETE CASCADE,
    name TEXT NOT NULL CHECK(length(trim(name)) BETWEEN 1 AND 80),
    enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),
    protocol TEXT NOT NULL CHECK(protocol IN ('Srt','Rtsp','Rtmp','Udp','Hls')),
    source_uri TEXT NOT NULL,
    audio_mode TEXT NOT NULL CHECK(audio_mode IN ('Source','Silence')),
    connect_timeout_ms INTEGER NOT NULL CHECK(connect_timeout_ms BETWEEN 250 AND 60000),
    loss_timeout_ms INTEGER NOT NULL CHECK(loss_timeout_ms BETWEEN 250 AND 60000),
    preroll_ms INTEGER NOT NULL CHECK(preroll_ms BETWEEN 0 AND 10000),
    return_policy TEXT NOT NULL CHECK(return_policy IN ('Manual','Automatic')),
    srt_mode TEXT CHECK(srt_mode IN ('Caller','Listener','Rendezvous')),
    srt_latency_ms INTEGER CHECK(srt_latency_ms BETWEEN 20 AND 8000),
    srt_stream_id TEXT,
    passphrase_secret_ref TEXT,
    rtsp_transport TEXT CHECK(rtsp_transport IN ('Tcp','Udp')),
    revision INTEGER NOT NULL CHECK(revision >= 0),
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    CHECK((protocol='Srt' AND srt_mode IS NOT NULL AND srt_latency_ms IS NOT NULL)
       OR (protocol<>'Srt' AND srt_mode IS NULL AND srt_latency_ms IS NULL
           AND srt_stream_id IS NULL AND passphrase_secret_ref IS NULL)),
    CHECK((protocol='Rtsp' AND rtsp_transport IS NOT NULL)
       OR (protocol<>'Rtsp' AND rtsp_transport IS NULL))
);
CREATE UNIQUE INDEX ux_live_input_channel_name ON live_input(channel_id,name COLLATE NOCASE);
PRAGMA user_version=12;
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
        // A separate command writes the migration record on the same transaction, so the table and
        // the record commit or roll back together.
        await using SqliteCommand migration = connection.CreateCommand();
        migration.Transaction = transaction;
        migration.CommandText = """
INSERT INTO schema_migration(version,name,applied_at_utc)
VALUES(12,'typed_live_inputs',$now);
""";
        migration.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        await migration.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// A create has no expected revision and no receipt operation, so both go through as null.
    /// Edits are required.
    /// </summary>
    public Task<LiveInput> CreateLiveInputWithProtectedEditsAsync(
        LiveInput input,
        LiveInputProtectedEdits edits,
        OperatorAuditWrite? audit = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(edits);
        return WriteLiveInputAsync(input, null, audit, cancellationToken, edits, null);
    }

    /// <summary>
    /// Same as the create path, except the caller's expected revision is passed for the update.
    /// </summary>
    public Task<LiveInput> SaveLiveInputWithProtectedEditsAsync(
        LiveInput input,
        long expectedRevision,
        LiveInputProtectedEdits edits,
        OperatorAuditWrite? audit = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(edits);
        return WriteLiveInputAsync(input, expectedRevision, audit, cancellationToken, edits, null);
    }

    /// <summary>
    /// Encrypts first: a null result throws LiveInputAuthenticationProtectionException before any
    /// SQL runs. With replace false the statement is a plain insert, so a reference that already
    /// exists breaks the unique constraint that the ON CONFLICT clause relies on. With replace
    /// true, the existing row is overwritten instead.
    /// </summary>
    private async Task StoreLiveInputProtectedValueAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string reference,
        string payload,
        bool replace,
        CancellationToken token)
    {
        byte[] encrypted = ProtectLiveInputAuthentication(payload)
            ?? throw new LiveInputAuthenticationProtectionException();
        // Cancellation is checked after the encryption work and before the database write.
        token.ThrowIfCancellationRequested();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO playout_secret(reference,protected_value,version_id,updated_at_utc)
VALUES($ref,$value,$version,$now)
""" + (replace
            ? " ON CONFLICT(reference) DO UPDATE SET protected_value=$value,version_id=$version,updated_at_utc=$now;"
            : ";");
        command.Parameters.AddWithValue("$ref", reference);
        command.Parameters.AddWithValue("$value", encrypted);
        // Every write stores a fresh 32-character version id, even when the payload is unchanged.
        command.Parameters.AddWithValue("$version", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Checks that the current input's stored credentials still fit the requested input. The
    /// reference must exist and belong to current.Id, the secret row must hold a blob, that blob
    /// must decrypt and parse, and its mode must be QueryParameter. Only then does
    /// ValidateForSource run against the requested input. Each failure before that point throws the
    /// same ArgumentException from InvalidStoredProfile.
    /// </summary>
    private static async Task ValidateStoredQueryForSourceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LiveInput current,
        LiveInput requested,
        CancellationToken token)
    {
        string? reference = current.AuthenticationSecretReference;
        if (reference is null || !LiveInputAuthenticationRuntime.OwnsReference(current.Id, reference))
        {
            throw InvalidStoredProfile();
        }

        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT protected_value FROM playout_secret WHERE reference=$ref;";
        command.Parameters.AddWithValue("$ref", reference);
        // A missing row gives null and a non-blob value gives another type, so both fail this
        // pattern.
        if (await command.ExecuteScalarAsync(token) is not byte[] protectedValue)
        {
            throw InvalidStoredProfile();
        }

        string? payload = MachineSecretProtector.Unprotect(protectedValue);
        token.ThrowIfCancellationRequested();
        if (payload is null)
        {
            throw InvalidStoredProfile();
        }

        LiveInputAuthenticationCredentials credentials;
        try
        {
            credentials = LiveInputAuthenticationCredentials.ParseProtectedPayload(payload);
        }
        catch (ArgumentException)
        {
            throw InvalidStoredProfile();
        }

        if (credentials.Mode != LiveInputAuthenticationMode.QueryParameter)
        {
            throw InvalidStoredProfile();
        }

        credentials.ValidateForSource(requested);
    }

    private static ArgumentException InvalidStoredProfile() =>
        new("Stored access data cannot be validated for the new source. Replace or remove it before changing the source.");

    /// <summary>
    /// Reads the generation on a fresh connection with no transaction. It throws if the context row
    /// is missing or malformed.
    /// </summary>
    public async Task<string> GetLiveInputSaveGenerationAsync(CancellationToken token = default)
    {
        await EnsureInitializedAsync(token);
        await using SqliteConnection connection = await OpenConnectionAsync(token);
        return await ReadLiveInputSaveGenerationAsync(connection, null, token);
    }

    /// <summary>
    /// Returns null when the operation belongs to another generation or no receipt matches. The
    /// query also filters on database_generation. Reading both values in one transaction keeps them
    /// consistent with each other.
    /// </summary>
    public async Task<LiveInputSaveReceipt?> ReadLiveInputSaveReceiptAsync(
        LiveInputSaveOperation operation,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        operation.Validate();
        await EnsureInitializedAsync(token);
        await using SqliteConnection connection = await OpenConnectionAsync(token);
        // A deferred transaction takes its read snapshot at the first SELECT, so the generation
        // check and the receipt lookup see the same database state.
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
        if (await ReadLiveInputSaveGenerationAsync(connection, transaction, token) != operation.DatabaseGeneration)
        {
            return null;
        }

        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT channel_id,input_id,revision,is_create FROM live_input_save_receipt WHERE operation_id=$id AND database_generation=$generation;";
        command.Parameters.AddWithValue("$id", operation.OperationId);
        command.Parameters.AddWithValue("$generation", operation.DatabaseGeneration);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(token);
        if (!await reader.ReadAsync(token))
        {
            return null;
        }

        string channelId = reader.GetString(0);
        string inputId = reader.GetString(1);
        long revision = reader.GetInt64(2);
        long isCreate = reader.GetInt64(3);
        // Repeats the table's is_create rule: a create receipt must have revision 0 and an update
        // receipt a positive revision. For example, is_create 1 with revision 3 throws
        // InvalidDataException.
        if (string.IsNullOrWhiteSpace(channelId) ||
            string.IsNullOrWhiteSpace(inputId) ||
            revision < 0 ||
            isCreate is not (0 or 1) ||
            (isCreate == 1 && revision != 0) ||
            (isCreate == 0 && revision == 0))
        {
            throw new InvalidDataException("Invalid live-input save receipt.");
        }

        return new LiveInputSaveReceipt(operation, channelId, inputId, revision, isCreate == 1);
    }

    /// <summary>
    /// Validates the operation before delegating, so a malformed operation fails before any
    /// connection is opened.
    /// </summary>
    public Task<LiveInput> CreateReceiptedLiveInputAsync(
        LiveInput input,
        LiveInputProtectedEdits edits,
        OperatorAuditWrite? audit,
        LiveInputSaveOperation operation,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(edits);
        ArgumentNullException.ThrowIfNull(operation);
        operation.Validate();
        return WriteLiveInputAsync(input, null, audit, token, edits, operation);
    }

    public Task<LiveInput> SaveReceiptedLiveInputAsync(
        LiveInput input,
        long expectedRevision,
        LiveInputProtectedEdits edits,
        OperatorAuditWrite? audit,
        LiveInputSaveOperation operation,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(edits);
        ArgumentNullException.ThrowIfNull(operation);
        operation.Validate();
        return WriteLiveInputAsync(input, expectedRevision, audit, token, edits, operation);
    }

    /// <summary>
    /// Checks the generation again inside the caller's transaction, so a generation change since
    /// the operation was issued rejects the save. The receipt stores input.Revision, so for a
    /// create that revision must be 0 and for an update it must be positive. Otherwise the table
    /// CHECK fails, and that error is not mapped.
    /// </summary>
    private static async Task ReserveLiveInputSaveReceiptAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LiveInput input,
        bool create,
        LiveInputSaveOperation operation,
        CancellationToken token)
    {
        operation.Validate();
        if (await ReadLiveInputSaveGenerationAsync(connection, transaction, token) != operation.DatabaseGeneration)
        {
            throw new InvalidOperationException("Database history changed. Reconcile before saving.");
        }

        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO live_input_save_receipt(operation_id,database_generation,channel_id,input_id,revision,is_create)
VALUES($id,$generation,$channel,$input,$revision,$create);
""";
        command.Parameters.AddWithValue("$id", operation.OperationId);
        command.Parameters.AddWithValue("$generation", operation.DatabaseGeneration);
        command.Parameters.AddWithValue("$channel", input.ChannelId);
        command.Parameters.AddWithValue("$input", input.Id);
        command.Parameters.AddWithValue("$revision", input.Revision);
        command.Parameters.AddWithValue("$create", create ? 1 : 0);
        try
        {
            await command.ExecuteNonQueryAsync(token);
        }
        catch (SqliteException exception) when (exception.SqliteExtendedErrorCode == 1555)
        {
            throw new LiveInputSaveOperationAlreadyUsedException();
        }
    }

    /// <summary>
    /// The transaction may be null for a standalone read. A missing row makes the scalar null, so
    /// the cast yields null and the code throws.
    /// </summary>
    private static async Task<string> ReadLiveInputSaveGenerationAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken token)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT generation FROM live_input_save_context WHERE singleton=1;";
        string generation = await command.ExecuteScalarAsync(token) as string
            ?? throw new InvalidDataException("Live-input save context is missing.");
        // Accepts only the canonical lowercase 32-character form produced by ToString("N"). An
        // uppercase value parses but fails the round-trip comparison, and the empty Guid is
        // rejected as well.
        if (!Guid.TryParseExact(generation, "N", out Guid parsed) ||
            parsed == Guid.Empty ||
            generation != parsed.ToString("N"))
        {
            throw new InvalidDataException("Live-input save context is invalid.");
        }

        return generation;
    }

    /// <summary>
    /// Both tables are STRICT. The singleton CHECK allows only one context row, and that row is
    /// seeded with a new random generation. Receipts written under a different generation are never
    /// matched by ReadLiveInputSaveReceiptAsync.
    /// </summary>
    private static async Task ApplyLiveInputSaveReceiptMigrationAsync(SqliteConnection connection, CancellationToken token)
    {
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
CREATE TABLE live_input_save_context(
    singleton INTEGER PRIMARY KEY CHECK(singleton=1),
    generation TEXT NOT NULL CHECK(length(generation)=32)
) STRICT;
CREATE TABLE live_input_save_receipt(
    operation_id TEXT PRIMARY KEY NOT NULL CHECK(length(operation_id)=32),
    database_generation TEXT NOT NULL CHECK(length(database_generation)=32),
    channel_id TEXT NOT NULL CHECK(length(channel_id)>0),
    input_id TEXT NOT NULL CHECK(length(input_id)>0),
    revision INTEGER NOT NULL CHECK(revision>=0),
    is_create INTEGER NOT NULL CHECK((is_create=1 AND revision=0) OR (is_create=0 AND revision>0))
) STRICT;
INSERT INTO live_input_save_context(singleton,generation) VALUES(1,$generation);
PRAGMA user_version=36;
INSERT INTO schema_migration(version,name,applied_at_utc) VALUES(36,'live_input_save_receipts',$now);
""";
        // Format "N" yields exactly 32 hex characters, which meets the length CHECK on generation.
        command.Parameters.AddWithValue("$generation", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(token);
        await transaction.CommitAsync(token);
    }
}
