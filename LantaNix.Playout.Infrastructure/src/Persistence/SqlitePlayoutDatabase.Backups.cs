/*
 * Backs up, snapshots, inspects and restores the SQLite file that holds playout state, checks its
 * integrity, migrates its schema and reads channel rows, all against the database path fixed in
 * the constructor. Copies are taken from a live connection with VACUUM INTO or the SQLite backup
 * API, so playout keeps running during them. Restore stages and re-inspects a copy first. It then
 * holds the same semaphore that InitializeAsync uses while it clears pooled connections,
 * checkpoints the live write-ahead log and swaps the files. It resets _initialized so that the
 * later InitializeAsync call migrates the restored file from its own user_version.
 */
using System.Data;
using System.Security.Cryptography;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Security;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase
    : IJournalRetentionRepository,
      ILiveInputAuthenticationRepository,
      ILiveInputCertificateAuthorityStore,
      IAtomicLiveInputRepository,
      ILiveInputSaveReceiptRepository,
      IAtomicOutputSecretRepository,
      IPlayoutDatabaseInitializer,
      IPlayoutChannelRepository,
      IChannelGroupRepository,
      IOperatorAuditRepository,
      IRundownScheduleRepository,
      IScheduleSourceCatalog,
      IMediaLibraryRepository,
      IOutputProfileRepository,
      ILiveInputRepository,
      IPlayoutInstallationRepository,
      IPlayoutSecretStore
{
    /// <summary>
    /// Single-slot gate shared by InitializeAsync and the file swap in RestoreBackupAsync;
    /// SemaphoreSlim is not reentrant, so code holding it must not call InitializeAsync.
    /// </summary>
    private readonly SemaphoreSlim _initializationLock = new(1, 1);

    /// <summary>
    /// Writes a consistent live-database copy without stopping automatic playout.
    /// The SQLite engine performs the copy within one read transaction.
    /// </summary>
    public async Task<long> CreateBackupAsync(
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // Resolving to a full path lets the existence check and the live-path comparison below
        // work on the same absolute form that _databasePath was stored in.
        var target = Path.GetFullPath(destinationPath);
        if (File.Exists(target))
        {
            throw new IOException(
                $"Backup target '{target}' already exists.");
        }

        // The comparison ignores case, so "C:\Data\Playout.db" and "c:\data\playout.db" count as
        // the live file even where the file system would treat them as distinct.
        if (string.Equals(
            target,
            _databasePath,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(
                "A backup cannot be written over the live database.");
        }

        // The directory must already exist, because VACUUM INTO creates only the file itself.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // The database is initialised before copying so that the backup carries the current schema
        // and not a file that has not been migrated.
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(
            cancellationToken);
        await using var command = connection.CreateCommand();

        // The destination travels as a parameter, not in the SQL text.
        command.CommandText = "VACUUM INTO $target;";
        command.Parameters.AddWithValue("$target", target);
        // VACUUM INTO writes a compacted copy of the committed database as one read transaction,
        // so writers on other connections do not tear the copy.
        await command.ExecuteNonQueryAsync(cancellationToken);
        // The returned length is the size of the finished backup file in bytes.
        return new FileInfo(target).Length;
    }

    /// <summary>
    /// Writes a dated archive while the engine keeps running, using the SQLite
    /// backup API to copy the live database into a new file.
    /// </summary>
    public async Task<long> CreateSnapshotAsync(
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        var target = Path.GetFullPath(destinationPath);
        if (File.Exists(target))
        {
            throw new IOException(
                $"Snapshot target '{target}' already exists.");
        }

        if (string.Equals(
            target,
            _databasePath,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(
                "A snapshot cannot be written over the live database.");
        }

        // Same target checks as CreateBackupAsync, but the copy is page-for-page through the
        // backup API rather than a compacted rewrite.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await EnsureInitializedAsync(cancellationToken);

        await using var source = await OpenConnectionAsync(
            cancellationToken);

        // Pooling is off so that closing the destination really releases its file handle before
        // the size is read and the caller moves or archives the file.
        await using var destination = new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = target,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            }.ToString());
        await destination.OpenAsync(cancellationToken);

        // BackupDatabase takes no cancellation token, so once the copy starts it runs to
        // completion regardless of cancellationToken.
        source.BackupDatabase(destination);
        await destination.CloseAsync();
        return new FileInfo(target).Length;
    }

    /// <summary>
    /// Reads the fallback copier's latest run without a connection of ours.
    /// Returns null when the replica is missing or cannot be read.
    /// </summary>
    public static async Task<PlayoutReplicaSummary?> InspectReplicaAsync(
        string replicaPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(replicaPath);

        var source = Path.GetFullPath(replicaPath);
        // A missing replica is reported as null rather than opened, because a read-only open would
        // not create it and would fail anyway.
        if (!File.Exists(source))
        {
            return null;
        }

        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = source,
            Mode = SqliteOpenMode.ReadOnly,
            // No read stamp is ever written to this copy, so the file's last write is
            // simply when the copier last ran -- the age signal, with no guessing.
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = 5
        }.ToString();

        // Only SqliteException and IOException become null; cancellation and any other exception
        // still propagate to the caller.
        try
        {
            await using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync(cancellationToken);

            await using var channels = connection.CreateCommand();
            channels.CommandText = "SELECT COUNT(*) FROM playout_channel;";
            // COUNT(*) always yields one row, so the scalar is never null here and Convert.ToInt32
            // receives the 64-bit count.
            var channelCount = Convert.ToInt32(
                await channels.ExecuteScalarAsync(cancellationToken));

            // Days, not countdown orders, are the amount of operator work the copy represents.
            await using var days = connection.CreateCommand();
            // A day counts only if it has a published version and has not been archived; drafts
            // and archived rundowns are excluded.
            days.CommandText = "SELECT COUNT(*) FROM rundown"
                + " WHERE published_version_id IS NOT NULL AND archived_at_utc IS NULL;";
            var dayCount = Convert.ToInt32(
                await days.ExecuteScalarAsync(cancellationToken));

            await using var schema = connection.CreateCommand();
            schema.CommandText = "PRAGMA user_version;";
            // user_version is the schema number that ApplyMigrationsAsync works from, so the
            // caller can compare the replica's schema with CurrentSchemaVersion.
            var version = Convert.ToInt32(
                await schema.ExecuteScalarAsync(cancellationToken));

            return new PlayoutReplicaSummary(
                new DateTimeOffset(
                    File.GetLastWriteTimeUtc(source), TimeSpan.Zero),
                channelCount,
                dayCount,
                version,
                new FileInfo(source).Length);
        }
        catch (SqliteException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stages a verified copy beside the live database and swaps it in only when
    /// the live write-ahead log checkpoints cleanly. The presently live file is
    /// retained next to the restored one.
    /// </summary>
    public async Task<PlayoutBackupInspection> RestoreBackupAsync(
        string backupPath,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);
        // The caller's file is inspected before anything is written; a backup that cannot be
        // restored is returned with the live database untouched.
        var inspection = await InspectBackupAsync(
            backupPath,
            cancellationToken
        );
        if (!inspection.CanBeRestored)
        {
            return inspection;
        }

        // The staged name is the live path plus ".restore-" and 32 hex digits, for example
        // "playout.db.restore-3f2a…9c.tmp". It sits in the same directory, so the later
        // File.Replace or File.Move stays on one volume.
        var staged = _databasePath
            + $".restore-{Guid.NewGuid():N}.tmp";
        Directory.CreateDirectory(
            Path.GetDirectoryName(_databasePath)!
        );
        try
        {
            // The backup API copies through a live connection, so a source that still has pending
            // write-ahead content is folded into one self-contained staged file.
            await StageBackupAsync(
                Path.GetFullPath(backupPath),
                staged,
                cancellationToken
            );
            // The staged copy is inspected again because the backup and the staged file are
            // separate files; this is the verdict that is returned and acted on.
            inspection = await InspectBackupAsync(
                staged,
                cancellationToken
            );
            if (!inspection.CanBeRestored)
            {
                return inspection;
            }
            await RotateLiveInputSaveGenerationAsync(
                staged,
                cancellationToken
            );

            await _initializationLock.WaitAsync(cancellationToken);
            try
            {
                // Clearing _initialized before the swap makes the InitializeAsync call after the
                // lock is released do real work against the new file instead of returning early.
                _initialized = false;
                // Pooled connections are released and the initialisation path is
                // closed while the live file is replaced.
                SqliteConnection.ClearAllPools();
                // The replaced live file is kept under this fixed ".prerestore" name beside the
                // database.
                var previous = _databasePath + ".prerestore";
                if (File.Exists(_databasePath))
                {
                    await using (var live = new SqliteConnection(
                        new SqliteConnectionStringBuilder
                        {
                            DataSource = _databasePath,
                            Mode = SqliteOpenMode.ReadWrite,
                            Pooling = false
                        }.ToString()
                    ))
                    {
                        await live.OpenAsync(cancellationToken);
                        await using var checkpoint = live.CreateCommand();
                        // TRUNCATE moves every committed frame into the main file and empties the
                        // log. The first result column is the busy flag, so any nonzero value
                        // means a reader or writer prevented a full checkpoint.
                        checkpoint.CommandText =
                            "PRAGMA wal_checkpoint(TRUNCATE);";
                        var blocked = Convert.ToInt32(
                            await checkpoint.ExecuteScalarAsync(cancellationToken)
                        );
                        if (blocked != 0)
                        {
                            // Throwing here leaves the live file in place; the outer finally still
                            // removes the staged copy.
                            throw new IOException(
                                "The live database is busy; restore has not replaced it."
                            );
                        }
                    }
                    // This is the last cancellation point before the swap, which cannot be undone
                    // from here.
                    cancellationToken.ThrowIfCancellationRequested();
                    // File.Replace requires an existing destination, which is why the branch below
                    // falls back to File.Move when no live file exists.
                    File.Replace(staged, _databasePath, previous);
                }
                else
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    File.Move(staged, _databasePath);
                }
                // Any leftover sidecar files belong to the replaced database, so they are removed
                // to keep SQLite from pairing them with the restored file.
                DeleteIfPresent(_databasePath + "-wal");
                DeleteIfPresent(_databasePath + "-shm");
            }
            finally
            {
                _initializationLock.Release();
            }
            // This runs after the release because InitializeAsync waits on the same semaphore and
            // would otherwise wait forever.
            await InitializeAsync(cancellationToken);
            return inspection;
        }
        finally
        {
            // Cleanup runs on success, early return and failure alike. After a successful swap the
            // staged path no longer exists, so these calls do nothing.
            DeleteIfPresent(staged);
            DeleteIfPresent(staged + "-wal");
            DeleteIfPresent(staged + "-shm");
        }
    }

    /// <summary>
    /// Copies source into target with the backup API. The source is opened read-only so that
    /// staging cannot modify the backup being restored.
    /// </summary>
    private static async Task StageBackupAsync(
        string source,
        string target,
        CancellationToken cancellationToken
    )
    {
        await using var input = new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = source,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString()
        );
        await using var output = new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = target,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            }.ToString()
        );
        await input.OpenAsync(cancellationToken);
        await output.OpenAsync(cancellationToken);
        // Cancellation is checked once both files are open, because the copy that follows cannot
        // be interrupted by the token.
        cancellationToken.ThrowIfCancellationRequested();
        input.BackupDatabase(output);
    }

    /// <summary>
    /// Best effort: an IOException such as a file locked by another process is ignored, while other
    /// exceptions such as UnauthorizedAccessException still propagate.
    /// </summary>
    private static void DeleteIfPresent(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Opens the database the way the engine and its control surface do, then attests to its
    /// physical integrity and the schema it carries.
    /// </summary>
    public async Task<PlayoutDatabaseHealth> CheckIntegrityAsync(
        CancellationToken cancellationToken = default)
    {
        // The sizes are gathered before the database is touched, so a failed open still reports
        // them. Either size stays 0 if its file is absent or cannot be read.
        long size = 0;
        long walSize = 0;
        try
        {
            if (File.Exists(_databasePath))
            {
                size = new FileInfo(_databasePath).Length;
            }

            var wal = _databasePath + "-wal";
            if (File.Exists(wal))
            {
                walSize = new FileInfo(wal).Length;
            }
        }
        catch (IOException)
        {
        }

        try
        {
            await EnsureInitializedAsync(cancellationToken);
            await using var connection = await OpenConnectionAsync(cancellationToken);

            await using var integrity = connection.CreateCommand();
            integrity.CommandText = "PRAGMA integrity_check;";
            // integrity_check returns the single row "ok" on a healthy file; otherwise only the
            // first reported problem is taken, because ExecuteScalar reads one cell.
            var verdict = (await integrity.ExecuteScalarAsync(cancellationToken))?.ToString()
                ?? "unreadable";

            await using var schema = connection.CreateCommand();
            schema.CommandText = "PRAGMA user_version;";
            var version = Convert.ToInt32(await schema.ExecuteScalarAsync(cancellationToken));

            return new PlayoutDatabaseHealth(
                _databasePath,
                size,
                walSize,
                version,
                CurrentSchemaVersion,
                verdict,
                null);
        }
        catch (Exception exception) when (
            exception is SqliteException or IOException or InvalidOperationException)
        {
            // Schema 0 and the "unreadable" verdict mark a failed check, and the exception message
            // is carried as the explanation.
            return new PlayoutDatabaseHealth(
                _databasePath,
                size,
                walSize,
                0,
                CurrentSchemaVersion,
                "unreadable",
                exception.Message);
        }
    }

    /// <summary>
    /// These are init-only delegates defaulting to MachineSecretProtector.Protect, so an object
    /// initializer can substitute another string-to-bytes protector when the instance is created.
    /// </summary>
    internal Func<string, byte[]> ProtectLiveInputAuthentication { get; init; }
        = MachineSecretProtector.Protect;
    internal Func<string, byte[]> ProtectOutputPassphrase { get; init; }
        = MachineSecretProtector.Protect;

    public SqlitePlayoutDatabase(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // Stored as a full path so that the comparisons and sidecar names elsewhere in the class
        // all derive from one absolute form.
        _databasePath = Path.GetFullPath(databasePath);

        // Pooled read-write-create connections with a private cache and a five-second default
        // command timeout; RestoreBackupAsync must clear this pool before swapping the file.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = true,
            DefaultTimeout = 5
        }.ToString();
        // This is the same connection string with a default timeout one second longer, six seconds
        // instead of five.
        _checkpointConnectionString = new SqliteConnectionStringBuilder(_connectionString)
        {
            DefaultTimeout = 6
        }.ToString();
    }

    public async Task InitializeAsync(
        CancellationToken cancellationToken = default)
    {
        // A fast path without the lock; the check is repeated under the lock, because another
        // caller may have finished initialisation while this one waited.
        if (_initialized)
        {
            return;
        }

        await _initializationLock.WaitAsync(cancellationToken);
        try
        {
            if (_initialized)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
            await using var connection = await OpenConnectionAsync(cancellationToken);
            await EnsurePersistentDatabaseSettingsAsync(connection, cancellationToken);

            var version = await ExecuteScalarIntAsync(
                connection,
                "PRAGMA user_version;",
                cancellationToken);

            // A file written by a newer schema is refused rather than opened, and _initialized
            // stays false.
            if (version > CurrentSchemaVersion)
            {
                throw new InvalidOperationException(
                    $"Playout database schema {version} is newer than supported schema {CurrentSchemaVersion}.");
            }

            await ApplyMigrationsAsync(
                connection,
                version,
                CurrentSchemaVersion,
                cancellationToken);
            // This is set only after every migration has succeeded, so a failure leaves the next
            // call to retry from the file's current user_version.
            _initialized = true;
        }
        finally
        {
            _initializationLock.Release();
        }
    }

    internal static async Task ApplyMigrationsAsync(
        SqliteConnection connection,
        int version,
        int targetVersion,
        CancellationToken cancellationToken)
    {
        // The order is the schema history: the entry at index N upgrades schema N to N+1. New
        // migrations may only be appended, and CurrentSchemaVersion must grow with them.
        var migrations = new Func<SqliteConnection, CancellationToken, Task>[]
        {
            ApplyInitialMigrationAsync,
            ApplyMultiChannelMigrationAsync,
            ApplyStableOrderingMigrationAsync,
            ApplyScheduleMigrationAsync,
            ApplyMediaLibraryMigrationAsync,
            ApplyMediaQcQueueMigrationAsync,
            ApplyOutputProfilesMigrationAsync,
            ApplyOutputEncoderDeviceMigrationAsync,
            ApplyEngineCheckpointMigrationAsync,
            ApplyOperationsJournalMigrationAsync,
            ApplyAsRunSkippedResultMigrationAsync,
            ApplyLiveInputMigrationAsync,
            ApplySecretStoreMigrationAsync,
            ApplyScheduleRepeatMigrationAsync,
            ApplySecondaryEventMigrationAsync,
            ApplyDropPresetColumnsMigrationAsync,
            ApplyArmedBlockMigrationAsync,
            ApplyLoudnessMigrationAsync,
            ApplyAudioNormalisationMigrationAsync,
            ApplyAsRunGainMigrationAsync,
            ApplyRecordingEndpointMigrationAsync,
            ApplyScheduleRuleMigrationAsync,
            ApplyMovingPreviewMigrationAsync,
            ApplyAsRunDayRolledOverMigrationAsync,
            ApplyJournalRetentionMigrationAsync,
            ApplyAsRunClockJumpMigrationAsync,
            ApplyGraphicsPresetMigrationAsync,
            ApplyScheduleTemplateMigrationAsync,
            ApplyInstallationRoleMigrationAsync,
            ApplyComplianceMigrationAsync,
            ApplyMediaCategoryMigrationAsync,
            ApplyContentHashVersionMigrationAsync,
            ApplyLiveInputAuthenticationMigrationAsync,
            ApplyLiveInputCertificateAuthoritiesMigrationAsync,
            ApplySecureTransportCertificateAuthoritiesMigrationAsync,
            ApplyLiveInputSaveReceiptMigrationAsync,
            ApplyCheckpointTransferMigrationAsync,
            ApplyCheckpointRecoveryClaimMigrationAsync,
            ApplyCheckpointRunPurposeMigrationAsync
        };

        // Rejects a list whose length disagrees with CurrentSchemaVersion, a negative start, and
        // any downgrade or overshoot; an equal start and target run nothing.
        if (migrations.Length != CurrentSchemaVersion
            || version < 0
            || targetVersion < version
            || targetVersion > CurrentSchemaVersion)
        {
            throw new InvalidOperationException("Unsupported Playout migration range.");
        }

        // For example, with version 3 and targetVersion 5 this runs migrations[3] and
        // migrations[4], that is ApplyScheduleMigrationAsync and then
        // ApplyMediaLibraryMigrationAsync.
        for (var index = version; index < targetVersion; index++)
        {
            await migrations[index].Invoke(connection, cancellationToken);
        }
    }

    public async Task<PlayoutChannel?> GetAsync(
        string channelId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        await EnsureInitializedAsync(cancellationToken);

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id, installation_id, group_id, sort_order, name, time_zone_id, broadcast_day_start,
       width, height, frame_rate_num, frame_rate_den, scan_mode, pixel_format,
       color_primaries, color_transfer, color_matrix, color_range, hdr_mode,
       audio_sample_rate, audio_layout, slate_revision_id, fallback_revision_id,
       filler_policy_id, preparation_window_ms, recovery_policy, auto_start_policy,
       audio_normalisation, moving_preview, require_age_rating,
       control_recording_folder, control_recording_retention_days,
       state, failure_code, revision, created_at_utc, updated_at_utc
FROM playout_channel WHERE id = $id;
""";
        command.Parameters.AddWithValue("$id", channelId);

        // With SingleRow the provider may stop after the first row; id lookups expect at most one,
        // and no match returns null.
        await using var reader = await command.ExecuteReaderAsync(
            CommandBehavior.SingleRow,
            cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? ReadChannel(reader)
            : null;
    }

    public async Task<IReadOnlyList<PlayoutChannel>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Ordering by creation time with id as the tie-breaker gives a repeatable order when two
        // channels share a timestamp.
        command.CommandText = """
SELECT id, installation_id, group_id, sort_order, name, time_zone_id, broadcast_day_start,
       width, height, frame_rate_num, frame_rate_den, scan_mode, pixel_format,
       color_primaries, color_transfer, color_matrix, color_range, hdr_mode,
       audio_sample_rate, audio_layout, slate_revision_id, fallback_revision_id,
       filler_policy_id, preparation_window_ms, recovery_policy, auto_start_policy,
       audio_normalisation, moving_preview, require_age_rating,
       control_recording_folder, control_recording_retention_days,
       state, failure_code, revision, created_at_utc, updated_at_utc
FROM playout_channel ORDER BY created_at_utc, id;
""";

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var channels = new List<PlayoutChannel>();
        while (await reader.ReadAsync(cancellationToken))
        {
            channels.Add(ReadChannel(reader));
        }

        // An empty table yields an empty list, never null.
        return channels;
    }

}
