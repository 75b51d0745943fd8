/*
 * Stores output variants and their endpoints in SQLite, as part of the partial playout database
 * class. Every public method first awaits EnsureInitializedAsync and then opens its own
 * connection. Each write runs in a single transaction guarded by a revision column, which gives
 * optimistic concurrency. The operator audit row is inserted in that same transaction just before
 * commit, so the change and its audit entry persist or roll back together. Passphrase changes also
 * add, replace or delete a protected secret row in playout_secret, keyed by a reference built from
 * the endpoint id.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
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
using LantaNix.Playout.Domain.Srt;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase
{
    /// <summary>
    /// Sets a passphrase when one is given, or clears it when passphrase is null. It then returns
    /// the endpoint as it will be after commit, built from the row read inside the transaction
    /// rather than read back from the table.
    /// </summary>
    public async Task<OutputEndpoint> ChangeOutputEndpointPassphraseAsync(
        string endpointId, long expectedRevision, string? passphrase, OperatorAuditWrite audit,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentNullException.ThrowIfNull(audit);
        // long.MaxValue is refused because the returned revision is expectedRevision + 1, which
        // would wrap to long.MinValue in unchecked arithmetic.
        if (expectedRevision is < 0 or long.MaxValue) throw new ArgumentOutOfRangeException(nameof(expectedRevision));
        // Format validation runs before any database work. A null passphrase means "clear", so it
        // skips validation.
        if (passphrase is not null) SrtPassphraseValidation.Validate(passphrase);
        // Trimming happens only after the null/whitespace guard. The trimmed id is used for the
        // lookup and in the conflict exceptions.
        endpointId = endpointId.Trim();
        cancellationToken.ThrowIfCancellationRequested();
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // With deferred set to false, Microsoft.Data.Sqlite issues BEGIN IMMEDIATE. The write lock
        // is therefore held from the first read, and no other writer can change the row between
        // this read and the update below.
        await using var transaction = connection.BeginTransaction(false);
        OutputEndpoint current;
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            // Keep this column list in step with the ones in ListOutputEndpointsAsync and
            // GetOutputEndpointAsync, since all three result sets go to ReadOutputEndpoint.
            read.CommandText = "SELECT id,variant_id,name,enabled,required,protocol,destination,reconnect_initial_ms,\r\n       reconnect_max_ms,failure_policy,srt_mode,srt_latency_ms,srt_stream_id,\r\n       passphrase_secret_ref,udp_packet_size,mpegts_service_name,mpegts_provider_name,\r\n       mpegts_service_id,mpegts_muxrate_kbps,retention_days,scte35_enabled,revision\r\nFROM output_endpoint WHERE id=$id;";
            read.Parameters.AddWithValue("$id", endpointId);
            await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Throwing here leaves the transaction uncommitted, so disposing it rolls it back.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                throw new KeyNotFoundException("Output destination no longer exists.");
            current = ReadOutputEndpoint(reader);
        }
        // Stale revisions are rejected before any secret is touched. The UPDATE below checks the
        // revision again in its WHERE clause.
        if (current.Revision != expectedRevision)
            throw new PlayoutPersistenceConflictException(endpointId, expectedRevision);
        // The protocol rule applies only when setting a passphrase. Clearing is allowed for every
        // protocol.
        if (passphrase is not null && current.Protocol != OutputProtocol.Srt)
            throw new ArgumentException("Only SRT destinations accept a passphrase.");
        await using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            // Reaches the channel state through the endpoint's variant. If either the variant or
            // the channel row is gone, no row comes back, the scalar is null, and
            // KeyNotFoundException is thrown.
            read.CommandText = "SELECT c.state FROM output_variant v JOIN playout_channel c ON c.id=v.channel_id WHERE v.id=$variant;";
            read.Parameters.AddWithValue("$variant", current.VariantId);
            var state = (string?)await read.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("Playout channel no longer exists.");
            // Secret changes are blocked while the channel is in any of these five states. Any
            // other state value lets the change go ahead.
            if (state is "Arming" or "OnAir" or "Degraded" or "Recovering" or "Stopping")
                throw new OutputSecretPersistenceLockedException();
        }
        // The reference is fixed per endpoint. For example, id "abc" gives
        // "output-endpoint:abc:passphrase". Repeated sets therefore overwrite one row, and
        // clearing deletes that same row.
        var ownedReference = "output-endpoint:" + current.Id + ":passphrase";
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Deleting a reference that has no row affects zero rows. The count is not checked, so
            // clearing an already clear endpoint still succeeds.
            if (passphrase is null)
                command.CommandText = "DELETE FROM playout_secret WHERE reference=$ref;";
            else
            {
                // If protection yields null, the exception aborts the transaction before anything
                // has been written.
                var protectedPassphrase = ProtectOutputPassphrase(passphrase)
                    ?? throw new OutputSecretProtectionException();
                // Last cancellation check before the secret is written.
                cancellationToken.ThrowIfCancellationRequested();
                // Upsert on reference. Each change gets a fresh version id and timestamp, even
                // when the same passphrase is set again.
                command.CommandText = "INSERT INTO playout_secret(reference,protected_value,version_id,updated_at_utc)\nVALUES($ref,$value,$version,$now)\nON CONFLICT(reference) DO UPDATE SET protected_value=$value,version_id=$version,updated_at_utc=$now;";
                command.Parameters.AddWithValue("$value", protectedPassphrase);
                command.Parameters.AddWithValue("$version", Guid.NewGuid().ToString("N"));
                command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            }
            // $ref is bound after the branch because both the DELETE and the upsert use it.
            command.Parameters.AddWithValue("$ref", ownedReference);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Bumps the revision only if it still equals expectedRevision. An affected count other
            // than 1 means a conflict, and the whole transaction, including the secret write, is
            // rolled back.
            command.CommandText = "UPDATE output_endpoint SET passphrase_secret_ref=$ref,revision=revision+1,updated_at_utc=$now WHERE id=$id AND revision=$expected;";
            // DBNull clears the reference column when the passphrase is removed.
            command.Parameters.AddWithValue("$ref", passphrase is null ? DBNull.Value : ownedReference);
            command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            command.Parameters.AddWithValue("$id", current.Id);
            command.Parameters.AddWithValue("$expected", expectedRevision);
            if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                throw new PlayoutPersistenceConflictException(endpointId, expectedRevision);
        }
        // The audit row shares the transaction, so a failed audit insert also undoes the secret
        // and endpoint changes.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Every field is copied from the row read earlier, except the secret reference and the
        // revision. Scte35Enabled follows the revision in this constructor, unlike the column
        // order.
        return new OutputEndpoint(
            current.Id,
            current.VariantId,
            current.Name,
            current.Enabled,
            current.IsRequired,
            current.Protocol,
            current.Destination,
            current.ReconnectInitialMilliseconds,
            current.ReconnectMaximumMilliseconds,
            current.FailurePolicy,
            current.SrtMode,
            current.SrtLatencyMilliseconds,
            current.SrtStreamId,
            passphrase is null ? null : ownedReference,
            current.UdpPacketSize,
            current.MpegTsServiceName,
            current.MpegTsProviderName,
            current.MpegTsServiceId,
            current.MpegTsMuxRateKbps,
            current.RetentionDays,
            expectedRevision + 1,
            current.Scte35Enabled);
    }

    /// <summary>
    /// Returns an empty list when the channel has no variants. Ordering is case-insensitive by
    /// name, with id as the tie-breaker, so variants with equal names keep a stable order.
    /// </summary>
    public async Task<IReadOnlyList<OutputVariant>> ListOutputVariantsAsync(string channelId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,channel_id,name,enabled,width,height,fps_num,fps_den,scan_mode,video_codec,encoder,encoder_device,\r\n       rate_control,video_bitrate_kbps,max_video_bitrate_kbps,gop_frames,audio_codec,\r\n       audio_bitrate_kbps,audio_sample_rate,audio_layout,revision\r\nFROM output_variant WHERE channel_id=$channel ORDER BY name COLLATE NOCASE,id;";
        command.Parameters.AddWithValue("$channel", channelId.Trim());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<OutputVariant>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(ReadOutputVariant(reader));
        return result;
    }

    /// <summary>
    /// Returns null when no row matches the trimmed id. SingleRow lets the reader stop after the
    /// first row.
    /// </summary>
    public async Task<OutputVariant?> GetOutputVariantAsync(string variantId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(variantId);
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,channel_id,name,enabled,width,height,fps_num,fps_den,scan_mode,video_codec,encoder,encoder_device,\r\n       rate_control,video_bitrate_kbps,max_video_bitrate_kbps,gop_frames,audio_codec,\r\n       audio_bitrate_kbps,audio_sample_rate,audio_layout,revision\r\nFROM output_variant WHERE id=$id;";
        command.Parameters.AddWithValue("$id", variantId.Trim());
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken).ConfigureAwait(false);
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ? ReadOutputVariant(reader) : null;
    }

    /// <summary>
    /// Creation requires variant.Revision to be 0. The INSERT stores the literal 0 as the revision.
    /// </summary>
    public Task CreateOutputVariantAsync(OutputVariant variant, OperatorAuditWrite audit, CancellationToken cancellationToken = default)
        => WriteOutputVariantAsync(variant, null, audit, cancellationToken);

    /// <summary>
    /// For saves, the passed variant must already carry expectedRevision + 1. For example, expected
    /// 4 requires Revision 5.
    /// </summary>
    public Task SaveOutputVariantAsync(OutputVariant variant, long expectedRevision, OperatorAuditWrite audit, CancellationToken cancellationToken = default)
        => WriteOutputVariantAsync(variant, expectedRevision, audit, cancellationToken);

    /// <summary>
    /// Shared insert/update path for variants. A null expectedRevision selects INSERT, and any
    /// other value selects a revision-checked UPDATE. The revision rules are enforced before any
    /// connection is opened.
    /// </summary>
    private async Task WriteOutputVariantAsync(OutputVariant variant, long? expectedRevision, OperatorAuditWrite audit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(variant);
        ArgumentNullException.ThrowIfNull(audit);
        // Only new variants reach this check, because expectedRevision is null only on the create
        // path.
        if (expectedRevision is null && variant.Revision != 0) throw new ArgumentException("A new output variant must start at revision zero.", nameof(variant));
        // The new revision is written from the variant itself, so it must be exactly one above the
        // stored revision.
        if (expectedRevision is not null && variant.Revision != expectedRevision.Value + 1) throw new ArgumentException("The output variant must contain exactly one mutation.", nameof(variant));
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Immediate transaction: the write lock is taken at once so the audit insert commits
        // atomically with the variant write.
        await using var transaction = connection.BeginTransaction(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The UPDATE also matches on channel_id, so a variant cannot be moved to another channel.
        // A channel mismatch counts as a conflict, just as a stale revision does. $revision is not
        // bound in this method.
        command.CommandText = expectedRevision is null
            ? "INSERT INTO output_variant(\r\n    id,channel_id,name,enabled,width,height,fps_num,fps_den,scan_mode,video_codec,encoder,encoder_device,\r\n    rate_control,video_bitrate_kbps,max_video_bitrate_kbps,gop_frames,audio_codec,\r\n    audio_bitrate_kbps,audio_sample_rate,audio_layout,revision,created_at_utc,updated_at_utc)\r\nVALUES($id,$channel,$name,$enabled,$width,$height,$fpsNum,$fpsDen,$scan,$videoCodec,$encoder,$encoderDevice,\r\n    $rateControl,$videoBitrate,$maxVideoBitrate,$gop,$audioCodec,$audioBitrate,$audioRate,\r\n    $audioLayout,0,$now,$now);"
            : "UPDATE output_variant SET name=$name,enabled=$enabled,width=$width,height=$height,\r\n    fps_num=$fpsNum,fps_den=$fpsDen,scan_mode=$scan,video_codec=$videoCodec,encoder=$encoder,\r\n    encoder_device=$encoderDevice,\r\n    rate_control=$rateControl,video_bitrate_kbps=$videoBitrate,\r\n    max_video_bitrate_kbps=$maxVideoBitrate,gop_frames=$gop,audio_codec=$audioCodec,\r\n    audio_bitrate_kbps=$audioBitrate,audio_sample_rate=$audioRate,audio_layout=$audioLayout,\r\n    revision=$revision,updated_at_utc=$now\r\nWHERE id=$id AND channel_id=$channel AND revision=$expected;";
        BindOutputVariant(command, variant);
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        // Bound in both cases. Only the UPDATE text references $expected.
        command.Parameters.AddWithValue("$expected", expectedRevision ?? (object)DBNull.Value);
        var affected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Only updates check the affected count. An INSERT that fails raises its own error from
        // ExecuteNonQueryAsync.
        if (expectedRevision is not null && affected != 1) throw new PlayoutPersistenceConflictException(variant.Id, expectedRevision.Value);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing variant and a stale revision both affect zero rows, so both surface as the same
    /// conflict exception.
    /// </summary>
    public async Task DeleteOutputVariantAsync(string variantId, long expectedRevision, OperatorAuditWrite audit, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(variantId);
        ArgumentNullException.ThrowIfNull(audit);
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The revision in the WHERE clause stops a delete based on an outdated read.
        command.CommandText = "DELETE FROM output_variant WHERE id=$id AND revision=$expected;";
        command.Parameters.AddWithValue("$id", variantId.Trim());
        command.Parameters.AddWithValue("$expected", expectedRevision);
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            throw new PlayoutPersistenceConflictException(variantId.Trim(), expectedRevision);
        // Audited in the same transaction, so a failed audit insert leaves the variant in place.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an empty list when the variant has no endpoints. Ordering is case-insensitive by
    /// name, then by id.
    /// </summary>
    public async Task<IReadOnlyList<OutputEndpoint>> ListOutputEndpointsAsync(string variantId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(variantId);
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,variant_id,name,enabled,required,protocol,destination,reconnect_initial_ms,\r\n       reconnect_max_ms,failure_policy,srt_mode,srt_latency_ms,srt_stream_id,\r\n       passphrase_secret_ref,udp_packet_size,mpegts_service_name,mpegts_provider_name,\r\n       mpegts_service_id,mpegts_muxrate_kbps,retention_days,scte35_enabled,revision\r\nFROM output_endpoint WHERE variant_id=$variant ORDER BY name COLLATE NOCASE,id;";
        command.Parameters.AddWithValue("$variant", variantId.Trim());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<OutputEndpoint>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(ReadOutputEndpoint(reader));
        return result;
    }

    /// <summary>
    /// Returns null when the trimmed id has no row.
    /// </summary>
    public async Task<OutputEndpoint?> GetOutputEndpointAsync(string endpointId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,variant_id,name,enabled,required,protocol,destination,reconnect_initial_ms,\r\n       reconnect_max_ms,failure_policy,srt_mode,srt_latency_ms,srt_stream_id,\r\n       passphrase_secret_ref,udp_packet_size,mpegts_service_name,mpegts_provider_name,\r\n       mpegts_service_id,mpegts_muxrate_kbps,retention_days,scte35_enabled,revision\r\nFROM output_endpoint WHERE id=$id;";
        command.Parameters.AddWithValue("$id", endpointId.Trim());
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken).ConfigureAwait(false);
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ? ReadOutputEndpoint(reader) : null;
    }

    /// <summary>
    /// New endpoints must carry revision 0, which the INSERT also writes as a literal.
    /// </summary>
    public Task CreateOutputEndpointAsync(OutputEndpoint endpoint, OperatorAuditWrite audit, CancellationToken cancellationToken = default)
        => WriteOutputEndpointAsync(endpoint, null, audit, cancellationToken);

    /// <summary>
    /// The endpoint passed in must carry expectedRevision + 1.
    /// </summary>
    public Task SaveOutputEndpointAsync(OutputEndpoint endpoint, long expectedRevision, OperatorAuditWrite audit, CancellationToken cancellationToken = default)
        => WriteOutputEndpointAsync(endpoint, expectedRevision, audit, cancellationToken);

    /// <summary>
    /// Same pattern as WriteOutputVariantAsync, but for the output_endpoint table.
    /// passphrase_secret_ref is written from whatever the endpoint object carries, while
    /// playout_secret itself is changed only by ChangeOutputEndpointPassphraseAsync.
    /// </summary>
    private async Task WriteOutputEndpointAsync(OutputEndpoint endpoint, long? expectedRevision, OperatorAuditWrite audit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(audit);
        if (expectedRevision is null && endpoint.Revision != 0) throw new ArgumentException("A new output endpoint must start at revision zero.", nameof(endpoint));
        // For example, saving over stored revision 2 requires endpoint.Revision 3.
        if (expectedRevision is not null && endpoint.Revision != expectedRevision.Value + 1) throw new ArgumentException("The output endpoint must contain exactly one mutation.", nameof(endpoint));
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The UPDATE matches on variant_id, so an endpoint cannot be reassigned to another
        // variant. A variant mismatch is reported as a conflict.
        command.CommandText = expectedRevision is null
            ? "INSERT INTO output_endpoint(\r\n    id,variant_id,name,enabled,required,protocol,destination,reconnect_initial_ms,\r\n    reconnect_max_ms,failure_policy,srt_mode,srt_latency_ms,srt_stream_id,\r\n    passphrase_secret_ref,udp_packet_size,mpegts_service_name,mpegts_provider_name,\r\n    mpegts_service_id,mpegts_muxrate_kbps,retention_days,scte35_enabled,revision,created_at_utc,updated_at_utc)\r\nVALUES($id,$variant,$name,$enabled,$required,$protocol,$destination,$reconnectInitial,\r\n    $reconnectMax,$failurePolicy,$srtMode,$srtLatency,$srtStreamId,$secretRef,$udpPacketSize,\r\n    $serviceName,$providerName,$serviceId,$muxRate,$retentionDays,$scte35,0,$now,$now);"
            : "UPDATE output_endpoint SET name=$name,enabled=$enabled,required=$required,protocol=$protocol,\r\n    destination=$destination,reconnect_initial_ms=$reconnectInitial,reconnect_max_ms=$reconnectMax,\r\n    failure_policy=$failurePolicy,srt_mode=$srtMode,srt_latency_ms=$srtLatency,\r\n    srt_stream_id=$srtStreamId,passphrase_secret_ref=$secretRef,udp_packet_size=$udpPacketSize,\r\n    mpegts_service_name=$serviceName,mpegts_provider_name=$providerName,\r\n    mpegts_service_id=$serviceId,mpegts_muxrate_kbps=$muxRate,\r\n    retention_days=$retentionDays,scte35_enabled=$scte35,\r\n    revision=$revision,updated_at_utc=$now\r\nWHERE id=$id AND variant_id=$variant AND revision=$expected;";
        BindOutputEndpoint(command, endpoint);
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        // A null expectedRevision binds DBNull. Only the UPDATE text uses $expected.
        command.Parameters.AddWithValue("$expected", expectedRevision ?? (object)DBNull.Value);
        var affected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Zero affected rows on update means the row is missing, belongs to another variant, or
        // has moved past the expected revision.
        if (expectedRevision is not null && affected != 1) throw new PlayoutPersistenceConflictException(endpoint.Id, expectedRevision.Value);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing row and a stale revision both end in PlayoutPersistenceConflictException. The
    /// transaction then rolls back without writing an audit row.
    /// </summary>
    public async Task DeleteOutputEndpointAsync(string endpointId, long expectedRevision, OperatorAuditWrite audit, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentNullException.ThrowIfNull(audit);
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Only the endpoint row is deleted here.
        command.CommandText = "DELETE FROM output_endpoint WHERE id=$id AND revision=$expected;";
        command.Parameters.AddWithValue("$id", endpointId.Trim());
        command.Parameters.AddWithValue("$expected", expectedRevision);
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            throw new PlayoutPersistenceConflictException(endpointId.Trim(), expectedRevision);
        // The audit insert commits together with the delete, or neither persists.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
