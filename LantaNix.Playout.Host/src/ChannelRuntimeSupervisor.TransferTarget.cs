/*
 * Runs both ends of a playout-channel ownership hand-off between hosts, and provides a permit that
 * gates runtime starts and validation behind a shared admission. On the target, preparation first
 * checks the journal reservation and release state. It then validates the channel and pins the
 * channel revision, checkpoint database generation, configuration fingerprint and published
 * programme, and keeps a startable result per operation id; commit re-checks every pinned value.
 * On the source, release suspends the channel and stops its session, waits for the output release
 * outside the locks, then records the Release step. Revert journals an intent, stops the target's
 * runtime, then re-enters the locks to confirm that intent before consuming the matching
 * checkpoint and marking the transfer reverted. Each entry point locks in the same order: it takes
 * the lifetime token under the dispose lock, then the shared mutation admission, then the
 * per-channel gate.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    internal static readonly TimeSpan
        NextDayWarningLead = TimeSpan.FromHours(1),
        NextDayCriticalLead = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan PlanWatchInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan FailedJoinRetryInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Returns either a retained preparation for this operation or a fresh one; it never starts a
    /// runtime or changes ownership itself.
    /// </summary>
    internal async Task<OwnershipTransferPreparation> PrepareOwnershipTransferTargetAsync(
        OwnershipTransferRequest request, string actor,
        string commandId, CancellationToken token)
    {
        PlayoutOwnershipTransferProtocol.ValidateRequest(TransferIdentity(request));
        Required(actor, nameof(actor));
        Required(commandId, nameof(commandId));
        CancellationToken shutdown;
        // Reading the lifetime token under the dispose lock means a concurrent disposal either
        // throws here or later cancels the linked token.
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            shutdown = _lifetime.Token;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, shutdown);
        using var _ = await _mutations.EnterSharedAsync(linked.Token);
        var gate = Gate(request.ChannelId);
        await gate.WaitAsync(linked.Token);
        try
        {
            // Disposal can happen while this call waits for the admission or the gate, so the
            // check is repeated once both are held.
            EnsureNotDisposed();
            _outputReleaseFailures.ThrowIfUnconfirmed(request.ChannelId);
            var journal = _outputReleaseFailures.RequireOwnershipJournal();
            // The false flag selects the target side: this host must be the request's target, the
            // transfer must still be Reserved, and the journal owner must still be the source at
            // the expected epoch.
            RequireReservedTransfer(journal, request, false);
            journal.RequireTargetTransferNotStopped(request);
            RequireBootstrapTransferRelease(journal);
            await RequirePreviousTransferReleaseForStartAsync(request.ChannelId, linked.Token);
            // A channel with a running local session cannot be prepared as a target, because the
            // target must start from an idle state.
            if (_active.ContainsKey(request.ChannelId))
                throw new InvalidOperationException("The transfer target already owns outputs.");
            // A repeated call for the same operation returns the same object after re-checking it
            // against current state; if anything changed it throws rather than quietly replacing
            // the preparation.
            if (_transferPreparations.TryGetValue(
                    request.OperationId, out var retained))
            {
                await RequireTransferPreparationAsync(request, retained, linked.Token);
                return retained;
            }
            var validation = await ValidateLockedAsync(
                request.ChannelId, actor, commandId, linked.Token, ChannelStartOptions.Default);
            var channel = await RequireChannelAsync(
                request.ChannelId, linked.Token);
            // These pinned values are exactly what RequireTransferPreparationAsync compares again
            // at commit time.
            var preparation = new OwnershipTransferPreparation(
                this, request,
                new ValidatePlayoutChannelResponse(
                    validation.Context is not null,
                    validation.Issues.Select(ToDto).ToArray(),
                    await SnapshotLockedAsync(request.ChannelId, linked.Token)),
                channel.Revision,
                await _database.GetCheckpointDatabaseGenerationAsync(linked.Token),
                TransferConfigurationFingerprint(channel),
                validation.Context?.PublishedProgramme);
            // A failed validation is still returned to the caller but is not kept, so
            // RequireRetainedTransferPreparation later rejects it.
            if (preparation.Validation.CanStart)
                _transferPreparations[request.OperationId] = preparation;
            else
                _transferPreparations.TryRemove(request.OperationId, out var _);
            return preparation;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Checks that a preparation was supplied, then hands it to the shared commit-and-start routine
    /// as the last argument.
    /// </summary>
    internal Task<OwnershipTransferRun> CommitPreparedOwnershipTransferAndStartAsync(
        OwnershipTransferRequest request,
        ChannelOwnershipTransfer sourceRelease,
        OwnershipTransferPreparation preparation,
        string actor,
        string commandId,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        return CommitOwnershipTransferAndStartCoreAsync(
            request, sourceRelease, actor, commandId, token,
            preparation);
    }

    /// <summary>
    /// Looks the preparation up by operation id and accepts it only if the request, the preparation
    /// id and the owning supervisor instance all match, so a preparation made by another supervisor
    /// or for another request is refused.
    /// </summary>
    internal OwnershipTransferPreparation RequireRetainedTransferPreparation(
        OwnershipTransferRequest request, string preparationId)
    {
        if (!_transferPreparations.TryGetValue(request.OperationId, out var preparation)
            || preparation.Operation != request
            || preparation.PreparationId != preparationId
            || !ReferenceEquals(preparation.Owner, this))
            throw new InvalidOperationException(
                "The target no longer holds this exact preparation. A lost capability cannot be recreated after release.");
        return preparation;
    }
    /// <summary>
    /// Runs just before commit and throws if anything pinned at preparation has drifted; it returns
    /// nothing and changes no state.
    /// </summary>
    private async Task RequireTransferPreparationAsync(
        OwnershipTransferRequest request,
        OwnershipTransferPreparation preparation,
        CancellationToken token)
    {
        // Reference equality with the retained entry rejects a preparation object that matches by
        // value but is not the exact instance this supervisor holds.
        if (!ReferenceEquals(preparation.Owner, this) ||
            preparation.Operation != request ||
            !preparation.Validation.CanStart ||
            !_transferPreparations.TryGetValue(
                request.OperationId, out var retained) ||
            !ReferenceEquals(retained, preparation))
            throw new InvalidOperationException(
                "The target preparation does not belong to this operation and supervisor.");
        _outputReleaseFailures.RequireOwnershipJournal()
            .RequireTargetTransferNotStopped(request);
        var channel = await RequireChannelAsync(request.ChannelId, token);
        if (preparation.ChannelRevision != channel.Revision ||
            preparation.ConfigurationFingerprint !=
                TransferConfigurationFingerprint(channel) ||
            preparation.DatabaseGeneration !=
                await _database.GetCheckpointDatabaseGenerationAsync(token))
            throw new InvalidOperationException(
                "The transfer target changed after preparation. No ownership commit was admitted.");
        var programme = preparation.Programme ??
            throw new InvalidOperationException(
                "The target preparation has no pinned programme identity.");
        // The broadcast date is recomputed from the current time in the channel's time zone and
        // day start. If it differs from the pinned date, the commit is refused even though the
        // plan is unchanged. For example, a preparation pinned before the day-start boundary fails
        // when the commit arrives after that boundary.
        var broadcastDate = BroadcastClock.GetBroadcastDate(
            DateTimeOffset.UtcNow, channel.Configuration.TimeZoneId,
            channel.Configuration.BroadcastDayStart);
        // The programme identity is also rebuilt from the plan published now for that date, so a
        // republished plan is caught even when the date still matches.
        if (broadcastDate != programme.BroadcastDate ||
            programme != OwnershipTransferProgramme.From(
                broadcastDate,
                await _database.GetPublishedExecutionPlanAsync(
                    request.ChannelId, broadcastDate, token)))
            throw new InvalidOperationException(
                "The published programme changed after target preparation. No ownership commit was admitted.");
    }

    /// <summary>
    /// Source-side release; repeated calls after the transfer is Released or Reverted return the
    /// journal record without touching outputs.
    /// </summary>
    internal async Task<ChannelOwnershipTransfer> ReleaseOwnershipTransferSourceAsync(
        OwnershipTransferRequest request, string actor, string commandId,
        CancellationToken token)
    {
        PlayoutOwnershipTransferProtocol.ValidateRequest(TransferIdentity(request));
        Required(actor, nameof(actor));
        Required(commandId, nameof(commandId));
        CancellationToken shutdown;
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            shutdown = _lifetime.Token;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, shutdown);
        Task<Exception?>? release = null;
        using (await _mutations.EnterSharedAsync(linked.Token))
        {
            var gate = Gate(request.ChannelId);
            await gate.WaitAsync(linked.Token);
            try
            {
                EnsureNotDisposed();
                var journal = _outputReleaseFailures.RequireOwnershipJournal();
                var transfer = journal.ReadTransfer(request.OperationId);
                // Both the host id and the full request must match before anything is inspected
                // further.
                if (journal.HostId != request.SourceHostId || transfer?.Request != request)
                    throw new InvalidOperationException(
                        "Only this operation's source may release its outputs.");
                if (transfer.State is OwnershipTransferState.Released or
                    OwnershipTransferState.Reverted)
                    return transfer;
                // The true flag checks that this host is the source while the transfer is still
                // Reserved and still owned at the expected epoch.
                RequireReservedTransfer(journal, request, true);
                // When an accepted release command exists, it carries the generation and
                // fingerprint seen at acceptance; a mismatch aborts before any output is stopped.
                var command = journal.RequireAcceptedTransferRelease(request);
                if (command is not null)
                {
                    var current = await RequireChannelAsync(
                        request.ChannelId, linked.Token);
                    if (command.DatabaseGeneration !=
                            await _database.GetCheckpointDatabaseGenerationAsync(linked.Token) ||
                        command.ConfigurationFingerprint !=
                            TransferConfigurationFingerprint(current))
                        throw new InvalidOperationException(
                            "The accepted source configuration changed before release. Its outputs were not stopped.");
                }
                _outputReleaseFailures.ThrowIfUnconfirmed(request.ChannelId);
                RequireBootstrapTransferRelease(journal);
                // With no local session there is nothing to stop, so execution moves straight on
                // to recording the Release step.
                if (_active.TryGetValue(request.ChannelId, out var active))
                {
                    var channel = await RequireChannelAsync(
                        request.ChannelId, linked.Token);
                    // The channel is suspended before its session is asked to stop, and its
                    // output-release task is kept so the wait can happen outside the locks.
                    if (channel.State != PlayoutChannelState.Suspended)
                        await TransitionAsync(
                            channel, PlayoutChannelState.Suspended,
                            actor, commandId, linked.Token);
                    active.Session.RequestStop();
                    release = active.OutputRelease.Task;
                }
            }
            finally
            {
                gate.Release();
            }
        }

        // The wait runs after the gate and the shared admission are released, so they are not held
        // for up to 30 seconds; an overrun throws TimeoutException and a non-null result is the
        // reported stop failure.
        if (release is not null)
        {
            var failure = await release.WaitAsync(
                TimeSpan.FromSeconds(30), linked.Token);
            if (failure is not null)
                throw new OutputReleaseUnconfirmedException(failure);
        }
        // The journal records Release only after the outputs are confirmed stopped, or when none
        // were running here.
        return await ApplyOwnershipTransferStepAsync(
            request, OwnershipTransferStep.Release, null, linked.Token);
    }

    /// <summary>
    /// Shared reservation check; source selects which host id must match the journal's own host.
    /// </summary>
    private static void RequireReservedTransfer(
        DurableOutputReleaseJournal journal,
        OwnershipTransferRequest request,
        bool source)
    {
        var transfer = journal.ReadTransfer(request.OperationId);
        var owner = journal.ReadOwner(request.ChannelId);
        if (journal.HostId != (source
                ? request.SourceHostId
                : request.TargetHostId) ||
            transfer?.Request != request ||
            transfer.State != OwnershipTransferState.Reserved ||
            owner?.OwnerHostId != request.SourceHostId ||
            owner.Epoch != request.ExpectedEpoch)
            throw new InvalidOperationException(
                "The exact transfer reservation and current owner are required.");
    }

    /// <summary>
    /// The bootstrap release scope must exist and accept this supervisor and host; idle is allowed,
    /// so a channel with nothing running passes.
    /// </summary>
    private void RequireBootstrapTransferRelease(
        DurableOutputReleaseJournal journal)
    {
        if (_transferRecoveryScope is null)
            throw new OutputReleaseUnconfirmedException(
                new IOException("The physical bootstrap release scope is unavailable."));
        _transferRecoveryScope.Require(this, journal.HostId, allowIdle: true);
    }

    /// <summary>
    /// Confirms that a registered run is still the journal's current run for its operation and
    /// still matches the live configuration before a start continues.
    /// </summary>
    private async Task RequireRegisteredTransferStartAsync(
        OwnershipTransferRun attempt, CancellationToken token)
    {
        RequireTransferRun(attempt);
        var journal = _outputReleaseFailures.RequireOwnershipJournal();
        var status = journal.ReadTransferStatus(TransferIdentity(attempt.Request));
        var receipt = journal.ReadCurrentTransferRun(attempt.Request.OperationId);
        var channel = await RequireChannelAsync(
            attempt.Request.ChannelId, token);
        // The receipt must belong to this run in this process's transfer lifetime, still be
        // Pending, have the same purpose and carry no failure code. The journal status must name
        // this host at the run's epoch.
        if (status.State != TransferRunOwnership.State(attempt.Purpose).ToString() ||
            status.CurrentOwnerHostId != journal.HostId ||
            status.CurrentEpoch != attempt.OwnerEpoch ||
            receipt?.RunId != attempt.RunId ||
            receipt.LifetimeId != _ownershipTransferLifetime ||
            receipt.Release != TransferRunRelease.Pending ||
            receipt.Purpose != attempt.Purpose ||
            receipt.FailureCode != null ||
            attempt.DatabaseGeneration !=
                await _database.GetCheckpointDatabaseGenerationAsync(token) ||
            attempt.ConfigurationFingerprint !=
                TransferConfigurationFingerprint(channel))
            throw new InvalidOperationException(
                "The registered transfer runtime was superseded before preparation.");
        // Only the Prepare purpose also requires that the target side has not been stopped.
        if (attempt.Purpose == PlayoutTransferRunPurpose.Prepare)
            journal.RequireTargetTransferNotStopped(attempt.Request);
    }

    /// <summary>
    /// Target-side withdrawal in two locked phases separated by an unlocked wait for output
    /// release; a transfer that is already Reverted is returned as is.
    /// </summary>
    internal async Task<ChannelOwnershipTransfer> RevertOwnershipTransferTargetAsync(
        OwnershipTransferRequest request, string actor,
        string commandId, CancellationToken token)
    {
        PlayoutOwnershipTransferProtocol.ValidateRequest(TransferIdentity(request));
        Required(actor, nameof(actor));
        Required(commandId, nameof(commandId));
        CancellationToken shutdown;
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            shutdown = _lifetime.Token;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, shutdown);
        Task<Exception?>? release = null;
        OwnershipTransferRevertIntent intent;
        using (await _mutations.EnterSharedAsync(linked.Token))
        {
            var gate = Gate(request.ChannelId);
            await gate.WaitAsync(linked.Token);
            try
            {
                EnsureNotDisposed();
                var journal = _outputReleaseFailures.RequireOwnershipJournal();
                var transfer = journal.ReadTransfer(request.OperationId);
                if (journal.HostId != request.TargetHostId ||
                    transfer?.Request != request)
                    throw new InvalidOperationException(
                        "Only this operation's exact target may withdraw its runtime.");
                if (transfer.State == OwnershipTransferState.Reverted)
                    return transfer;
                _outputReleaseFailures.ThrowIfUnconfirmed(request.ChannelId);
                RequireBootstrapTransferRelease(journal);
                var receipt = journal.ReadCurrentTransferRun(request.OperationId) ??
                    throw new InvalidOperationException(
                        "The target has no operation-scoped runtime receipt.");
                _ownershipTransferRuns.TryGetValue(
                    request.OperationId, out var attempt);
                // The local attempt counts as owned only if it was registered for this exact
                // request and its run id matches the journal's current receipt.
                var ownsAttempt = attempt is not null &&
                    attempt.Request == request && attempt.RunId == receipt.RunId;
                // An active session that is not this attempt's own runtime is left running, and
                // the call throws.
                if (_active.TryGetValue(request.ChannelId, out var active) &&
                    (active is null || !ownsAttempt ||
                     !ReferenceEquals(active.TransferRun, attempt)))
                    throw new InvalidOperationException(
                        "A different runtime owns this channel. It was not stopped or withdrawn.");
                // A pending receipt from this process's lifetime must have a local attempt whose
                // release can be awaited; without one, cleanup cannot be confirmed.
                if (receipt.Release == TransferRunRelease.Pending &&
                    receipt.LifetimeId == _ownershipTransferLifetime && !ownsAttempt)
                    throw new OutputReleaseUnconfirmedException(new IOException(
                        "The pending local start has no retained owning release barrier."));
                // Commit retirement of the currently recovered receipt and
                // exact conditional revert as one barrier. An expiry can no
                // longer stop the runtime while accepting a revert baseline
                // that is already superseded by a later run.
                intent = journal.BeginTransferRevert(receipt);
                // Only a locally owned attempt has a release task to await; a receipt from an
                // earlier lifetime has no live session here.
                if (ownsAttempt)
                    release = attempt!.OutputRelease.Task;
                if (active is not null)
                {
                    var channel = await RequireChannelAsync(
                        request.ChannelId, linked.Token);
                    if (channel.State != PlayoutChannelState.Suspended)
                        await TransitionAsync(
                            channel, PlayoutChannelState.Suspended,
                            actor, commandId, linked.Token);
                    active.Session.RequestStop();
                }
            }
            finally
            {
                gate.Release();
            }
        }

        if (release is not null)
        {
            var failure = await release.WaitAsync(
                TimeSpan.FromSeconds(30), linked.Token);
            if (failure is not null)
                throw new OutputReleaseUnconfirmedException(failure);
        }
        // The second phase re-takes the same admission and gate and re-checks everything that may
        // have changed during the unlocked wait.
        using (await _mutations.EnterSharedAsync(linked.Token))
        {
            var gate = Gate(request.ChannelId);
            await gate.WaitAsync(linked.Token);
            try
            {
                EnsureNotDisposed();
                _outputReleaseFailures.ThrowIfUnconfirmed(request.ChannelId);
                var journal = _outputReleaseFailures.RequireOwnershipJournal();
                // The journaled intent must be exactly the one begun in the first phase, and no
                // session may have started in between.
                if (_active.ContainsKey(request.ChannelId) ||
                    journal.ReadTransferRevertIntent(request) != intent)
                    throw new OutputReleaseUnconfirmedException(new IOException(
                        "The withdrawn runtime no longer has an exact idle release scope."));
                RequireBootstrapTransferRelease(journal);
                var receipt = journal.ReadCurrentTransferRun(request.OperationId);
                if (receipt.RunId != intent.RunId ||
                    receipt.LifetimeId != intent.LifetimeId ||
                    receipt.Release == TransferRunRelease.Unconfirmed)
                    throw new OutputReleaseUnconfirmedException(new IOException(
                        "The withdrawal receipt changed or its cleanup is unconfirmed."));
                // A receipt still pending from an earlier lifetime is completed here, keeping its
                // failure code; one pending in the current lifetime means the local session has
                // not finished.
                if (receipt.Release == TransferRunRelease.Pending)
                {
                    if (receipt.LifetimeId == _ownershipTransferLifetime)
                        throw new OutputReleaseUnconfirmedException(new IOException(
                            "The local owning receipt has not completed."));
                    journal.CompleteTransferRun(
                        request, receipt.RunId, receipt.LifetimeId,
                        true, receipt.FailureCode);
                }
                // The checkpoint is consumed only if it belongs to this operation, shares the
                // receipt's generation and the current generation, and comes from the withdrawn
                // run or a recovery claim on it. Any other checkpoint is left in place.
                var checkpoint = (await _database.ListEngineCheckpointsAsync(linked.Token))
                    .SingleOrDefault(c => c.ChannelId == request.ChannelId);
                var reference = checkpoint?.Transfer;
                if (reference is not null && reference.OperationId == request.OperationId &&
                    reference.DatabaseGeneration == receipt.DatabaseGeneration &&
                    reference.DatabaseGeneration ==
                        await _database.GetCheckpointDatabaseGenerationAsync(linked.Token) &&
                    (reference.RunId == intent.RunId ||
                     reference.RecoveryClaim?.ParentRunId == intent.RunId))
                    await _database.TryConsumeEngineCheckpointAsync(
                        checkpoint!, linked.Token);
                // The stored preparation is dropped after the journal revert so it can no longer
                // be committed.
                var reverted = journal.RevertTransfer(request, true);
                _transferPreparations.TryRemove(request.OperationId, out _);
                return reverted;
            }
            finally
            {
                gate.Release();
            }
        }
    }

    /// <summary>
    /// Disposes the crawl text, the field feeds and the lifetime source through one shared release
    /// call, listed in that order.
    /// </summary>
    private Task ReleaseLifetimeResourcesAsync() =>
        AsyncResourceRelease.RunAsync((Func<ValueTask>[])
        [
            () =>
            {
                _crawlText.Dispose();
                return ValueTask.CompletedTask;
            },
            () =>
            {
                _fieldFeeds.Dispose();
                return ValueTask.CompletedTask;
            },
            () =>
            {
                _lifetime.Dispose();
                return ValueTask.CompletedTask;
            }
        ]).AsTask();

    /// <summary>
    /// Holds an admission until it is both closed and unused, whichever happens last. For example,
    /// with two active uses, Dispose only sets closed; the first lease drops the count to 1, and
    /// the second drops it to 0 and disposes the admission.
    /// </summary>
    internal sealed class QuiescentMutation : IDisposable
    {
        private ChannelRuntimeSupervisor? _owner;
        private IDisposable? _admission;
        private readonly object _gate = new();
        private int _users;
        private bool _closed;

        public QuiescentMutation(
            ChannelRuntimeSupervisor owner, IDisposable admission)
        {
            _owner = owner;
            _admission = admission;
        }

        internal IDisposable Use(ChannelRuntimeSupervisor requesting)
        {
            lock (_gate)
            {
                // Once closed, no new use is granted, so the count can only fall toward zero.
                ObjectDisposedException.ThrowIf(_closed, this);
                // The permit only works with the supervisor that created it.
                if (!ReferenceEquals(_owner, requesting))
                    throw new InvalidOperationException(
                        "A foreign preparation capability cannot start this runtime.");
                _users++;
            }
            return new AsyncMutationBarrier.Lease(() =>
            {
                lock (_gate)
                {
                    // The admission is disposed inside the lock, so Dispose cannot race the final
                    // lease and dispose it twice.
                    if (--_users == 0 && _closed) _admission!.Dispose();
                }
            });
        }

        internal async Task<ValidatePlayoutChannelResponse> ValidateAsync(
            string id, string actor, string commandId,
            CancellationToken token)
        {
            // The use spans the whole validation, keeping the admission held until it completes.
            using var use = Use(_owner!);
            CancellationToken shutdown;
            lock (_owner!._disposeGate)
            {
                _owner.EnsureNotDisposed();
                shutdown = _owner._lifetime.Token;
            }
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, shutdown);
            return await _owner.ValidateCoreAsync(id, actor, commandId, linked.Token);
        }

        /// <summary>
        /// No use is taken here; the permit itself is passed to the start routine.
        /// </summary>
        internal Task<PlayoutChannelRuntimeDto> StartAsync(
            string id, string actor, string commandId,
            CancellationToken token) =>
            _owner!.StartCoreAsync(
                id, actor, commandId, token, permit: this);

        internal void InvalidateRecoveryCandidates()
        {
            using var use = Use(_owner!);
            // Increments the owner's recovery context epoch atomically while a use keeps the
            // admission held.
            Interlocked.Increment(ref _owner!._recoveryContextEpoch);
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Repeated Dispose calls do nothing after the first.
                if (_closed) return;
                _closed = true;
                if (_users == 0) _admission!.Dispose();
            }
        }
    }

    private sealed record RuntimeIssue(string Severity, string Code, string Detail);

    private sealed partial record ValidationOutcome(
        ChannelStartContext? Context,
        IReadOnlyList<RuntimeIssue> Issues);
}
