/*
 * Maps channel and channel-group records to and from SQLite command parameters and data-reader
 * rows, and reads and writes the redundancy, web-monitor and replication-status columns of the
 * single playout_installation row whose id is 'default'. Every public method here first awaits
 * EnsureInitializedAsync, then opens its own connection, and disposes command, transaction and
 * connection in nested finally blocks, innermost first. The two settings saves run their UPDATE
 * and InsertAuditAsync on one transaction, so the change and its audit entry commit together. The
 * reads return a Default or Empty value when the row is missing. ForgetPeerRuntimeStateAsync
 * resets channel states and clears engine checkpoints in one transaction.
 */
using System.Globalization;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Installation;
using LantaNix.Playout.Domain.Media;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

/// <summary>The appliance's SQLite playout database.</summary>
public sealed partial class SqlitePlayoutDatabase : IJournalRetentionRepository,
    ILiveInputAuthenticationRepository, ILiveInputCertificateAuthorityStore,
    IAtomicLiveInputRepository, ILiveInputSaveReceiptRepository,
    IAtomicOutputSecretRepository, IPlayoutDatabaseInitializer,
    IPlayoutChannelRepository, IChannelGroupRepository, IOperatorAuditRepository,
    IRundownScheduleRepository, IScheduleSourceCatalog, IMediaLibraryRepository,
    IOutputProfileRepository, ILiveInputRepository, IPlayoutInstallationRepository,
    IPlayoutSecretStore
{
    /// <summary>
    /// Adds one named parameter per stored channel column so INSERT or UPDATE text can refer to
    /// them by name; ReadChannel is the inverse and must decode every value with the same encoding
    /// chosen here. Enums are written with ToString and read back with a case-sensitive Enum.Parse,
    /// so renaming an enum member makes existing rows unreadable.
    /// </summary>
    private static void BindChannel(SqliteCommand command, PlayoutChannel channel)
    {
        PlayoutChannelConfiguration configuration = channel.Configuration;
        ChannelFormat format = configuration.Format;
        command.Parameters.AddWithValue("$id", channel.Id);
        command.Parameters.AddWithValue("$installation", channel.InstallationId);
        // Nullable values are converted to DBNull.Value, the ADO.NET marker for SQL NULL;
        // ReadChannel turns a NULL group_id back into a null GroupId.
        command.Parameters.AddWithValue("$groupId", (object?)channel.GroupId ?? DBNull.Value);
        command.Parameters.AddWithValue("$sortOrder", channel.SortOrder);
        command.Parameters.AddWithValue("$name", configuration.Name);
        command.Parameters.AddWithValue("$timezone", configuration.TimeZoneId);
        // The format keeps all seven fractional digits, which is full tick precision for TimeOnly,
        // so 06:00 is stored as "06:00:00.0000000" and reads back exactly; ReadChannel parses with
        // this same pattern, so the two must change together.
        command.Parameters.AddWithValue("$dayStart",
            configuration.BroadcastDayStart.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$width", format.Width);
        command.Parameters.AddWithValue("$height", format.Height);
        // Frame rate is stored as an exact numerator and denominator, for example 30000 and 1001,
        // rather than a rounded decimal rate.
        command.Parameters.AddWithValue("$fpsNum", format.FrameRate.Numerator);
        command.Parameters.AddWithValue("$fpsDen", format.FrameRate.Denominator);
        command.Parameters.AddWithValue("$scan", format.ScanMode.ToString());
        command.Parameters.AddWithValue("$pixel", format.PixelFormat);
        command.Parameters.AddWithValue("$colorPrimaries", format.ColorProfile.Primaries);
        command.Parameters.AddWithValue("$colorTransfer", format.ColorProfile.Transfer);
        command.Parameters.AddWithValue("$colorMatrix", format.ColorProfile.Matrix);
        command.Parameters.AddWithValue("$colorRange", format.ColorProfile.Range);
        command.Parameters.AddWithValue("$hdr", format.HdrMode.ToString());
        command.Parameters.AddWithValue("$sampleRate", format.AudioSampleRate);
        command.Parameters.AddWithValue("$layout", format.AudioLayout);
        command.Parameters.AddWithValue("$slate", configuration.DefaultSlateAssetRevisionId);
        command.Parameters.AddWithValue("$fallback", configuration.FallbackAssetRevisionId);
        command.Parameters.AddWithValue("$filler", configuration.FillerPolicyId);
        // Stored as whole milliseconds: the cast truncates the fraction, so a 1.9 ms window is
        // saved as 1 and reads back as exactly 1 ms.
        command.Parameters.AddWithValue("$prep",
            checked((long)configuration.PreparationWindow.TotalMilliseconds));
        command.Parameters.AddWithValue("$recovery", configuration.RecoveryPolicy.ToString());
        command.Parameters.AddWithValue("$autoStart", configuration.AutoStartPolicy.ToString());
        command.Parameters.AddWithValue("$audioNormalisation", configuration.AudioNormalisation.ToString());
        command.Parameters.AddWithValue("$movingPreview", configuration.MovingPreview.ToString());
        // Booleans are stored as integers 0 or 1; ReadChannel treats any non-zero value as true.
        command.Parameters.AddWithValue("$requireAgeRating", configuration.RequireAgeRating ? 1 : 0);
        // Both control-recording columns are NULL when the channel has no policy;
        // ReadControlRecording treats a NULL folder alone as "no policy", whatever the retention
        // column holds.
        command.Parameters.AddWithValue("$controlRecordingFolder",
            (object?)configuration.ControlRecording?.Folder ?? DBNull.Value);
        command.Parameters.AddWithValue("$controlRecordingRetentionDays",
            (object?)configuration.ControlRecording?.RetentionDays ?? DBNull.Value);
        // ReadChannel parses this column with Enum.Parse, so the stored name has to match a
        // PlayoutChannelState member exactly, and ForgetPeerRuntimeStateAsync compares it against
        // the literal 'Idle'.
        command.Parameters.AddWithValue("$state", channel.State.StoredName());
        command.Parameters.AddWithValue("$failure", (object?)channel.FailureCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$revision", channel.Revision);
    }

    /// <summary>
    /// Binds a channel group's columns under the same parameter-naming scheme as BindChannel; a
    /// missing colour is stored as NULL, and ReadGroup reads it back as null.
    /// </summary>
    private static void BindGroup(SqliteCommand command, ChannelGroup group)
    {
        command.Parameters.AddWithValue("$id", group.Id);
        command.Parameters.AddWithValue("$installation", group.InstallationId);
        command.Parameters.AddWithValue("$name", group.Name);
        command.Parameters.AddWithValue("$color", (object?)group.ColorHex ?? DBNull.Value);
        command.Parameters.AddWithValue("$sortOrder", group.SortOrder);
        command.Parameters.AddWithValue("$revision", group.Revision);
    }

    /// <summary>
    /// Rebuilds a channel from the reader's current row. Columns are looked up by name, so SELECT
    /// column order does not matter, but every named column must be present, and any non-nullable
    /// column read with GetString or GetInt32 throws if it holds NULL.
    /// </summary>
    private static PlayoutChannel ReadChannel(SqliteDataReader reader)
    {
        var format = new ChannelFormat(
            reader.GetInt32(reader.GetOrdinal("width")),
            reader.GetInt32(reader.GetOrdinal("height")),
            new Rational(reader.GetInt64(reader.GetOrdinal("frame_rate_num")),
                reader.GetInt64(reader.GetOrdinal("frame_rate_den"))),
            Enum.Parse<VideoScanModeSetting>(reader.GetString(reader.GetOrdinal("scan_mode")), ignoreCase: false),
            reader.GetString(reader.GetOrdinal("pixel_format")),
            new ChannelColorProfile(
                reader.GetString(reader.GetOrdinal("color_primaries")),
                reader.GetString(reader.GetOrdinal("color_transfer")),
                reader.GetString(reader.GetOrdinal("color_matrix")),
                reader.GetString(reader.GetOrdinal("color_range"))),
            Enum.Parse<ChannelHdrMode>(reader.GetString(reader.GetOrdinal("hdr_mode")), ignoreCase: false),
            reader.GetInt32(reader.GetOrdinal("audio_sample_rate")),
            reader.GetString(reader.GetOrdinal("audio_layout")));

        // The configuration is assembled from the format built above plus the stored policies; an
        // unknown enum text or a day start that does not match the exact pattern throws instead of
        // falling back to a default.
        var configuration = new PlayoutChannelConfiguration(
            reader.GetString(reader.GetOrdinal("name")),
            reader.GetString(reader.GetOrdinal("time_zone_id")),
            TimeOnly.ParseExact(reader.GetString(reader.GetOrdinal("broadcast_day_start")),
                "HH:mm:ss.fffffff", CultureInfo.InvariantCulture, DateTimeStyles.None),
            format,
            reader.GetString(reader.GetOrdinal("slate_revision_id")),
            reader.GetString(reader.GetOrdinal("fallback_revision_id")),
            reader.GetString(reader.GetOrdinal("filler_policy_id")),
            TimeSpan.FromMilliseconds(reader.GetInt64(reader.GetOrdinal("preparation_window_ms"))),
            Enum.Parse<PlayoutRecoveryPolicy>(reader.GetString(reader.GetOrdinal("recovery_policy")), ignoreCase: false),
            Enum.Parse<PlayoutAutoStartPolicy>(reader.GetString(reader.GetOrdinal("auto_start_policy")), ignoreCase: false),
            Enum.Parse<AudioNormalisationPolicy>(reader.GetString(reader.GetOrdinal("audio_normalisation")), ignoreCase: false),
            Enum.Parse<MovingPreviewPolicy>(reader.GetString(reader.GetOrdinal("moving_preview")), ignoreCase: false),
            reader.GetInt64(reader.GetOrdinal("require_age_rating")) != 0,
            ReadControlRecording(reader));

        // Only failure_code and group_id may be NULL here, and each is checked with IsDBNull
        // before it is read.
        int failureOrdinal = reader.GetOrdinal("failure_code");
        int groupOrdinal = reader.GetOrdinal("group_id");
        return new PlayoutChannel(
            reader.GetString(reader.GetOrdinal("id")),
            reader.GetString(reader.GetOrdinal("installation_id")),
            configuration,
            reader.GetInt64(reader.GetOrdinal("revision")),
            Enum.Parse<PlayoutChannelState>(reader.GetString(reader.GetOrdinal("state")), ignoreCase: false),
            reader.IsDBNull(failureOrdinal) ? null : reader.GetString(failureOrdinal),
            reader.IsDBNull(groupOrdinal) ? null : reader.GetString(groupOrdinal),
            reader.GetInt32(reader.GetOrdinal("sort_order")));
    }

    /// <summary>
    /// Returns null when the folder column is NULL. Otherwise it builds a policy, and a NULL
    /// retention falls back to 31 days: folder "/rec" with NULL retention gives ("/rec", 31).
    /// </summary>
    private static ControlRecordingPolicy? ReadControlRecording(SqliteDataReader reader)
    {
        int folderOrdinal = reader.GetOrdinal("control_recording_folder");
        if (reader.IsDBNull(folderOrdinal)) return null;

        int retentionOrdinal = reader.GetOrdinal("control_recording_retention_days");
        return new ControlRecordingPolicy(reader.GetString(folderOrdinal),
            reader.IsDBNull(retentionOrdinal) ? 31 : reader.GetInt32(retentionOrdinal));
    }

    /// <summary>
    /// Rebuilds a group from the current row by column name; only color_hex is allowed to be NULL.
    /// </summary>
    private static ChannelGroup ReadGroup(SqliteDataReader reader)
    {
        int colorOrdinal = reader.GetOrdinal("color_hex");
        return new ChannelGroup(
            reader.GetString(reader.GetOrdinal("id")),
            reader.GetString(reader.GetOrdinal("installation_id")),
            reader.GetString(reader.GetOrdinal("name")),
            reader.IsDBNull(colorOrdinal) ? null : reader.GetString(colorOrdinal),
            reader.GetInt32(reader.GetOrdinal("sort_order")),
            reader.GetInt64(reader.GetOrdinal("revision")));
    }

    /// <inheritdoc />
    public async Task<PlayoutRedundancySettings> GetRedundancyAsync(
        CancellationToken cancellationToken = default)
    {
        // Reads the redundancy columns by position, so the SELECT list order must match the
        // constructor argument order. Flags stored as 0/1 become booleans through the != 0 tests.
        await EnsureInitializedAsync(cancellationToken);
        SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            SqliteCommand command = connection.CreateCommand();
            try
            {
                command.CommandText =
                    """
                    SELECT host_role, redundancy_listener_enabled, redundancy_listener_address,
                           redundancy_listener_port, redundancy_peer_address,
                           redundancy_peer_port, redundancy_replication_enabled,
                           redundancy_interval_seconds
                    FROM playout_installation WHERE id = 'default';
                    """;
                SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
                await using (reader)
                {
                    // When the 'default' row does not exist, the method returns
                    // PlayoutRedundancySettings.Default instead of throwing.
                    if (!await reader.ReadAsync(cancellationToken))
                        return PlayoutRedundancySettings.Default;

                    // Host role is parsed case-sensitively from its stored name, so the text
                    // written by SaveRedundancyAsync through Role.ToString() round-trips.
                    return new PlayoutRedundancySettings(
                        Enum.Parse<PlayoutHostRole>(reader.GetString(0), ignoreCase: false),
                        reader.GetInt64(1) != 0,
                        reader.GetString(2), reader.GetInt32(3), reader.GetString(4),
                        reader.GetInt32(5), reader.GetInt64(6) != 0, reader.GetInt32(7));
                }
            }
            finally
            {
                if (command is not null) await command.DisposeAsync();
            }
        }
        finally
        {
            if (connection is not null) await connection.DisposeAsync();
        }
    }

    /// <inheritdoc />
    public async Task SaveRedundancyAsync(PlayoutRedundancySettings settings,
        OperatorAuditWrite? audit = null, CancellationToken cancellationToken = default)
    {
        // Overwrites every redundancy column of the 'default' row and records the optional audit
        // entry, both inside one transaction. The UPDATE's affected-row count is not inspected.
        ArgumentNullException.ThrowIfNull(settings);
        await EnsureInitializedAsync(cancellationToken);
        SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            SqliteTransaction transaction = connection.BeginTransaction();
            try
            {
                SqliteCommand command = connection.CreateCommand();
                try
                {
                    // The command must be enlisted in the open transaction; Microsoft.Data.Sqlite
                    // refuses to execute a command without it while the connection has an active
                    // transaction.
                    command.Transaction = transaction;
                    command.CommandText =
                        """
                        UPDATE playout_installation SET
                            host_role = $role,
                            redundancy_listener_enabled = $listenerEnabled,
                            redundancy_listener_address = $listenerAddress,
                            redundancy_listener_port = $listenerPort,
                            redundancy_peer_address = $peerAddress,
                            redundancy_peer_port = $peerPort,
                            redundancy_replication_enabled = $replication,
                            redundancy_interval_seconds = $interval
                        WHERE id = 'default';
                        """;
                    command.Parameters.AddWithValue("$role", settings.Role.ToString());
                    command.Parameters.AddWithValue("$listenerEnabled", settings.ListenerEnabled ? 1 : 0);
                    command.Parameters.AddWithValue("$listenerAddress", settings.ListenerAddress);
                    command.Parameters.AddWithValue("$listenerPort", settings.ListenerPort);
                    command.Parameters.AddWithValue("$peerAddress", settings.PeerAddress);
                    command.Parameters.AddWithValue("$peerPort", settings.PeerPort);
                    command.Parameters.AddWithValue("$replication", settings.ReplicationEnabled ? 1 : 0);
                    command.Parameters.AddWithValue("$interval", settings.ReplicationIntervalSeconds);
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }
                finally
                {
                    if (command is not null) await command.DisposeAsync();
                }
                // The audit insert shares this connection and transaction. If it throws, the
                // transaction is disposed without a commit and the settings UPDATE is rolled back
                // with it.
                await InsertAuditAsync(connection, transaction, audit, cancellationToken);
                // Commit runs only after both the UPDATE and the audit insert have succeeded.
                await transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                if (transaction is not null) await transaction.DisposeAsync();
            }
        }
        finally
        {
            if (connection is not null) await connection.DisposeAsync();
        }
    }

    /// <inheritdoc />
    public async Task<PlayoutWebMonitorSettings> GetWebMonitorAsync(
        CancellationToken cancellationToken = default)
    {
        // Reads the monitor columns by position: flag, bind address, port. Without a 'default'
        // row, it returns PlayoutWebMonitorSettings.Default.
        await EnsureInitializedAsync(cancellationToken);
        SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            SqliteCommand command = connection.CreateCommand();
            try
            {
                command.CommandText =
                    """
                    SELECT monitor_enabled, monitor_bind_address, monitor_port
                    FROM playout_installation WHERE id = 'default';
                    """;
                SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
                await using (reader)
                {
                    if (!await reader.ReadAsync(cancellationToken))
                        return PlayoutWebMonitorSettings.Default;
                    return new PlayoutWebMonitorSettings(
                        reader.GetInt64(0) != 0, reader.GetString(1), reader.GetInt32(2));
                }
            }
            finally
            {
                if (command is not null) await command.DisposeAsync();
            }
        }
        finally
        {
            if (connection is not null) await connection.DisposeAsync();
        }
    }

    /// <inheritdoc />
    public async Task SaveWebMonitorAsync(PlayoutWebMonitorSettings settings,
        OperatorAuditWrite? audit = null, CancellationToken cancellationToken = default)
    {
        // Follows the same transactional pattern as SaveRedundancyAsync: one UPDATE of the three
        // monitor columns plus the optional audit entry, committed together.
        ArgumentNullException.ThrowIfNull(settings);
        await EnsureInitializedAsync(cancellationToken);
        SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            SqliteTransaction transaction = connection.BeginTransaction();
            try
            {
                SqliteCommand command = connection.CreateCommand();
                try
                {
                    // Enlisting the command in the transaction is required here for the same
                    // reason as in SaveRedundancyAsync.
                    command.Transaction = transaction;
                    command.CommandText =
                        """
                        UPDATE playout_installation SET
                            monitor_enabled = $enabled,
                            monitor_bind_address = $address,
                            monitor_port = $port
                        WHERE id = 'default';
                        """;
                    command.Parameters.AddWithValue("$enabled", settings.Enabled ? 1 : 0);
                    command.Parameters.AddWithValue("$address", settings.BindAddress);
                    command.Parameters.AddWithValue("$port", settings.Port);
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }
                finally
                {
                    if (command is not null) await command.DisposeAsync();
                }
                await InsertAuditAsync(connection, transaction, audit, cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                if (transaction is not null) await transaction.DisposeAsync();
            }
        }
        finally
        {
            if (connection is not null) await connection.DisposeAsync();
        }
    }

    /// <inheritdoc />
    public async Task<PlayoutReplicationState> GetReplicationStateAsync(
        CancellationToken cancellationToken = default)
    {
        // Returns the last replication outcome. The two timestamps and the result code and detail
        // may be NULL, but the three counters must not be; without a 'default' row, it returns
        // PlayoutReplicationState.Empty.
        await EnsureInitializedAsync(cancellationToken);
        SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            SqliteCommand command = connection.CreateCommand();
            try
            {
                command.CommandText =
                    """
                    SELECT replication_database_at_utc, replication_media_at_utc, replication_result_code,
                           replication_result_detail, replication_pending_wal_bytes,
                           replication_media_files, replication_media_bytes
                    FROM playout_installation WHERE id = 'default';
                    """;
                SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
                await using (reader)
                {
                    if (!await reader.ReadAsync(cancellationToken))
                        return PlayoutReplicationState.Empty;
                    // ReadInstant turns NULL into null and otherwise parses the round-trip text
                    // that FormatInstantOrNull wrote.
                    return new PlayoutReplicationState(
                        ReadInstant(reader, 0), ReadInstant(reader, 1),
                        reader.IsDBNull(2) ? null : reader.GetString(2),
                        reader.IsDBNull(3) ? null : reader.GetString(3),
                        reader.GetInt64(4), reader.GetInt32(5), reader.GetInt64(6));
                }
            }
            finally
            {
                if (command is not null) await command.DisposeAsync();
            }
        }
        finally
        {
            if (connection is not null) await connection.DisposeAsync();
        }
    }

    /// <inheritdoc />
    public async Task SaveReplicationStateAsync(PlayoutReplicationState state,
        CancellationToken cancellationToken = default)
    {
        // Unlike the settings saves, this runs without an explicit transaction or audit entry; the
        // single UPDATE statement is still atomic by itself in SQLite.
        ArgumentNullException.ThrowIfNull(state);
        await EnsureInitializedAsync(cancellationToken);
        SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            SqliteCommand command = connection.CreateCommand();
            try
            {
                command.CommandText =
                    """
                    UPDATE playout_installation SET
                        replication_database_at_utc = $databaseAt,
                        replication_media_at_utc = $mediaAt,
                        replication_result_code = $code,
                        replication_result_detail = $detail,
                        replication_pending_wal_bytes = $wal,
                        replication_media_files = $files,
                        replication_media_bytes = $bytes
                    WHERE id = 'default';
                    """;
                // Instants are written through FormatInstantOrNull as UTC round-trip text, and a
                // null instant is stored as SQL NULL.
                command.Parameters.AddWithValue("$databaseAt",
                    (object?)FormatInstantOrNull(state.LastDatabaseAt) ?? DBNull.Value);
                command.Parameters.AddWithValue("$mediaAt",
                    (object?)FormatInstantOrNull(state.LastMediaAt) ?? DBNull.Value);
                command.Parameters.AddWithValue("$code",
                    (object?)state.LastResultCode ?? DBNull.Value);
                command.Parameters.AddWithValue("$detail",
                    (object?)state.LastResultDetail ?? DBNull.Value);
                command.Parameters.AddWithValue("$wal", state.PendingWalBytes);
                command.Parameters.AddWithValue("$files", state.MediaFilesCopied);
                command.Parameters.AddWithValue("$bytes", state.MediaBytesCopied);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            finally
            {
                if (command is not null) await command.DisposeAsync();
            }
        }
        finally
        {
            if (connection is not null) await connection.DisposeAsync();
        }
    }

    /// <inheritdoc />
    /// <remarks>Forgetting a peer's runtime memory must not leave this host
    /// claiming on-air from the snapshot it just inherited: every
    /// non-Idle channel is settled to Idle and the stale engine checkpoint is
    /// removed, each in the same transaction.</remarks>
    public async Task<int> ForgetPeerRuntimeStateAsync(
        CancellationToken cancellationToken = default)
    {
        // Returns the number of channel rows it changed. For example, with three channels in
        // states OnAir, Failed and Idle, two rows are updated and the result is 2.
        await EnsureInitializedAsync(cancellationToken);
        SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            SqliteTransaction transaction = connection.BeginTransaction();
            try
            {
                SqliteCommand command = connection.CreateCommand();
                int cleared;
                try
                {
                    command.Transaction = transaction;
                    // The failure code is cleared along with the state, so no reset channel keeps
                    // an earlier failure reason.
                    command.CommandText =
                        """
                        UPDATE playout_channel SET state = 'Idle', failure_code = NULL
                        WHERE state <> 'Idle';
                        """;
                    // ExecuteNonQueryAsync returns the number of rows the UPDATE changed, and that
                    // count becomes the method's result.
                    cleared = await command.ExecuteNonQueryAsync(cancellationToken);
                }
                finally
                {
                    if (command is not null) await command.DisposeAsync();
                }
                // The variable is reused for the second statement only after the first command has
                // been disposed, and this command also has to be enlisted in the same transaction.
                command = connection.CreateCommand();
                try
                {
                    command.Transaction = transaction;
                    // Deletes every checkpoint row without a filter.
                    command.CommandText = "DELETE FROM engine_checkpoint;";
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }
                finally
                {
                    if (command is not null) await command.DisposeAsync();
                }
                // The state reset and the checkpoint delete become visible together. If the delete
                // throws, disposing the uncommitted transaction also undoes the state reset.
                await transaction.CommitAsync(cancellationToken);
                return cleared;
            }
            finally
            {
                if (transaction is not null) await transaction.DisposeAsync();
            }
        }
        finally
        {
            if (connection is not null) await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Parses stored ISO 8601 round-trip text with RoundtripKind, so the offset written in the text
    /// (+00:00 from FormatInstantOrNull) is kept. A NULL column yields null.
    /// </summary>
    private static DateTimeOffset? ReadInstant(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal)
            ? null
            : DateTimeOffset.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);

    /// <remarks>Always UTC (offset +00:00): lexicographic text order must equal instant order, or
    /// "most recently finished" sorts by calendar text instead of time.</remarks>
    private static string? FormatInstantOrNull(DateTimeOffset? value)
        => value is null
            ? null
            : value.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
