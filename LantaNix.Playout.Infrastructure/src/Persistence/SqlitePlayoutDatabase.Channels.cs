/*
 * Stores channel groups, playout channels and operator audit entries in SQLite. Every method
 * awaits EnsureInitializedAsync and then opens its own connection. Each write runs in an immediate
 * transaction and applies optimistic concurrency: callers pass the revision they last saw, and the
 * SQL matches on id plus that revision, so a change made elsewhere surfaces as
 * PlayoutPersistenceConflictException. An optional audit entry goes through InsertAuditAsync
 * inside the same transaction before commit, so the data change and its audit row commit together
 * or not at all. Order swaps park one row on a temporary sort order before both final orders are
 * written.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Schedule;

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
    IPlayoutInstallationRepository,
    IPlayoutSecretStore,
    ILiveInputAuthenticationRepository,
    ILiveInputCertificateAuthorityStore,
    IAtomicLiveInputRepository,
    ILiveInputSaveReceiptRepository,
    IAtomicOutputSecretRepository,
    IJournalRetentionRepository
{
    /// <inheritdoc />
    public async Task<ChannelGroup?> GetGroupAsync(
        string groupId,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace id throws before any database work.
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, installation_id, name, color_hex, sort_order, revision, created_at_utc, updated_at_utc
            FROM playout_channel_group WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", groupId);
        // SingleRow tells the provider that only the first row is wanted, since the lookup is by
        // one id.
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(
            CommandBehavior.SingleRow, cancellationToken);
        // ReadGroup maps the columns in the order selected above; when no row matches, the method
        // returns null instead of throwing.
        return await reader.ReadAsync(cancellationToken) ? ReadGroup(reader) : null;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ChannelGroup>> ListGroupsAsync(
        CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        // The list is sorted by sort_order, then case-insensitively by name, then by id as the
        // last tiebreak, so the order stays stable when two groups share a sort order and a name.
        command.CommandText = """
            SELECT id, installation_id, name, color_hex, sort_order, revision, created_at_utc, updated_at_utc
            FROM playout_channel_group ORDER BY sort_order, name COLLATE NOCASE, id;
            """;
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        // An empty table yields an empty list, never null.
        List<ChannelGroup> groups = [];
        while (await reader.ReadAsync(cancellationToken)) groups.Add(ReadGroup(reader));
        return groups;
    }


    /// <inheritdoc />
    public async Task CreateGroupAsync(ChannelGroup group, CancellationToken cancellationToken = default, OperatorAuditWrite? audit = null)
    {
        ArgumentNullException.ThrowIfNull(group);
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        // deferred: false starts an immediate transaction, which takes SQLite's write lock at the
        // start. Competing writers therefore block or fail up front instead of at commit.
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO playout_channel_group (
                id, installation_id, name, color_hex, sort_order, revision, created_at_utc, updated_at_utc)
            VALUES ($id, $installation, $name, $color, $sortOrder, $revision, $now, $now);
            """;
        // BindGroup supplies the group's own parameters; $now is added separately and fills both
        // created_at_utc and updated_at_utc.
        BindGroup(command, group);
        // The round-trip "O" format with the invariant culture stores an ISO 8601 text that does
        // not depend on the machine's regional settings.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken);
        // If the audit insert throws, the transaction is disposed without commit and the group
        // insert is rolled back with it.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task SaveGroupAsync(ChannelGroup group, long expectedRevision,
        CancellationToken cancellationToken = default, OperatorAuditWrite? audit = null)
    {
        ArgumentNullException.ThrowIfNull(group);
        // The aggregate must be exactly one revision ahead of what the caller read. Example:
        // stored revision 4 and expectedRevision 4 require group.Revision 5; a 4 or a 6 throws
        // before any connection is opened.
        if (group.Revision != expectedRevision + 1)
            throw new ArgumentException("The aggregate must contain exactly one domain mutation after expectedRevision.", nameof(expectedRevision));
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // installation_id and created_at_utc are left untouched. The revision condition makes the
        // update a compare-and-swap on the stored revision.
        command.CommandText = """
            UPDATE playout_channel_group SET
                name = $name,
                color_hex = $color,
                sort_order = $sortOrder,
                revision = $revision,
                updated_at_utc = $now
            WHERE id = $id AND revision = $expectedRevision;
            """;
        BindGroup(command, group);
        command.Parameters.AddWithValue("$expectedRevision", expectedRevision);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // Zero rows changed means either that the id is gone or that another writer already
        // advanced the revision; both cases are reported as the same conflict.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(group.Id, expectedRevision);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task DeleteGroupAsync(string groupId, long expectedRevision,
        CancellationToken cancellationToken = default, OperatorAuditWrite? audit = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);
        // A negative revision could never match a stored one, so it is rejected as an argument
        // error rather than as a conflict.
        if (expectedRevision < 0) throw new ArgumentOutOfRangeException(nameof(expectedRevision));
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        // The emptiness check runs inside the immediate transaction, so no other connection can
        // write a channel into this group between the count and the delete.
        await using (SqliteCommand count = connection.CreateCommand())
        {
            count.Transaction = transaction;
            count.CommandText = "SELECT COUNT(*) FROM playout_channel WHERE group_id = $id;";
            count.Parameters.AddWithValue("$id", groupId);
            // A null scalar is treated as zero. COUNT(*) arrives from SQLite as a 64-bit integer,
            // hence the cast to long.
            if ((long)(await count.ExecuteScalarAsync(cancellationToken) ?? 0L) > 0)
                throw new PlayoutGroupNotEmptyException(groupId);
        }
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The delete is guarded by revision as well, so a stale caller gets a conflict instead of
        // silently removing a newer version.
        command.CommandText = "DELETE FROM playout_channel_group WHERE id = $id AND revision = $expectedRevision;";
        command.Parameters.AddWithValue("$id", groupId);
        command.Parameters.AddWithValue("$expectedRevision", expectedRevision);
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(groupId, expectedRevision);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task SaveGroupOrderPairAsync(ChannelGroup first, long firstExpectedRevision,
        ChannelGroup second, long secondExpectedRevision,
        CancellationToken cancellationToken = default, OperatorAuditWrite? audit = null)
    {
        ArgumentNullException.ThrowIfNull(first); ArgumentNullException.ThrowIfNull(second);
        // The temporary slot below is searched only within the first group's installation, so both
        // groups must be distinct and share that installation.
        if (first.Id == second.Id || first.InstallationId != second.InstallationId)
            throw new ArgumentException("Group order swap requires two different groups from one installation.");
        // Each group is checked against its own expected revision before any connection is opened,
        // so a bad argument costs no database work.
        EnsureSingleMutation(first.Id, first.Revision, firstExpectedRevision);
        EnsureSingleMutation(second.Id, second.Revision, secondExpectedRevision);
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        // The swap takes three steps: park the first group on an unused sort order, write the
        // second group's final order, then write the first group's final order. Example: first at
        // 1 and second at 2 becomes first at the temporary slot, then second at 1, then first at
        // 2. Passing null as the scope keeps the search to the installation only.
        int temporary = await FindUnusedSortOrderAsync(connection, transaction, "playout_channel_group", first.InstallationId, null, cancellationToken);
        await MoveToTemporarySortOrderAsync(connection, transaction, "playout_channel_group",
            first.Id, firstExpectedRevision, temporary, cancellationToken);
        // The second group is written before the first because the first group's old slot has just
        // been freed.
        await UpdateSortOrderAsync(connection, transaction, "playout_channel_group", second.Id, second.SortOrder, second.Revision, secondExpectedRevision, cancellationToken);
        await UpdateSortOrderAsync(connection, transaction, "playout_channel_group", first.Id, first.SortOrder, first.Revision, firstExpectedRevision, cancellationToken);
        // Either both order changes and the audit entry commit, or a failure in any step rolls
        // back all of them.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task CreateAsync(PlayoutChannel channel, int maximumChannels,
        CancellationToken cancellationToken = default, OperatorAuditWrite? audit = null)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // A limit below one would reject every channel, so it is treated as an invalid argument.
        if (maximumChannels < 1) throw new ArgumentOutOfRangeException(nameof(maximumChannels));
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        // The count runs inside the immediate transaction, so two concurrent creates cannot both
        // see room under the limit.
        await using (SqliteCommand count = connection.CreateCommand())
        {
            count.Transaction = transaction;
            count.CommandText = "SELECT COUNT(*) FROM playout_channel WHERE installation_id = $installation;";
            count.Parameters.AddWithValue("$installation", channel.InstallationId);
            long existing = (long)(await count.ExecuteScalarAsync(cancellationToken) ?? 0L);
            // Example: with a limit of 4, four existing channels throw, while three existing
            // channels allow the insert to proceed.
            if (existing >= maximumChannels)
                throw new PlayoutChannelLimitException(maximumChannels);
        }
        // The insert is wrapped so that a constraint violation can be translated into a limit
        // error where that is the cause.
        try
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
        INSERT INTO playout_channel (
            id, installation_id, group_id, sort_order, name, time_zone_id, broadcast_day_start,
            width, height, frame_rate_num, frame_rate_den, scan_mode, pixel_format,
            color_primaries, color_transfer, color_matrix, color_range, hdr_mode,
            audio_sample_rate, audio_layout, slate_revision_id, fallback_revision_id,
            filler_policy_id, preparation_window_ms, recovery_policy, auto_start_policy,
            audio_normalisation, moving_preview, require_age_rating,
            control_recording_folder, control_recording_retention_days,
            state, failure_code, revision, created_at_utc, updated_at_utc)
        VALUES (
            $id, $installation, $groupId, $sortOrder, $name, $timezone, $dayStart,
            $width, $height, $fpsNum, $fpsDen, $scan, $pixel,
            $colorPrimaries, $colorTransfer, $colorMatrix, $colorRange, $hdr,
            $sampleRate, $layout, $slate, $fallback,
            $filler, $prep, $recovery, $autoStart, $audioNormalisation, $movingPreview,
            $requireAgeRating, $controlRecordingFolder, $controlRecordingRetentionDays,
            $state, $failure, $revision, $now, $now);
        """;
            // BindChannel binds every channel column listed above except the timestamps, which
            // both take $now.
            BindChannel(command, channel);
            command.Parameters.AddWithValue("$now",
                DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            await command.ExecuteNonQueryAsync(cancellationToken);
            await InsertAuditAsync(connection, transaction, audit, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch (SqliteException exception)
            when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // CancellationToken.None lets the rollback and the recheck run even when the caller's
            // token is already cancelled.
            await transaction.RollbackAsync(CancellationToken.None);
            // The limit is rechecked after rollback, outside any transaction. If it has been
            // reached, the caller gets the limit exception; otherwise the bare throw rethrows the
            // original constraint error with its stack intact.
            if (await ChannelLimitReachedAsync(connection, channel.InstallationId, maximumChannels,
                CancellationToken.None))
            {
                throw new PlayoutChannelLimitException(maximumChannels);
            }

            throw;
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(
        PlayoutChannel channel,
        long expectedRevision,
        CancellationToken cancellationToken = default,
        OperatorAuditWrite? audit = null)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // The same one-mutation rule as SaveGroupAsync applies: the channel's revision must equal
        // expectedRevision plus one.
        if (channel.Revision != expectedRevision + 1)
        {
            throw new ArgumentException(
                "The aggregate must contain exactly one domain mutation after expectedRevision.",
                nameof(expectedRevision));
        }

        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Every column except id, installation_id and created_at_utc is overwritten from the
        // aggregate, including state and failure_code, so the caller must pass a fully loaded
        // channel.
        command.CommandText = """
            UPDATE playout_channel SET
                group_id = $groupId,
                sort_order = $sortOrder,
                name = $name,
                time_zone_id = $timezone,
                broadcast_day_start = $dayStart,
                width = $width,
                height = $height,
                frame_rate_num = $fpsNum,
                frame_rate_den = $fpsDen,
                scan_mode = $scan,
                pixel_format = $pixel,
                color_primaries = $colorPrimaries,
                color_transfer = $colorTransfer,
                color_matrix = $colorMatrix,
                color_range = $colorRange,
                hdr_mode = $hdr,
                audio_sample_rate = $sampleRate,
                audio_layout = $layout,
                slate_revision_id = $slate,
                fallback_revision_id = $fallback,
                filler_policy_id = $filler,
                preparation_window_ms = $prep,
                recovery_policy = $recovery,
                auto_start_policy = $autoStart,
                audio_normalisation = $audioNormalisation,
                moving_preview = $movingPreview,
                require_age_rating = $requireAgeRating,
                control_recording_folder = $controlRecordingFolder,
                control_recording_retention_days = $controlRecordingRetentionDays,
                state = $state,
                failure_code = $failure,
                revision = $revision,
                updated_at_utc = $now
            WHERE id = $id AND revision = $expectedRevision;
            """;
        BindChannel(command, channel);
        command.Parameters.AddWithValue("$expectedRevision", expectedRevision);
        command.Parameters.AddWithValue("$now",
            DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // Exactly one row must change. Zero means the channel is missing or was saved by someone
        // else since the caller's read.
        int changed = await command.ExecuteNonQueryAsync(cancellationToken);
        if (changed != 1)
            throw new PlayoutPersistenceConflictException(channel.Id, expectedRevision);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(string channelId, long expectedRevision,
        CancellationToken cancellationToken = default, OperatorAuditWrite? audit = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        if (expectedRevision < 0) throw new ArgumentOutOfRangeException(nameof(expectedRevision));
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        // These stay null when no row exists for the id.
        PlayoutChannelState? actualState = null;
        long? actualRevision = null;
        await using (SqliteCommand read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT state, revision FROM playout_channel WHERE id = $id;";
            read.Parameters.AddWithValue("$id", channelId);
            await using SqliteDataReader reader = await read.ExecuteReaderAsync(
                CommandBehavior.SingleRow, cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                actualState = Enum.Parse<PlayoutChannelState>(reader.GetString(0));
                actualRevision = reader.GetInt64(1);
            }
        }
        // A missing row leaves actualRevision null, which never equals a long, so a missing
        // channel is reported as a conflict. Example: stored 7, expected 6 also conflicts.
        if (actualRevision != expectedRevision)
            throw new PlayoutPersistenceConflictException(channelId, expectedRevision);
        // Only Idle channels may be deleted. actualState is non-null here because a matching
        // revision implies the row was read.
        if (actualState != PlayoutChannelState.Idle)
            throw new PlayoutChannelNotDeletableException(channelId, actualState!.Value);

        // Live input ids are collected in full first, so the reader is closed before the
        // revocation commands run on the same connection.
        var authenticationOwners = new List<string>();
        await using (SqliteCommand read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT id FROM live_input WHERE channel_id=$channel;";
            read.Parameters.AddWithValue("$channel", channelId);
            await using SqliteDataReader reader = await read.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken)) authenticationOwners.Add(reader.GetString(0));
        }
        // Authentication is revoked for every live input bound to the channel inside the same
        // transaction, so a later failure also undoes these revocations.
        foreach (string owner in authenticationOwners)
            await RevokeLiveInputAuthenticationAsync(connection, transaction, owner, cancellationToken);

        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The SQL repeats the revision and Idle conditions as a final guard. 'Idle' is the same
        // enum name that the state column is parsed from above.
        command.CommandText = """
        DELETE FROM playout_channel WHERE id = $id AND revision = $expectedRevision AND state = 'Idle';
        """;
        command.Parameters.AddWithValue("$id", channelId);
        command.Parameters.AddWithValue("$expectedRevision", expectedRevision);
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(channelId, expectedRevision);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task SaveChannelOrderPairAsync(PlayoutChannel first, long firstExpectedRevision,
        PlayoutChannel second, long secondExpectedRevision,
        CancellationToken cancellationToken = default, OperatorAuditWrite? audit = null)
    {
        ArgumentNullException.ThrowIfNull(first); ArgumentNullException.ThrowIfNull(second);
        // Ordinal string.Equals treats two null group ids as equal, so two ungrouped channels of
        // one installation may be swapped.
        if (first.Id == second.Id || first.InstallationId != second.InstallationId
            || !string.Equals(first.GroupId, second.GroupId, StringComparison.Ordinal))
        {
            throw new ArgumentException("Channel order swap requires two different channels from one group.");
        }
        EnsureSingleMutation(first.Id, first.Revision, firstExpectedRevision);
        EnsureSingleMutation(second.Id, second.Revision, secondExpectedRevision);
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        // The temporary slot is searched within both the installation and the group, matching the
        // scope in which channel sort orders are compared.
        int temporary = await FindUnusedSortOrderAsync(connection, transaction, "playout_channel", first.InstallationId, first.GroupId, cancellationToken);
        await MoveToTemporarySortOrderAsync(connection, transaction, "playout_channel",
            first.Id, firstExpectedRevision, temporary, cancellationToken);
        // As in the group swap, the second channel takes its final order first, then the first
        // channel, all in one transaction.
        await UpdateSortOrderAsync(connection, transaction, "playout_channel", second.Id, second.SortOrder, second.Revision, secondExpectedRevision, cancellationToken);
        await UpdateSortOrderAsync(connection, transaction, "playout_channel", first.Id, first.SortOrder, first.Revision, firstExpectedRevision, cancellationToken);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }


    /// <inheritdoc />
    public async Task AppendAuditAsync(OperatorAuditWrite audit, CancellationToken cancellationToken = default)
    {
        // Unlike the save methods, here the audit entry is required.
        ArgumentNullException.ThrowIfNull(audit);
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        // A null transaction is passed, so this standalone audit row is written without a
        // surrounding transaction from this method.
        await InsertAuditAsync(connection, null, audit, cancellationToken);
    }
}
