/*
 * Stores live inputs in SQLite, together with the schema migrations, authentication secrets and
 * certificate authority bundles that belong to them. Every helper that takes a connection and
 * transaction runs inside the caller's transaction, so its writes commit or roll back with the
 * caller's change. Deleting an input runs in this order: check the revision, require the owning
 * channel to be stopped, delete the row, remove its authentication secrets, write the audit
 * record, then commit. Resolving a certificate authority first checks the arguments without
 * touching the database, then checks the stored row's owner, hash, count and PEM against the
 * expected values.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Infrastructure.Inputs;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase :
    IPlayoutDatabaseInitializer,
    IPlayoutChannelRepository,
    IChannelGroupRepository,
    IOperatorAuditRepository,
    IJournalRetentionRepository,
    IRundownScheduleRepository,
    LantaNix.Playout.Abstractions.Schedule.IScheduleSourceCatalog,
    LantaNix.Playout.Abstractions.Media.IMediaLibraryRepository,
    IOutputProfileRepository,
    ILiveInputRepository,
    ILiveInputAuthenticationRepository,
    ILiveInputCertificateAuthorityStore,
    IAtomicLiveInputRepository,
    ILiveInputSaveReceiptRepository,
    IPlayoutInstallationRepository,
    IPlayoutSecretStore,
    IAtomicOutputSecretRepository
{
    /// <summary>
    /// Adds five retention-day columns to playout_installation and records migration 25 in both
    /// schema_migration and user_version, all in one transaction. Existing rows pick up the column
    /// DEFAULT, which is the matching value from JournalRetentionSettings.Default.
    /// </summary>
    private static async Task ApplyJournalRetentionMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
       await using var transaction = connection.BeginTransaction();
       await using var command = connection.CreateCommand();
       command.Transaction = transaction;

       var defaults = LantaNix.Playout.Domain.Journals.JournalRetentionSettings.Default;

       // The defaults are interpolated into the DDL text because a DEFAULT clause cannot use a
       // bound parameter. Only $now is bound, and it is used only by the INSERT among these
       // statements.
       command.CommandText = $"""
      ALTER TABLE playout_installation ADD COLUMN as_run_retention_days INTEGER NOT NULL DEFAULT {defaults.AsRunDays};
      ALTER TABLE playout_installation ADD COLUMN resolved_alert_retention_days INTEGER NOT NULL DEFAULT {defaults.ResolvedAlertDays};
      ALTER TABLE playout_installation ADD COLUMN audit_retention_days INTEGER NOT NULL DEFAULT {defaults.AuditDays};
      ALTER TABLE playout_installation ADD COLUMN outage_retention_days INTEGER NOT NULL DEFAULT {defaults.OutageDays};
      ALTER TABLE playout_installation ADD COLUMN availability_observation_retention_days INTEGER NOT NULL DEFAULT {defaults.AvailabilityObservationDays};
      INSERT INTO schema_migration(version, name, applied_at_utc) VALUES (25, 'journal_retention', $now);
      PRAGMA user_version = 25;
      """;

       // The "O" round-trip format with the invariant culture gives a culture-independent ISO 8601
       // string that keeps its offset.
       command.Parameters.AddWithValue(
          "$now",
          DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));

       await command.ExecuteNonQueryAsync(cancellationToken);
       await transaction.CommitAsync(cancellationToken);
    }
    /// <summary>
    /// Null is rejected here because null credentials are the signal for clearing, and they go to
    /// the same shared writer.
    /// </summary>
    public Task<LiveInput> SetLiveInputAuthenticationAsync(
       string inputId, long expectedRevision,
       LiveInputAuthenticationCredentials credentials,
       OperatorAuditWrite audit, CancellationToken cancellationToken = default)
    {
       ArgumentNullException.ThrowIfNull(credentials);
       return WriteLiveInputAuthenticationAsync(
          inputId, expectedRevision, credentials, audit, cancellationToken);
    }

    /// <summary>
    /// Clearing reuses the set path with null credentials, so the revision check and the audit
    /// write are the same for both operations.
    /// </summary>
    public Task<LiveInput> ClearLiveInputAuthenticationAsync(
       string inputId, long expectedRevision, OperatorAuditWrite audit,
       CancellationToken cancellationToken = default)
       => WriteLiveInputAuthenticationAsync(
          inputId, expectedRevision, null, audit, cancellationToken);

    /// <summary>
    /// Rebuilds the input with only the revision, authentication mode and secret reference
    /// replaced; every other field, including the certificate authority pair, is carried over. The
    /// arguments are positional, so a new LiveInput field must be added here and in
    /// WithCertificateAuthorities in constructor order.
    /// </summary>
    private static LiveInput WithAuthentication(
       LiveInput input, long revision,
       LiveInputAuthenticationMode mode, string? reference)
       => new(input.Id, input.ChannelId, input.Name, input.Enabled,
          input.Protocol, input.SourceUri, input.AudioMode,
          input.ConnectTimeoutMilliseconds, input.LossTimeoutMilliseconds,
          input.PrerollMilliseconds, input.ReturnPolicy, input.SrtMode,
          input.SrtLatencyMilliseconds, input.SrtStreamId,
          input.PassphraseSecretReference, input.RtspTransport,
          revision, input.NormaliseLoudness, mode, reference,
          input.CertificateAuthorityReference,
          input.CertificateAuthorityFingerprint);

    private static string AuthenticationReferencePrefix(string inputId)
       => LiveInputAuthenticationRuntime.ReferencePrefix(inputId);

    /// <summary>
    /// Removes the input's authentication secrets: the fixed legacy reference, plus any reference
    /// made of the prefix followed by exactly 32 lowercase hex characters. For example, with a
    /// 20-character prefix a matching reference has 52 characters, and characters 21 to 52 contain
    /// nothing outside 0-9a-f, because NOT GLOB '*[^0-9a-f]*' rejects any other character,
    /// including uppercase hex. substr is 1-based, so substr(reference,$length+1) is exactly the
    /// suffix.
    /// </summary>
    private static async Task RevokeLiveInputAuthenticationAsync(
       SqliteConnection connection, SqliteTransaction transaction,
       string inputId, CancellationToken cancellationToken)
    {
       var prefix = AuthenticationReferencePrefix(inputId);
       await using var command = connection.CreateCommand();
       command.Transaction = transaction;
       command.CommandText =
          """
          DELETE FROM playout_secret WHERE reference=$legacy
             OR (substr(reference,1,$length)=$prefix AND length(reference)=$length+32
                 AND substr(reference,$length+1) NOT GLOB '*[^0-9a-f]*');
          """;
       command.Parameters.AddWithValue(
          "$legacy", "live-input:" + inputId + ":authentication");
       command.Parameters.AddWithValue("$prefix", prefix);
       command.Parameters.AddWithValue("$length", prefix.Length);
       await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Reads the channel state inside the caller's transaction. A missing row, or a state value
    /// that is not text, gives null and so a KeyNotFoundException. Only the five listed running
    /// states block the change; any other state value lets it proceed.
    /// </summary>
    private static async Task EnsureLiveInputStoppedAsync(
       SqliteConnection connection, SqliteTransaction transaction,
       string channelId, CancellationToken ct)
    {
       await using var command = connection.CreateCommand();
       command.Transaction = transaction;
       command.CommandText = "SELECT state FROM playout_channel WHERE id=$channel;";
       command.Parameters.AddWithValue("$channel", channelId);
       var state = await command.ExecuteScalarAsync(ct) as string
          ?? throw new KeyNotFoundException("Playout channel no longer exists.");
       if (state is "Arming" or "OnAir" or "Degraded"
          or "Recovering" or "Stopping")
          throw new LiveInputPersistenceLockedException();
    }
    /// <summary>
    /// Returns the parsed bundle with Failure None, or null with NotFound when no row has the
    /// reference, or null with Invalid for bad arguments or for a stored row that fails any check.
    /// </summary>
    public async Task<(LiveInputCertificateAuthorities? Authorities,
        LiveInputCertificateAuthorityFailure Failure)>
        ResolveCertificateAuthoritiesAsync(
            string inputId, string reference, string expectedFingerprint,
            CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The fingerprint must be exactly 64 uppercase hex characters, matching the table CHECK,
        // so a lowercase hash is reported as Invalid rather than looked up. The reference must
        // also belong to this input according to
        // LiveInputCertificateAuthorityIdentity.OwnsReference.
        if (string.IsNullOrWhiteSpace(inputId) ||
            string.IsNullOrWhiteSpace(reference) ||
            !LiveInputCertificateAuthorityIdentity.OwnsReference(inputId, reference) ||
            expectedFingerprint is null || expectedFingerprint.Length != 64 ||
            expectedFingerprint.AsSpan().IndexOfAnyExcept(
                "0123456789ABCDEF") >= 0)
            return (null,
                LiveInputCertificateAuthorityFailure.Invalid);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Owner and hash are returned as 1/0 flags instead of being filtered on, so a row that
        // exists under the reference but belongs to another input or has another hash is reported
        // as Invalid, not NotFound. The CASE guards turn a count outside 1..16, or a PEM that is
        // not text or is outside 1..131072 bytes, into NULL so such rows are rejected without a
        // read error. The CAST to BLOB measures bytes, not characters.
        command.CommandText =
            """
            SELECT CASE WHEN input_id=$input THEN 1 ELSE 0 END,
                CASE WHEN bundle_sha256=$hash THEN 1 ELSE 0 END,
                CASE WHEN typeof(certificate_count)='integer' AND certificate_count BETWEEN 1 AND 16
                     THEN certificate_count ELSE NULL END,
                CASE WHEN typeof(public_pem)='text' AND length(CAST(public_pem AS BLOB)) BETWEEN 1 AND $max
                     THEN public_pem ELSE NULL END AS public_pem
            FROM live_input_certificate_authority WHERE reference=$reference;
            """;
        command.Parameters.AddWithValue("$reference", reference);
        command.Parameters.AddWithValue("$input", inputId);
        command.Parameters.AddWithValue("$hash", expectedFingerprint);
        // This limit must stay equal to the public_pem CHECK in migration 34.
        command.Parameters.AddWithValue("$max", 131072);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return (null, LiveInputCertificateAuthorityFailure.NotFound);
        // Column 0 is the owner flag, column 1 is the hash flag, and a NULL in column 2 or 3 means
        // the guarded count or PEM failed its range check.
        if (reader.GetInt64(0) != 1L || reader.GetInt64(1) != 1L ||
            reader.IsDBNull(2) || reader.IsDBNull(3))
            return (null, LiveInputCertificateAuthorityFailure.Invalid);
        LiveInputCertificateAuthorities authorities;
        // Only ArgumentException from parsing is mapped to Invalid; any other exception reaches
        // the caller.
        try
        {
            authorities = new LiveInputCertificateAuthorities(
                reader.GetString(3));
        }
        catch (ArgumentException)
        {
            return (null,
                LiveInputCertificateAuthorityFailure.Invalid);
        }
        // Both compared values come from the parsed PEM, so a row whose columns agree but whose
        // PEM content differs from them is still rejected.
        cancellationToken.ThrowIfCancellationRequested();
        // SHA256/count equality detects relocated rows.
        if (authorities.Fingerprint != expectedFingerprint ||
            authorities.CertificateCount != reader.GetInt64(2))
            return (null, LiveInputCertificateAuthorityFailure.Invalid);
        return (authorities, LiveInputCertificateAuthorityFailure.None);
    }

    private static async Task<string> StoreLiveInputCertificateAuthoritiesAsync(
        SqliteConnection connection, SqliteTransaction transaction, string inputId,
        LiveInputCertificateAuthorities authorities, CancellationToken token)
    {
        // Each stored bundle gets a fresh, input-scoped reference.
        var reference = LiveInputCertificateAuthorityIdentity.ReferencePrefix(inputId)
            + Guid.NewGuid().ToString("N");
        // The row is inserted in the caller's transaction, and the returned reference is what the
        // caller stores on the live input. The reference is the prefix plus 32 hex characters and
        // must meet the length CHECK of 1..128, so the prefix may be at most 96 characters.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO live_input_certificate_authority(reference,input_id,public_pem,
                bundle_sha256,certificate_count,created_at_utc)
            VALUES($reference,$input,$pem,$hash,$count,$now);
            """;
        command.Parameters.AddWithValue("$reference", reference);
        command.Parameters.AddWithValue("$input", inputId);
        command.Parameters.AddWithValue("$pem", authorities.PublicPem);
        command.Parameters.AddWithValue("$hash", authorities.Fingerprint);
        command.Parameters.AddWithValue("$count", authorities.CertificateCount);
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(token);
        return reference;
    }

    /// <summary>
    /// Deletes every bundle stored for the input, not just the one currently referenced, so no
    /// earlier bundle is left behind after a replacement or removal.
    /// </summary>
    private static async Task RevokeLiveInputCertificateAuthoritiesAsync(
        SqliteConnection connection, SqliteTransaction transaction, string inputId,
        CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "DELETE FROM live_input_certificate_authority WHERE input_id=$input;";
        command.Parameters.AddWithValue("$input", inputId);
        await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Replaces only the certificate authority reference and fingerprint and keeps the revision and
    /// authentication fields. Pass both values or neither: the column CHECK rejects one without the
    /// other, and it also requires protocol 'Hls' whenever they are set.
    /// </summary>
    private static LiveInput WithCertificateAuthorities(
        LiveInput input, string? reference, string? fingerprint) =>
        new(input.Id, input.ChannelId, input.Name, input.Enabled, input.Protocol,
            input.SourceUri, input.AudioMode, input.ConnectTimeoutMilliseconds,
            input.LossTimeoutMilliseconds, input.PrerollMilliseconds,
            input.ReturnPolicy, input.SrtMode, input.SrtLatencyMilliseconds,
            input.SrtStreamId, input.PassphraseSecretReference,
            input.RtspTransport, input.Revision, input.NormaliseLoudness,
            input.AuthenticationMode, input.AuthenticationSecretReference,
            reference, fingerprint);

    /// <summary>
    /// Migration 34 runs its statements one at a time in a single transaction, so a failure leaves
    /// neither the columns, the table nor the version marker in place.
    /// </summary>
    private static async Task ApplyLiveInputCertificateAuthoritiesMigrationAsync(
        SqliteConnection connection, CancellationToken token)
    {
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // certificate_authority_ref is added first because the CHECK on the next column refers to
        // it. Existing rows get NULL in both columns, which satisfies that CHECK. The foreign key
        // from input_id to live_input is deferred, so it is checked at commit rather than per
        // statement, and bundle rows cascade when their input row is deleted.
        var statements = new[]
        {
            "ALTER TABLE live_input ADD COLUMN certificate_authority_ref TEXT;",
            "ALTER TABLE live_input ADD COLUMN certificate_authority_sha256 TEXT\n"
            + "    CHECK((certificate_authority_ref IS NULL AND certificate_authority_sha256 IS NULL)\n"
            + "       OR (certificate_authority_ref IS NOT NULL AND certificate_authority_sha256 IS NOT NULL\n"
            + "           AND protocol='Hls' AND length(certificate_authority_ref) BETWEEN 1 AND 128\n"
            + "           AND length(certificate_authority_sha256)=64\n"
            + "           AND certificate_authority_sha256 NOT GLOB '*[^0-9A-F]*'));",
            """
            CREATE TABLE live_input_certificate_authority(
                reference TEXT PRIMARY KEY NOT NULL CHECK(length(reference) BETWEEN 1 AND 128),
                input_id TEXT NOT NULL REFERENCES live_input(id) ON DELETE CASCADE DEFERRABLE INITIALLY DEFERRED,
                public_pem TEXT NOT NULL CHECK(typeof(public_pem)='text' AND length(CAST(public_pem AS BLOB)) BETWEEN 1 AND 131072),
                bundle_sha256 TEXT NOT NULL CHECK(length(bundle_sha256)=64 AND bundle_sha256 NOT GLOB '*[^0-9A-F]*'),
                certificate_count INTEGER NOT NULL CHECK(certificate_count BETWEEN 1 AND 16),
                created_at_utc TEXT NOT NULL
            );
            """,
            "CREATE INDEX ix_live_input_certificate_authority_owner ON live_input_certificate_authority(input_id);",
        };
        foreach (var statement in statements)
        {
            command.CommandText = statement;
            await command.ExecuteNonQueryAsync(token);
        }
        command.CommandText = "PRAGMA user_version=34;";
        await command.ExecuteNonQueryAsync(token);
        command.CommandText =
            "INSERT INTO schema_migration(version,name,applied_at_utc) VALUES(34,'public_live_input_certificate_authorities',$now);";
        // $now is added only now because the INSERT just above is the only statement in this
        // migration that uses it.
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(token);
        await transaction.CommitAsync(token);
    }
    /// <summary>
    /// Inputs are ordered by name ignoring ASCII case, with id as the tie-breaker, so names that
    /// differ only in case still come out in a stable order. The column list must stay identical to
    /// the one in GetLiveInputAsync because both feed ReadLiveInput.
    /// </summary>
    public async Task<IReadOnlyList<LiveInput>> ListLiveInputsAsync(
       string channelId, CancellationToken cancellationToken = default)
    {
       ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
       await EnsureInitializedAsync(cancellationToken);
       await using var connection = await OpenConnectionAsync(cancellationToken);
       await using var command = connection.CreateCommand();
       command.CommandText = """
          SELECT id,channel_id,name,enabled,protocol,source_uri,audio_mode,connect_timeout_ms,
                 loss_timeout_ms,preroll_ms,return_policy,srt_mode,srt_latency_ms,srt_stream_id,
                 passphrase_secret_ref,rtsp_transport,revision,normalise_loudness,
                 authentication_mode,authentication_secret_ref,certificate_authority_ref,certificate_authority_sha256
          FROM live_input WHERE channel_id=$channel ORDER BY name COLLATE NOCASE,id;
          """;
       // The channel id is trimmed, so surrounding spaces in the argument still match the stored
       // id.
       command.Parameters.AddWithValue("$channel", channelId.Trim());
       await using var reader = await command.ExecuteReaderAsync(cancellationToken);
       var result = new List<LiveInput>();
       while (await reader.ReadAsync(cancellationToken))
          result.Add(ReadLiveInput(reader));
       return result;
    }

    public async Task<LiveInput?> GetLiveInputAsync(
       string inputId, CancellationToken cancellationToken = default)
    {
       ArgumentException.ThrowIfNullOrWhiteSpace(inputId);
       await EnsureInitializedAsync(cancellationToken);
       await using var connection = await OpenConnectionAsync(cancellationToken);
       await using var command = connection.CreateCommand();
       command.CommandText = """
          SELECT id,channel_id,name,enabled,protocol,source_uri,audio_mode,connect_timeout_ms,
                 loss_timeout_ms,preroll_ms,return_policy,srt_mode,srt_latency_ms,srt_stream_id,
                 passphrase_secret_ref,rtsp_transport,revision,normalise_loudness,
                 authentication_mode,authentication_secret_ref,certificate_authority_ref,certificate_authority_sha256
          FROM live_input WHERE id=$id;
          """;
       command.Parameters.AddWithValue("$id", inputId.Trim());
       await using var reader = await command.ExecuteReaderAsync(
          CommandBehavior.SingleRow, cancellationToken);
       // A missing id returns null rather than throwing.
       return await reader.ReadAsync(cancellationToken)
          ? ReadLiveInput(reader) : null;
    }

    /// <summary>
    /// A null expected revision marks a create; SaveLiveInputAsync passes the revision the caller
    /// last read.
    /// </summary>
    public Task CreateLiveInputAsync(
       LiveInput input, OperatorAuditWrite audit,
       CancellationToken cancellationToken = default)
       => WriteLiveInputAsync(input, null, audit, cancellationToken);

    public Task SaveLiveInputAsync(
       LiveInput input, long expectedRevision, OperatorAuditWrite audit,
       CancellationToken cancellationToken = default)
       => WriteLiveInputAsync(
          input, expectedRevision, audit, cancellationToken);

    public async Task DeleteLiveInputAsync(
       string inputId, long expectedRevision, OperatorAuditWrite audit,
       CancellationToken cancellationToken = default)
    {
       ArgumentException.ThrowIfNullOrWhiteSpace(inputId);
       ArgumentNullException.ThrowIfNull(audit);

       await EnsureInitializedAsync(cancellationToken);
       await using var connection = await OpenConnectionAsync(cancellationToken);
       await using var transaction = connection.BeginTransaction();
       await using var owner = connection.CreateCommand();
       owner.Transaction = transaction;
       // Matching on both id and revision means a missing input and a stale revision both end in
       // the same conflict exception.
       owner.CommandText = """
          SELECT channel_id FROM live_input WHERE id=$id AND revision=$expected;
          """;
       owner.Parameters.AddWithValue("$id", inputId.Trim());
       owner.Parameters.AddWithValue("$expected", expectedRevision);
       var channelId = (string?)await owner.ExecuteScalarAsync(cancellationToken)
          ?? throw new PlayoutPersistenceConflictException(inputId.Trim(), expectedRevision);
       // The stopped check happens inside the transaction, before any write, so a running channel
       // leaves nothing changed.
       await EnsureLiveInputStoppedAsync(
          connection, transaction, channelId, cancellationToken);

       await using var command = connection.CreateCommand();
       command.Transaction = transaction;
       command.CommandText = """
          DELETE FROM live_input WHERE id=$id AND revision=$expected;
          """;
       command.Parameters.AddWithValue("$id", inputId.Trim());
       command.Parameters.AddWithValue("$expected", expectedRevision);
       // The revision is checked again at the delete itself; anything other than exactly one
       // deleted row is treated as a conflict.
       var changed = await command.ExecuteNonQueryAsync(cancellationToken);
       if (changed != 1)
          throw new PlayoutPersistenceConflictException(
             inputId.Trim(), expectedRevision);

       // Authentication secrets are removed in the same transaction, so they survive only if the
       // delete is rolled back.
       await RevokeLiveInputAuthenticationAsync(
          connection, transaction, inputId.Trim(), cancellationToken);
       // The audit record is written before commit, so it exists exactly when the delete is
       // committed.
       await InsertAuditAsync(connection, transaction, audit, cancellationToken);
       await transaction.CommitAsync(cancellationToken);
    }
}
