/*
 * Handles three jobs for the channel supervisor: channel recoveries deferred while ownership is
 * pending, checks for host update and shutdown, and the source side of ownership transfers. A
 * recovery candidate is valid only while its scope and epoch match this supervisor's and its guard
 * still matches the stored channel, its checkpoint and its rundown. Deferred candidates live in
 * _deferredRecoveries, keyed by channel id, until a retry starts them or finds them stale. The
 * methods that change state follow one order: read the host token under _disposeGate, link it with
 * the caller's token, enter shared _mutations admission, wait on the per-channel gate, then check
 * disposal again. The transfer methods check and update the durable output release journal while
 * holding that gate.
 */
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Infrastructure.Persistence;
using LantaNix.Playout.Contracts.Host;
using Serilog;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace LantaNix.Playout.Host;

sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Callers use this as a guard before an automatic start: any mismatch in context, channel,
    /// policy or broadcast date becomes the "channel.recovery.superseded" control exception.
    /// </summary>
    async Task RequireCurrentRecoveryCandidateAsync(
        ChannelRecoveryCandidate candidate,
        CancellationToken token)
    {
        if (await CurrentRecoveryCandidateChannelAsync(candidate, token) is null)
            throw SupersededRecovery();
    }

    async Task<PlayoutChannel?> CurrentRecoveryCandidateChannelAsync(
        ChannelRecoveryCandidate candidate,
        CancellationToken token)
    {
        // These checks need no database read, so they run first. The epoch is a long that other
        // threads may change, so it is read with Interlocked.Read, and raising it makes every
        // earlier candidate stale.
        if (candidate.RuntimeScope != _recoveryScope ||
            candidate.ContextEpoch != Interlocked.Read(ref _recoveryContextEpoch))
        {
            return null;
        }
        PlayoutChannel? channel = await _database.GetAsync(candidate.Checkpoint.ChannelId, token);
        // The channel must still exist at the guarded revision, and its auto-start policy must
        // still allow a start given the checkpoint's on-air and clean-shutdown flags. The
        // broadcast date computed for "now" in the channel's time zone and day start must equal
        // the guarded date, so a candidate built before the broadcast day boundary is rejected
        // after it.
        if (channel is null ||
            channel.Revision != candidate.Guard.ChannelRevision ||
            !PlayoutRecoveryDecision.ShouldAutoStart(
                channel.Configuration.AutoStartPolicy,
                candidate.Checkpoint.WasOnAir,
                candidate.Checkpoint.CleanShutdown) ||
            BroadcastClock.GetBroadcastDate(
                DateTimeOffset.UtcNow,
                channel.Configuration.TimeZoneId,
                channel.Configuration.BroadcastDayStart) != candidate.Guard.BroadcastDate)
        {
            return null;
        }
        return channel;
    }

    /// <summary>
    /// Returns a copied array so callers can iterate while entries are added or removed
    /// concurrently.
    /// </summary>
    internal ChannelRecoveryCandidate[] ReadDeferredRecoveryCandidates() =>
        _deferredRecoveries.Values.ToArray();

    internal Task<bool> DeferPendingRecoveryAsync(
        ChannelRecoveryCandidate candidate,
        ChannelOwnershipBlockedException error,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(error);
        // Only the pending ownership code can be deferred; any other ownership block is an
        // argument error here.
        if (error.Code != "channel.ownership.pending")
            throw new ArgumentException("Only pending ownership can defer recovery.", nameof(error));
        return RecordDeferredRecoveryFailureAsync(candidate, error, enqueue: true, token);
    }

    /// <summary>
    /// Returns false when the candidate is no longer exact. Otherwise it marks the recovery failed
    /// and returns true when enqueue is false, or the TryAdd result when enqueue is true, which is
    /// false if the channel already has a deferred entry.
    /// </summary>
    async Task<bool> RecordDeferredRecoveryFailureAsync(
        ChannelRecoveryCandidate candidate,
        Exception error,
        bool enqueue,
        CancellationToken token)
    {
        CancellationToken hostToken;
        // The host token is captured under the dispose gate so it is read only while the
        // supervisor is not disposed. The linked token then cancels when either the caller or the
        // host lifetime ends.
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            hostToken = _lifetime.Token;
        }
        using CancellationTokenSource linked =
            CancellationTokenSource.CreateLinkedTokenSource(token, hostToken);
        // Shared admission is taken before the per-channel gate, the same order every gated method
        // in this class uses.
        IDisposable admission = await _mutations.EnterSharedAsync(linked.Token);
        try
        {
            string id = candidate.Checkpoint.ChannelId;
            SemaphoreSlim gate = Gate(id);
            await gate.WaitAsync(linked.Token);
            try
            {
                // Disposal can happen while the awaits above are waiting, so it is checked again
                // once the gate is held.
                EnsureNotDisposed();
                PlayoutChannel? channel =
                    await CurrentExactRecoveryCandidateAsync(candidate, linked.Token);
                if (channel is null)
                    return false;
                // The failure is recorded while the channel gate is still held, after the exact
                // check has passed.
                await MarkRecoveryFailedLockedAsync(channel, error, linked.Token);
                // The stored copy takes its revision from channel after the failure is marked.
                // Later revision checks then compare against that value, not the revision the
                // candidate was created with.
                return !enqueue ||
                    _deferredRecoveries.TryAdd(id, candidate with
                    {
                        Guard = candidate.Guard with
                        {
                            ChannelRevision = channel.Revision
                        }
                    });
            }
            finally
            {
                gate.Release();
            }
        }
        finally
        {
            // Admission is released only after the channel gate, reversing the order they were
            // taken.
            admission?.Dispose();
        }
    }

    /// <summary>
    /// Retries one deferred candidate. Records compare by value, so a candidate that differs from
    /// the registered entry, or has no entry, is ignored.
    /// </summary>
    internal async Task ContinueDeferredRecoveryAsync(
        ChannelRecoveryCandidate candidate,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        string id = candidate.Checkpoint.ChannelId;
        if (!_deferredRecoveries.TryGetValue(id, out ChannelRecoveryCandidate? registered) ||
            registered != candidate)
        {
            return;
        }
        // A candidate that is no longer exact is dropped from the map without recording a failure.
        if (!await IsExactRecoveryCandidateAsync(candidate, token))
        {
            ForgetDeferredRecovery(candidate);
            return;
        }
        try
        {
            // The entry is removed only when the start reports true; false leaves it deferred for
            // a later retry.
            if (await StartRecoveryWhenAdmittedAsync(candidate, token))
                ForgetDeferredRecovery(candidate);
        }
        catch (ChannelOwnershipBlockedException error)
            when (error.Code == "channel.ownership.pending")
        {
            // The candidate stays deferred while ownership is pending.
        }
        catch (Exception error) when (
            error is ChannelOwnershipBlockedException or
            ChannelRuntimeControlException or
            ChannelRuntimeStartBlockedException or
            InvalidOperationException)
        {
            // With enqueue false, the failure is recorded without queuing again, and the entry is
            // then dropped so the candidate is not retried. Only the exception type name is
            // logged.
            await RecordDeferredRecoveryFailureAsync(candidate, error, enqueue: false, token);
            ForgetDeferredRecovery(candidate);
            _logger.Information(
                "Deferred channel recovery was not admitted ({FailureType})",
                error.GetType().Name);
        }
    }

    /// <summary>
    /// Removes by key and value together, so a different candidate registered later for the same
    /// channel stays in the map.
    /// </summary>
    void ForgetDeferredRecovery(ChannelRecoveryCandidate candidate) =>
        _deferredRecoveries.TryRemove(
            new KeyValuePair<string, ChannelRecoveryCandidate>(
                candidate.Checkpoint.ChannelId,
                candidate));

    /// <summary>
    /// Runs the exact check with the same token linking, admission and channel gate that
    /// RecordDeferredRecoveryFailureAsync uses, and changes nothing.
    /// </summary>
    async Task<bool> IsExactRecoveryCandidateAsync(
        ChannelRecoveryCandidate candidate,
        CancellationToken token)
    {
        CancellationToken hostToken;
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            hostToken = _lifetime.Token;
        }
        using CancellationTokenSource linked =
            CancellationTokenSource.CreateLinkedTokenSource(token, hostToken);
        IDisposable admission = await _mutations.EnterSharedAsync(linked.Token);
        try
        {
            SemaphoreSlim gate = Gate(candidate.Checkpoint.ChannelId);
            await gate.WaitAsync(linked.Token);
            try
            {
                EnsureNotDisposed();
                return await CurrentExactRecoveryCandidateAsync(candidate, linked.Token) is not null;
            }
            finally
            {
                gate.Release();
            }
        }
        finally
        {
            admission?.Dispose();
        }
    }

    /// <summary>
    /// Adds stricter checks to the context check: no active runtime, the channel stopped or
    /// faulted, the stored engine checkpoint equal to the candidate's, and the guarded rundown
    /// unchanged.
    /// </summary>
    async Task<PlayoutChannel?> CurrentExactRecoveryCandidateAsync(
        ChannelRecoveryCandidate candidate,
        CancellationToken token)
    {
        string id = candidate.Checkpoint.ChannelId;
        // A channel with a live runtime in _active never qualifies for recovery.
        if (_active.ContainsKey(id))
            return null;
        PlayoutChannel? channel = await CurrentRecoveryCandidateChannelAsync(candidate, token);
        // && binds tighter than ||, so the channel is rejected when it is null, or when it is
        // neither Stopped nor Faulted.
        if (channel is null ||
            channel.State != PlayoutChannelState.Stopped &&
            channel.State != PlayoutChannelState.Faulted)
        {
            return null;
        }
        IReadOnlyList<PlayoutEngineCheckpoint> checkpoints =
            await _database.ListEngineCheckpointsAsync(token);
        // SingleOrDefault throws if the list holds two checkpoints for one channel, and gives null
        // if it holds none; null then fails the equality check below.
        PlayoutEngineCheckpoint? current = checkpoints
            .SingleOrDefault(position => position.ChannelId == id);
        if (current != candidate.Checkpoint)
            return null;
        Rundown? rundown = await _database.GetRundownAsync(
            id,
            candidate.Guard.BroadcastDate,
            token);
        // All three identity fields must match. A missing rundown makes each lifted comparison
        // null and fails against any non-null guard value.
        if (rundown?.Id != candidate.Guard.RundownId ||
            rundown?.Revision != candidate.Guard.RundownRevision ||
            rundown?.PublishedVersionId != candidate.Guard.PublishedVersionId)
        {
            return null;
        }
        return channel;
    }

    static ChannelRuntimeControlException SupersededRecovery() =>
        new("channel.recovery.superseded",
            "The channel recovery context changed. No automatic start was admitted.");

    /// <summary>
    /// Reads the shutdown, runtime, pending-start and unconfirmed-release state under _disposeGate,
    /// so each call judges one consistent snapshot. Any live runtime, pending start or unconfirmed
    /// output release makes the host not idle.
    /// </summary>
    internal bool IsIdleForUpdate()
    {
        lock (_disposeGate)
            return _disposed == 0 &&
                _shuttingDown == 0 &&
                _shutdownAdmission is null &&
                _active.IsEmpty &&
                _pendingStarts.Count == 0 &&
                !_outputReleaseFailures.UnconfirmedChannelIds.Any();
    }

    /// <summary>
    /// At most one accepted verdict is reserved. A rejected verdict is returned but not stored, so
    /// the call can be repeated. Once a verdict is reserved, further calls throw.
    /// </summary>
    internal ShutdownAdmission ReserveShutdown(bool isRemote, bool force)
    {
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            if (_shutdownAdmission is not null)
                throw new InvalidOperationException(
                    "Host shutdown has already been reserved.");
            // Builds the union of active, pending-start and unconfirmed-release channel ids,
            // removes duplicates and sorts with ordinal comparison, so the same set always gives
            // the same order: active {"b"} and pending {"a","b"} give ["a","b"].
            string[] pendingChannels = _active.Keys
                .Concat(_pendingStarts.Select(start => start.ChannelId))
                .Concat(_outputReleaseFailures.UnconfirmedChannelIds)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();
            HostShutdownVerdict verdict =
                HostShutdownDecision.Decide(isRemote, force, pendingChannels);
            ShutdownAdmission admission = new(this, verdict, pendingChannels);
            if (verdict.Accepted)
                _shutdownAdmission = admission;
            return admission;
        }
    }

    /// <summary>
    /// Resumes a transfer operation as its source. Validation and registration happen under the
    /// channel gate, and the runtime then starts outside that gate. A repeat of the same request
    /// and purpose returns the run already registered, so calls are idempotent per OperationId.
    /// </summary>
    internal async Task<OwnershipTransferRun> ResumeOwnershipTransferSourceAsync(
        OwnershipTransferRequest request,
        PlayoutTransferRunPurpose purpose,
        string actor,
        string commandId,
        CancellationToken token)
    {
        PlayoutOwnershipTransferProtocol.ValidateRequest(TransferIdentity(request));
        // Cold reconstruction is rejected for a source resume, and so is any value that is not a
        // defined member of the enum.
        if (purpose is PlayoutTransferRunPurpose.ColdReconstruction ||
            !Enum.IsDefined(purpose))
        {
            throw new ArgumentException("Source resume purpose required.", nameof(purpose));
        }
        Required(actor, nameof(actor));
        Required(commandId, nameof(commandId));
        // The pending start's host and stop tokens join the linked token below, so host shutdown
        // or a stop of this start cancels the resume. It is disposed in the finally block on every
        // path.
        PendingChannelStart pending = RegisterStartOperation(request.ChannelId);
        try
        {
            using CancellationTokenSource linked =
                CancellationTokenSource.CreateLinkedTokenSource(
                    token,
                    pending.HostToken,
                    pending.StopToken);
            using IDisposable _ = await _mutations.EnterSharedAsync(linked.Token);
            OwnershipTransferRun attempt;
            {
                SemaphoreSlim gate = Gate(request.ChannelId);
                await gate.WaitAsync(linked.Token);
                try
                {
                    EnsureNotDisposed();
                    DurableOutputReleaseJournal journal =
                        _outputReleaseFailures.RequireOwnershipJournal();
                    // Only the host that the ownership journal identifies as the request's source
                    // may resume it.
                    if (journal.HostId != request.SourceHostId)
                    {
                        throw new InvalidOperationException(
                            "Only the exact source can resume this operation.");
                    }
                    if (_ownershipTransferRuns.TryGetValue(
                        request.OperationId,
                        out OwnershipTransferRun? existing))
                    {
                        // The same operation id with another request or purpose is a conflict; an
                        // identical repeat gets the existing run.
                        if (existing.Request != request || existing.Purpose != purpose)
                        {
                            throw new InvalidOperationException(
                                "The source resume has another immutable purpose.");
                        }
                        return existing;
                    }
                    _outputReleaseFailures.ThrowIfCannotStart(
                        request.ChannelId,
                        request.OperationId);
                    RequireBootstrapTransferRelease(journal);
                    // A runtime already running for the channel is refused, never taken over by
                    // the new run.
                    if (_active.ContainsKey(request.ChannelId))
                    {
                        throw new InvalidOperationException(
                            "An unrelated source runtime already exists. It was not adopted.");
                    }
                    PlayoutChannel channel =
                        await RequireChannelAsync(request.ChannelId, linked.Token);
                    // Any previous local run is confirmed before a new root run is created for
                    // this channel.
                    await ConfirmPreviousLocalRunBeforeNewRootAsync(
                        request.ChannelId,
                        linked.Token);
                    attempt = new OwnershipTransferRun(
                        this,
                        request,
                        await _database.GetCheckpointDatabaseGenerationAsync(linked.Token),
                        TransferConfigurationFingerprint(channel),
                        purpose);
                    // Cancellation is checked one last time right before the durable journal
                    // registration; nothing after it in this block awaits.
                    linked.Token.ThrowIfCancellationRequested();
                    journal.RegisterSourceResumeRun(
                        request,
                        purpose,
                        attempt.RunId,
                        _ownershipTransferLifetime,
                        attempt.DatabaseGeneration,
                        attempt.ConfigurationFingerprint);
                    // The in-memory map is keyed by operation id, the same key the replay check
                    // above uses.
                    if (!_ownershipTransferRuns.TryAdd(request.OperationId, attempt))
                        throw new InvalidOperationException("The source resume was registered concurrently.");
                }
                finally { gate.Release(); }
                // The runtime start runs outside the channel gate, after the run is registered in
                // both the journal and the map.
                try
                {
                    await StartRegisteredAsync(
                        request.ChannelId,
                        actor,
                        commandId,
                        linked.Token,
                        null, null, null, pending,
                        transferRun: attempt);
                }
                catch (Exception error)
                {
                    // Any start failure is recorded on the run. Only cancellation is rethrown; for
                    // other errors the run is returned with its recorded failure.
                    CompleteFailedTransferStart(attempt, error);
                    if (error is OperationCanceledException) throw;
                }
                return attempt;
            }
        }
        finally
        {
            await pending.DisposeAsync();
        }
    }

    /// <summary>
    /// Finishes the old source runtime after a transfer was resolved and its resume revoked. It
    /// works in three phases: validate under the gate, stop any retained run without the gate, then
    /// check under the gate that the channel is idle and consume the matching checkpoint.
    /// </summary>
    internal async Task StopRevokedOwnershipTransferSourceAsync(
        OwnershipTransferRequest request,
        string actor,
        string commandId,
        CancellationToken token)
    {
        PlayoutOwnershipTransferProtocol.ValidateRequest(TransferIdentity(request));
        Required(actor, nameof(actor));
        Required(commandId, nameof(commandId));
        CancellationToken hostToken;
        lock (_disposeGate) { EnsureNotDisposed(); hostToken = _lifetime.Token; }
        using CancellationTokenSource linked =
            CancellationTokenSource.CreateLinkedTokenSource(token, hostToken);
        SemaphoreSlim gate = Gate(request.ChannelId);
        OwnershipTransferRunReceipt? receipt;
        OwnershipTransferRun? retained;
        using (await _mutations.EnterSharedAsync(linked.Token))
        {
        await gate.WaitAsync(linked.Token);
        DurableOutputReleaseJournal? journal;
        AcceptedTransferCommand? accepted;
        PlayoutOwnershipTransferStatus status;
        try
        {
            EnsureNotDisposed();
            journal = _outputReleaseFailures.RequireOwnershipJournal();
            accepted = journal.ReadTransferCommands()
                .SingleOrDefault(command => command.Request.OperationId == request.OperationId);
            status = journal.ReadTransferStatus(TransferIdentity(request));
            // The command must be Stayed or Restored with both resume revoked and rollback
            // requested, and this host must still own the channel. The epoch rule: with
            // ExpectedEpoch 7, Aborted requires CurrentEpoch 7 and Reverted requires 9.
            if (!(journal.HostId == request.SourceHostId &&
                accepted?.Request == request &&
                accepted.State is TransferCommandState.Stayed or TransferCommandState.Restored &&
                accepted.ResumeRevoked &&
                accepted.RollbackRequested &&
                status.State is "Aborted" or "Reverted" &&
                status.CurrentOwnerHostId == journal.HostId &&
                status.CurrentEpoch == request.ExpectedEpoch + (status.State == "Reverted" ? 2 : 0)))
            {
                throw new InvalidOperationException(
                    "Only the exact resolved, revoked source command may finish its old runtime.");
            }
            _outputReleaseFailures.ThrowIfUnconfirmed(request.ChannelId);
            RequireBootstrapTransferRelease(journal);
            receipt = journal.ReadCurrentTransferRun(request.OperationId);
            _ownershipTransferRuns.TryGetValue(
                request.OperationId,
                out retained);
            // A receipt must not be a cold reconstruction and must be the channel's latest local
            // run. A retained in-memory run must carry this request and the receipt's run id.
            if ((receipt is not null &&
                (receipt.Purpose == PlayoutTransferRunPurpose.ColdReconstruction ||
                journal.ReadLatestLocalTransferRun(request.ChannelId)?.RunId != receipt.RunId)) ||
                (retained is not null &&
                (retained.Request != request || retained.RunId != receipt?.RunId)))
            {
                throw new InvalidOperationException(
                    "A different transfer runtime owns this channel.");
            }
            // A running runtime is allowed only if it is the retained run's own runtime, compared
            // by reference.
            if (_active.TryGetValue(request.ChannelId, out ActiveChannelRuntime? activeRuntime) &&
                (activeRuntime is null || retained is null ||
                !ReferenceEquals(activeRuntime.TransferRun, retained)))
            {
                throw new InvalidOperationException(
                    "An unrelated runtime was not stopped or adopted.");
            }
            // A release already marked unconfirmed stops the cleanup before any stop is tried.
            if (receipt?.Release == TransferRunRelease.Unconfirmed)
            {
                throw new OutputReleaseUnconfirmedException(
                    new IOException("The source cleanup is unconfirmed."));
            }
            // When the receipt's release is pending but no run is held in memory, the previous
            // local run is confirmed here, because no stop call will follow.
            if (receipt?.Release == TransferRunRelease.Pending && retained is null)
            {
                await ConfirmPreviousLocalRunBeforeNewRootAsync(
                    request.ChannelId,
                    linked.Token);
            }
        }
        finally { gate.Release(); }
        }
        // The stop runs without admission or the channel gate; both are taken again afterwards for
        // the final checks.
        if (retained is not null)
        {
            await StopOwnershipTransferRunAsync(retained, actor, commandId, linked.Token);
        }
        using (await _mutations.EnterSharedAsync(linked.Token))
        {
        await gate.WaitAsync(linked.Token);
        try
        {
            EnsureNotDisposed();
            _outputReleaseFailures.ThrowIfUnconfirmed(request.ChannelId);
            DurableOutputReleaseJournal current =
                _outputReleaseFailures.RequireOwnershipJournal();
            OwnershipTransferRunReceipt? completed =
                current.ReadCurrentTransferRun(request.OperationId);
            // After the stop, the channel must have no runtime, the current receipt must keep the
            // same run id, and any receipt must have a confirmed release.
            if (_active.ContainsKey(request.ChannelId) ||
                completed?.RunId != receipt?.RunId ||
                (completed is not null && completed.Release != TransferRunRelease.Confirmed))
            {
                throw new OutputReleaseUnconfirmedException(
                    new IOException(
                        "The revoked source no longer has an exact idle release scope."));
            }

            IReadOnlyList<PlayoutEngineCheckpoint> checkpoints =
                await _database.ListEngineCheckpointsAsync(linked.Token);
            PlayoutEngineCheckpoint? checkpoint = checkpoints
                .SingleOrDefault(c => c.ChannelId == request.ChannelId);
            // The checkpoint is consumed only when its transfer record matches this operation, the
            // receipt's purpose and the current database generation, and names the receipt's run
            // directly or as a recovery claim's parent. Otherwise it is left in place.
            if (completed is not null &&
                checkpoint?.Transfer is { } transfer &&
                transfer.OperationId == request.OperationId &&
                transfer.Purpose == completed.Purpose &&
                transfer.DatabaseGeneration == completed.DatabaseGeneration &&
                transfer.DatabaseGeneration == await _database.GetCheckpointDatabaseGenerationAsync(linked.Token) &&
                (transfer.RunId == completed.RunId ||
                transfer.RecoveryClaim?.ParentRunId == completed.RunId))
            {
                await _database.TryConsumeEngineCheckpointAsync(
                    checkpoint,
                    linked.Token);
            }
        }
        finally { gate.Release(); }
        }
    }

    /// <summary>
    /// True only when frames were delivered and the state is Standby, Running or Playing; Running
    /// with 0 frames gives false.
    /// </summary>
    internal static bool IsFrameBearingTransferSource(
        ChannelProgramRuntimeState state,
        long frames) =>
        frames > 0 && state is
            ChannelProgramRuntimeState.Standby or
            ChannelProgramRuntimeState.Running or ChannelProgramRuntimeState.Playing;

    /// <summary>
    /// Accepts a transfer command as the current source. A replay of the same operation id returns
    /// the stored command, provided its request and requester match.
    /// </summary>
    internal async Task<AcceptedTransferCommand> AcceptOwnershipTransferCommandAsync(
        OwnershipTransferRequest request,
        string requesterHostId,
        CancellationToken token)
    {
        PlayoutOwnershipTransferProtocol.ValidateRequest(TransferIdentity(request));
        CancellationToken hostToken;
        lock (_disposeGate) { EnsureNotDisposed(); hostToken = _lifetime.Token; }
        using CancellationTokenSource linked =
            CancellationTokenSource.CreateLinkedTokenSource(token, hostToken);
        using IDisposable _ = await _mutations.EnterSharedAsync(linked.Token);
        SemaphoreSlim gate = Gate(request.ChannelId);
        await gate.WaitAsync(linked.Token);
        try
        {
            EnsureNotDisposed();
            DurableOutputReleaseJournal journal = _outputReleaseFailures.RequireOwnershipJournal();
            if (journal.HostId != request.SourceHostId)
                throw new InvalidOperationException("Only the current source accepts this transfer command.");
            AcceptedTransferCommand? replay = journal.ReadTransferCommands()
                .SingleOrDefault(c => c.Request.OperationId == request.OperationId);
            if (replay is not null)
            {
                if (replay.Request != request || replay.RequesterHostId != requesterHostId)
                    throw new InvalidOperationException("The accepted command has a different immutable identity.");
                return replay;
            }
            // No operation id is passed, so the start check here applies to the channel alone.
            _outputReleaseFailures.ThrowIfCannotStart(request.ChannelId, operationId: null);
            RequireBootstrapTransferRelease(journal);
            // The runtime's output release task must still be incomplete, which this code treats
            // as a programme that is still running.
            if (!_active.TryGetValue(request.ChannelId, out ActiveChannelRuntime? active) ||
                active is null ||
                active.OutputRelease.Task.IsCompleted)
            {
                throw new InvalidOperationException("Accepting a transfer requires this source's actual running programme, not an idle registry or saved OnAir flag.");
            }
            ChannelProgramRuntimeSnapshot sourceTelemetry = active.Session.GetSnapshot();
            if (!IsFrameBearingTransferSource(sourceTelemetry.State, sourceTelemetry.FramesDelivered))
                throw new InvalidOperationException("Accepting a transfer requires this source's actual running programme, not an idle registry or saved OnAir flag.");
            // The stored channel state must also be active: Preparing, OnAir or Guarded.
            PlayoutChannel channel = await RequireChannelAsync(request.ChannelId, linked.Token);
            if (channel.State is not (PlayoutChannelState.Preparing or PlayoutChannelState.OnAir or PlayoutChannelState.Guarded))
                throw new InvalidOperationException("A stopping or inactive channel cannot accept a new transfer command.");
            TransferCommandRegistration command = new(
                requesterHostId,
                await _database.GetCheckpointDatabaseGenerationAsync(linked.Token),
                TransferConfigurationFingerprint(channel));
            // Cancellation is checked right before the journal write; nothing after it awaits.
            linked.Token.ThrowIfCancellationRequested();
            return journal.AcceptTransferCommand(request, command);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Registers an incoming target request synchronously under _disposeGate. It is refused while a
    /// shutdown is reserved. The returned start is added to _pendingStarts, so IsIdleForUpdate and
    /// ReserveShutdown count it until it is released through ReleaseStartOperationAsync.
    /// </summary>
    internal PendingChannelStart RegisterIncomingTransferRequest(OwnershipTransferRequest request)
    {
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            if (_shutdownAdmission is not null)
            {
                throw new ChannelRuntimeControlException(
                    ShutdownPendingCode,
                    "The host is preparing to shut down.");
            }
            _outputReleaseFailures.ThrowIfUnconfirmed(request.ChannelId);
            DurableOutputReleaseJournal journal = _outputReleaseFailures.RequireOwnershipJournal();
            // The request is recorded in the journal first, and the result's OperatorStopRequested
            // flag then decides whether the start is cancelled.
            if (journal.RegisterTargetInbound(request).OperatorStopRequested)
            {
                throw new ChannelRuntimeControlException(
                    "channel.start.cancelled",
                    "The operator withdrew this target request.");
            }
            journal.RequireTargetTransferNotStopped(request);
            PendingChannelStart start = new(
                this,
                request.ChannelId,
                _lifetime.Token,
                ReleaseStartOperationAsync);
            // The start is added while _disposeGate is still held, so shutdown reservation, which
            // takes the same lock, includes it.
            _pendingStarts.Add(start);
            return start;
        }
    }
}
