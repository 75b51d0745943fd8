/*
 * Starts a channel's playout runtime while holding that channel's gate, either fresh or resumed
 * from a recovery checkpoint or an ownership transfer run. The start runs in a fixed order: check
 * recorded output release failures and that no runtime is active, settle the stored checkpoint
 * (claim, consume or delete it), run preflight validation, move the channel to Preparing, and
 * prepare and start an ffmpeg session. It then registers the ActiveChannelRuntime in _active under
 * _disposeGate, goes OnAir, persists a checkpoint and starts the run task. On any failure it
 * disposes whatever was built, records unconfirmed output releases and moves the channel to
 * Stopped, Idle or Failed.
 */
using System.Collections.Concurrent;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    /// <summary>
    /// recoveryRegistration is filled in place with the claimed checkpoint and the registered
    /// attempt, and from then on that attempt replaces transferRun for the rest of the start.
    /// </summary>
    private async Task<PlayoutChannelRuntimeDto> StartRegisteredAsync(
        string channelId,
        string actor,
        string commandId,
        CancellationToken cancellationToken,
        PlayoutEngineCheckpoint? recoveryCheckpoint,
        ChannelStartOptions? options,
        ChannelRecoveryCandidate? recoveryCandidate,
        PendingChannelStart pending,
        OwnershipTransferRun? transferRun = null,
        TransferRunRecoveryRegistration? recoveryRegistration = null)
    {
        var id = Required(channelId, nameof(channelId));
        // The per-channel semaphore serialises starts of the same channel, and the finally block
        // always releases it, even when a check throws.
        var gate = Gate(id);
        await gate.WaitAsync(cancellationToken);
        try
        {
            EnsureNotDisposed();
            // A Deactivation or Activation transfer supplies the operation id, from the run first
            // and otherwise from the checkpoint's transfer. Any other purpose yields null, and the
            // id is passed to ThrowIfCannotStart with the channel.
            string? recoveryOperationId = transferRun?.Purpose is
                LantaNix.Playout.Infrastructure.Persistence.PlayoutTransferRunPurpose.Deactivation or
                LantaNix.Playout.Infrastructure.Persistence.PlayoutTransferRunPurpose.Activation
                ? transferRun.Request.OperationId
                : recoveryCheckpoint?.Transfer?.Purpose is
                    LantaNix.Playout.Infrastructure.Persistence.PlayoutTransferRunPurpose.Deactivation or
                    LantaNix.Playout.Infrastructure.Persistence.PlayoutTransferRunPurpose.Activation
                    ? recoveryCheckpoint.Transfer!.OperationId
                    : null;
            _outputReleaseFailures.ThrowIfCannotStart(id, recoveryOperationId);
            // This check runs under the gate. The TryAdd under _disposeGate below checks again,
            // because the entry is only added after the slow preparation steps.
            if (_active.ContainsKey(id)) { throw new InvalidOperationException("The channel is already on air or preparing."); }
            await RequirePreviousTransferReleaseForStartAsync(id, cancellationToken, transferRun);
            if (transferRun is not null) { await RequireRegisteredTransferStartAsync(transferRun, cancellationToken); }
            if (recoveryCheckpoint is not null)
            {
                if (!string.Equals(recoveryCheckpoint.ChannelId, id, StringComparison.Ordinal)) { throw new ArgumentException("The recovery checkpoint belongs to a different channel.", nameof(recoveryCheckpoint)); }
                if (recoveryCandidate is not null) { await RequireCurrentRecoveryCandidateAsync(recoveryCandidate, cancellationToken); }
                // A parent receipt is looked up only when the checkpoint carries a transfer, and
                // without one the checkpoint is simply consumed below.
                OwnershipTransferRunReceipt? parent = recoveryCheckpoint.Transfer is null
                    ? null : await RequireTransferRecoveryParentAsync(recoveryCheckpoint, cancellationToken);
                if (parent is not null)
                {
                    if (recoveryRegistration is null) { throw new InvalidOperationException("A recovery registration owner is required."); }
                    // The child run copies the parent's request, database generation,
                    // configuration fingerprint and purpose. The claimed transfer adds a recovery
                    // claim that names the parent run id.
                    OwnershipTransferRun child = new(this, parent.Request, parent.DatabaseGeneration, parent.ConfigurationFingerprint, parent.Purpose);
                    PlayoutCheckpointTransfer claimedTransfer = CheckpointTransferFor(child) with
                    {
                        RecoveryClaim = new PlayoutCheckpointRecoveryClaim(parent.RunId, _ownershipTransferLifetime, parent.ConfigurationFingerprint),
                    };
                    PlayoutEngineCheckpoint claimedCheckpoint = recoveryCheckpoint with { Transfer = claimedTransfer };
                    // The claim succeeds only against the checkpoint as read, optionally with the
                    // candidate's guard, so false means another actor changed it first and this
                    // recovery is superseded.
                    if (!await _database.TryClaimEngineCheckpointAsync(
                            recoveryCheckpoint, claimedTransfer, recoveryCandidate?.Guard, cancellationToken))
                        throw SupersededRecovery();
                    recoveryRegistration.Checkpoint = claimedCheckpoint;
                    recoveryRegistration.Attempt = RegisterRecoveredTransferRun(parent, child);
                    transferRun = recoveryRegistration.Attempt;
                }
                else if ((recoveryCandidate is null
                        ? !await _database.TryConsumeEngineCheckpointAsync(recoveryCheckpoint, cancellationToken)
                        : !await _database.TryConsumeEngineCheckpointAsync(recoveryCheckpoint, recoveryCandidate.Guard, cancellationToken)))
                    throw SupersededRecovery();
            }
            else
                await _database.DeleteEngineCheckpointAsync(id, cancellationToken);
            // Missing options fall back to ChannelStartOptions.Default. A candidate recovery
            // passes its guard's broadcast date to validation.
            var validation = await ValidateLockedAsync(id, actor, commandId, cancellationToken, options ?? ChannelStartOptions.Default, true, recoveryCandidate?.Guard.BroadcastDate);
            if (validation.Context is null)
            {
                // A null context with no issues still produces a blocking error, so callers always
                // receive a code and detail.
                var issue = validation.Issues.FirstOrDefault() ?? Block(
                    "channel.preflight.blocked", "Channel preflight did not produce a start context.");
                var blocked = new ChannelRuntimeStartBlockedException(
                    issue.Code, issue.Detail, BlockingCodes(validation.Issues));
                // Only candidate recoveries are marked failed before the block is thrown, and
                // plain starts just throw.
                if (recoveryCandidate is not null)
                    await MarkRecoveryFailedLockedAsync(await RequireChannelAsync(id, cancellationToken), blocked, cancellationToken);
                throw blocked;
            }
            var setup = validation.Context;
            var channel = await RequireChannelAsync(id, cancellationToken);
            bool recoveryContinued;
            // recoveryContinued is true only when ApplyRecoveryDecision chooses to continue. In
            // that case the channel passes through Preparing and then RecoveryContinued.
            setup = ApplyRecoveryDecision(channel, setup, recoveryCheckpoint, out recoveryContinued);
            await TransitionAsync(channel, PlayoutChannelState.Preparing, actor, commandId, cancellationToken);
            if (recoveryContinued)
                await TransitionAsync(channel, PlayoutChannelState.RecoveryContinued, actor, commandId, cancellationToken);
            await SnapshotLockedAsync(id, cancellationToken);
            // session and active start as null so the catch block can tell how far the start got
            // and what it has to release.
            FfmpegChannelProgramSession? session = null;
            ActiveChannelRuntime? active = null;
            try
            {
                session = await FfmpegChannelProgramSession.PrepareAsync(
                    _ffmpegPath, _ffprobePath, setup.Plan, channel.Configuration.Format,
                    setup.Routes, _capabilities, setup.Fallback,
                    PreparationBudget(channel.Configuration), cancellationToken,
                    setup.StartingPlanFrame, setup.Slate, PreviewPath(id), setup.LiveInputSecrets,
                    channel.Configuration.AudioNormalisation,
                    preparationWindow: channel.Configuration.PreparationWindow,
                    liveInputAuthentication: setup.LiveInputAuthentication,
                    liveInputCertificateAuthorities: setup.LiveInputCertificateAuthorities);
                // A cancellation raised during preparation is honoured here, before any output is
                // started.
                cancellationToken.ThrowIfCancellationRequested();
                await StartAsync(channel, setup, session, cancellationToken);
                // Background errors are handled fire-and-forget, because the handler cannot await
                // the stop and persist path.
                session.OnBackgroundError = error => _ = StopAndPersistBackgroundFailureAsync(id, error);
                session.KeepOutputsOpenAtPlanEnd = true;
                // Each run gets a fresh 32-hex-digit id. Endpoint policies are keyed by endpoint
                // id across all routes, so the same endpoint id appearing twice makes ToDictionary
                // throw and fails the start.
                var runtime = new ActiveChannelRuntime(
                    id, setup.BroadcastDate, setup.Plan, setup.EventTitles, setup.AdvertisingBlocks,
                    new HashSet<string>(StringComparer.Ordinal), setup.Routes, session, session.Handoff,
                    setup.WaitsForPublishedPlan, Guid.NewGuid().ToString("N"), channel.Configuration.PreparationWindow,
                    channel.Configuration.AudioNormalisation, setup.MovingPreviewPort, DateTimeOffset.UtcNow,
                    channel.Configuration.Format.FrameRate,
                    setup.Routes.SelectMany(route => route.Endpoints.Select(endpoint => new ActiveEndpointPolicy(route.Variant.Id, endpoint)))
                        .ToDictionary(policy => policy.Endpoint.Id, StringComparer.Ordinal),
                    new ChannelJournalHealth());
                runtime.TransferRun = transferRun;
                // A transfer start reuses the transfer run's OutputRelease, so both observe the
                // same release outcome.
                if (transferRun is not null) { runtime.OutputRelease = transferRun.OutputRelease; }
                // At most 5000 outages are read. Only those with no end time, on endpoints this
                // runtime actually drives, are carried over as open.
                foreach (var outage in await _database.ListOutputOutagesAsync(id, 5000, cancellationToken))
                    if (outage.EndedAt is null && runtime.EndpointPolicies.ContainsKey(outage.EndpointId)) { runtime.OpenOutages.Add(outage.EndpointId); }
                lock (_disposeGate)
                {
                    // Disposal and cancellation are checked again inside _disposeGate, so the host
                    // cannot be disposed between this check and adding the entry to _active.
                    EnsureNotDisposed(); cancellationToken.ThrowIfCancellationRequested();
                    if (!_active.TryAdd(id, runtime)) { throw new InvalidOperationException("The channel runtime was allocated concurrently."); }
                    active = runtime;
                    // If the pending start was stopped meanwhile, commit fails. The cancellation
                    // then reaches the catch block with active set, so DisposeRunAsync tears the
                    // run down.
                    if (!pending.TryCommitRun())
                        throw new OperationCanceledException(pending.StopToken);
                }
                await TransitionAsync(channel, PlayoutChannelState.OnAir, actor, commandId, cancellationToken);
                await PersistCheckpointAsync(runtime, false, cancellationToken);
                // RunTask is assigned under the same lock. The catch block treats a null RunTask
                // as a run that never started managed execution.
                lock (_disposeGate)
                {
                    EnsureNotDisposed(); cancellationToken.ThrowIfCancellationRequested();
                    StartMarkMonitor(runtime, setup);
                    runtime.RunTask = RunManagedAsync(runtime);
                }
                return await SnapshotLockedAsync(id, cancellationToken);
            }
            catch (Exception error)
            {
                // Only errors marked as unconfirmed resource releases count as output release
                // failures.
                var releaseFailure = AsyncResourceRelease.IsUnconfirmed(error) ? error : null;
                if (releaseFailure is not null) _outputReleaseFailures.Record(id, releaseFailure);
                if (session is not null)
                {
                    try
                    {
                        // Once registered, the run is torn down through DisposeRunAsync, while a
                        // prepared but unregistered session is disposed directly.
                        if (active is not null) await DisposeRunAsync(active);
                        else await session.DisposeAsync();
                    }
                    catch (Exception disposalError)
                    {
                        // A disposal error replaces any earlier release failure, is recorded, and
                        // completes OutputRelease with the error.
                        releaseFailure = disposalError;
                        _outputReleaseFailures.Record(id, disposalError);
                        active?.OutputRelease.TrySetResult(disposalError);
                    }
                }
                // The runtime entry is kept when its release is unconfirmed or its run task
                // exists. Removal by key and value only drops this runtime, not a newer one.
                if (releaseFailure is null && active is not null && active.RunTask is null)
                    _active.TryRemove(new(id, active));
                try
                {
                    // The channel is reloaded with no cancellation token so the state repair still
                    // runs after the caller cancels. States that cannot legally move to Failed are
                    // left as they are.
                    var failed = await RequireChannelAsync(id, CancellationToken.None);
                    // A stop requested through pending, rather than host shutdown, is treated as a
                    // normal stop. Preparing becomes Stopped, and RecoveryContinued goes to
                    // Stopping and then Idle, with the channel reloaded in between.
                    if (releaseFailure is null && error is OperationCanceledException && pending.IsStopRequested &&
                        !pending.HostToken.IsCancellationRequested)
                    {
                        if (failed.State == PlayoutChannelState.Preparing)
                            await TransitionAsync(failed, PlayoutChannelState.Stopped, actor, commandId,
                                CancellationToken.None);
                        else if (failed.State == PlayoutChannelState.RecoveryContinued)
                        {
                            await TransitionAsync(failed, PlayoutChannelState.Stopping, actor, commandId,
                                CancellationToken.None);
                            failed = await RequireChannelAsync(id, CancellationToken.None);
                            await TransitionAsync(failed, PlayoutChannelState.Idle, actor, commandId,
                                CancellationToken.None);
                        }
                    }
                    else if (failed.State != PlayoutChannelState.Failed &&
                        PlayoutChannelStateMachine.CanTransition(failed.State, PlayoutChannelState.Failed))
                        await TransitionAsync(failed, PlayoutChannelState.Failed, actor, commandId,
                            CancellationToken.None, FailureCode(error), true);
                }
                catch (Exception cleanupError) when (releaseFailure is not null)
                { throw new OutputReleaseUnconfirmedException(new AggregateException(error, releaseFailure, cleanupError)); }
                // Whenever an output release is unconfirmed, the original error is wrapped with
                // it. Otherwise the original exception is rethrown with its stack trace intact.
                if (releaseFailure is not null) throw new OutputReleaseUnconfirmedException(new AggregateException(error, releaseFailure));
                throw;
            }
        }
        finally
        {
            gate.Release();
        }
    }
}
