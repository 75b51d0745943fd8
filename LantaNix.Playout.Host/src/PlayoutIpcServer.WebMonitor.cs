/*
 * Handles the ownership-transfer and web-monitor requests that arrive over the host's IPC channel.
 * A transfer request is validated and sent on to the source host if this host is not the source.
 * Otherwise the command is recorded once per operation id, after the peer target confirms its
 * identity and readiness. Pending commands are driven by ContinueOwnershipTransferAsync, either
 * inline or from a background loop that retries them every two seconds. The current entitlement
 * grant reaches nested calls through an AsyncLocal rather than a parameter. The monitor handlers
 * keep stored settings, the token secret and the audit trail consistent, and each answers with a
 * fresh snapshot.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Installation;
using LantaNix.Playout.Infrastructure.Persistence;
using Serilog;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Flows the entitlement grant to every awaited call on the current logical flow; transfer
    /// paths set it before each attempt and reset it afterwards, so concurrent requests never see
    /// each other's grant.
    /// </summary>
    private static readonly AsyncLocal<PlayoutEntitlementGrant?> RequestEntitlement = new();
    /// <summary>
    /// Marks the current logical flow as a background worker pass; it is set true only inside
    /// ContinueAcceptedTransfersAsync and reset in its finally block.
    /// </summary>
    private static readonly AsyncLocal<bool> TransferBackgroundAttempt = new();
    /// <summary>
    /// Idempotent entry point: a repeated call with the same operation id and payload reuses the
    /// journaled command and returns its status instead of accepting again.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleRequestOwnershipTransferAsync(IpcRequestEnvelope request, ClientSession session, CancellationToken token)
    {
        try
        {
            var operation = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.PlayoutOwnershipTransferRequest)
                ?? throw new JsonException("An immutable transfer operation is required.");
            var local = VerifiedLocalHostId();
            // Identity checks run before the configuration check, so a malformed or mismatched
            // request is rejected even while configuration is unavailable.
            ValidateTransferReadIdentity(operation, local, session.IsRemote, session.PeerHostId);
            var rejected = RejectConfigurationIfUnavailable(request.RequestId);
            if (rejected is not null) return rejected;
            await RequireTransferStartLimitsAsync(token);
            // Only the source host may accept a transfer; any other host relays the request to the
            // source and returns that host's answer.
            if (!string.Equals(local, operation.SourceHostId, StringComparison.Ordinal))
                return await ForwardTransferToSourceAsync(request, session, operation, mutation: true, token);
            var journal = Volatile.Read(ref _ownershipJournal)!;
            var transfer = LocalTransferRequest(operation);
            // An earlier command for this operation id is reused only if its request equals the
            // one rebuilt from this payload; a different payload under the same id is refused.
            var existing = journal.ReadTransferCommands().SingleOrDefault(c => c.Request.OperationId == operation.OperationId);
            if (existing is not null && existing.Request != transfer) throw new InvalidOperationException("The operation has another immutable payload.");
            AcceptedTransferCommand? accepted = existing;
            if (accepted is null)
            {
                // These preconditions are checked only for a new command, never for a replay: a
                // configured listener and peer, a peer that reports itself as target and us as
                // source, a fresh target admission and status, and no pending command or binding
                // on the target.
                var redundancy = await LoadRedundancyAsync(token);
                if (!redundancy.ListenerEnabled || string.IsNullOrWhiteSpace(redundancy.PeerAddress)) throw new InvalidOperationException("A transfer requires both configured listener and peer address.");
                await using var peer = await ConnectToPeerAsync(redundancy, token, operation.TargetHostId);
                var pair = await peer.GetChannelPairContextAsync(token);
                if (pair.LocalHostId != operation.TargetHostId || pair.PeerHostId != operation.SourceHostId) throw BindingError("redundancy.peer.identity_mismatch");
                var targetAdmission = await peer.GetChannelTransferTargetAdmissionAsync(operation, token);
                var targetStatus = await peer.GetChannelTransferStatusAsync(operation, operation.TargetHostId, token);
                RequireNewTransferTarget(operation, targetAdmission, targetStatus);
                var ownership = await peer.GetChannelOwnershipContextAsync(new GetPlayoutChannelOwnershipRequest(operation.ChannelId), token);
                if (ownership.PendingTransfer is not null || ownership.PendingBinding is not null) throw new InvalidOperationException("The target still has a pending source command or initial binding.");
                // Takes the same gate a resume of this channel would take, so acceptance cannot
                // interleave with other gated commands on the channel.
                using var gate = await AcquireTransferLocalGateAsync(operation, token);
                // The requester is recorded as the remote peer's host id for remote sessions and
                // as the local host id otherwise.
                accepted = await RequireChannelRuntime().AcceptOwnershipTransferCommandAsync(transfer, session.IsRemote ? session.PeerHostId! : local, token);
            }
            // Only a still-pending command is driven forward, carrying the grant from this
            // request's flow; the status reply below is returned in every non-failing case.
            if (accepted.State == TransferCommandState.Pending) await ContinueOwnershipTransferAsync(accepted with { TargetGrant = RequestEntitlement.Value }, session.Actor, token);
            return HandleGetChannelTransferCommandStatus(request, session);
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { return BindingFailure(request.RequestId, exception); }
    }
    /// <summary>
    /// Copies the same five fields between the wire contract and the local request type;
    /// TransferWire is the reverse mapping.
    /// </summary>
    private static OwnershipTransferRequest LocalTransferRequest(PlayoutOwnershipTransferRequest request) => new(request.OperationId, request.ChannelId, request.SourceHostId, request.TargetHostId, request.ExpectedEpoch);
    private static PlayoutOwnershipTransferRequest TransferWire(OwnershipTransferRequest request) => new(request.OperationId, request.ChannelId, request.SourceHostId, request.TargetHostId, request.ExpectedEpoch);
    private Task<IDisposable> AcquireTransferLocalGateAsync(PlayoutOwnershipTransferRequest operation, CancellationToken token)
        => _commandGates.AcquireAsync(IpcRequestKind.ResumePlayoutChannel, JsonSerializer.SerializeToElement(new StartPlayoutChannelRequest(operation.ChannelId, false), PlayoutContractsJsonContext.Default.StartPlayoutChannelRequest), token);
    /// <summary>
    /// Runs one of two roles. When this host is the target, it finishes the prepared role and falls
    /// back to a restart-proof exchange with the source. When this host is the source, it executes
    /// attempts and records each failed one.
    /// </summary>
    private async Task ContinueOwnershipTransferAsync(AcceptedTransferCommand accepted, string actor, CancellationToken token)
    {
        var owner = VerifiedLocalHostId();
        if (accepted.Request.TargetHostId == owner)
        {
            try
            {
                // CancellationToken.None keeps caller cancellation from interrupting completion of
                // the target role midway.
                var prepared = await FinishPreparedTransferTargetRoleAsync(accepted, RequireChannelRuntime(), CancellationToken.None);
                await CompleteTransferTargetAsync(accepted, prepared, actor, RequireChannelRuntime(), RequireTransferAuthority(), CancellationToken.None);
                if (accepted.State == TransferCommandState.Pending) await ContinueOwnershipTransferAsync(accepted, actor, token);
                return;
            }
            catch { }
            try
            {
                var redundancy = await LoadRedundancyAsync(token);
                await using var source = await ConnectToPeerAsync(redundancy, token, accepted.Request.SourceHostId);
                await ExecuteRestartProofTransferAsync(accepted, owner, actor, redundancy, source, token);
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                _logger.Warning("Restart transfer source repair deferred for {OperationId} ({FailureType}: {Message})", accepted.Request.OperationId, exception.GetType().Name, exception.Message);
                RequireChannelRuntime().ScheduleTransferDurableWorker(accepted.Request.ChannelId);
            }
            return;
        }
        while (true)
        {
            // Each attempt gets its own copy of the command's grant in the flow-local slot, and
            // the finally block clears the slot after every attempt.
            RequestEntitlement.Value = CloneEntitlement(accepted.TargetGrant);
            try
            {
                await ExecuteOwnershipTransferAsync(accepted, owner, actor, token);
                // A run that returns with the command still pending counts as a failed attempt;
                // the runtime returns the updated command and the loop tries again with it.
                if (accepted.State == TransferCommandState.Pending)
                {
                    accepted = await RequireChannelRuntime().MarkOwnershipTransferAttemptFailedAsync(accepted.Request, owner, "transfer.continuation.outcome_unavailable", token);
                    continue;
                }
                return;
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                // The failure record is written in its own try block so that an error while
                // recording cannot hide the original failure, which is still logged before
                // returning.
                try { accepted = await RequireChannelRuntime().MarkOwnershipTransferAttemptFailedAsync(accepted.Request, owner, TransferFailureCode(exception), token); }
                catch (Exception recordException) when (!token.IsCancellationRequested) { _logger.Error(recordException, "Transfer attempt classification could not be recorded for {OperationId}.", accepted.Request.OperationId); }
                _logger.Warning("Transfer attempt remains bounded for {OperationId} ({FailureType}: {Message})", accepted.Request.OperationId, exception.GetType().Name, exception.Message);
                return;
            }
            finally { RequestEntitlement.Value = null; }
        }
    }
    /// <summary>
    /// Background loop that polls every two seconds. It acts only when the database is ready, a
    /// runtime supervisor exists and a live grant is Active, or is in Grace with start allowed.
    /// Each pass works through all pending journal commands.
    /// </summary>
    private async Task ContinueAcceptedTransfersAsync(CancellationToken token)
    {
        try { while (!token.IsCancellationRequested)
        {
            var grant = _liveTransferGrants.Values.FirstOrDefault(g => g.State.Equals("Active", StringComparison.OrdinalIgnoreCase) || (g.State.Equals("Grace", StringComparison.OrdinalIgnoreCase) && g.AllowStartInGrace));
            if (_snapshots.Get().DatabaseReady && Volatile.Read(ref _runtimeSupervisor) is not null && grant is not null)
            {
                // The previous flow-local grant is saved and restored in finally, so the loop
                // leaves the slot as it found it.
                var old = RequestEntitlement.Value; RequestEntitlement.Value = grant; TransferBackgroundAttempt.Value = true;
                // At most four commands run at once, and each attempt is cut off after 75 seconds
                // through a linked token; one command failing is logged and does not stop the
                // others.
                try { await Parallel.ForEachAsync((Volatile.Read(ref _ownershipJournal) ?? throw BindingError("host.ownership.unavailable")).ReadTransferCommands().Where(c => c.State == TransferCommandState.Pending), new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token }, async (accepted, passToken) => { using var attempt = CancellationTokenSource.CreateLinkedTokenSource(passToken); attempt.CancelAfter(TimeSpan.FromSeconds(75)); try { await ContinueOwnershipTransferAsync(accepted with { TargetGrant = grant }, "accepted-transfer-worker", attempt.Token); } catch (Exception exception) when (!token.IsCancellationRequested) { _logger.Warning("Transfer continuation deferred ({FailureType})", exception.GetType().Name); } }); }
                catch (Exception exception) when (!token.IsCancellationRequested) { _logger.Warning("Transfer journal continuation unavailable ({FailureType})", exception.GetType().Name); }
                finally { RequestEntitlement.Value = old; TransferBackgroundAttempt.Value = false; }
            }
            // Cancellation during this delay ends the loop quietly through the outer catch.
            await Task.Delay(TimeSpan.FromSeconds(2), token);
        } } catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    private async Task<IpcResponseEnvelope> HandleGetWebMonitorAsync(IpcRequestEnvelope request, CancellationToken cancellationToken)
    {
        var rejected = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejected is not null) return rejected;
        var requestId = request.RequestId;
        var snapshot = await BuildWebMonitorSnapshotAsync(cancellationToken);
        return Success(requestId, "monitor.snapshot", JsonSerializer.SerializeToElement(
            snapshot,
            PlayoutContractsJsonContext.Default.PlayoutWebMonitorSnapshot));
    }

    /// <summary>
    /// The settings constructor performs validation; an ArgumentException from it becomes
    /// monitor.settings.invalid with the exception message.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleSaveWebMonitorAsync(IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var rejected = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejected is not null) return rejected;

        var dto = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.SavePlayoutWebMonitorRequest)
            ?? throw new JsonException("Web monitor payload is required.");
        PlayoutWebMonitorSettings settings;
        try
        {
            settings = new PlayoutWebMonitorSettings(dto.Enabled, dto.BindAddress, dto.Port);
        }
        catch (ArgumentException exception)
        {
            return Failure(request.RequestId, "monitor.settings.invalid", exception.Message);
        }

        // Enabling a configuration that requires a token is refused until a token secret exists;
        // presence is judged by DescribeAsync returning non-null, never by reading the value.
        if (settings.Enabled && settings.RequiresToken)
        {
            var present = await _database.DescribeAsync("monitor:default:token", cancellationToken) is not null;
            if (!present)
                return Failure(request.RequestId, "monitor.token.required", "A wall reachable from the network needs a token. Set one, then enable it.");
        }

        // The settings and the audit record are handed to the database in one call, and the reply
        // carries a freshly built snapshot.
        await _database.SaveWebMonitorAsync(settings, Audit(actor, "monitor.update", "default", request.RequestId, "Succeeded", null), cancellationToken);
        var requestId = request.RequestId;
        var snapshot = await BuildWebMonitorSnapshotAsync(cancellationToken);
        return Success(requestId, "monitor.saved", JsonSerializer.SerializeToElement(new SavePlayoutWebMonitorResponse(snapshot), PlayoutContractsJsonContext.Default.SavePlayoutWebMonitorResponse));
    }

    private async Task<IpcResponseEnvelope> HandleSetWebMonitorTokenAsync(IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var rejected = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejected is not null) return rejected;

        var dto = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.SetPlayoutWebMonitorTokenRequest)
            ?? throw new JsonException("Token payload is required.");
        // A null value becomes empty, and the length check applies after trimming, so "  abc  "
        // counts as 3 characters and is rejected.
        var token = (dto.Value ?? string.Empty).Trim();
        if (token.Length < 16) return Failure(request.RequestId, "monitor.token.too_short", $"The token must be at least {16} characters.");

        var result = await _database.SetAsync("monitor:default:token", token, cancellationToken);
        // Only ProtectionUnavailable is turned into a failure here; any other result goes on to
        // the audit entry and success.
        if (result == PlayoutSecretFailure.ProtectionUnavailable)
            return Failure(request.RequestId, "secret.protection_unavailable", "This machine cannot store secrets, so it cannot hold a token.");
        await _database.AppendAuditAsync(Audit(actor, "monitor.token.set", "default", request.RequestId, "Succeeded", null), cancellationToken);
        return Success(request.RequestId, "monitor.token.saved", EmptyPayload());
    }

    private async Task<IpcResponseEnvelope> HandleClearWebMonitorTokenAsync(IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var rejected = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejected is not null) return rejected;

        var current = await _database.GetWebMonitorAsync(cancellationToken);
        // Removal is refused while the wall is enabled and requires a token, because save would
        // not allow that state to exist without one.
        if (current.Enabled && current.RequiresToken)
            return Failure(request.RequestId, "monitor.token.in_use", "Turn the wall off, or move it back to this machine, before removing its token.");

        await _database.DeleteAsync("monitor:default:token", cancellationToken);
        await _database.AppendAuditAsync(Audit(actor, "monitor.token.clear", "default", request.RequestId, "Succeeded", null), cancellationToken);
        return Success(request.RequestId, "monitor.token.cleared", EmptyPayload());
    }

    /// <summary>Reads the live operations picture for the local web monitor. Null when the host is not ready.</summary>
    internal async Task<PlayoutOperationsOverviewSnapshot?> ReadOverviewForMonitorAsync(CancellationToken cancellationToken)
    {
        // Returns null rather than throwing when the database or runtime supervisor is not ready.
        if (!_snapshots.Get().DatabaseReady || _runtimeSupervisor is null) return null;
        try
        {
            var runtimes = await _runtimeSupervisor.GetAllSnapshotsAsync(cancellationToken);
            var snapshots = runtimes.ToArray();
            // Alerts for each channel are fetched concurrently, capped at 100 per channel, then
            // flattened into one list with a round-trip "O" UTC timestamp.
            var alertSets = await Task.WhenAll(snapshots.Select(runtime => _database.ListAlertsAsync(runtime.ChannelId, false, 100, cancellationToken)));
            return new PlayoutOperationsOverviewSnapshot(
                snapshots,
                [.. alertSets.SelectMany(items => items).Select(ToDto)],
                DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception exception) when (IsRuntimeRequestError(exception))
        {
            // Only errors that IsRuntimeRequestError accepts turn into null; any other exception
            // propagates.
            return null;
        }
    }

    /// <summary>
    /// Combines the stored settings, whether a token exists (its value never leaves the database),
    /// database availability and the live listener state.
    /// </summary>
    private async Task<PlayoutWebMonitorSnapshot> BuildWebMonitorSnapshotAsync(CancellationToken cancellationToken)
    {
        var settings = await _database.GetWebMonitorAsync(cancellationToken);
        var token = await _database.DescribeAsync("monitor:default:token", cancellationToken);
        // The state field is read once, so Listening, Url and ErrorCode all come from the same
        // state record.
        var state = _webMonitorState;
        return new PlayoutWebMonitorSnapshot(
            settings.Enabled, settings.BindAddress, settings.Port, settings.RequiresToken, token is not null, _database.IsAvailable,
            state.Listening, state.Url, state.ErrorCode);
    }
    /// <summary>
    /// Live listener state of the web monitor; Idle stands for a listener that is not running, with
    /// no URL and no error.
    /// </summary>
    internal sealed record PlayoutWebMonitorState(bool Listening, string? Url, string? ErrorCode)
    {
        public static PlayoutWebMonitorState Idle { get; } = new(false, null, null);
    }
    /// <summary>
    /// Per-connection context. ConnectionId is 32 hex digits with no hyphens, and Actor keeps its
    /// placeholder until it is assigned. IsRemote and PeerHostId are fixed at creation, and
    /// PeerHostId is recorded as the requester for remote transfers.
    /// </summary>
    private sealed class ClientSession
    {
        public string ConnectionId { get; } = Guid.NewGuid().ToString("N");
        public string Actor { get; set; } = "unidentified-local-client";
        public string? AuthenticatedUser { get; set; }
        public PlayoutEntitlementGrant? Entitlement { get; set; }
        public bool IsRemote { get; init; }
        public string? PeerHostId { get; init; }
    }

    /// <summary>
    /// Accepts only the canonical lowercase hyphenated form of a non-empty GUID. For example, an
    /// uppercase GUID fails the round-trip comparison because ToString("D") produces lowercase, and
    /// a GUID in braces fails the "D" parse.
    /// </summary>
    internal static bool ValidUuid(string value) => Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty && guid.ToString("D") == value;
}
