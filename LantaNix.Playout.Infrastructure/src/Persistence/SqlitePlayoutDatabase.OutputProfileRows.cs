/*
 * Stores output profiles in SQLite: per-channel encoding variants in output_variant and their
 * delivery endpoints in output_endpoint. The Bind methods copy a domain OutputVariant or
 * OutputEndpoint into named $-parameters, writing enums by member name and booleans as 0 or 1. The
 * Read methods rebuild the same records from a data reader and reject enum text that does not name
 * a defined member, so writing and reading round-trip through the same spellings. The migrations
 * reshape both tables; three of them run their schema change, user_version bump and
 * schema_migration row in one immediate transaction, and the fourth runs inside a transaction its
 * caller supplies.
 */
using System.Data;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase
    : IPlayoutDatabaseInitializer,
        IPlayoutChannelRepository,
        IChannelGroupRepository,
        IOperatorAuditRepository,
        IRundownScheduleRepository,
        IScheduleSourceCatalog,
        IMediaLibraryRepository,
        ILiveInputRepository,
        IOutputProfileRepository,
        ILiveInputAuthenticationRepository,
        ILiveInputCertificateAuthorityStore,
        IAtomicLiveInputRepository,
        ILiveInputSaveReceiptRepository,
        IAtomicOutputSecretRepository,
        IJournalRetentionRepository,
        IPlayoutInstallationRepository,
        IPlayoutSecretStore
{
    /// <summary>
    /// Creates the output profile tables from OutputProfilesSchemaSql and stamps the database as
    /// user_version 7. All three statements share one transaction. If any statement throws, the
    /// transaction is disposed without a commit and rolls back, so the schema, the version number
    /// and the migration log cannot disagree.
    /// </summary>
    private static async Task ApplyOutputProfilesMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken
    )
    {
        // Passing deferred: false starts the transaction immediately, so the SQLite write lock is
        // taken before the first DDL statement rather than partway through the migration.
        await using var transaction = connection.BeginTransaction(false);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Each command must be given the transaction explicitly; Microsoft.Data.Sqlite rejects
            // a command that runs on a connection with an open transaction but has no Transaction
            // set.
            command.CommandText = OutputProfilesSchemaSql;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // user_version sits in the SQLite file header and is written as part of the open
            // transaction, so a rollback also undoes this bump.
            command.CommandText = "PRAGMA user_version=7;";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO schema_migration(version,name,applied_at_utc) VALUES(7,'output_profiles',$now);";
            // The applied time is bound as a parameter, formatted by FormatInstant, rather than
            // spliced into the SQL text.
            command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // Nothing is persisted until this commit; cancellation or an exception before it leaves
        // the database at its previous version.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Adds every output_variant column except the timestamps as a named parameter, so the INSERT
    /// or UPDATE text that uses this command must refer to these exact $-names. Parameters are
    /// added, not replaced, so a command must be bound only once.
    /// </summary>
    private static void BindOutputVariant(SqliteCommand command, OutputVariant item)
    {
        command.Parameters.AddWithValue("$id", item.Id);
        command.Parameters.AddWithValue("$channel", item.ChannelId);
        command.Parameters.AddWithValue("$name", item.Name);
        // Booleans are stored as 0 or 1, the only values the table's CHECK accepts;
        // ReadOutputVariant treats any nonzero value as true.
        command.Parameters.AddWithValue("$enabled", item.Enabled ? 1 : 0);
        command.Parameters.AddWithValue("$width", item.Width);
        command.Parameters.AddWithValue("$height", item.Height);
        // The frame rate is split into numerator and denominator columns so a rate such as
        // 30000/1001 is stored exactly rather than as a rounded decimal.
        command.Parameters.AddWithValue("$fpsNum", item.FrameRate.Numerator);
        command.Parameters.AddWithValue("$fpsDen", item.FrameRate.Denominator);
        // Enums are stored by member name, for example Progressive or Cbr, which must match the
        // spellings in the table's CHECK lists and in ParseOutputEnum on the way back.
        command.Parameters.AddWithValue("$scan", item.ScanMode.ToString());
        command.Parameters.AddWithValue("$videoCodec", item.VideoCodec.ToString());
        command.Parameters.AddWithValue("$encoder", item.Encoder.ToString());
        // encoder_device is the only optional variant column, so it is the one value here that
        // passes through Db.
        command.Parameters.AddWithValue("$encoderDevice", Db(item.EncoderDevice));
        command.Parameters.AddWithValue("$rateControl", item.RateControl.ToString());
        command.Parameters.AddWithValue("$videoBitrate", item.VideoBitRateKbps);
        command.Parameters.AddWithValue("$maxVideoBitrate", item.MaximumVideoBitRateKbps);
        command.Parameters.AddWithValue("$gop", item.GopFrames);
        command.Parameters.AddWithValue("$audioCodec", item.AudioCodec.ToString());
        command.Parameters.AddWithValue("$audioBitrate", item.AudioBitRateKbps);
        command.Parameters.AddWithValue("$audioRate", item.AudioSampleRate);
        command.Parameters.AddWithValue("$audioLayout", item.AudioLayout);
        command.Parameters.AddWithValue("$revision", item.Revision);
    }

    /// <summary>
    /// Binds every output_endpoint column except the timestamps. The protocol-specific values (SRT,
    /// UDP, MPEG-TS, retention) are optional and go through Db, so their nulls line up with the
    /// table CHECKs. Those CHECKs require SRT fields only for Srt, a UDP packet size only for Udp,
    /// and retention days only for file-style protocols.
    /// </summary>
    private static void BindOutputEndpoint(SqliteCommand command, OutputEndpoint item)
    {
        command.Parameters.AddWithValue("$id", item.Id);
        command.Parameters.AddWithValue("$variant", item.VariantId);
        command.Parameters.AddWithValue("$name", item.Name);
        command.Parameters.AddWithValue("$enabled", item.Enabled ? 1 : 0);
        command.Parameters.AddWithValue("$required", item.IsRequired ? 1 : 0);
        command.Parameters.AddWithValue("$protocol", item.Protocol.ToString());
        command.Parameters.AddWithValue("$destination", item.Destination);
        command.Parameters.AddWithValue("$reconnectInitial", item.ReconnectInitialMilliseconds);
        command.Parameters.AddWithValue("$reconnectMax", item.ReconnectMaximumMilliseconds);
        command.Parameters.AddWithValue("$failurePolicy", item.FailurePolicy.ToString());
        // A null SrtMode stays null through the ?. operator instead of becoming an empty string,
        // which keeps non-SRT rows valid under the CHECK that requires srt_mode IS NULL when
        // protocol is not Srt.
        command.Parameters.AddWithValue(
            "$srtMode",
            Db(item.SrtMode?.ToString())
        );
        command.Parameters.AddWithValue(
            "$srtLatency",
            Db(item.SrtLatencyMilliseconds)
        );
        command.Parameters.AddWithValue("$srtStreamId", Db(item.SrtStreamId));
        command.Parameters.AddWithValue("$secretRef", Db(item.PassphraseSecretReference));
        command.Parameters.AddWithValue(
            "$udpPacketSize",
            Db(item.UdpPacketSize)
        );
        command.Parameters.AddWithValue("$serviceName", Db(item.MpegTsServiceName));
        command.Parameters.AddWithValue("$providerName", Db(item.MpegTsProviderName));
        command.Parameters.AddWithValue(
            "$serviceId",
            Db(item.MpegTsServiceId)
        );
        command.Parameters.AddWithValue(
            "$muxRate",
            Db(item.MpegTsMuxRateKbps)
        );
        command.Parameters.AddWithValue("$retentionDays", Db(item.RetentionDays));
        // SCTE-35 is a plain 0/1 flag. In the latest endpoint schema a 1 is accepted only on Udp
        // rows.
        command.Parameters.AddWithValue("$scte35", item.Scte35Enabled ? 1 : 0);
        command.Parameters.AddWithValue("$revision", item.Revision);
    }

    /// <summary>
    /// Rebuilds an OutputVariant from the current reader row. Columns are looked up by name through
    /// GetOrdinal, so the query's column order is free, but every named column must be present in
    /// the result or GetOrdinal throws. Argument order follows the record's constructor, not the
    /// table layout.
    /// </summary>
    private static OutputVariant ReadOutputVariant(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("id")),
            reader.GetString(reader.GetOrdinal("channel_id")),
            reader.GetString(reader.GetOrdinal("name")),
            reader.GetInt64(reader.GetOrdinal("enabled")) != 0,
            reader.GetInt32(reader.GetOrdinal("width")),
            reader.GetInt32(reader.GetOrdinal("height")),
            new LantaNix.Playout.Domain.Media.Rational(
                reader.GetInt64(reader.GetOrdinal("fps_num")),
                reader.GetInt64(reader.GetOrdinal("fps_den"))
            ),
            ParseOutputEnum<LantaNix.Playout.Domain.Media.VideoScanMode>(
                reader,
                "scan_mode"
            ),
            ParseOutputEnum<OutputVideoCodec>(reader, "video_codec"),
            ParseOutputEnum<OutputEncoder>(reader, "encoder"),
            ParseOutputEnum<OutputRateControl>(reader, "rate_control"),
            reader.GetInt32(reader.GetOrdinal("video_bitrate_kbps")),
            reader.GetInt32(reader.GetOrdinal("max_video_bitrate_kbps")),
            reader.GetInt32(reader.GetOrdinal("gop_frames")),
            ParseOutputEnum<OutputAudioCodec>(reader, "audio_codec"),
            reader.GetInt32(reader.GetOrdinal("audio_bitrate_kbps")),
            reader.GetInt32(reader.GetOrdinal("audio_sample_rate")),
            reader.GetString(reader.GetOrdinal("audio_layout")),
            reader.GetInt64(reader.GetOrdinal("revision")),
            OptionalString(reader, "encoder_device")
        );

    /// <summary>
    /// Rebuilds an OutputEndpoint from the current row using the same name-based lookup. The
    /// optional protocol fields come back as null where the CHECK constraints forced NULL, for
    /// example srt_mode and srt_latency_ms on a Udp row. revision precedes scte35_enabled to match
    /// the constructor order.
    /// </summary>
    private static OutputEndpoint ReadOutputEndpoint(SqliteDataReader reader) =>
        new(
            reader.GetString(reader.GetOrdinal("id")),
            reader.GetString(reader.GetOrdinal("variant_id")),
            reader.GetString(reader.GetOrdinal("name")),
            reader.GetInt64(reader.GetOrdinal("enabled")) != 0,
            reader.GetInt64(reader.GetOrdinal("required")) != 0,
            ParseOutputEnum<OutputProtocol>(reader, "protocol"),
            reader.GetString(reader.GetOrdinal("destination")),
            reader.GetInt32(reader.GetOrdinal("reconnect_initial_ms")),
            reader.GetInt32(reader.GetOrdinal("reconnect_max_ms")),
            ParseOutputEnum<OutputFailurePolicy>(reader, "failure_policy"),
            OptionalEnum<SrtConnectionMode>(reader, "srt_mode"),
            OptionalInt(reader, "srt_latency_ms"),
            OptionalString(reader, "srt_stream_id"),
            OptionalString(reader, "passphrase_secret_ref"),
            OptionalInt(reader, "udp_packet_size"),
            OptionalString(reader, "mpegts_service_name"),
            OptionalString(reader, "mpegts_provider_name"),
            OptionalInt(reader, "mpegts_service_id"),
            OptionalInt(reader, "mpegts_muxrate_kbps"),
            OptionalInt(reader, "retention_days"),
            reader.GetInt64(reader.GetOrdinal("revision")),
            reader.GetInt64(reader.GetOrdinal("scte35_enabled")) != 0
        );

    /// <summary>
    /// Turns a stored enum name back into T and throws InvalidDataException rather than returning a
    /// default when the text is not recognised.
    /// </summary>
    private static T ParseOutputEnum<T>(SqliteDataReader reader, string column)
        where T : struct, Enum
    {
        var value = reader.GetString(reader.GetOrdinal(column));
        // TryParse alone is not enough. It also accepts numeric text such as "7", which parses to
        // (T)7 even if no member has that value, and comma-joined names. IsDefined rejects both,
        // and ignoreCase: false makes "cbr" fail where "Cbr" succeeds.
        if (!Enum.TryParse<T>(value, false, out var parsed) || !Enum.IsDefined(parsed))
        {
            throw new InvalidDataException($"Unknown {typeof(T).Name} value '{value}'.");
        }

        return parsed;
    }

    /// <summary>
    /// Same rule as ParseOutputEnum for nullable columns. A SQL NULL yields null instead of
    /// throwing, but any non-null text must still name a defined member.
    /// </summary>
    private static T? OptionalEnum<T>(SqliteDataReader reader, string column)
        where T : struct, Enum
    {
        // The null check happens before parsing, so NULL is never passed to Enum.TryParse.
        var value = OptionalString(reader, column);
        if (value is null)
        {
            return null;
        }

        if (!Enum.TryParse<T>(value, false, out var parsed) || !Enum.IsDefined(parsed))
        {
            throw new InvalidDataException($"Unknown {typeof(T).Name} value '{value}'.");
        }

        return parsed;
    }

    /// <summary>
    /// Reads an optional integer column as int?. IsDBNull is checked first because GetInt32 on a
    /// NULL column throws.
    /// </summary>
    private static int? OptionalInt(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        // For example, srt_latency_ms holds NULL on every non-Srt row, so those rows return null
        // here, while an Srt row holding 120 returns 120.
        return reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
    }

    /// <summary>
    /// Stamps version 8 by adding a nullable encoder_device column to output_variant. It uses the
    /// same immediate-transaction pattern as the version 7 step, so the column, the version bump
    /// and the log row commit together.
    /// </summary>
    private static async Task ApplyOutputEncoderDeviceMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken
    )
    {
        await using var transaction = connection.BeginTransaction(false);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // ADD COLUMN leaves existing rows with NULL, and the CHECK allows NULL, so the ALTER
            // succeeds on a populated table. A non-null value must be 1 to 256 characters long, so
            // an empty string is rejected.
            command.CommandText = """
                ALTER TABLE output_variant ADD COLUMN encoder_device TEXT
                    CHECK(encoder_device IS NULL OR length(encoder_device) BETWEEN 1 AND 256);
                """;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "PRAGMA user_version=8;";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO schema_migration(version,name,applied_at_utc) "
                + "VALUES(8,'output_encoder_device',$now);";
            command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Stamps version 21 by rebuilding output_endpoint to add retention_days. The table is rebuilt
    /// because SQLite's ALTER TABLE cannot change the existing CHECK constraints that now have to
    /// mention the new column and allow the File protocol. The copy, the drop and the index
    /// creation all run in one transaction.
    /// </summary>
    internal static async Task ApplyRecordingEndpointMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken
    )
    {
        await using var transaction = connection.BeginTransaction(false);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The old table is renamed aside, the replacement is created under the original name,
            // rows are copied with an explicit column list, then the old table and its index are
            // dropped and the index is recreated. Every copied row gets retention_days NULL, which
            // keeps existing non-File rows valid under CHECK(protocol='File' OR retention_days IS
            // NULL). A UDP row survives only if its udp_packet_size is a multiple of 188: 1316,
            // which is 7 × 188, passes, while 1300 would abort the whole migration.
            command.CommandText = """
                ALTER TABLE output_endpoint RENAME TO output_endpoint_v20;
                CREATE TABLE output_endpoint(
                    id TEXT PRIMARY KEY,
                    variant_id TEXT NOT NULL REFERENCES output_variant(id) ON DELETE CASCADE,
                    name TEXT NOT NULL CHECK(length(name) BETWEEN 1 AND 80),
                    enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),
                    required INTEGER NOT NULL CHECK(required IN (0,1)),
                    protocol TEXT NOT NULL CHECK(protocol IN ('Srt','Udp','Rtmp','File')),
                    destination TEXT NOT NULL CHECK(length(destination) BETWEEN 1 AND 2048),
                    reconnect_initial_ms INTEGER NOT NULL CHECK(reconnect_initial_ms BETWEEN 100 AND 60000),
                    reconnect_max_ms INTEGER NOT NULL CHECK(reconnect_max_ms BETWEEN reconnect_initial_ms AND 300000),
                    failure_policy TEXT NOT NULL CHECK(failure_policy IN ('Continue','Slate','StopWhenAllRequiredLost')),
                    srt_mode TEXT CHECK(srt_mode IN ('Caller','Listener','Rendezvous')),
                    srt_latency_ms INTEGER CHECK(srt_latency_ms BETWEEN 20 AND 8000),
                    srt_stream_id TEXT,
                    passphrase_secret_ref TEXT,
                    udp_packet_size INTEGER,
                    mpegts_service_name TEXT,
                    mpegts_provider_name TEXT,
                    mpegts_service_id INTEGER CHECK(mpegts_service_id BETWEEN 1 AND 65535),
                    mpegts_muxrate_kbps INTEGER CHECK(mpegts_muxrate_kbps BETWEEN 100 AND 1000000),
                    retention_days INTEGER CHECK(retention_days BETWEEN 1 AND 3650),
                    revision INTEGER NOT NULL CHECK(revision >= 0),
                    created_at_utc TEXT NOT NULL,
                    updated_at_utc TEXT NOT NULL,
                    UNIQUE(variant_id,name COLLATE NOCASE),
                    CHECK((protocol='Srt' AND srt_mode IS NOT NULL AND srt_latency_ms IS NOT NULL) OR
                          (protocol<>'Srt' AND srt_mode IS NULL AND srt_latency_ms IS NULL AND
                           srt_stream_id IS NULL AND passphrase_secret_ref IS NULL)),
                    CHECK((protocol='Udp' AND udp_packet_size IS NOT NULL AND udp_packet_size % 188 = 0) OR
                          (protocol<>'Udp' AND udp_packet_size IS NULL)),
                    CHECK((protocol IN ('Srt','Udp','File')) OR
                          (mpegts_service_name IS NULL AND mpegts_provider_name IS NULL AND
                           mpegts_service_id IS NULL AND mpegts_muxrate_kbps IS NULL)),
                    CHECK(protocol<>'File' OR mpegts_muxrate_kbps IS NULL),
                    CHECK(protocol='File' OR retention_days IS NULL)
                );
                INSERT INTO output_endpoint(
                    id,variant_id,name,enabled,required,protocol,destination,reconnect_initial_ms,
                    reconnect_max_ms,failure_policy,srt_mode,srt_latency_ms,srt_stream_id,
                    passphrase_secret_ref,udp_packet_size,mpegts_service_name,mpegts_provider_name,
                    mpegts_service_id,mpegts_muxrate_kbps,retention_days,revision,
                    created_at_utc,updated_at_utc)
                SELECT
                    id,variant_id,name,enabled,required,protocol,destination,reconnect_initial_ms,
                    reconnect_max_ms,failure_policy,srt_mode,srt_latency_ms,srt_stream_id,
                    passphrase_secret_ref,udp_packet_size,mpegts_service_name,mpegts_provider_name,
                    mpegts_service_id,mpegts_muxrate_kbps,NULL,revision,
                    created_at_utc,updated_at_utc
                FROM output_endpoint_v20;
                DROP TABLE output_endpoint_v20;
                CREATE INDEX ix_output_endpoint_variant ON output_endpoint(variant_id,enabled,required,name);
                """;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // This version stamp is written in the same transaction as the table rebuild, so a
            // failed copy leaves the database at its previous version.
            command.CommandText = "PRAGMA user_version=21;";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO schema_migration(version,name,applied_at_utc) VALUES(21,'output_endpoint_recording',$now);";
            command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Rebuilds both output tables so that protocol accepts Hls and scte35_enabled becomes part of
    /// the endpoint CHECKs. Unlike the other migrations, it neither sets user_version, writes
    /// schema_migration nor commits. It runs entirely inside the transaction passed in, so the
    /// caller decides when the change becomes durable.
    /// </summary>
    internal static async Task ApplyOutputProtocolAndEncoderMigrationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken
    )
    {
        // A single command carries the whole multi-statement script. Microsoft.Data.Sqlite
        // executes the statements in order, and an error in any of them surfaces as an exception
        // from ExecuteNonQueryAsync.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Both tables are renamed before either is recreated, so the new output_endpoint can
        // reference the new output_variant by name. The copies use INSERT ... SELECT with no
        // target column list, so each SELECT must list columns in exactly the order of the new
        // CREATE TABLE. Endpoints are copied after variants so every variant_id already exists,
        // and endpoint_v28 is dropped before variant_v28. Rows that break a new CHECK, such as an
        // Rtmp row with scte35_enabled 1, make the script fail.
        command.CommandText = """
            ALTER TABLE output_variant RENAME TO output_variant_v28;
            ALTER TABLE output_endpoint RENAME TO output_endpoint_v28;

            CREATE TABLE output_variant(
                id TEXT PRIMARY KEY,
                channel_id TEXT NOT NULL REFERENCES playout_channel(id) ON DELETE CASCADE,
                name TEXT NOT NULL CHECK(length(name) BETWEEN 1 AND 80),
                enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),
                width INTEGER NOT NULL CHECK(width BETWEEN 16 AND 16384),
                height INTEGER NOT NULL CHECK(height BETWEEN 16 AND 8640),
                fps_num INTEGER NOT NULL CHECK(fps_num > 0),
                fps_den INTEGER NOT NULL CHECK(fps_den > 0),
                scan_mode TEXT NOT NULL CHECK(scan_mode IN ('Progressive','TopFieldFirst','BottomFieldFirst')),
                video_codec TEXT NOT NULL CHECK(video_codec IN ('H264','H265')),
                encoder TEXT NOT NULL CHECK(encoder IN ('Software','Nvenc','Qsv','Vaapi','Amf','VideoToolbox')),
                encoder_device TEXT,
                rate_control TEXT NOT NULL CHECK(rate_control IN ('Cbr','Vbr')),
                video_bitrate_kbps INTEGER NOT NULL CHECK(video_bitrate_kbps BETWEEN 100 AND 200000),
                max_video_bitrate_kbps INTEGER NOT NULL CHECK(max_video_bitrate_kbps BETWEEN video_bitrate_kbps AND 400000),
                gop_frames INTEGER NOT NULL CHECK(gop_frames BETWEEN 1 AND 1000),
                audio_codec TEXT NOT NULL CHECK(audio_codec IN ('Aac','Mp2')),
                audio_bitrate_kbps INTEGER NOT NULL CHECK(audio_bitrate_kbps BETWEEN 32 AND 1536),
                audio_sample_rate INTEGER NOT NULL CHECK(audio_sample_rate BETWEEN 8000 AND 384000),
                audio_layout TEXT NOT NULL CHECK(length(audio_layout) BETWEEN 1 AND 32),
                revision INTEGER NOT NULL CHECK(revision >= 0),
                created_at_utc TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL,
                UNIQUE(channel_id,name COLLATE NOCASE)
            );
            INSERT INTO output_variant SELECT
                id,channel_id,name,enabled,width,height,fps_num,fps_den,scan_mode,video_codec,
                encoder,encoder_device,rate_control,video_bitrate_kbps,max_video_bitrate_kbps,
                gop_frames,audio_codec,audio_bitrate_kbps,audio_sample_rate,audio_layout,revision,
                created_at_utc,updated_at_utc
            FROM output_variant_v28;

            CREATE TABLE output_endpoint(
                id TEXT PRIMARY KEY,
                variant_id TEXT NOT NULL REFERENCES output_variant(id) ON DELETE CASCADE,
                name TEXT NOT NULL CHECK(length(name) BETWEEN 1 AND 80),
                enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),
                required INTEGER NOT NULL CHECK(required IN (0,1)),
                protocol TEXT NOT NULL CHECK(protocol IN ('Srt','Udp','Rtmp','File','Hls')),
                destination TEXT NOT NULL CHECK(length(destination) BETWEEN 1 AND 2048),
                reconnect_initial_ms INTEGER NOT NULL CHECK(reconnect_initial_ms BETWEEN 100 AND 60000),
                reconnect_max_ms INTEGER NOT NULL CHECK(reconnect_max_ms BETWEEN reconnect_initial_ms AND 300000),
                failure_policy TEXT NOT NULL CHECK(failure_policy IN ('Continue','Slate','StopWhenAllRequiredLost')),
                srt_mode TEXT CHECK(srt_mode IN ('Caller','Listener','Rendezvous')),
                srt_latency_ms INTEGER CHECK(srt_latency_ms BETWEEN 20 AND 8000),
                srt_stream_id TEXT,
                passphrase_secret_ref TEXT,
                udp_packet_size INTEGER,
                mpegts_service_name TEXT,
                mpegts_provider_name TEXT,
                mpegts_service_id INTEGER CHECK(mpegts_service_id BETWEEN 1 AND 65535),
                mpegts_muxrate_kbps INTEGER CHECK(mpegts_muxrate_kbps BETWEEN 100 AND 1000000),
                retention_days INTEGER CHECK(retention_days BETWEEN 1 AND 3650),
                revision INTEGER NOT NULL CHECK(revision >= 0),
                created_at_utc TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL,
                scte35_enabled INTEGER NOT NULL DEFAULT 0 CHECK(scte35_enabled IN (0,1)),
                UNIQUE(variant_id,name COLLATE NOCASE),
                CHECK((protocol='Srt' AND srt_mode IS NOT NULL AND srt_latency_ms IS NOT NULL) OR
                      (protocol<>'Srt' AND srt_mode IS NULL AND srt_latency_ms IS NULL AND
                       srt_stream_id IS NULL AND passphrase_secret_ref IS NULL)),
                CHECK((protocol='Udp' AND udp_packet_size IS NOT NULL AND udp_packet_size % 188 = 0) OR
                      (protocol<>'Udp' AND udp_packet_size IS NULL)),
                CHECK((protocol IN ('Srt','Udp','File','Hls')) OR
                      (mpegts_service_name IS NULL AND mpegts_provider_name IS NULL AND
                       mpegts_service_id IS NULL AND mpegts_muxrate_kbps IS NULL)),
                CHECK(protocol NOT IN ('File','Hls') OR mpegts_muxrate_kbps IS NULL),
                CHECK(protocol IN ('File','Hls') OR retention_days IS NULL),
                CHECK(protocol='Udp' OR scte35_enabled=0)
            );
            INSERT INTO output_endpoint SELECT
                id,variant_id,name,enabled,required,protocol,destination,reconnect_initial_ms,
                reconnect_max_ms,failure_policy,srt_mode,srt_latency_ms,srt_stream_id,
                passphrase_secret_ref,udp_packet_size,mpegts_service_name,mpegts_provider_name,
                mpegts_service_id,mpegts_muxrate_kbps,retention_days,revision,
                created_at_utc,updated_at_utc,scte35_enabled
            FROM output_endpoint_v28;

            DROP TABLE output_endpoint_v28;
            DROP TABLE output_variant_v28;
            CREATE INDEX ix_output_variant_channel ON output_variant(channel_id,enabled,name);
            CREATE INDEX ix_output_endpoint_variant ON output_endpoint(variant_id,enabled,required,name);
            """;
        // On failure the exception propagates with the caller's transaction still open, and
        // rolling it back is up to the caller.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the _databasePath field unchanged.
    /// </summary>
    public string DatabasePath => _databasePath;
}
