/*
 * Tracks ownership transfer runs for channel runtimes on this host. It reports a run's state,
 * stops a run and waits for its outputs to be released, applies journaled transfer steps, and
 * checks whether a transfer run saved in an engine checkpoint may be recovered. Each entry point
 * first checks disposal, then takes the shared mutation admission and then the per-channel gate,
 * and checks disposal again inside the gate. It then reads and updates three stores: the ownership
 * journal (reached through _outputReleaseFailures), the active runtime map _active, and the
 * registered attempts in _ownershipTransferRuns. Recovery and start checks compare journal
 * receipts with the current lifetime, the database generation and a configuration fingerprint.
 */
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Infrastructure.Persistence;
using Serilog;
using System.Collections.Concurrent;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Builds a status snapshot for a transfer run by combining the journal's ownership status and
    /// receipt with this host's in-memory attempt and active runtime. Only the host that the
    /// ownership rules name as owner for the given purpose may answer.
    /// </summary>
    internal async Task<OwnershipTransferRunSnapshot> GetOwnershipTransferRunAsync(
        OwnershipTransferRequest request,
        CancellationToken token,
        PlayoutTransferRunPurpose purpose = PlayoutTransferRunPurpose.OwnershipTransfer)
    {
        ArgumentNullException.ThrowIfNull(request);
        PlayoutOwnershipTransferProtocol.ValidateRequest(TransferIdentity(request));
        // Checked under the lock before waiting, and again after the gate is taken, because the
        // supervisor can be disposed while this call waits for the admission or the gate.
        lock (_disposeGate) EnsureNotDisposed();
        using var admission = await _mutations.EnterSharedAsync(token);
        var gate = Gate(request.ChannelId);
        await gate.WaitAsync(token);
        try
        {
            EnsureNotDisposed();
            var journal = _outputReleaseFailures.RequireOwnershipJournal();
            if (journal.HostId != TransferRunOwnership.Host(request, purpose))
                throw new InvalidOperationException("Only the run's owner reports it.");
            // An operation id already registered here must carry an equal request, so one id
            // cannot be reused with a changed payload.
            if (_ownershipTransferRuns.TryGetValue(request.OperationId, out var completed)
                && completed.Request != request)
                throw new InvalidOperationException("The transfer run has a different immutable payload.");
            var hasActive = _active.TryGetValue(request.ChannelId, out var active);
            // Counts as locally reported only when a registered attempt exists and it is the very
            // object held by the channel's active runtime. In that case the live session snapshot
            // is observed first, so that a first frame or a failure reaches the journal before the
            // receipt is read.
            var completedReported = completed is not null && hasActive
                && ReferenceEquals(active!.TransferRun, completed);
            if (completedReported)
                ObserveTransferRun(active!, active!.Session.GetSnapshot());
            var (status, receipt) = journal.ReadTransferRunStatus(TransferIdentity(request));
            if (receipt is not null && receipt.Purpose != purpose)
                throw new InvalidOperationException("The runtime has another purpose.");
            // Admitted means the journal still shows this purpose's state, owner host and epoch,
            // and the channel's current transfer run is this operation.
            var admitted = status.State == TransferRunOwnership.State(purpose).ToString()
                           && status.CurrentOwnerHostId == TransferRunOwnership.Host(request, purpose)
                           && status.CurrentEpoch == TransferRunOwnership.Epoch(request, purpose)
                           && journal.ReadCurrentChannelTransferRun(request.ChannelId)?.Request.OperationId
                           == request.OperationId;
            // Release is unconfirmed if the receipt says so, or if the in-memory OutputRelease
            // already completed with a non-null failure, even when the receipt has not caught up.
            var releaseUnconfirmed = receipt?.Release == TransferRunRelease.Unconfirmed
                || completed?.OutputRelease.Task is { IsCompletedSuccessfully: true, Result: not null };
            var receiptConfirmed = receipt?.Release == TransferRunRelease.Confirmed && !releaseUnconfirmed;
            var firstFrameObserved = receipt?.FirstFrameObserved ?? false;
            var failureCode = completed?.FailureCode ?? receipt?.FailureCode;
            // Checked in this order: Superseded when the run is not admitted, or when another
            // runtime holds the channel. Next comes ReleaseUnconfirmed. A run that is not active
            // here reports Unknown, Stopped or Failed from its receipt. An active run reports
            // Failed, Airing or Starting. Example: admitted, active, no failure code, first frame
            // seen gives "Airing".
            var runtimeState = !admitted || (hasActive && !completedReported) ? "Superseded" :
                releaseUnconfirmed ? "ReleaseUnconfirmed" :
                !completedReported ? (!receiptConfirmed ? "Unknown" : failureCode is null ? "Stopped" : "Failed") :
                failureCode is not null ? "Failed" : firstFrameObserved ? "Airing" : "Starting";
            // A receipt with a different purpose has already thrown, so this only applies when
            // there is no receipt. It then overrides every other result, Superseded included.
            if (receipt?.Purpose != purpose) runtimeState = "Unknown";
            return new OwnershipTransferRunSnapshot(
                request, receipt?.RunId, runtimeState, firstFrameObserved, receiptConfirmed, failureCode,
                status.CurrentOwnerHostId, status.CurrentEpoch, purpose, status.OperatorStopRequested);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Stops the runtime of a registered attempt and waits for its outputs to be released. The gate
    /// is released before the wait and taken again afterwards to confirm that the channel slot
    /// stayed empty.
    /// </summary>
    internal async Task StopOwnershipTransferRunAsync(
        OwnershipTransferRun attempt, string actor,
        string commandId, CancellationToken token)
    {
        // The attempt must be the exact object registered by this supervisor instance, not an
        // equal copy or one from an earlier registration.
        RequireTransferRun(attempt);
        Required(actor, "actor");
        Required(commandId, "commandId");
        var gate = Gate(attempt.Request.ChannelId);
        using (await _mutations.EnterSharedAsync(token))
        {
            await gate.WaitAsync(token);
            try
            {
                EnsureNotDisposed();
                // Refuses to act on a channel that already has an unconfirmed output release on
                // record.
                _outputReleaseFailures.ThrowIfUnconfirmed(attempt.Request.ChannelId);
                var status = _outputReleaseFailures.RequireOwnershipJournal()
                    .ReadTransferStatus(TransferIdentity(attempt.Request));
                // The journal must still list this attempt's owner and epoch for its purpose,
                // otherwise stopping could act on ownership that has moved.
                if (status.State != TransferRunOwnership.State(attempt.Purpose).ToString()
                    || status.CurrentOwnerHostId != attempt.OwnerHostId
                    || status.CurrentEpoch != attempt.OwnerEpoch)
                    throw new InvalidOperationException(
                        "Ownership no longer belongs to this transfer run.");
                // When no runtime is active for the channel, nothing is stopped here and the
                // method goes on to wait on OutputRelease.
                if (_active.TryGetValue(attempt.Request.ChannelId, out var active))
                {
                    if (!ReferenceEquals(active.TransferRun, attempt))
                        throw new InvalidOperationException(
                            "A different runtime owns this channel. It was not stopped.");
                    var channel = await RequireChannelAsync(
                        attempt.Request.ChannelId, token);
                    // The transition only records Stopping; output shutdown is left to the session's
                    // stop, so release is reported once, through attempt.OutputRelease.
                    if (channel.State != PlayoutChannelState.Stopping)
                        await TransitionAsync(channel, PlayoutChannelState.Stopping, actor,
                            commandId, token);
                    active.Session.RequestStop();
                }
            }
            finally { gate.Release(); }
        }
        // Waits outside the gate and the admission, so neither is held during the wait. After 30
        // seconds the wait throws a TimeoutException. A non-null result is the recorded release
        // failure.
        var releaseFailure = await attempt.OutputRelease.Task.WaitAsync(
            TimeSpan.FromSeconds(30), token);
        if (releaseFailure is not null)
            throw new OutputReleaseUnconfirmedException(releaseFailure);
        // Taken again after the release to check that no runtime is still active or has been
        // started on the channel meanwhile.
        using (await _mutations.EnterSharedAsync(token))
        {
            await gate.WaitAsync(token);
            try
            {
                EnsureNotDisposed();
                _outputReleaseFailures.ThrowIfUnconfirmed(attempt.Request.ChannelId);
                if (_active.ContainsKey(attempt.Request.ChannelId))
                    throw new InvalidOperationException(
                        "A runtime is still active or was started again after this transfer run.");
            }
            finally { gate.Release(); }
        }
    }

    /// <summary>
    /// Rejects attempts that belong to another supervisor instance, and attempts that are no longer
    /// the object registered under their operation id.
    /// </summary>
    private void RequireTransferRun(OwnershipTransferRun attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        lock (_disposeGate) EnsureNotDisposed();
        if (!ReferenceEquals(attempt.Owner, this)
            || !_ownershipTransferRuns.TryGetValue(attempt.Request.OperationId, out var current)
            || !ReferenceEquals(attempt, current))
            throw new ArgumentException(
                "The transfer run belongs to another attempt or host lifetime.");
    }

    /// <summary>
    /// Projects the request onto the five identity fields that the transfer protocol and the
    /// journal use.
    /// </summary>
    private static PlayoutOwnershipTransferRequest TransferIdentity(
        OwnershipTransferRequest request) => new(
        request.OperationId, request.ChannelId, request.SourceHostId, request.TargetHostId,
        request.ExpectedEpoch);

    /// <summary>
    /// Updates a transfer run from a runtime snapshot. A Failed runtime marks the run failed. The
    /// first delivered frame is written to the journal once, and the run is marked in memory only
    /// after that write succeeds.
    /// </summary>
    private void ObserveTransferRun(
        ActiveChannelRuntime active,
        ChannelProgramRuntimeSnapshot snapshot)
    {
        var run = active.TransferRun;
        if (run is null) return;
        // No return after marking failure, so a failed runtime that delivered frames can still get
        // its first frame recorded.
        if (snapshot.State == ChannelProgramRuntimeState.Failed)
            run.Fail(snapshot.ErrorCode ?? "channel.runtime.failed");
        if (snapshot.FramesDelivered <= 0 || run.FirstFrameObserved) return;
        try
        {
            _outputReleaseFailures.RequireOwnershipJournal().ObserveTransferRunFrame(
                run.Request, run.RunId, _ownershipTransferLifetime);
            run.ObserveFirstFrame();
        }
        catch (Exception exception)
        {
            run.Fail("channel.output.stop_unconfirmed");
            _outputReleaseFailures.Record(active.ChannelId, exception);
            active.Session.RequestStop();
        }
    }

    /// <summary>
    /// Writes the final receipt. A release failure first marks the run failed with the
    /// stop_unconfirmed code, so the journal receives both the released flag (true only when
    /// releaseFailure is null) and that failure code.
    /// </summary>
    private void CompleteTransferRunReceipt(OwnershipTransferRun attempt, Exception? releaseFailure)
    {
        if (attempt is null) return;
        if (releaseFailure is not null) attempt.Fail("channel.output.stop_unconfirmed");
        _outputReleaseFailures.RequireOwnershipJournal().CompleteTransferRun(
            attempt.Request, attempt.RunId, _ownershipTransferLifetime,
            releaseFailure is null, attempt.FailureCode);
    }

    /// <summary>
    /// Searches the exception and, recursively, every inner exception and each AggregateException
    /// member for a sign that output cleanup was not confirmed.
    /// </summary>
    private static bool IsTransferCleanupUnconfirmed(Exception failure) =>
        failure is OutputReleaseUnconfirmedException || AsyncResourceRelease.IsUnconfirmed(failure)
        || failure is AggregateException aggregate
           && aggregate.InnerExceptions.Any(IsTransferCleanupUnconfirmed)
        || failure.InnerException is { } inner && IsTransferCleanupUnconfirmed(inner);

    /// <summary>
    /// Settles a transfer start that threw. If cleanup was confirmed and the attempt still owns the
    /// channel's active slot, the receipt and OutputRelease are left untouched. Otherwise the
    /// receipt is completed now and OutputRelease is resolved.
    /// </summary>
    private void CompleteFailedTransferStart(OwnershipTransferRun attempt, Exception failure)
    {
        attempt.Fail(FailureCode(failure));
        var channelId = attempt.Request.ChannelId;
        var attemptOwnsActiveSlot = _active.TryGetValue(channelId, out var active)
                                    && ReferenceEquals(active.TransferRun, attempt);
        if (!IsTransferCleanupUnconfirmed(failure) && attemptOwnsActiveSlot) return;
        // An unconfirmed cleanup is passed on as the release failure. A confirmed one completes
        // the receipt as released.
        Exception? immediateRelease = IsTransferCleanupUnconfirmed(failure)
            ? failure : null;
        try { CompleteTransferRunReceipt(attempt, immediateRelease); }
        catch (Exception receiptFailure)
        {
            // If the receipt itself cannot be written, that failure is recorded for the channel
            // and becomes the release result.
            _outputReleaseFailures.Record(channelId, receiptFailure);
            immediateRelease = receiptFailure;
        }
        // TrySetResult keeps any result that was set earlier rather than overwriting it.
        attempt.OutputRelease.TrySetResult(immediateRelease);
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the JSON of the channel configuration plus the recovery scope's
    /// process identity. A change to either produces a different fingerprint, which the recovery
    /// and start checks treat as unverifiable.
    /// </summary>
    private string TransferConfigurationFingerprint(PlayoutChannel channel)
    {
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
            {
                Configuration = channel.Configuration,
                ProcessIdentity = _transferRecoveryScope?.ProcessIdentity
            }))).ToLowerInvariant();
    }

    /// <summary>
    /// Checks that a checkpoint's transfer reference may be resumed in this lifetime, and returns
    /// the journal receipt to run under. When a recovery claim is present, the parent receipt may
    /// first be re-registered under the checkpoint's run id. Any mismatch throws
    /// SupersededRecovery.
    /// </summary>
    private async Task<OwnershipTransferRunReceipt?> RequireTransferRecoveryParentAsync(
        PlayoutEngineCheckpoint checkpoint,
        CancellationToken token)
    {
        // A checkpoint without a transfer reference cannot resume a transfer run.
        var reference = checkpoint.Transfer
                        ?? throw SupersededRecovery();
        reference.Validate();
        var journal = _outputReleaseFailures.RequireOwnershipJournal();
        var channel = await RequireChannelAsync(checkpoint.ChannelId, token);
        // Needs a recovery scope, the journal of the host the reference names, the current
        // checkpoint database generation, and a policy that would auto-start this checkpoint.
        if (_transferRecoveryScope is null || reference.HostId != journal.HostId
            || reference.DatabaseGeneration
            != await _database.GetCheckpointDatabaseGenerationAsync(token)
            || !PlayoutRecoveryDecision.ShouldAutoStart(
                channel.Configuration.AutoStartPolicy,
                checkpoint.WasOnAir,
                checkpoint.CleanShutdown))
            throw SupersededRecovery();
        // The receipt must also be the channel's latest local run. A newer local run supersedes
        // it.
        var targetReceipt = journal.ReadCurrentTransferRun(reference.OperationId);
        if (targetReceipt is not null
            && journal.ReadLatestLocalTransferRun(checkpoint.ChannelId)?.Request.OperationId
            != targetReceipt.Request.OperationId)
            throw SupersededRecovery();
        var claim = reference.RecoveryClaim;
        if (claim is not null)
        {
            // A claim made by this same lifetime is rejected. So is a claim whose fingerprint,
            // stored checkpoint, purpose, generation or configuration no longer match, and one
            // whose receipt has failed or has an unconfirmed release.
            if (claim.LifetimeId == _ownershipTransferLifetime
                || claim.ConfigurationFingerprint
                != TransferConfigurationFingerprint(channel)
                || (await _database.ListEngineCheckpointsAsync(token)).SingleOrDefault(
                    position => position.ChannelId == checkpoint.ChannelId)
                != checkpoint
                || targetReceipt is null
                || targetReceipt.Purpose != reference.Purpose
                || targetReceipt.DatabaseGeneration != reference.DatabaseGeneration
                || targetReceipt.ConfigurationFingerprint != claim.ConfigurationFingerprint
                || targetReceipt.FailureCode is not null
                || targetReceipt.Release == TransferRunRelease.Unconfirmed)
                throw SupersededRecovery();
            // A permit is demanded only while the receipt's release is still Pending.
            _transferRecoveryScope.Require(
                this, journal.HostId, targetReceipt.Release == TransferRunRelease.Pending);
            // When the receipt already carries the checkpoint's run id, it was re-registered
            // earlier, and its parent and lifetime must match the claim.
            if (targetReceipt.RunId == reference.RunId)
            {
                if (targetReceipt.ParentRunId != claim.ParentRunId
                    || targetReceipt.LifetimeId != claim.LifetimeId)
                    throw SupersededRecovery();
            }
            else
            {
                // The receipt still names the parent run, so it is re-registered under the
                // checkpoint's run id. previousOutputsVerified is set because the recovery scope
                // above verified the parent's outputs are gone.
                if (targetReceipt.RunId != claim.ParentRunId
                    || targetReceipt.Request.ChannelId != checkpoint.ChannelId)
                    throw SupersededRecovery();
                targetReceipt = journal.RegisterRecoveredTransferRun(
                    targetReceipt, reference.RunId, claim.LifetimeId,
                    previousOutputsVerified: true);
            }
        }
        // These checks apply whether or not a claim was handled. The receipt must come from
        // another lifetime, and no attempt may already be registered in memory for the operation.
        if (targetReceipt is null || targetReceipt.Request.ChannelId != checkpoint.ChannelId
            || targetReceipt.RunId != reference.RunId
            || targetReceipt.Purpose != reference.Purpose
            || targetReceipt.DatabaseGeneration != reference.DatabaseGeneration
            || targetReceipt.LifetimeId == _ownershipTransferLifetime
            || targetReceipt.DatabaseGeneration
            != await _database.GetCheckpointDatabaseGenerationAsync(token)
            || targetReceipt.ConfigurationFingerprint
            != TransferConfigurationFingerprint(channel)
            || targetReceipt.FailureCode is not null
            || targetReceipt.Release == TransferRunRelease.Unconfirmed
            || _ownershipTransferRuns.ContainsKey(reference.OperationId)
            || !PlayoutRecoveryDecision.ShouldAutoStart(
                channel.Configuration.AutoStartPolicy,
                checkpoint.WasOnAir,
                checkpoint.CleanShutdown))
            throw SupersededRecovery();
        _transferRecoveryScope.Require(
            this, journal.HostId, targetReceipt.Release == TransferRunRelease.Pending);
        // An operator stop recorded on the target supersedes recovery of an ownership transfer
        // run.
        if (targetReceipt.Purpose == PlayoutTransferRunPurpose.OwnershipTransfer
            && journal.ReadTargetOperatorStop(targetReceipt.Request) is not null)
            throw SupersededRecovery();
        return targetReceipt;
    }

    /// <summary>
    /// Decides whether a Start may proceed, based on the channel's latest local transfer receipt.
    /// It passes when there is no journal, no receipt, or a confirmed release, and refuses an
    /// unconfirmed release. A Pending receipt needs either the matching admitted attempt from this
    /// lifetime, or a verified recovery scope.
    /// </summary>
    private async Task RequirePreviousTransferReleaseForStartAsync(
        string channelId, CancellationToken token,
        OwnershipTransferRun? admittedAttempt = null)
    {
        var journal = _outputReleaseFailures.OwnershipJournalOrNull;
        var previous = journal?.ReadLatestLocalTransferRun(channelId);
        if (previous is null || previous.Release == TransferRunRelease.Confirmed) return;
        if (previous.Release == TransferRunRelease.Unconfirmed)
            throw new OutputReleaseUnconfirmedException(new IOException(
                "A previous transfer runtime has not confirmed release."));
        // A pending receipt from this lifetime authorizes only the attempt it describes: same
        // owner, request, run id and purpose.
        if (previous.LifetimeId == _ownershipTransferLifetime)
        {
            if (admittedAttempt is not null && ReferenceEquals(admittedAttempt.Owner, this)
                && admittedAttempt.Request == previous.Request
                && admittedAttempt.RunId == previous.RunId
                && admittedAttempt.Purpose == previous.Purpose) return;
            throw new OutputReleaseUnconfirmedException(new IOException(
                "This pending transfer run does not authorize an unrelated Start."));
        }
        if (_transferRecoveryScope is null)
            throw new OutputReleaseUnconfirmedException(new IOException(
                "The previous runtime has no verified bootstrap scope."));
        // The journal is non-null here because a previous receipt could only be read from it.
        _transferRecoveryScope.Require(this, journal!.HostId, requirePermit: true);
        var channel = await RequireChannelAsync(channelId, token);
        // The earlier runtime's fingerprint must match the current configuration and process
        // identity.
        if (previous.ConfigurationFingerprint
            != TransferConfigurationFingerprint(channel))
            throw new OutputReleaseUnconfirmedException(new IOException(
                "The previous runtime's physical scope or configuration cannot be verified."));
    }

    /// <summary>
    /// Writes the recovered run to the journal first, then registers the attempt in memory. A
    /// concurrent registration under the same operation id throws after the journal write.
    /// </summary>
    private OwnershipTransferRun RegisterRecoveredTransferRun(
        OwnershipTransferRunReceipt parent, OwnershipTransferRun attempt)
    {
        var journal = _outputReleaseFailures.RequireOwnershipJournal();
        _transferRecoveryScope.Require(this, journal.HostId, requirePermit: parent.Release == TransferRunRelease.Pending);
        journal.RegisterRecoveredTransferRun(parent, attempt.RunId, _ownershipTransferLifetime,
            previousOutputsVerified: true);
        if (!_ownershipTransferRuns.TryAdd(parent.Request.OperationId, attempt))
            throw new InvalidOperationException("A recovered transfer attempt was registered concurrently.");
        return attempt;
    }

    /// <summary>
    /// Builds the transfer reference stored in a checkpoint. There is none without an attempt, and
    /// an attempt without a database generation throws.
    /// </summary>
    private static PlayoutCheckpointTransfer? CheckpointTransferFor(OwnershipTransferRun? attempt)
    {
        return attempt is null ? null : new(
            attempt.OwnerHostId, attempt.Request.OperationId, attempt.RunId,
            attempt.DatabaseGeneration ?? throw new InvalidOperationException(
                "The transfer runtime has no database history."),
            Purpose: attempt.Purpose);
    }

    /// <summary>
    /// Consumes the checkpoint only when the recovered attempt failed and its release completed
    /// with no failure. Using CancellationToken.None keeps cancellation from interrupting the
    /// consume.
    /// </summary>
    private async Task RetireFailedRecoveryClaimAsync(
        TransferRunRecoveryRegistration registration)
    {
        var expected = registration.Checkpoint;
        if (expected is { } checkpoint && registration.Attempt is { FailureCode: not null } failed
            && failed.OutputRelease.Task.IsCompletedSuccessfully
            && failed.OutputRelease.Task.Result is null)
            await _database.TryConsumeEngineCheckpointAsync(checkpoint, CancellationToken.None);
    }

    /// <summary>
    /// Applies one step of a journaled ownership transfer under the channel gate. The caller's
    /// token is linked to the host lifetime, so disposal cancels the wait and the step.
    /// </summary>
    internal async Task<ChannelOwnershipTransfer> ApplyOwnershipTransferStepAsync(
        OwnershipTransferRequest request, OwnershipTransferStep step,
        ChannelOwnershipTransfer? peerProof, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Enum.IsDefined(step)) throw new ArgumentOutOfRangeException(nameof(step));
        CancellationToken hostLifetime;
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            hostLifetime = _lifetime.Token;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, hostLifetime);
        using var admission = await _mutations.EnterSharedAsync(linked.Token);
        var gate = Gate(Required(request.ChannelId, nameof(request.ChannelId)));
        await gate.WaitAsync(linked.Token);
        try
        {
            EnsureNotDisposed();
            var journal = _outputReleaseFailures.RequireOwnershipJournal();
            var existing = journal.ReadTransfer(request.OperationId);
            // An operation id already in the journal must carry an equal request.
            if (existing is not null && existing.Request != request)
                throw new InvalidOperationException("The transfer operation has a different immutable payload.");
            // Repeating a step whose outcome the journal already holds is treated as a read-only
            // retry. It skips the release checks, and for Release and Revert it also skips the
            // outputs-stopped confirmation. Reserve on an existing entry is always a retry.
            var readOnlyRetry = existing is not null && step switch
            {
                OwnershipTransferStep.Reserve => true,
                OwnershipTransferStep.Release => existing.State is
                    OwnershipTransferState.Released or OwnershipTransferState.Committed,
                OwnershipTransferStep.Commit => existing.State == OwnershipTransferState.Committed,
                OwnershipTransferStep.Abort => existing.State == OwnershipTransferState.Aborted,
                OwnershipTransferStep.Revert => existing.State == OwnershipTransferState.Reverted,
                _ => false
            };
            // Steps that are not retries must pass the release checks before the journal is
            // changed.
            if (!readOnlyRetry)
            {
                _outputReleaseFailures.ThrowIfUnconfirmed(request.ChannelId);
                // The source releases its own outputs before handing off.
                if (!(journal.HostId == request.SourceHostId
                      && (step == OwnershipTransferStep.Reserve
                          || (step == OwnershipTransferStep.Abort
                              && existing?.State == OwnershipTransferState.Reserved)))
                    && _active.ContainsKey(request.ChannelId))
                    throw new OutputReleaseUnconfirmedException(new InvalidOperationException(
                        "This channel still owns local outputs. A transfer step cannot release them on its behalf."));
                // Release, and a Revert on the target host, also need the bootstrap release check.
                if (step == OwnershipTransferStep.Release
                    || (step == OwnershipTransferStep.Revert && journal.HostId == request.TargetHostId))
                    RequireBootstrapTransferRelease(journal);
                if (step == OwnershipTransferStep.Reserve)
                    await RequireChannelAsync(request.ChannelId, linked.Token);
            }
            // Checked just before the journal write, so a cancellation during the checks does not
            // change the journal.
            linked.Token.ThrowIfCancellationRequested();
            // Commit requires the peer proof. Release and Revert report outputs as stopped only
            // when they are not retries.
            var transfer = step switch
            {
                OwnershipTransferStep.Reserve => journal.ReserveTransfer(request),
                OwnershipTransferStep.Release => journal.ReleaseTransfer(
                    request, outputsStopped: !readOnlyRetry),
                OwnershipTransferStep.Commit => journal.CommitTransfer(
                    request, peerProof ?? throw new InvalidOperationException(
                        "A verified peer transfer status is required.")),
                OwnershipTransferStep.Abort => journal.AbortTransfer(request, peerProof),
                OwnershipTransferStep.Revert => journal.RevertTransfer(
                    request, outputsStopped: !readOnlyRetry, peerProof),
                _ => throw new ArgumentOutOfRangeException(nameof(step))
            };
            // Preparations for the operation are dropped once it reaches a terminal state.
            if (transfer.State is OwnershipTransferState.Committed or
                OwnershipTransferState.Aborted or OwnershipTransferState.Reverted)
                _transferPreparations.TryRemove(request.OperationId, out _);
            return transfer;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Captures a guard for resuming a saved checkpoint. It returns null when a runtime is live,
    /// when the channel is missing, not Stopped or Failed, at another revision, or not
    /// auto-startable, or when the stored checkpoint differs.
    /// </summary>
    internal async Task<ChannelRecoveryCandidate?> CaptureRecoveryCandidateAsync(
        PlayoutEngineCheckpoint expected,
        CancellationToken token,
        long? expectedChannelRevision = null)
    {
        ArgumentNullException.ThrowIfNull(expected);
        CancellationToken hostLifetime;
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            hostLifetime = _lifetime.Token;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, hostLifetime);
        using var admission = await _mutations.EnterSharedAsync(linked.Token);
        var gate = Gate(expected.ChannelId);
        await gate.WaitAsync(linked.Token);
        try
        {
            EnsureNotDisposed();
            // A live runtime supersedes the capture.
            if (_active.ContainsKey(expected.ChannelId)) return null;
            var channel = await _database.GetAsync(expected.ChannelId, linked.Token);
            if (channel is null
                || channel.State is not (PlayoutChannelState.Stopped or PlayoutChannelState.Failed)
                || (expectedChannelRevision is { } expectedRevision && channel.Revision != expectedRevision)
                || !PlayoutRecoveryDecision.ShouldAutoStart(
                    channel.Configuration.AutoStartPolicy, expected.WasOnAir, expected.CleanShutdown))
                return null;
            // The checkpoint stored for the channel must still equal the expected one, so a newer
            // or consumed checkpoint stops the capture.
            if ((await _database.ListEngineCheckpointsAsync(linked.Token)).SingleOrDefault(
                    position => position.ChannelId == expected.ChannelId) != expected)
                return null;
            // The broadcast date is derived from the current UTC time in the channel's time zone
            // and broadcast day start, and it selects the rundown that the guard pins.
            var broadcastDate = BroadcastClock.GetBroadcastDate(
                DateTimeOffset.UtcNow, channel.Configuration.TimeZoneId,
                channel.Configuration.BroadcastDayStart);
            var rundown = await _database.GetRundownAsync(channel.Id, broadcastDate, linked.Token);
            var guard = new PlayoutRecoveryCheckpointGuard(
                channel.Revision, broadcastDate, rundown?.Id, rundown?.Revision,
                rundown?.PublishedVersionId);
            // The candidate carries the recovery scope and the context epoch, read atomically,
            // along with the checkpoint and the guard.
            return new ChannelRecoveryCandidate(
                _recoveryScope, Interlocked.Read(ref _recoveryContextEpoch), expected, guard);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Starts the candidate with a fixed actor and command id, passing the checkpoint so the start
    /// resumes from it.
    /// </summary>
    internal Task<PlayoutChannelRuntimeDto> StartRecoveryCandidateAsync(
        ChannelRecoveryCandidate candidate, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return StartCoreAsync(
            candidate.Checkpoint.ChannelId, "playout-host", "host-startup-recovery",
            token, candidate.Checkpoint, recoveryCandidate: candidate);
    }

    /// <summary>
    /// Cancelled or superseded recovery is logged and ends quietly. Every other exception
    /// propagates.
    /// </summary>
    internal async Task RunStartupRecoveryAsync(ChannelRecoveryCandidate candidate, CancellationToken token)
    {
        try
        {
            await StartRecoveryWhenAdmittedAsync(candidate, token);
        }
        catch (ChannelRuntimeControlException exception) when
            (exception.Code is "channel.start.cancelled" or "channel.recovery.superseded")
        {
            _logger.Information("Saved channel recovery was cancelled or superseded; no recovery failure was recorded");
        }
    }

    /// <summary>
    /// Retries the start while host shutdown is pending. Returns false when the shutdown decision
    /// accepts shutdown, which leaves the checkpoint for the next lifetime. When there is no
    /// admission or the shutdown is declined, the loop tries again.
    /// </summary>
    private async Task<bool> StartRecoveryWhenAdmittedAsync(
        ChannelRecoveryCandidate candidate, CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                await StartRecoveryCandidateAsync(candidate, token);
                return true;
            }
            catch (ChannelRuntimeControlException exception) when (exception.Code == ShutdownPendingCode)
            {
                ShutdownAdmission? admission;
                CancellationToken hostLifetime;
                lock (_disposeGate)
                {
                    EnsureNotDisposed();
                    admission = _shutdownAdmission;
                    hostLifetime = _lifetime.Token;
                }
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                    token, hostLifetime);
                if (admission is not null &&
                    await admission.Decision.WaitAsync(linked.Token))
                {
                    _logger.Information(
                        "Host shutdown accepted; saved channel recovery remains for the next lifetime");
                    return false;
                }
            }
        }
    }

}
