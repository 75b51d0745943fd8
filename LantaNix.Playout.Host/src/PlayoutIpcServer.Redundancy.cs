/*
 * Handles the host's redundancy commands: reading and saving the primary or standby settings,
 * storing or clearing the shared key, and handing air from a standby back to its primary. Each
 * command handler first passes RejectConfigurationIfUnavailable, then works against _database,
 * writes an audit entry and answers with a Success or Failure envelope. Saved settings are cached
 * in _redundancy, which the monitor read prefers over a database load, and the replicator attached
 * after construction is consulted only while the role is Standby. Peer connections resolve the
 * shared key from its secret name and hand it to the client. IsPeerUnreachable decides which peer
 * errors become a partial result and which propagate. The remaining helpers check
 * ownership-transfer states and entitlement before a transfer start.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Installation;
using LantaNix.Playout.Infrastructure.Persistence;
using Serilog;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Runs the deferred-recovery worker with three delegates. The first only lets it proceed once
    /// the database snapshot is ready and a runtime supervisor has been published. The second reads
    /// the candidates. The third performs one recovery attempt.
    /// </summary>
    private Task ContinueDeferredChannelRecoveryAsync(CancellationToken token) => new DeferredChannelRecoveryWorker(
        () => _snapshots.Get().DatabaseReady && Volatile.Read(ref _runtimeSupervisor) is not null,
        () => RequireChannelRuntime().ReadDeferredRecoveryCandidates(),
        async (candidate, attemptToken) =>
        {
            // Takes the command gate for a StartChannel request built from the candidate's channel
            // id, which is the kind and payload a manual start of that channel presents. The
            // recovery step therefore runs under that gate, and the gate is released when the
            // attempt ends.
            using var gate = await _commandGates.AcquireAsync(
                    IpcRequestKind.StartChannel,
                    JsonSerializer.SerializeToElement(new StartPlayoutChannelRequest(candidate.Checkpoint.ChannelId, false), PlayoutContractsJsonContext.Default.StartPlayoutChannelRequest),
                    attemptToken)
                .ConfigureAwait(false);
            // Called while the gate is still held. Cancellation of attemptToken aborts both the
            // gate wait and the recovery step.
            await RequireChannelRuntime().ContinueDeferredRecoveryAsync(candidate, attemptToken).ConfigureAwait(false);
        },
        _logger).RunAsync(token);

    /// <summary>Wires the standby replica in after construction, once the database is open.</summary>
    /// <param name="replicator">The replicator this service drives.</param>
    public void AttachStandbyReplicator(StandbyReplicator replicator)
    {
        ArgumentNullException.ThrowIfNull(replicator);
        // This field stays null until it is set here. The snapshot and monitor paths skip replica
        // inspection while it is null.
        _replicator = replicator;
    }

    private async Task<IpcResponseEnvelope> HandleGetRedundancyAsync(IpcRequestEnvelope request, CancellationToken cancellationToken)
    {
        // When configuration is unavailable, the refusal envelope is returned as is and nothing is
        // read.
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } refusal)
        {
            return refusal;
        }

        var requestId = request.RequestId;
        // The snapshot is rebuilt from the stored settings, the replication journal and the
        // replica on every request. Nothing from an earlier call is reused.
        var state = await BuildRedundancySnapshotAsync(cancellationToken).ConfigureAwait(false);
        return Success(requestId, "redundancy.snapshot", JsonSerializer.SerializeToElement(state, PlayoutContractsJsonContext.Default.PlayoutRedundancySnapshot));
    }

    private async Task<IpcResponseEnvelope> HandleSaveRedundancyAsync(IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } refusal)
        {
            return refusal;
        }

        // A payload of JSON null is turned into a JsonException instead of a null request.
        // Malformed JSON throws from Deserialize itself.
        var requested = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.SavePlayoutRedundancyRequest)
            ?? throw new JsonException("Redundancy payload is required.");

        // The match is case-sensitive, so "standby" in lower case is refused with
        // redundancy.role.invalid.
        if (!Enum.TryParse(requested.Role, ignoreCase: false, out PlayoutHostRole role))
        {
            return Failure(request.RequestId, "redundancy.role.invalid", "The role must be Primary or Standby.");
        }

        PlayoutRedundancySettings settings;
        try
        {
            // The settings constructor validates the values. Any ArgumentException it throws is
            // turned into a redundancy.settings.invalid failure carrying the exception message.
            settings = new PlayoutRedundancySettings(
                role,
                requested.ListenerEnabled,
                requested.ListenerAddress,
                requested.ListenerPort,
                requested.PeerAddress,
                requested.PeerPort,
                requested.ReplicationEnabled,
                requested.ReplicationIntervalSeconds);
        }
        catch (ArgumentException exception)
        {
            return Failure(request.RequestId, "redundancy.settings.invalid", exception.Message);
        }

        // A standby with an empty or whitespace peer address is refused before anything is
        // written. A primary may save without a peer.
        if (settings.Role == PlayoutHostRole.Standby && string.IsNullOrWhiteSpace(settings.PeerAddress))
        {
            return Failure(request.RequestId, "redundancy.peer.required", "A standby needs the address of its primary.");
        }

        // The settings and their audit entry are handed to the database in one call. They are
        // written before the in-memory cache changes.
        await _database.SaveRedundancyAsync(
            settings,
            Audit(actor, "redundancy.update", "default", request.RequestId, "Succeeded"),
            cancellationToken).ConfigureAwait(false);

        // Updates the cache only after the save returned, so a failed save leaves _redundancy as
        // it was.
        _redundancy = settings;

        var requestIdForSaved = request.RequestId;
        // The response carries a fresh snapshot, so it reflects the saved role together with the
        // current key and replication state.
        var saved = await BuildRedundancySnapshotAsync(cancellationToken).ConfigureAwait(false);
        return Success(
            requestIdForSaved,
            "redundancy.saved",
            JsonSerializer.SerializeToElement(
            new SavePlayoutRedundancyResponse(saved),
            PlayoutContractsJsonContext.Default.SavePlayoutRedundancyResponse));
    }

    private async Task<IpcResponseEnvelope> HandleSetRedundancyKeyAsync(IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } refusal)
        {
            return refusal;
        }

        var requested = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.SetPlayoutRedundancyKeyRequest)
            ?? throw new JsonException("Key payload is required.");

        // A null value counts as empty, and whitespace is trimmed before the length check. Twenty
        // spaces around an eight-character key therefore give length 8, which is refused.
        var key = (requested.Value ?? string.Empty).Trim();
        if (key.Length < 16)
        {
            return Failure(
                request.RequestId,
                "redundancy.key.too_short",
                "The shared key must be at least 16 characters.");
        }

        // SetAsync reports failure as a value, not an exception. Only ProtectionUnavailable is
        // turned into a refusal here, and any other result continues to the audit step.
        var failure = await _database
            .SetAsync("redundancy:default:preshared-key", key, cancellationToken)
            .ConfigureAwait(false);
        if (failure is PlayoutSecretFailure.ProtectionUnavailable)
        {
            return Failure(request.RequestId, "secret.protection_unavailable",
                "This machine cannot store secrets, so it cannot hold a shared key.");
        }

        // The value never enters the payload - only the fact that it changed.
        await _database.AppendAuditAsync(
            Audit(actor, "redundancy.key.set", "default", request.RequestId, "Succeeded"),
            cancellationToken).ConfigureAwait(false);

        return Success(request.RequestId, "redundancy.key.saved", EmptyPayload());
    }

    /// <summary>
    /// Clearing does not check whether a key exists first. The delete and the audit entry run
    /// either way.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleClearRedundancyKeyAsync(IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } refusal)
        {
            return refusal;
        }

        await _database.DeleteAsync("redundancy:default:preshared-key", cancellationToken).ConfigureAwait(false);
        await _database.AppendAuditAsync(
            Audit(actor, "redundancy.key.clear", "default", request.RequestId, "Succeeded"),
            cancellationToken).ConfigureAwait(false);

        return Success(request.RequestId, "redundancy.key.cleared", EmptyPayload());
    }

    /// <summary>Builds the redundancy payload from settings, the journal and the replica.</summary>
    private async Task<PlayoutRedundancySnapshot> BuildRedundancySnapshotAsync(CancellationToken cancellationToken)
    {
        // Settings, replication journal and key description are read one after another. Each is
        // awaited before the next read starts.
        var settings = await LoadRedundancyAsync(cancellationToken).ConfigureAwait(false);
        var replication = await _database.GetReplicationStateAsync(cancellationToken).ConfigureAwait(false);
        // DescribeAsync is used only to learn whether a key is stored; HasPreSharedKey is key is
        // not null. The key value is never placed in the snapshot.
        var key = await _database
            .DescribeAsync("redundancy:default:preshared-key", cancellationToken)
            .ConfigureAwait(false);
        // Copies the field once, so HasValue and the value used for PeerCheckedAt below come from
        // the same read.
        var remotePeer = _lastRemotePeerAt;

        // The replica describes a peer; a primary has no peer database to read.
        var replica = (settings.Role == PlayoutHostRole.Standby && _replicator is not null)
            ? await _replicator.InspectReplicaAsync(cancellationToken).ConfigureAwait(false)
            : null;

        // LastReplicationCode prefers the listener error when one is recorded. Otherwise it takes
        // the journal's last result code.
        return new PlayoutRedundancySnapshot(
            settings.Role.ToString(),
            settings.ListenerEnabled,
            settings.ListenerAddress,
            settings.ListenerPort,
            settings.PeerAddress,
            settings.PeerPort,
            settings.ReplicationEnabled,
            settings.ReplicationIntervalSeconds,
            HasPreSharedKey: key is not null,
            SecretStorageAvailable: _database.IsAvailable,
            LastDatabaseReplicationAt: Instant(replication.LastDatabaseAt),
            LastMediaReplicationAt: Instant(replication.LastMediaAt),
            LastReplicationCode: _redundancyListenerError ?? replication.LastResultCode,
            LastReplicationDetail: replication.LastResultDetail,
            PendingWalBytes: replication.PendingWalBytes,
            MediaFilesCopied: replication.MediaFilesCopied,
            MediaBytesCopied: replication.MediaBytesCopied,
            // A standby judges its primary by the replica and the last
            // replication result; a primary reports only whether one last
            // reached it.
            PeerReachable: settings.Role == PlayoutHostRole.Standby
                ? replica is not null && (replication.LastResultCode is null or "replication.completed")
                : remotePeer.HasValue,
            PeerCheckedAt: Instant(settings.Role == PlayoutHostRole.Standby
                ? replication.LastDatabaseAt
                : remotePeer),
            ReplicaChannelCount: replica?.ChannelCount,
            ReplicaPublishedDayCount: replica?.PublishedDayCount,
            ReplicaCapturedAt: Instant(replica?.CapturedAt));
    }

    /// <summary>The replica as the local wall reads it - local database reads only.</summary>
    internal async Task<WallReplicaLine> ReadReplicaForMonitorAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Uses the cached settings when present. Otherwise it loads them, so the monitor works
            // before any save in this process.
            var settings = _redundancy ?? await LoadRedundancyAsync(cancellationToken).ConfigureAwait(false);
            // A primary, or a standby without a replicator, reports no replica line instead of
            // failing.
            if (settings.Role != PlayoutHostRole.Standby || _replicator is null)
            {
                return new WallReplicaLine(false, null);
            }

            var replica = await _replicator.InspectReplicaAsync(cancellationToken).ConfigureAwait(false);
            return new WallReplicaLine(true, replica);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure other than cancellation is logged and shown as no replica. The monitor
            // read therefore never throws for a broken replica, while cancellation still
            // propagates.
            _logger.Warning(exception, "The wall could not read the replica summary");
            return new WallReplicaLine(false, null);
        }
    }

    /// <summary>
    /// Converts to UTC and formats with the round-trip "O" pattern, so every timestamp ends in
    /// +00:00. Null input gives null.
    /// </summary>
    private static string? Instant(DateTimeOffset? value) =>
        value?.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Hands air from the standby back to the primary: each requested on-air
    /// channel the primary can start is stopped here, then started there.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleReturnToPrimaryAsync(IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } refusal)
        {
            return refusal;
        }

        var payload = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.ReturnPlayoutToPrimaryRequest)
            ?? throw new JsonException("Return payload is required.");

        // The role is read from storage here, not from the _redundancy cache.
        var settings = await LoadRedundancyAsync(cancellationToken).ConfigureAwait(false);
        if (settings.Role != PlayoutHostRole.Standby)
        {
            return Failure(request.RequestId, "redundancy.role.not_standby",
                "Only a standby hands air back.");
        }
        // IsStandbyConfigured gates the hand-back before any channel state is read.
        if (!settings.IsStandbyConfigured)
        {
            return Failure(request.RequestId, "redundancy.peer.required",
                "A standby needs the address of its primary.");
        }

        var supervisor = RequireChannelRuntime();

        // Blank ids are dropped, the rest trimmed and de-duplicated ordinally. For example [" a ",
        // "a", ""] becomes ["a"].
        var wanted = Normalise(payload.ChannelIds);
        var onAir = (await _database.ListAsync(cancellationToken).ConfigureAwait(false))
            .Where(channel => IsOnAirState(channel.State.StoredName()))
            .Select(channel => channel.Id)
            .ToArray();
        // With no ids requested, every on-air channel is handed back. Otherwise only requested ids
        // that are on air are kept: wanted ["a","x"] with onAir ["a","b"] gives ["a"].
        var target = wanted.Length == 0
            ? onAir
            : wanted.Intersect(onAir, StringComparer.Ordinal).ToArray();
        // Channels bound in the ownership journal must go through the ownership transfer path. A
        // single bound channel in the target refuses the whole request before any connection is
        // made.
        if (RefuseLegacyTransferForBoundChannels(request.RequestId, target) is { } bound)
        {
            return bound;
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var stopped = new List<string>();
        var startedOnPeer = new List<string>();
        var failed = new List<string>();
        var peerAnswered = false;
        try
        {
            // A connection failure jumps to the outer catch with peerAnswered still false. The
            // client is disposed when the try block ends.
            await using var peer = await ConnectToPeerAsync(settings, cancellationToken).ConfigureAwait(false);
            peerAnswered = true;
            foreach (var channelId in target)
            {
                try
                {
                    // The primary is asked first. A channel it cannot start is never stopped here,
                    // so the standby keeps it on air.
                    var validation = await peer.ValidateChannelAsync(
                            new ValidatePlayoutChannelRequest(channelId, false),
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (!validation.CanStart)
                    {
                        _logger.Warning("The primary is not ready for {ChannelId}; keeping the standby running", channelId);
                        failed.Add(channelId);
                        continue;
                    }

                    // Stopping is recorded before the outputs are awaited. If a later step is
                    // refused, the inner catch can then see that this channel was stopped.
                    await supervisor.StopAsync(channelId, actor, request.RequestId, cancellationToken).ConfigureAwait(false);
                    stopped.Add(channelId);
                    // Waits until the local outputs are down before the primary starts, so both
                    // hosts never drive the channel at once.
                    await supervisor.WaitForOutputsStoppedAsync(channelId, cancellationToken).ConfigureAwait(false);
                    await peer.StartChannelAsync(new StartPlayoutChannelRequest(channelId, false), cancellationToken).ConfigureAwait(false);
                    startedOnPeer.Add(channelId);
                }
                catch (PlayoutHostCommandException exception)
                {
                    _logger.Warning("The primary refused to start {ChannelId}: {Code}", channelId, exception.Code);
                    failed.Add(channelId);
                    // A channel already stopped here is started here again, so a refused start on
                    // the primary never leaves it off air.
                    if (stopped.Contains(channelId))
                    {
                        try
                        {
                            await supervisor.StartAsync(channelId, actor, request.RequestId, cancellationToken).ConfigureAwait(false);
                            // A channel that is restarted is removed from stopped, so the response
                            // lists only channels that stayed off here.
                            stopped.Remove(channelId);
                        }
                        catch (Exception restart) when (IsRuntimeRequestError(restart))
                        {
                            _logger.Warning(restart, "The standby could not start {ChannelId} again", channelId);
                        }
                    }
                }
            }
        }
        catch (Exception exception) when (IsPeerUnreachable(exception))
        {
            // A peer failure ends the loop. Every target not yet started on the peer, including
            // any already stopped here, is added to failed.
            _logger.Warning(exception, "The primary did not answer the hand-back");
            // Identity and ownership refusals do not match this filter and leave the method
            // without an audit entry.
            failed.AddRange(target.Except(startedOnPeer, StringComparer.Ordinal));
        }

        stopwatch.Stop();

        // The audit outcome is Partial with the redundancy.return.partial code whenever at least
        // one channel failed. A full hand-back is recorded as Succeeded.
        await _database.AppendAuditAsync(
            Audit(
                actor,
                "redundancy.return",
                "default",
                request.RequestId,
                failed.Count == 0 ? "Succeeded" : "Partial",
                failed.Count == 0 ? null : "redundancy.return.partial"),
            cancellationToken).ConfigureAwait(false);

        // Even a partial or unanswered hand-back returns a success envelope. The per-channel lists
        // and peerAnswered carry the outcome.
        return Success(request.RequestId, "redundancy.returned", JsonSerializer.SerializeToElement(
            new ReturnPlayoutToPrimaryResponse(stopped.ToArray(), startedOnPeer.ToArray(), peerAnswered, stopwatch.Elapsed.TotalSeconds, failed.ToArray()),
            PlayoutContractsJsonContext.Default.ReturnPlayoutToPrimaryResponse));
    }

    private IpcResponseEnvelope? RefuseLegacyTransferForBoundChannels(string requestId, IEnumerable<string> channelIds)
    {
        try
        {
            // A journal that is not yet published is treated like a read error and yields
            // host.ownership.unavailable.
            var journal = Volatile.Read(ref _ownershipJournal)
                ?? throw new InvalidDataException("The ownership journal is not ready.");
            // The ids are compared ordinally, so the match is case-sensitive.
            if (journal.ReadBoundChannelIds().Intersect(channelIds, StringComparer.Ordinal).Any())
            {
                return Failure(requestId, "channel.ownership.operation_required",
                    PlayoutCodeText.Catalog["channel.ownership.operation_required"].Text);
            }

            return null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception type name is logged, not its message. Cancellation is excluded by
            // the filter and propagates.
            _logger.Warning("Ownership admission could not be read ({FailureType})", exception.GetType().Name);
            return Failure(requestId, "host.ownership.unavailable",
                PlayoutCodeText.Catalog["host.ownership.unavailable"].Text);
        }
    }

    /// <summary>
    /// Starts each channel through the given quiescent mutation. A runtime request error on one
    /// channel is logged and recorded, and the loop moves on; any other exception ends the loop and
    /// propagates.
    /// </summary>
    private async Task<(List<string> Started, List<string> Failed)> StartLocallyAsync(
        IEnumerable<string> channelIds,
        string actor,
        string commandId,
        CancellationToken cancellationToken,
        ChannelRuntimeSupervisor.QuiescentMutation preparation)
    {
        var started = new List<string>();
        var failed = new List<string>();
        foreach (var channelId in channelIds)
        {
            try
            {
                await preparation.StartAsync(channelId, actor, commandId, cancellationToken).ConfigureAwait(false);
                started.Add(channelId);
            }
            catch (Exception exception) when (IsRuntimeRequestError(exception))
            {
                _logger.Warning(exception, "The standby could not start {ChannelId}", channelId);
                failed.Add(channelId);
            }
        }

        return (started, failed);
    }

    /// <summary>
    /// Gives the replication side the same key resolution and connection as the hand-back, without
    /// an expected peer host id.
    /// </summary>
    internal Task<PlayoutHostClient> ConnectToPeerForReplicationAsync(
        PlayoutRedundancySettings settings,
        CancellationToken cancellationToken) =>
        ConnectToPeerAsync(settings, cancellationToken);

    private async Task<LantaNix.Playout.Contracts.Host.PlayoutHostClient> ConnectToPeerAsync(
        PlayoutRedundancySettings settings,
        CancellationToken cancellationToken,
        string? expectedPeerHostId = null)
    {
        // The key is resolved on every connection, so a key set or cleared between calls takes
        // effect on the next connect.
        var (key, failure) = await _database.ResolveAsync(
            "redundancy:default:preshared-key",
            cancellationToken).ConfigureAwait(false);

        if (key is null)
        {
            // A missing key is reported as secret.protection_unavailable when storage cannot
            // protect secrets, and as redundancy.key.missing otherwise.
            throw new PlayoutHostCommandException(
                failure == PlayoutSecretFailure.ProtectionUnavailable
                    ? "secret.protection_unavailable"
                    : "redundancy.key.missing",
                "This machine has no shared key, so it cannot reach its primary.");
        }

        var client = new PlayoutHostClient("lantanix-playout-v1");
        try
        {
            // Connects with a ten-second timeout, passing this host's verified id and, when given,
            // the peer id the caller expects.
            await client.ConnectOverTcpAsync(
                    settings.PeerAddress,
                    settings.PeerPort,
                    key,
                    "LantaNix.Playout.Standby",
                    LantaNix.Core.Abstractions.Constants.AppVersion,
                    TimeSpan.FromSeconds(10),
                    RequestEntitlement.Value,
                    cancellationToken,
                    VerifiedLocalHostId(),
                    expectedPeerHostId)
                .ConfigureAwait(false);
            // On success the caller owns the client and must dispose it.
            return client;
        }
        catch
        {
            // On any failure the half-open client is disposed here before the exception is
            // rethrown.
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    // Transport, timeout and peer refusal failures are recoverable at the
    // service boundary; identity and ownership refusals are not.
    private static bool IsPeerUnreachable(Exception exception) =>
        exception is not PlayoutHostCommandException
        {
            // These codes are excluded, so an identity or ownership refusal propagates even though
            // its type appears in the list below. Any other PlayoutHostCommandException, such as
            // redundancy.key.missing, counts as unreachable.
            Code: "redundancy.peer.identity_required" or
                "redundancy.peer.identity_mismatch" or
                "channel.ownership.binding_invalid" or
                "redundancy.peer.unauthenticated" or
                "redundancy.peer.certificate_mismatch" or
                "channel.ownership.operation_required" or
                "host.ownership.unavailable" or
                "channel.ownership.pending" or
                "channel.ownership.other_host" or
                "channel.ownership.binding_required" or
                "channel.ownership.binding_conflict" or
                "channel.ownership.binding_peer_only" or
                "channel.ownership.binding_target_active" or
                "channel.ownership.binding_agreement_unknown"
        } &&
        exception is SocketException or IOException or AuthenticationException or TimeoutException or
            OperationCanceledException or PlayoutHostCommandException or InvalidOperationException or
            System.Text.Json.JsonException;

    /// <summary>
    /// Arming, Recovering and Degraded count as on air along with OnAir, so those channels are
    /// handed back too.
    /// </summary>
    private static bool IsOnAirState(string state) =>
        state is "OnAir" or "Degraded" or "Recovering" or "Arming";

    private static string[] Normalise(string[]? channelIds) =>
        channelIds is null
            ? []
            : channelIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Validation of admission and status happens before the check below. The target must then
    /// report both states as Unknown, with the source still the owner at the expected epoch.
    /// </summary>
    internal static void RequireNewTransferTarget(
        PlayoutOwnershipTransferRequest operation,
        PlayoutTransferTargetAdmission admission,
        PlayoutOwnershipTransferStatus status)
    {
        PlayoutTransferExecutionProtocol.ValidateAdmission(operation, admission);
        PlayoutOwnershipTransferProtocol.ValidateStatus(operation, operation.TargetHostId, status);
        if (admission.State != "Unknown" ||
            status.State != "Unknown" ||
            status.CurrentOwnerHostId != operation.SourceHostId ||
            status.CurrentEpoch != operation.ExpectedEpoch)
        {
            throw new InvalidOperationException("The target does not have the same idle transfer identity and current owner.");
        }
    }

    /// <summary>
    /// The proof holds only when the run is Superseded with outputs stopped and a run id, and the
    /// status is Committed to the target one epoch later. For example, an ExpectedEpoch of 4 needs
    /// a current epoch of 5 in both status and run.
    /// </summary>
    internal static bool CanCompleteSupersededTargetProof(
        PlayoutOwnershipTransferRequest operation,
        PlayoutOwnershipTransferStatus status,
        PlayoutOwnershipTransferRunStatus run)
    {
        PlayoutOwnershipTransferProtocol.ValidateStatus(operation, operation.TargetHostId, status);
        PlayoutOwnershipTransferProtocol.ValidateRunStatus(operation, operation.TargetHostId, run);
        return run is { State: "Superseded", OutputsStopped: true, RunId: not null } &&
            status is { State: "Committed", CurrentOwnerHostId: var current, CurrentEpoch: var epoch } &&
            current == operation.TargetHostId &&
            epoch == operation.ExpectedEpoch + 1 &&
            run.CurrentOwnerHostId == current &&
            run.CurrentEpoch == epoch;
    }

    /// <summary>
    /// Requires a usable entitlement grant for a transfer start unless a
    /// positive channel limit is configured on this host.
    /// </summary>
    private void RequireTransferStartEntitlement()
    {
        // The grant is read from the request-scoped value.
        var grant = RequestEntitlement.Value;
        // A positive development channel limit skips every grant check. Otherwise the start is
        // refused when there is no grant, the grant allows under one channel, a background attempt
        // uses a grant not among the live transfer grants, or the grant is in Grace without
        // permission to start there.
        if (!(_developmentMaximumChannels is { } limit && limit > 0) &&
            (grant is null || grant.MaxChannels < 1 ||
            (TransferBackgroundAttempt.Value && !_liveTransferGrants.Values.Contains(grant)) ||
            grant.State.Equals("Grace", StringComparison.OrdinalIgnoreCase)
                && !grant.AllowStartInGrace))
        {
            throw BindingError("entitlement.playout.required");
        }
    }

    private async Task RequireTransferStartLimitsAsync(CancellationToken token)
    {
        RequireTransferStartEntitlement();
        // The entitlement check runs first. The channel count then only refuses when it exceeds a
        // positive limit, so a limit of 3 allows 3 channels and refuses 4.
        if (MaximumChannels is { } limit &&
            limit > 0 &&
            (await _database.ListAsync(token).ConfigureAwait(false)).Count > limit)
        {
            throw BindingError("entitlement.playout.required");
        }
    }
}
