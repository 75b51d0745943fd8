/*
 * Holds one part of a partial SQLite-backed class that implements the playout persistence
 * interfaces: the SQL text and the few fields the rest of the class works from. The schema scripts
 * build the store in layers. First come the base tables, then channel groups with a rebuilt
 * channel table, then sort orders renumbered under unique order indexes, then rundown and
 * execution-plan tables guarded by immutability triggers, media library extensions and output
 * profiles. Each SELECT constant fixes a column list and a source table and stops at FROM, so any
 * filtering, ordering or limit has to be appended to it. Every script uses plain CREATE or ALTER
 * TABLE ADD COLUMN statements, so it can succeed only once against a given database, and only
 * after the tables it alters exist.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Abstractions.Media;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase :
    IPlayoutDatabaseInitializer,
    IPlayoutChannelRepository,
    IChannelGroupRepository,
    IOperatorAuditRepository,
    IRundownScheduleRepository,
    IScheduleSourceCatalog,
    IMediaLibraryRepository,
    IOutputProfileRepository,
    ILiveInputRepository,
    IJournalRetentionRepository,
    IPlayoutInstallationRepository,
    IPlayoutSecretStore,
    IAtomicLiveInputRepository,
    ILiveInputSaveReceiptRepository,
    ILiveInputAuthenticationRepository,
    ILiveInputCertificateAuthorityStore,
    IAtomicOutputSecretRepository
{
    /// <summary>
    /// Live input column list of 22 columns in a fixed order, ending with the four authentication
    /// and certificate authority columns. A reader that reads by ordinal depends on this order, so
    /// inserting a column anywhere but the end shifts every ordinal after it.
    /// </summary>
    private const string LiveInputSelectSql = """
        SELECT id,channel_id,name,enabled,protocol,source_uri,audio_mode,connect_timeout_ms,
               loss_timeout_ms,preroll_ms,return_policy,srt_mode,srt_latency_ms,srt_stream_id,
               passphrase_secret_ref,rtsp_transport,revision,normalise_loudness,
               authentication_mode,authentication_secret_ref,certificate_authority_ref,certificate_authority_sha256
        FROM live_input
        """;
    /// <summary>
    /// Cap of 1000 named for media searches; being private and const, it applies only inside this
    /// class and is fixed at compile time.
    /// </summary>
    private const int MaximumMediaSearchCount = 1000;
    /// <summary>
    /// Ingest job column list of 13 columns, ending with the row revision. asset_id and revision_id
    /// may come back NULL, but the table's CHECK forces both to be non-null on any row whose state
    /// is 'Completed'.
    /// </summary>
    private const string IngestJobSelectSql = """
        SELECT id,source_path,requested_by,state,progress_percent,stage_code,asset_id,revision_id,
               error_code,error_message,created_at_utc,updated_at_utc,revision
        FROM media_ingest_job
        """;
    /// <summary>
    /// Watch folder column list of 9 columns in table order. include_subfolders and enabled are
    /// stored as 0 or 1 integers, and stability_window_ms always lies between 2000 and 3600000,
    /// because the table's CHECK refuses anything outside that range.
    /// </summary>
    private const string WatchFolderSelectSql = """
        SELECT id,name,canonical_path,include_subfolders,stability_window_ms,enabled,
               created_at_utc,updated_at_utc,revision
        FROM media_watch_folder
        """;
    /// <summary>
    /// Returns one row per media_asset, and every join is a LEFT JOIN, so an asset without a
    /// current revision still appears with NULL revision, location, QC and thumbnail columns. Each
    /// one-to-many join is narrowed to a single row: the unsuperseded location seen most recently
    /// (ties to the lowest id), the availability row with the highest sequence, the latest QC run
    /// (ties to the highest id), and the newest 'Thumbnail'. is_approved_for_air is 1 only when the
    /// approval pointer names that latest run; approve run A, then record a later run B, and it
    /// reads 0. qc_issues_json is '[]' when a run has no issues.
    /// </summary>
    private const string MediaLibrarySelectSql = """
        SELECT
            a.id AS asset_id,a.title,a.external_id,a.kind AS asset_kind,a.category,a.tags_json,
            a.description,a.do_not_air,a.age_rating,a.rights_start_utc,a.rights_end_utc,a.current_revision_id,
            a.created_at_utc AS asset_created,a.updated_at_utc AS asset_updated,a.revision AS asset_revision,
            r.id AS revision_id,r.file_size,r.source_modified_at_utc,r.quick_hash,r.full_sha256,r.probe_json,
            r.probe_runtime_manifest_sha256,r.probe_schema_version,r.probed_at_utc,
            r.created_at_utc AS revision_created,r.supersedes_revision_id,
            l.id AS location_id,l.storage_id,l.relative_path,l.canonical_path,l.first_seen_at_utc,
            l.last_seen_at_utc,l.superseded_at_utc,
            ao.status AS availability_status,ao.observed_at_utc AS availability_observed_at,
            ao.error_code AS availability_error_code,
            q.id AS qc_run_id,q.rule_set_version,q.verdict AS qc_verdict,q.decode_coverage_json,
            q.runtime_manifest_sha256 AS qc_runtime_sha256,q.checked_at_utc,q.checked_by,
            q.loudness_lufs,q.true_peak_dbtp,q.loudness_range_lu,
            COALESCE((
                SELECT json_group_array(json_object(
                    'Id',qi.id,'Severity',qi.severity,'Code',qi.code,'DetailsJson',qi.details_json))
                FROM media_qc_issue qi WHERE qi.qc_run_id=q.id), '[]') AS qc_issues_json,
            CASE WHEN ap.qc_run_id=q.id THEN 1 ELSE 0 END AS is_approved_for_air,
            d.relative_path AS thumbnail_relative_path
        FROM media_asset a
        LEFT JOIN media_asset_revision r ON r.id=a.current_revision_id
        LEFT JOIN media_asset_location l ON l.id=(
            SELECT ml.id FROM media_asset_location ml
            WHERE ml.revision_id=r.id AND ml.superseded_at_utc IS NULL
            ORDER BY ml.last_seen_at_utc DESC,ml.id LIMIT 1)
        LEFT JOIN media_availability_observation ao ON ao.sequence=(
            SELECT MAX(mo.sequence) FROM media_availability_observation mo WHERE mo.location_id=l.id)
        LEFT JOIN media_approval_pointer ap ON ap.revision_id=r.id
        LEFT JOIN media_qc_run q ON q.id=(
            SELECT mq.id FROM media_qc_run mq
            WHERE mq.revision_id=r.id
            ORDER BY mq.checked_at_utc DESC,mq.id DESC LIMIT 1)
            AND q.revision_id=r.id
        LEFT JOIN derived_media_artifact d ON d.id=(
            SELECT da.id FROM derived_media_artifact da
            WHERE da.revision_id=r.id AND da.kind='Thumbnail'
            ORDER BY da.created_at_utc DESC,da.id DESC LIMIT 1)
        """;
    /// <summary>
    /// Adds catalogue columns to media_asset and creates the ingest job and watch folder tables.
    /// updated_at_utc is added with an empty default and then backfilled, so rows present when the
    /// script runs get their created_at_utc instead of ''. Both triggers abort when
    /// current_revision_id names another asset's revision, and a NULL value skips them. The update
    /// trigger fires only when current_revision_id is in the SET list. external_id is unique only
    /// among non-null values, so any number of assets may lack one. Watch folder stability windows
    /// run from 2000 to 3600000 ms, that is 2 seconds to 1 hour.
    /// </summary>
    private const string MediaLibrarySchemaSql = """
    ALTER TABLE media_asset ADD COLUMN external_id TEXT;
    ALTER TABLE media_asset ADD COLUMN kind TEXT NOT NULL DEFAULT 'Video'
        CHECK(kind IN ('Video','Audio','Still','Slate','Other'));
    ALTER TABLE media_asset ADD COLUMN category TEXT;
    ALTER TABLE media_asset ADD COLUMN tags_json TEXT NOT NULL DEFAULT '[]';
    ALTER TABLE media_asset ADD COLUMN description TEXT;
    ALTER TABLE media_asset ADD COLUMN current_revision_id TEXT;
    ALTER TABLE media_asset ADD COLUMN updated_at_utc TEXT NOT NULL DEFAULT '';
    ALTER TABLE media_asset ADD COLUMN revision INTEGER NOT NULL DEFAULT 0 CHECK(revision >= 0);
    UPDATE media_asset SET updated_at_utc=created_at_utc WHERE updated_at_utc='';
    CREATE UNIQUE INDEX ux_media_asset_external_id ON media_asset(external_id) WHERE external_id IS NOT NULL;
    CREATE INDEX ix_media_asset_updated ON media_asset(updated_at_utc DESC,title COLLATE NOCASE);
    CREATE TRIGGER trg_media_asset_current_revision_insert
    BEFORE INSERT ON media_asset WHEN NEW.current_revision_id IS NOT NULL
    BEGIN
        SELECT CASE WHEN NOT EXISTS(
            SELECT 1 FROM media_asset_revision r
            WHERE r.id=NEW.current_revision_id AND r.asset_id=NEW.id)
        THEN RAISE(ABORT,'media current revision does not belong to asset') END;
    END;
    CREATE TRIGGER trg_media_asset_current_revision_update
    BEFORE UPDATE OF current_revision_id ON media_asset WHEN NEW.current_revision_id IS NOT NULL
    BEGIN
        SELECT CASE WHEN NOT EXISTS(
            SELECT 1 FROM media_asset_revision r
            WHERE r.id=NEW.current_revision_id AND r.asset_id=NEW.id)
        THEN RAISE(ABORT,'media current revision does not belong to asset') END;
    END;
    CREATE TABLE media_ingest_job(
        id TEXT PRIMARY KEY,
        source_path TEXT NOT NULL,
        requested_by TEXT NOT NULL CHECK(length(requested_by) BETWEEN 1 AND 128),
        state TEXT NOT NULL CHECK(state IN (
            'Pending','Inspecting','Hashing','Probing','QualityControl','Committing',
            'Completed','Failed','Cancelled')),
        progress_percent INTEGER NOT NULL CHECK(progress_percent BETWEEN 0 AND 100),
        stage_code TEXT NOT NULL,
        asset_id TEXT REFERENCES media_asset(id) ON DELETE RESTRICT,
        revision_id TEXT REFERENCES media_asset_revision(id) ON DELETE RESTRICT,
        error_code TEXT,
        error_message TEXT,
        created_at_utc TEXT NOT NULL,
        updated_at_utc TEXT NOT NULL,
        revision INTEGER NOT NULL CHECK(revision >= 0),
        CHECK((state='Completed' AND asset_id IS NOT NULL AND revision_id IS NOT NULL)
            OR state<>'Completed')
    );
    CREATE INDEX ix_media_ingest_pending ON media_ingest_job(state,created_at_utc,id);
    CREATE TABLE media_watch_folder(
        id TEXT PRIMARY KEY,
        name TEXT NOT NULL CHECK(length(name) BETWEEN 1 AND 80),
        canonical_path TEXT NOT NULL UNIQUE,
        include_subfolders INTEGER NOT NULL CHECK(include_subfolders IN (0,1)),
        stability_window_ms INTEGER NOT NULL CHECK(stability_window_ms BETWEEN 2000 AND 3600000),
        enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),
        created_at_utc TEXT NOT NULL,
        updated_at_utc TEXT NOT NULL,
        revision INTEGER NOT NULL CHECK(revision >= 0)
    );
    """;
    /// <summary>
    /// QC job column list of 12 columns; with no WHERE clause, the text on its own reads every job
    /// row.
    /// </summary>
    private const string MediaQcJobSelectSql = """
        SELECT id,asset_id,revision_id,mode,state,progress_percent,error_code,error_message,
               requested_by,created_at_utc,updated_at_utc,revision
        FROM media_qc_job
        """;
    /// <summary>
    /// Mutable 64-bit field that starts at zero. A long is not guaranteed to be read or written
    /// atomically on 32-bit runtimes, so access from several threads needs Interlocked or Volatile.
    /// </summary>
    private long _mediaRestrictionGeneration;
    /// <summary>
    /// Public limit of 2000. Because it is a const, its value is compiled into every assembly that
    /// references it, and a change reaches those assemblies only after they are rebuilt.
    /// </summary>
    public const int MaximumAlertDetailLength = 2000;
    /// <summary>
    /// Output variant column list of 21 columns. Rows read through it satisfy the table's CHECKs;
    /// for example, max_video_bitrate_kbps equals video_bitrate_kbps whenever rate_control is
    /// 'Cbr'.
    /// </summary>
    private const string OutputVariantSelectSql = """
        SELECT id,channel_id,name,enabled,width,height,fps_num,fps_den,scan_mode,video_codec,encoder,encoder_device,
               rate_control,video_bitrate_kbps,max_video_bitrate_kbps,gop_frames,audio_codec,
               audio_bitrate_kbps,audio_sample_rate,audio_layout,revision
        FROM output_variant
        """;
    /// <summary>
    /// Output endpoint column list of 22 columns. Protocol-specific columns come back NULL where
    /// they do not apply: under the table's CHECKs, an Rtmp endpoint has NULL SRT, UDP and MPEG-TS
    /// fields, and a Udp endpoint has NULL SRT fields.
    /// </summary>
    private const string OutputEndpointSelectSql = """
        SELECT id,variant_id,name,enabled,required,protocol,destination,reconnect_initial_ms,
               reconnect_max_ms,failure_policy,srt_mode,srt_latency_ms,srt_stream_id,
               passphrase_secret_ref,udp_packet_size,mpegts_service_name,mpegts_provider_name,
               mpegts_service_id,mpegts_muxrate_kbps,retention_days,scte35_enabled,revision
        FROM output_endpoint
        """;
    /// <summary>
    /// Creates variants owned by a channel and endpoints owned by a variant, each deleted with its
    /// owner through ON DELETE CASCADE. The bitrate CHECKs tie the two rates together: a Cbr
    /// variant at 5000 with a maximum of 5000 passes, one with a maximum of 8000 fails, and Vbr
    /// accepts 8000 because it lies between 5000 and 400000. An Srt endpoint needs a mode and a
    /// latency, and every other protocol must leave all SRT columns NULL. A Udp packet size must be
    /// a multiple of the 188-byte MPEG-TS packet, so 1316 passes and 1500 fails. A NULL column
    /// passes its own range CHECK.
    /// </summary>
    internal const string OutputProfilesSchemaSql = """
        CREATE TABLE output_variant(
            id TEXT PRIMARY KEY,
            channel_id TEXT NOT NULL REFERENCES playout_channel(id) ON DELETE CASCADE,
            name TEXT NOT NULL CHECK(length(name) BETWEEN 1 AND 80),
            enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),
            width INTEGER NOT NULL CHECK(width BETWEEN 16 AND 16384),
            height INTEGER NOT NULL CHECK(height BETWEEN 16 AND 8640),
            fps_num INTEGER NOT NULL CHECK(fps_num > 0),
            fps_den INTEGER NOT NULL CHECK(fps_den > 0),
            scan_mode TEXT NOT NULL CHECK(scan_mode IN ('Unknown','Progressive','TopFieldFirst','BottomFieldFirst')),
            video_codec TEXT NOT NULL CHECK(video_codec IN ('H264','H265')),
            encoder TEXT NOT NULL CHECK(encoder IN ('Software','Nvenc','Qsv','Vaapi')),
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
            UNIQUE(channel_id,name COLLATE NOCASE),
            CHECK(rate_control='Vbr' OR max_video_bitrate_kbps=video_bitrate_kbps)
        );
        CREATE INDEX ix_output_variant_channel ON output_variant(channel_id,enabled,name);
        CREATE TABLE output_endpoint(
            id TEXT PRIMARY KEY,
            variant_id TEXT NOT NULL REFERENCES output_variant(id) ON DELETE CASCADE,
            name TEXT NOT NULL CHECK(length(name) BETWEEN 1 AND 80),
            enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),
            required INTEGER NOT NULL CHECK(required IN (0,1)),
            protocol TEXT NOT NULL CHECK(protocol IN ('Srt','Udp','Rtmp')),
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
            revision INTEGER NOT NULL CHECK(revision >= 0),
            created_at_utc TEXT NOT NULL,
            updated_at_utc TEXT NOT NULL,
            UNIQUE(variant_id,name COLLATE NOCASE),
            CHECK((protocol='Srt' AND srt_mode IS NOT NULL AND srt_latency_ms IS NOT NULL) OR
                  (protocol<>'Srt' AND srt_mode IS NULL AND srt_latency_ms IS NULL AND
                   srt_stream_id IS NULL AND passphrase_secret_ref IS NULL)),
            CHECK((protocol='Udp' AND udp_packet_size IS NOT NULL AND udp_packet_size % 188 = 0) OR
                  (protocol<>'Udp' AND udp_packet_size IS NULL)),
            CHECK((protocol IN ('Srt','Udp')) OR
                  (mpegts_service_name IS NULL AND mpegts_provider_name IS NULL AND
                   mpegts_service_id IS NULL AND mpegts_muxrate_kbps IS NULL))
        );
        CREATE INDEX ix_output_endpoint_variant ON output_endpoint(variant_id,enabled,required,name);
        """;
    /// <summary>
    /// Public schema version constant. Referencing assemblies carry a compiled-in copy of the value
    /// and see a new one only after they are rebuilt.
    /// </summary>
    public const int CurrentSchemaVersion = 39;

    /// <summary>
    /// Database file path. Being readonly, it can be assigned only in a constructor or field
    /// initializer and stays fixed for the instance.
    /// </summary>
    private readonly string _databasePath;
    /// <summary>
    /// Main connection string, fixed once the instance is constructed because the field is
    /// readonly.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// A second connection string, separate from _connectionString and likewise fixed at
    /// construction.
    /// </summary>
    private readonly string _checkpointConnectionString;
    /// <summary>
    /// Mutable flag that is false until set. Unlike the readonly fields beside it, it can change
    /// after construction, and a plain bool shared across threads has no visibility guarantee
    /// without a lock or Volatile.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Channel column list of 36 columns. It includes group_id and sort_order, which exist only
    /// after MultiChannelSchemaSql has rebuilt the table. failure_code is NULL unless state is
    /// 'Failed', as the table's CHECK requires.
    /// </summary>
    private const string SelectChannelSql = """
        SELECT id, installation_id, group_id, sort_order, name, time_zone_id, broadcast_day_start,
               width, height, frame_rate_num, frame_rate_den, scan_mode, pixel_format,
               color_primaries, color_transfer, color_matrix, color_range, hdr_mode,
               audio_sample_rate, audio_layout, slate_revision_id, fallback_revision_id,
               filler_policy_id, preparation_window_ms, recovery_policy, auto_start_policy,
               audio_normalisation, moving_preview, require_age_rating,
               control_recording_folder, control_recording_retention_days,
               state, failure_code, revision, created_at_utc, updated_at_utc
        FROM playout_channel
        """;

    /// <summary>
    /// Group column list of 8 columns; color_hex is either NULL or a 7-character value that starts
    /// with '#'.
    /// </summary>
    private const string SelectGroupSql = """
        SELECT id, installation_id, name, color_hex, sort_order, revision, created_at_utc, updated_at_utc
        FROM playout_channel_group
        """;

    /// <summary>
    /// Creates the base tables and seeds one playout_installation row with id 'default' and an ISO
    /// 8601 UTC creation time in milliseconds. singleton_slot is fixed at 1 and UNIQUE, which
    /// allows at most one channel row. media_approval_pointer references media_qc_run through the
    /// pair (qc_run_id, revision_id), which is why media_qc_run carries UNIQUE(id, revision_id): an
    /// approval can name only a QC run of the same revision. The partial unique index allows one
    /// active location per storage and path, while superseded rows may repeat it. SQLite enforces
    /// REFERENCES clauses only when foreign_keys is on.
    /// </summary>
    internal const string InitialSchemaSql = """
        CREATE TABLE schema_migration (
            version INTEGER PRIMARY KEY,
            name TEXT NOT NULL,
            applied_at_utc TEXT NOT NULL
        );
        CREATE TABLE playout_installation (
            id TEXT PRIMARY KEY,
            created_at_utc TEXT NOT NULL,
            host_instance_id TEXT,
            host_protocol_version INTEGER NOT NULL DEFAULT 1
        );
        INSERT INTO playout_installation(id, created_at_utc)
        VALUES ('default', strftime('%Y-%m-%dT%H:%M:%fZ','now'));
        CREATE TABLE playout_channel (
            id TEXT PRIMARY KEY,
            installation_id TEXT NOT NULL REFERENCES playout_installation(id) ON DELETE RESTRICT,
            singleton_slot INTEGER NOT NULL DEFAULT 1 CHECK(singleton_slot = 1) UNIQUE,
            name TEXT NOT NULL CHECK(length(name) BETWEEN 1 AND 80),
            time_zone_id TEXT NOT NULL,
            broadcast_day_start TEXT NOT NULL,
            width INTEGER NOT NULL CHECK(width BETWEEN 16 AND 16384),
            height INTEGER NOT NULL CHECK(height BETWEEN 16 AND 8640),
            frame_rate_num INTEGER NOT NULL CHECK(frame_rate_num > 0),
            frame_rate_den INTEGER NOT NULL CHECK(frame_rate_den > 0),
            scan_mode TEXT NOT NULL CHECK(scan_mode IN ('Progressive','TopFieldFirst','BottomFieldFirst')),
            pixel_format TEXT NOT NULL,
            color_primaries TEXT NOT NULL,
            color_transfer TEXT NOT NULL,
            color_matrix TEXT NOT NULL,
            color_range TEXT NOT NULL,
            hdr_mode TEXT NOT NULL CHECK(hdr_mode IN ('Sdr')),
            audio_sample_rate INTEGER NOT NULL,
            audio_layout TEXT NOT NULL,
            slate_revision_id TEXT NOT NULL,
            fallback_revision_id TEXT NOT NULL,
            filler_policy_id TEXT NOT NULL,
            preparation_window_ms INTEGER NOT NULL CHECK(preparation_window_ms >= 1000),
            recovery_policy TEXT NOT NULL CHECK(recovery_policy IN ('ResumeCurrent','JoinSchedule','SlateAndWait')),
            auto_start_policy TEXT NOT NULL CHECK(auto_start_policy IN ('Never','AfterCleanRestart','AlwaysIfWasOnAir')),
            state TEXT NOT NULL CHECK(state IN ('Idle','Validating','Ready','Arming','OnAir','Degraded','Recovering','Stopping','Failed')),
            failure_code TEXT,
            revision INTEGER NOT NULL CHECK(revision >= 0),
            created_at_utc TEXT NOT NULL,
            updated_at_utc TEXT NOT NULL,
            CHECK((state = 'Failed' AND failure_code IS NOT NULL) OR (state <> 'Failed' AND failure_code IS NULL))
        );
        CREATE TABLE media_runtime_manifest (
            runtime_version TEXT PRIMARY KEY,
            manifest_json TEXT NOT NULL,
            verified_at_utc TEXT NOT NULL
        );
        CREATE TABLE media_storage (
            id TEXT PRIMARY KEY,
            kind TEXT NOT NULL,
            canonical_root TEXT NOT NULL UNIQUE,
            enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),
            revision INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE media_asset (
            id TEXT PRIMARY KEY,
            title TEXT NOT NULL,
            do_not_air INTEGER NOT NULL DEFAULT 0 CHECK(do_not_air IN (0,1)),
            rights_start_utc TEXT,
            rights_end_utc TEXT,
            created_at_utc TEXT NOT NULL
        );
        CREATE TABLE media_asset_revision (
            id TEXT PRIMARY KEY,
            asset_id TEXT NOT NULL REFERENCES media_asset(id) ON DELETE RESTRICT,
            file_size INTEGER NOT NULL,
            source_modified_at_utc TEXT,
            quick_hash TEXT,
            full_sha256 TEXT NOT NULL CHECK(length(full_sha256) = 64),
            probe_json TEXT NOT NULL,
            probe_runtime_manifest_sha256 TEXT NOT NULL CHECK(length(probe_runtime_manifest_sha256) = 64),
            probe_schema_version INTEGER NOT NULL CHECK(probe_schema_version > 0),
            probed_at_utc TEXT NOT NULL,
            created_at_utc TEXT NOT NULL,
            supersedes_revision_id TEXT REFERENCES media_asset_revision(id) ON DELETE RESTRICT,
            UNIQUE(asset_id, full_sha256)
        );
        CREATE TABLE media_asset_location (
            id TEXT PRIMARY KEY,
            revision_id TEXT NOT NULL REFERENCES media_asset_revision(id) ON DELETE RESTRICT,
            storage_id TEXT NOT NULL REFERENCES media_storage(id) ON DELETE RESTRICT,
            relative_path TEXT NOT NULL,
            canonical_path TEXT NOT NULL,
            first_seen_at_utc TEXT NOT NULL,
            last_seen_at_utc TEXT NOT NULL,
            superseded_at_utc TEXT
        );
        CREATE INDEX ix_media_location_revision ON media_asset_location(revision_id);
        CREATE INDEX ix_media_location_path ON media_asset_location(canonical_path);
        CREATE UNIQUE INDEX ux_media_location_active_path
            ON media_asset_location(storage_id, canonical_path)
            WHERE superseded_at_utc IS NULL;
        CREATE TABLE media_availability_observation (
            sequence INTEGER PRIMARY KEY AUTOINCREMENT,
            location_id TEXT NOT NULL REFERENCES media_asset_location(id) ON DELETE RESTRICT,
            status TEXT NOT NULL CHECK(status IN ('Online','Missing','Growing','Quarantined','StorageUnavailable')),
            observed_at_utc TEXT NOT NULL,
            observed_size INTEGER,
            observed_modified_at_utc TEXT,
            error_code TEXT
        );
        CREATE INDEX ix_media_availability_location_time
            ON media_availability_observation(location_id, observed_at_utc);
        CREATE TABLE media_stream (
            revision_id TEXT NOT NULL REFERENCES media_asset_revision(id) ON DELETE CASCADE,
            stream_index INTEGER NOT NULL,
            kind TEXT NOT NULL,
            metadata_json TEXT NOT NULL,
            PRIMARY KEY(revision_id, stream_index)
        );
        CREATE TABLE media_qc_run (
            id TEXT PRIMARY KEY,
            revision_id TEXT NOT NULL REFERENCES media_asset_revision(id) ON DELETE RESTRICT,
            rule_set_version TEXT NOT NULL,
            verdict TEXT NOT NULL CHECK(verdict IN ('Ready','Warning','Rejected','Failed')),
            decode_coverage_json TEXT NOT NULL,
            runtime_manifest_sha256 TEXT NOT NULL CHECK(length(runtime_manifest_sha256) = 64),
            checked_at_utc TEXT NOT NULL,
            checked_by TEXT NOT NULL,
            UNIQUE(id, revision_id)
        );
        CREATE INDEX ix_media_qc_revision_time ON media_qc_run(revision_id, checked_at_utc);
        CREATE TABLE media_qc_issue (
            id TEXT PRIMARY KEY,
            qc_run_id TEXT NOT NULL REFERENCES media_qc_run(id) ON DELETE CASCADE,
            severity TEXT NOT NULL,
            code TEXT NOT NULL,
            details_json TEXT NOT NULL
        );
        CREATE TABLE media_approval_pointer (
            revision_id TEXT PRIMARY KEY REFERENCES media_asset_revision(id) ON DELETE RESTRICT,
            qc_run_id TEXT NOT NULL,
            approved_at_utc TEXT NOT NULL,
            approved_by TEXT NOT NULL,
            revision INTEGER NOT NULL DEFAULT 0,
            FOREIGN KEY(qc_run_id, revision_id) REFERENCES media_qc_run(id, revision_id) ON DELETE RESTRICT
        );
        CREATE TABLE derived_media_artifact (
            id TEXT PRIMARY KEY,
            revision_id TEXT NOT NULL REFERENCES media_asset_revision(id) ON DELETE RESTRICT,
            kind TEXT NOT NULL,
            relative_path TEXT NOT NULL,
            sha256 TEXT NOT NULL CHECK(length(sha256) = 64),
            created_at_utc TEXT NOT NULL,
            UNIQUE(revision_id, kind, sha256)
        );
        CREATE TABLE operator_audit (
            sequence INTEGER PRIMARY KEY AUTOINCREMENT,
            occurred_at_utc TEXT NOT NULL,
            actor TEXT NOT NULL,
            action TEXT NOT NULL,
            target_id TEXT,
            command_id TEXT,
            result TEXT NOT NULL,
            details_json TEXT NOT NULL
        );
        CREATE TABLE operator_control_lease (
            installation_id TEXT PRIMARY KEY REFERENCES playout_installation(id) ON DELETE CASCADE,
            owner_id TEXT NOT NULL,
            acquired_at_utc TEXT NOT NULL,
            expires_at_utc TEXT NOT NULL,
            revision INTEGER NOT NULL
        );
        """;

    /// <summary>
    /// Adds channel groups and rebuilds playout_channel through a copy table, because SQLite's
    /// ALTER TABLE cannot remove a table constraint such as singleton_slot's UNIQUE and CHECK.
    /// Copied rows get a NULL group_id and a sort_order of 0. The group table's UNIQUE(id,
    /// installation_id) is the target of the channel's composite foreign key, so a grouped channel
    /// must share its group's installation; when group_id is NULL, the key is not checked. Group
    /// names are unique per installation ignoring case. color_hex is checked only for length 7 and
    /// a leading '#', so '#A0B0C0' passes and 'A0B0C0' fails.
    /// </summary>
    private const string MultiChannelSchemaSql = """
        CREATE TABLE playout_channel_group (
            id TEXT PRIMARY KEY,
            installation_id TEXT NOT NULL REFERENCES playout_installation(id) ON DELETE RESTRICT,
            name TEXT NOT NULL CHECK(length(name) BETWEEN 1 AND 80),
            color_hex TEXT CHECK(color_hex IS NULL OR (length(color_hex) = 7 AND substr(color_hex, 1, 1) = '#')),
            sort_order INTEGER NOT NULL DEFAULT 0 CHECK(sort_order BETWEEN 0 AND 1000000),
            revision INTEGER NOT NULL DEFAULT 0 CHECK(revision >= 0),
            created_at_utc TEXT NOT NULL,
            updated_at_utc TEXT NOT NULL,
            UNIQUE(id, installation_id)
        );
        CREATE UNIQUE INDEX ux_playout_channel_group_name
            ON playout_channel_group(installation_id, name COLLATE NOCASE);
        CREATE INDEX ix_playout_channel_group_sort
            ON playout_channel_group(installation_id, sort_order, name COLLATE NOCASE);

        CREATE TABLE playout_channel_v2 (
            id TEXT PRIMARY KEY,
            installation_id TEXT NOT NULL REFERENCES playout_installation(id) ON DELETE RESTRICT,
            group_id TEXT,
            sort_order INTEGER NOT NULL DEFAULT 0 CHECK(sort_order BETWEEN 0 AND 1000000),
            name TEXT NOT NULL CHECK(length(name) BETWEEN 1 AND 80),
            time_zone_id TEXT NOT NULL,
            broadcast_day_start TEXT NOT NULL,
            width INTEGER NOT NULL CHECK(width BETWEEN 16 AND 16384),
            height INTEGER NOT NULL CHECK(height BETWEEN 16 AND 8640),
            frame_rate_num INTEGER NOT NULL CHECK(frame_rate_num > 0),
            frame_rate_den INTEGER NOT NULL CHECK(frame_rate_den > 0),
            scan_mode TEXT NOT NULL CHECK(scan_mode IN ('Progressive','TopFieldFirst','BottomFieldFirst')),
            pixel_format TEXT NOT NULL,
            color_primaries TEXT NOT NULL,
            color_transfer TEXT NOT NULL,
            color_matrix TEXT NOT NULL,
            color_range TEXT NOT NULL,
            hdr_mode TEXT NOT NULL CHECK(hdr_mode IN ('Sdr')),
            audio_sample_rate INTEGER NOT NULL,
            audio_layout TEXT NOT NULL,
            slate_revision_id TEXT NOT NULL,
            fallback_revision_id TEXT NOT NULL,
            filler_policy_id TEXT NOT NULL,
            preparation_window_ms INTEGER NOT NULL CHECK(preparation_window_ms >= 1000),
            recovery_policy TEXT NOT NULL CHECK(recovery_policy IN ('ResumeCurrent','JoinSchedule','SlateAndWait')),
            auto_start_policy TEXT NOT NULL CHECK(auto_start_policy IN ('Never','AfterCleanRestart','AlwaysIfWasOnAir')),
            state TEXT NOT NULL CHECK(state IN ('Idle','Validating','Ready','Arming','OnAir','Degraded','Recovering','Stopping','Failed')),
            failure_code TEXT,
            revision INTEGER NOT NULL CHECK(revision >= 0),
            created_at_utc TEXT NOT NULL,
            updated_at_utc TEXT NOT NULL,
            FOREIGN KEY(group_id, installation_id)
                REFERENCES playout_channel_group(id, installation_id) ON DELETE RESTRICT,
            CHECK((state = 'Failed' AND failure_code IS NOT NULL) OR (state <> 'Failed' AND failure_code IS NULL))
        );

        INSERT INTO playout_channel_v2 (
            id, installation_id, group_id, sort_order, name, time_zone_id, broadcast_day_start,
            width, height, frame_rate_num, frame_rate_den, scan_mode, pixel_format,
            color_primaries, color_transfer, color_matrix, color_range, hdr_mode,
            audio_sample_rate, audio_layout, slate_revision_id, fallback_revision_id,
            filler_policy_id, preparation_window_ms, recovery_policy, auto_start_policy,
            state, failure_code, revision, created_at_utc, updated_at_utc)
        SELECT
            id, installation_id, NULL, 0, name, time_zone_id, broadcast_day_start,
            width, height, frame_rate_num, frame_rate_den, scan_mode, pixel_format,
            color_primaries, color_transfer, color_matrix, color_range, hdr_mode,
            audio_sample_rate, audio_layout, slate_revision_id, fallback_revision_id,
            filler_policy_id, preparation_window_ms, recovery_policy, auto_start_policy,
            state, failure_code, revision, created_at_utc, updated_at_utc
        FROM playout_channel;

        DROP TABLE playout_channel;
        ALTER TABLE playout_channel_v2 RENAME TO playout_channel;
        CREATE INDEX ix_playout_channel_sort
            ON playout_channel(installation_id, group_id, sort_order, name COLLATE NOCASE);
        """;

    /// <summary>
    /// Renumbers sort orders to 0, 10, 20 and so on per installation, and per group for channels,
    /// keeping the old order and breaking ties by case-insensitive name and then id. For example,
    /// groups (0,'b'), (0,'a') and (5,'c') become a=0, b=10 and c=20, and revision rises only for b
    /// and c, whose values changed. The CASE compares against the old sort_order because UPDATE
    /// evaluates SET expressions on the unchanged row. Ungrouped channels share one NULL partition
    /// and get their own partial index, since a UNIQUE index treats NULL group_ids as distinct.
    /// Renumbering comes first because index creation fails on duplicates.
    /// </summary>
    private const string StableOrderingSchemaSql = """
        WITH ordered AS (
            SELECT id,
                   (ROW_NUMBER() OVER (
                       PARTITION BY installation_id
                       ORDER BY sort_order, name COLLATE NOCASE, id) - 1) * 10 AS new_order
            FROM playout_channel_group
        )
        UPDATE playout_channel_group
        SET sort_order = (SELECT new_order FROM ordered WHERE ordered.id = playout_channel_group.id),
            revision = revision + CASE
                WHEN sort_order <> (SELECT new_order FROM ordered WHERE ordered.id = playout_channel_group.id)
                THEN 1 ELSE 0 END;

        WITH ordered AS (
            SELECT id,
                   (ROW_NUMBER() OVER (
                       PARTITION BY installation_id, group_id
                       ORDER BY sort_order, name COLLATE NOCASE, id) - 1) * 10 AS new_order
            FROM playout_channel
        )
        UPDATE playout_channel
        SET sort_order = (SELECT new_order FROM ordered WHERE ordered.id = playout_channel.id),
            revision = revision + CASE
                WHEN sort_order <> (SELECT new_order FROM ordered WHERE ordered.id = playout_channel.id)
                THEN 1 ELSE 0 END;

        CREATE UNIQUE INDEX ux_playout_channel_group_order
            ON playout_channel_group(installation_id, sort_order);
        CREATE UNIQUE INDEX ux_playout_channel_grouped_order
            ON playout_channel(installation_id, group_id, sort_order)
            WHERE group_id IS NOT NULL;
        CREATE UNIQUE INDEX ux_playout_channel_ungrouped_order
            ON playout_channel(installation_id, sort_order)
            WHERE group_id IS NULL;
        """;

    /// <summary>
    /// Creates one rundown per channel and date, numbered versions with their blocks and events,
    /// and at most one execution plan per version. A version is either Draft, with no publish
    /// fields and no content_hash, or Published, with all of them plus a validation summary;
    /// draft_content_hash is required in both states. Any update to a version whose old state is
    /// 'Published' aborts, so the move from Draft to Published happens once and nothing changes
    /// afterwards. Inserts, updates and deletes of blocks or events under a published version also
    /// abort. An event's block must belong to the same version, and trims are either all NULL or
    /// have an out frame above the in frame.
    /// </summary>
    internal const string ScheduleSchemaSql = """
        CREATE TABLE rundown (
            id TEXT PRIMARY KEY,
            channel_id TEXT NOT NULL REFERENCES playout_channel(id) ON DELETE RESTRICT,
            broadcast_date TEXT NOT NULL,
            published_version_id TEXT,
            archived_at_utc TEXT,
            revision INTEGER NOT NULL CHECK(revision >= 0),
            UNIQUE(channel_id, broadcast_date),
            FOREIGN KEY(published_version_id) REFERENCES rundown_version(id) ON DELETE RESTRICT
        );

        CREATE TABLE rundown_version (
            id TEXT PRIMARY KEY,
            rundown_id TEXT NOT NULL REFERENCES rundown(id) ON DELETE CASCADE,
            version_number INTEGER NOT NULL CHECK(version_number > 0),
            based_on_version_id TEXT REFERENCES rundown_version(id) ON DELETE RESTRICT,
            state TEXT NOT NULL CHECK(state IN ('Draft','Published')),
            created_by TEXT NOT NULL,
            created_at_utc TEXT NOT NULL,
            published_by TEXT,
            published_at_utc TEXT,
            validation_summary_json TEXT,
            content_hash TEXT CHECK(content_hash IS NULL OR length(content_hash) = 64),
            draft_content_hash TEXT NOT NULL CHECK(length(draft_content_hash) = 64),
            revision INTEGER NOT NULL CHECK(revision >= 0),
            UNIQUE(rundown_id, version_number),
            CHECK(
                (state='Draft' AND published_by IS NULL AND published_at_utc IS NULL AND content_hash IS NULL)
                OR
                (state='Published' AND published_by IS NOT NULL AND published_at_utc IS NOT NULL
                    AND validation_summary_json IS NOT NULL AND content_hash IS NOT NULL))
        );

        CREATE TABLE rundown_block (
            version_id TEXT NOT NULL REFERENCES rundown_version(id) ON DELETE CASCADE,
            id TEXT NOT NULL,
            name TEXT NOT NULL,
            order_key TEXT NOT NULL,
            category TEXT,
            target_start_date TEXT,
            target_start_time TEXT,
            target_start_occurrence TEXT CHECK(target_start_occurrence IS NULL OR target_start_occurrence IN ('Earlier','Later')),
            target_duration_frames INTEGER CHECK(target_duration_frames IS NULL OR target_duration_frames > 0),
            hard_end_policy TEXT NOT NULL CHECK(hard_end_policy IN ('None','Fill','Slate','TrimLast','AllowOverrun')),
            filler_policy_override TEXT,
            graphics_preset_id TEXT,
            revision INTEGER NOT NULL CHECK(revision >= 0),
            PRIMARY KEY(version_id, id),
            CHECK((target_start_date IS NULL) = (target_start_time IS NULL)),
            CHECK((target_start_date IS NULL) = (target_start_occurrence IS NULL))
        );

        CREATE TABLE rundown_event (
            version_id TEXT NOT NULL,
            id TEXT NOT NULL,
            block_id TEXT NOT NULL,
            order_key TEXT NOT NULL,
            kind TEXT NOT NULL CHECK(kind IN ('File','Live','Still','Slate','Filler','Command')),
            title TEXT NOT NULL,
            source_kind TEXT NOT NULL CHECK(source_kind IN ('MediaAssetRevision','LiveInput','FillerPolicy','ExternalCommand')),
            source_reference_id TEXT NOT NULL,
            trigger_type TEXT NOT NULL CHECK(trigger_type IN ('Follow','HardTime','Manual','JoinInProgress','External')),
            planned_duration_frames INTEGER NOT NULL CHECK(planned_duration_frames > 0),
            planned_start_date TEXT,
            planned_start_time TEXT,
            planned_start_occurrence TEXT CHECK(planned_start_occurrence IS NULL OR planned_start_occurrence IN ('Earlier','Later')),
            trim_in_frame INTEGER,
            trim_out_frame_exclusive INTEGER,
            trim_rate_num INTEGER,
            trim_rate_den INTEGER,
            overrun_policy TEXT NOT NULL CHECK(overrun_policy IN ('Continue','Trim','Skip','TakeNext','Slate')),
            missing_policy TEXT NOT NULL CHECK(missing_policy IN ('Fallback','Skip','StopAndSlate')),
            transition_kind TEXT NOT NULL CHECK(transition_kind='Cut'),
            manual_wait_policy TEXT CHECK(manual_wait_policy IS NULL OR manual_wait_policy IN ('HoldCurrent','LoopSlate','ContinueSchedule')),
            manual_deadline_date TEXT,
            manual_deadline_time TEXT,
            manual_deadline_occurrence TEXT CHECK(manual_deadline_occurrence IS NULL OR manual_deadline_occurrence IN ('Earlier','Later')),
            hard_time_underrun_policy TEXT CHECK(hard_time_underrun_policy IS NULL OR hard_time_underrun_policy IN ('Fill','Slate','HoldCurrent')),
            hard_time_overrun_policy TEXT CHECK(hard_time_overrun_policy IS NULL OR hard_time_overrun_policy IN ('TrimCurrent','TakeNext','AllowDelay')),
            join_policy TEXT CHECK(join_policy IS NULL OR join_policy IN ('SeekToScheduleOffset','StartFromBeginning')),
            audio_preset_id TEXT,
            graphics_preset_id TEXT,
            notes TEXT,
            tags_json TEXT NOT NULL,
            external_id TEXT,
            revision INTEGER NOT NULL CHECK(revision >= 0),
            PRIMARY KEY(version_id, id),
            FOREIGN KEY(version_id, block_id) REFERENCES rundown_block(version_id, id) ON DELETE CASCADE,
            CHECK((planned_start_date IS NULL) = (planned_start_time IS NULL)),
            CHECK((planned_start_date IS NULL) = (planned_start_occurrence IS NULL)),
            CHECK((manual_deadline_date IS NULL) = (manual_deadline_time IS NULL)),
            CHECK((manual_deadline_date IS NULL) = (manual_deadline_occurrence IS NULL)),
            CHECK(
                (trim_in_frame IS NULL AND trim_out_frame_exclusive IS NULL AND trim_rate_num IS NULL AND trim_rate_den IS NULL)
                OR
                (trim_in_frame >= 0 AND trim_out_frame_exclusive > trim_in_frame AND trim_rate_num > 0 AND trim_rate_den > 0))
        );

        CREATE INDEX ix_rundown_event_external_id ON rundown_event(external_id) WHERE external_id IS NOT NULL;
        CREATE INDEX ix_rundown_block_order ON rundown_block(version_id, order_key, id);
        CREATE INDEX ix_rundown_event_order ON rundown_event(version_id, block_id, order_key, id);

        CREATE TABLE execution_plan (
            id TEXT PRIMARY KEY,
            channel_id TEXT NOT NULL REFERENCES playout_channel(id) ON DELETE RESTRICT,
            rundown_version_id TEXT NOT NULL UNIQUE REFERENCES rundown_version(id) ON DELETE RESTRICT,
            broadcast_date TEXT NOT NULL,
            rundown_content_hash TEXT NOT NULL CHECK(length(rundown_content_hash)=64),
            channel_format_hash TEXT NOT NULL CHECK(length(channel_format_hash)=64),
            minimum_protocol_version INTEGER NOT NULL CHECK(minimum_protocol_version > 0),
            integrity_hash TEXT NOT NULL CHECK(length(integrity_hash)=64),
            payload_json TEXT NOT NULL,
            payload_sha256 TEXT NOT NULL CHECK(length(payload_sha256)=64),
            created_at_utc TEXT NOT NULL
        );

        CREATE TRIGGER trg_rundown_version_published_immutable
        BEFORE UPDATE ON rundown_version
        WHEN OLD.state='Published'
        BEGIN SELECT RAISE(ABORT, 'published rundown version is immutable'); END;

        CREATE TRIGGER trg_rundown_block_published_insert
        BEFORE INSERT ON rundown_block
        WHEN (SELECT state FROM rundown_version WHERE id=NEW.version_id)='Published'
        BEGIN SELECT RAISE(ABORT, 'published rundown content is immutable'); END;
        CREATE TRIGGER trg_rundown_block_published_update
        BEFORE UPDATE ON rundown_block
        WHEN (SELECT state FROM rundown_version WHERE id=OLD.version_id)='Published'
        BEGIN SELECT RAISE(ABORT, 'published rundown content is immutable'); END;
        CREATE TRIGGER trg_rundown_block_published_delete
        BEFORE DELETE ON rundown_block
        WHEN (SELECT state FROM rundown_version WHERE id=OLD.version_id)='Published'
        BEGIN SELECT RAISE(ABORT, 'published rundown content is immutable'); END;

        CREATE TRIGGER trg_rundown_event_published_insert
        BEFORE INSERT ON rundown_event
        WHEN (SELECT state FROM rundown_version WHERE id=NEW.version_id)='Published'
        BEGIN SELECT RAISE(ABORT, 'published rundown content is immutable'); END;
        CREATE TRIGGER trg_rundown_event_published_update
        BEFORE UPDATE ON rundown_event
        WHEN (SELECT state FROM rundown_version WHERE id=OLD.version_id)='Published'
        BEGIN SELECT RAISE(ABORT, 'published rundown content is immutable'); END;
        CREATE TRIGGER trg_rundown_event_published_delete
        BEFORE DELETE ON rundown_event
        WHEN (SELECT state FROM rundown_version WHERE id=OLD.version_id)='Published'
        BEGIN SELECT RAISE(ABORT, 'published rundown content is immutable'); END;
        """;

    /// <summary>
    /// Schedule rule column list of 15 columns. It has no ORDER BY, so ordering by sort_order has
    /// to be appended wherever rule order matters.
    /// </summary>
    private const string ScheduleRuleSelectSql = """
        SELECT id,channel_id,name,kind,enabled,source_json,weekdays,start_time,start_is_promise,
               cursor_position,restart_at_end,minimum_gap_frames,maximum_items_per_gap,sort_order,revision
        FROM schedule_rule
        """;

    /// <summary>
    /// Template column list of 8 columns. block_count and event_count are read as stored beside
    /// content_json and are not derived from it by this query, so they agree with it only as far as
    /// the writer keeps them in step.
    /// </summary>
    private const string SelectTemplateSql = """
        SELECT id, channel_id, name, block_count, event_count, content_json, created_at_utc, revision
        FROM schedule_template
        """;
}
