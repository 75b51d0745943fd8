/*
 * Manages the end of each channel runtime's life in the playout host: saving engine checkpoints,
 * recording startup recovery failures, turning exceptions and issues into codes and DTOs, and
 * shutting the supervisor down. Per-channel semaphores from Gate serialise work on one channel,
 * and _disposeGate guards the disposal flags, the pending-start snapshot and the start of the
 * as-run retry loop. As-run rows are queued into per-channel backlogs that a background loop
 * flushes every 250 ms. An ownership transfer start is checked against the transfer journal and
 * committed there, then registered locally, then handed to the ordinary start path with the
 * per-channel gate already released.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;
using Serilog;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    private async Task PersistCheckpointAsync(
        ActiveChannelRuntime active,
        bool cleanShutdown,
        CancellationToken cancellationToken)
    {
        // The checkpoint's second argument is true only when the snapshot state is Running,
        // Playing, Loading, Opening or Primed. Frame counters are clamped so a negative value such
        // as -1 is stored as 0.
        var snapshot = active.Session.GetSnapshot();
        await _database.SaveEngineCheckpointAsync(new PlayoutEngineCheckpoint(
            active.ChannelId,
            snapshot.State is ChannelProgramRuntimeState.Running or ChannelProgramRuntimeState.Playing
                or ChannelProgramRuntimeState.Loading
                or ChannelProgramRuntimeState.Opening
                or ChannelProgramRuntimeState.Primed,
            cleanShutdown,
            active.BroadcastDate.ToString("yyyy-MM-dd"),
            active.ExecutionPlanId,
            snapshot.CurrentActionId,
            snapshot.CurrentEventId,
            Math.Max(0L, snapshot.PlanFrame),
            Math.Max(0L, snapshot.FramesDelivered),
            DateTimeOffset.UtcNow,
            CheckpointTransferFor(active.TransferRun)), cancellationToken);
        // Set only after the save returns, so a failed save leaves the previous checkpoint time in
        // place.
        active.LastCheckpointAt = DateTimeOffset.UtcNow;
    }

    private async Task MarkRecoveryFailedAsync(
        string channelId,
        Exception exception,
        CancellationToken cancellationToken)
    {
        var gate = Gate(channelId);
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A runtime that became active for this channel while waiting on the gate means
            // recovery went ahead, so the channel is not marked failed.
            if (_active.ContainsKey(channelId))
            {
                return;
            }
            // Throws KeyNotFoundException when the channel row no longer exists.
            var channel = await RequireChannelAsync(channelId, cancellationToken);
            await MarkRecoveryFailedLockedAsync(channel, exception, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task MarkRecoveryFailedLockedAsync(
        PlayoutChannel channel,
        Exception exception,
        CancellationToken cancellationToken)
    {
        // The failure code comes from FailureCode, so the same exception type maps to the same
        // stored code.
        var code = FailureCode(exception);
        if (channel.State == PlayoutChannelState.Failed)
        {
            // Already failed with the same code: nothing to save, which keeps repeated recovery
            // attempts from adding duplicate audit rows.
            if (string.Equals(channel.FailureCode, code, StringComparison.Ordinal))
            {
                return;
            }
            // The revision is read before UpdateFailureCode and passed to both the update and the
            // save, and the audit detail records the old and new codes.
            var failedRevision = channel.Revision;
            var previousCode = channel.FailureCode;
            channel.UpdateFailureCode(code, failedRevision);
            await _database.SaveAsync(
                channel,
                failedRevision,
                cancellationToken,
                new OperatorAuditWrite(
                    "playout-host",
                    "channel.runtime.recovery_failed",
                    channel.Id,
                    "host-startup-recovery-failed",
                    "Rejected",
                    JsonSerializer.Serialize(new { previousCode, code })));
            return;
        }
        // States the state machine cannot move to Failed are left unchanged rather than forced.
        if (!PlayoutChannelStateMachine.CanTransition(channel.State, PlayoutChannelState.Failed))
        {
            return;
        }
        await TransitionAsync(
            channel,
            PlayoutChannelState.Failed,
            "playout-host",
            "host-startup-recovery-failed",
            cancellationToken,
            failureCode: code,
            force: true);
    }

    private async Task<PlayoutChannel> RequireChannelAsync(
        string channelId,
        CancellationToken cancellationToken) =>
        await _database.GetAsync(channelId, cancellationToken) ??
        throw new KeyNotFoundException($"Playout channel '{channelId}' no longer exists.");

    /// <summary>
    /// One SemaphoreSlim with a single slot per channel id, created on first use and reused after
    /// that, so every caller for the same channel waits on the same gate.
    /// </summary>
    private SemaphoreSlim Gate(string channelId) =>
        _channelLocks.GetOrAdd(channelId, static _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// DisposeResourcesAsync sets _disposed to 1, so any call after disposal has begun throws
    /// ObjectDisposedException.
    /// </summary>
    private void EnsureNotDisposed() =>
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

    private static RuntimeIssue Block(string code, string detail) => new("Blocking", code, detail);
    private static RuntimeIssue ToRuntimeIssue(PreflightIssue issue) =>
        new(issue.Severity, issue.Code, issue.Detail);

    /// <summary>
    /// Keeps only issues whose severity is exactly "Blocking" (ordinal string equality) and returns
    /// their codes in input order.
    /// </summary>
    private static IReadOnlyList<string> BlockingCodes(IEnumerable<RuntimeIssue> issues) =>
        [.. issues.Where(static item => item.Severity == "Blocking")
            .Select(static item => item.Code)];

    private static RuntimeIssue Warn(string code, string detail) => new("Warning", code, detail);

    private static PlayoutChannelRuntimeIssueDto ToDto(RuntimeIssue issue) =>
        new(issue.Severity, issue.Code, issue.Detail);

    private static PlayoutOutputVariantRuntimeDto ToDto(
        OutputVariantRuntimeSnapshot item,
        IReadOnlyDictionary<string, ActiveEndpointPolicy> policies) =>
        new(
            item.VariantId,
            item.State.ToString(),
            item.ProcessId,
            item.FramesAccepted,
            item.TransportBytesProduced,
            item.ErrorCode,
            item.ErrorDetail,
            item.Endpoints.Select(endpoint => ToDto(endpoint, policies)).ToArray(),
            item.UpdatedAt.ToString("O"),
            item.EncoderFramesPerSecond,
            item.EncoderSpeed);

    /// <summary>
    /// Required is true only when a policy exists for the endpoint id and that endpoint is marked
    /// required, so an endpoint without a policy reports false. Timestamps use the round-trip "O"
    /// format, and nullable times stay null.
    /// </summary>
    private static PlayoutOutputEndpointRuntimeDto ToDto(
        OutputEndpointRuntimeSnapshot item,
        IReadOnlyDictionary<string, ActiveEndpointPolicy> policies) =>
        new(
            item.EndpointId,
            item.State.ToString(),
            policies.TryGetValue(item.EndpointId, out var policy) && policy.Endpoint.IsRequired,
            item.Confidence.ToString(),
            item.ProcessId,
            item.BytesWritten,
            item.DroppedTransportPackets,
            item.ReconnectCount,
            item.LastWriteAt?.ToString("O"),
            item.OutageStartedAt?.ToString("O"),
            item.ErrorCode,
            item.ErrorDetail,
            item.UpdatedAt.ToString("O"));

    /// <summary>
    /// The checks run in order, and the first matching type decides the code. Typed start,
    /// ownership and rollover exceptions carry their own code, and preflight failures are described
    /// by OutputPreflightFailure. The remaining cases fall to the switch, which also matches
    /// derived types, so any FileNotFoundException subtype becomes "channel.media.offline".
    /// </summary>
    internal static string FailureCode(Exception exception)
    {
        if (exception is ChannelRuntimeStartBlockedException blocked)
        {
            return blocked.Code;
        }
        if (exception is ChannelOwnershipBlockedException ownership)
        {
            return ownership.Code;
        }
        if (exception is OutputReleaseUnconfirmedException)
        {
            return "channel.output.stop_unconfirmed";
        }
        if (exception is ChannelRolloverException rollover)
        {
            return rollover.Code;
        }
        if (exception is OutputProgramPreflightException preflight)
        {
            return OutputPreflightFailure.Describe(preflight).Code;
        }
        if (exception is HlsFolderInUseException)
        {
            return "output.hls.folder_in_use";
        }
        if (exception is HlsFolderOwnershipUnverifiedException)
        {
            return "output.hls.owner_unverified";
        }
        if (exception is HlsFolderUnavailableException)
        {
            return "output.hls.folder_unavailable";
        }
        return exception switch
        {
            FileNotFoundException => "channel.media.offline",
            TimeoutException => "channel.engine.timeout",
            _ => "channel.engine.failed"
        };
    }

    /// <summary>
    /// Trim runs first, so a null value throws here instead of reaching BoundAlertDetail.
    /// </summary>
    private static string Sanitize(string value) => BoundAlertDetail(value.Trim());

    /// <summary>Bounds alert detail without splitting surrogate pairs.</summary>
    internal static string? BoundAlertDetail(string? value)
    {
        // Values up to 2000 characters are returned unchanged. Longer values keep a 400-character
        // head, one ellipsis and a tail of 1599 characters, 2000 characters in total.
        const int threshold = 2000;
        const int bound = 2000;
        if (value is null || value.Length <= threshold)
        {
            return value;
        }
        var headLength = 400;
        // Worked example: for a 2500-character value, tailStart = 2500 - (2000 - 400 - 1) = 901.
        // The result keeps characters 0–399, then "…", then 901–2499.
        var tailStart = value.Length - (bound - headLength - 1);
        // If a surrogate pair straddles the head cut at 399/400, the head drops its high half and
        // becomes 399 characters.
        if (char.IsHighSurrogate(value[headLength - 1]) && char.IsLowSurrogate(value[headLength]))
        {
            headLength--;
        }
        // If the tail would begin on a low surrogate whose high half sits just before it, the tail
        // starts one character later, so neither half is emitted.
        if (char.IsLowSurrogate(value[tailStart]) && char.IsHighSurrogate(value[tailStart - 1]))
        {
            tailStart++;
        }
        return string.Concat(value.AsSpan(0, headLength), "…", value.AsSpan(tailStart));
    }

    private static string Required(string value, string parameter)
    {
        // Null, empty and whitespace-only values throw ArgumentException named after the given
        // parameter. The trimmed value is returned.
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameter);
        return value.Trim();
    }

    /// <summary>
    /// Strips control characters and rejects overlong operator comments.
    /// </summary>
    private static string? NormalizeOperatorComment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Every control character is removed, including newlines and tabs, so "a\nb" becomes "ab".
        // The 500-character limit is checked after stripping and trimming.
        var clean = new string(value.Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (clean.Length > 500)
        {
            throw new ArgumentException(
                "Operator comment cannot exceed 500 characters.",
                nameof(value));
        }
        // A value made only of non-whitespace control characters passes the first check but ends
        // up empty here, so it is also returned as null.
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>Releases every in-flight controller session and explicitly stops its output tree.</summary>
    public ValueTask DisposeAsync() =>
        AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, DisposeResourcesAsync);

    private async Task DisposeResourcesAsync()
    {
        PendingChannelStart[] starts;
        string[] failedWithoutActive;
        // The flags are set and the pending-start and unconfirmed-release snapshots are taken
        // under _disposeGate. EnsureHistoryRetry checks _disposed under the same lock, so no retry
        // loop can start once this block has run.
        lock (_disposeGate)
        {
            Volatile.Write(ref _disposed, 1);
            Volatile.Write(ref _shuttingDown, 1);
            starts = [.. _pendingStarts];
            // These are channels whose output release is unconfirmed but which have no active
            // runtime. They get an explicit stop below because no session exists to stop them.
            failedWithoutActive = _outputReleaseFailures.UnconfirmedChannelIds
                .Where(channelId => !_active.ContainsKey(channelId))
                .ToArray();
        }
        foreach (var active in _active.Values.ToArray())
        {
            try
            {
                // Each active runtime is checkpointed with cleanShutdown true before any stop is
                // requested, and CancellationToken.None is used so shutdown cannot cancel the
                // save. A failed save is logged and does not stop the other channels.
                await PersistCheckpointAsync(active, true, CancellationToken.None);
            }
            catch (Exception exception)
            {
                HostLogging.ForChannel(_logger, active.ChannelId).Warning(exception, "Channel checkpoint failed");
            }
        }
        Task[] runs;
        var cleanup = new List<Func<ValueTask>>
        {
            () =>
            {
                foreach (var start in starts)
                {
                    start.RequestStop();
                }
                return ValueTask.CompletedTask;
            },
            () =>
            {
                foreach (var active in _active.Values.ToArray())
                {
                    active.Session.RequestStop();
                }
                return ValueTask.CompletedTask;
            },
            () =>
            {
                // runs is captured when this delegate runs, after the stop requests above, and
                // takes the RunTask of every runtime still in _active at that moment.
                runs = [.. _active.Values.Select(static active => active.RunTask)];
                return ValueTask.CompletedTask;
            }
        };
        // Gives runs an empty value up front, so the final WhenAll awaits nothing if the capture
        // delegate never assigns it.
        runs = [];
        // Each channel id gets one StopRuntimeAsync entry, even if it appears both as a pending
        // start and as an unconfirmed release (ordinal comparison).
        foreach (var channelId in starts.Select(start => start.ChannelId)
                     .Concat(failedWithoutActive)
                     .Distinct(StringComparer.Ordinal))
        {
            cleanup.Add(() => StopRuntimeAsync(
                channelId,
                "Host shutdown",
                CancellationToken.None));
        }
        // After the stops, the cleanup waits for the pending starts to finish and then for the
        // captured run tasks.
        cleanup.Add(() => new ValueTask(Task.WhenAll(starts.Select(static start => start.WaitForCompletionAsync()))));
        cleanup.Add(() => new ValueTask(Task.WhenAll(runs)));
        await AsyncResourceRelease.RunAsync(cleanup);
    }

    /// <summary>
    /// Both steps catch and log every exception, so the shared resources are still disposed when
    /// the pending work fails, and this method does not throw from either step.
    /// </summary>
    private async Task ReleaseSharedLateAsync(Task pendingWork)
    {
        try
        {
            await pendingWork;
        }
        catch (Exception exception)
        {
            _logger.Warning(exception, "Late channel shutdown work failed");
        }
        try
        {
            await DisposeSharedResourcesAsync();
        }
        catch (Exception exception)
        {
            _logger.Warning(exception, "Late shared host resource cleanup failed");
        }
    }

    /// <summary>
    /// Shared disposal goes through OnceAsync with its own _sharedDisposal slot, separate from
    /// _disposal, and disposes the crawl text, field feeds and _lifetime.
    /// </summary>
    private ValueTask DisposeSharedResourcesAsync() =>
        AsyncResourceRelease.OnceAsync(
            _disposeGate,
            ref _sharedDisposal,
            () => AsyncResourceRelease.RunAsync((Func<ValueTask>[])[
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
            ]).AsTask());

    private void EnsureHistoryRetry()
    {
        lock (_disposeGate)
        {
            // The loop is started at most once per supervisor and never after disposal has set
            // _disposed.
            if (_historyRetryStarted || _disposed != 0)
            {
                return;
            }
            _historyRetryStarted = true;
            _historyRetry = Task.Run(RetryHistoryAsync);
        }
    }

    /// <summary>
    /// The backlog is cached on the runtime, but the instance comes from the per-channel
    /// dictionary. A later runtime for the same channel id therefore reuses the backlog and any
    /// rows left in it.
    /// </summary>
    private AsRunBacklog History(ActiveChannelRuntime active) =>
        active.HistoryBacklog ?? (active.HistoryBacklog = _historyBacklogs.GetOrAdd(
            active.ChannelId,
            static id => new AsRunBacklog(id)));

    private Task QueueAsRunAsync(
        ActiveChannelRuntime active,
        PlayoutAsRunEntry row,
        CancellationToken token)
    {
        // Enqueueing is synchronous and the returned task is already complete. The rows are
        // written later, by FlushHistoryAsync or the retry loop.
        History(active).Enqueue(row);
        EnsureHistoryRetry();
        return Task.CompletedTask;
    }

    private Task FlushHistoryAsync(ActiveChannelRuntime active) =>
        History(active).FlushAsync(_database);

    private async Task RetryHistoryAsync()
    {
        try
        {
            while (true)
            {
                // Each cycle waits 250 ms on _lifetime.Token, so cancelling that token ends the
                // loop through the outer catch.
                await Task.Delay(250, _lifetime.Token);
                foreach (var backlog in _historyBacklogs.Values)
                {
                    var state = backlog.Read();
                    // Backlogs with no queued rows and with Dropped equal to Retained are skipped.
                    // That is the same condition TransferFinishedAdvertisingJournal uses to decide
                    // whether a retry is needed.
                    if (state.Backlog == 0 && state.Dropped == state.Retained)
                    {
                        continue;
                    }
                    try
                    {
                        await backlog.FlushAsync(_database, _lifetime.Token);
                    }
                    catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                    {
                        // Cancellation is rethrown only when the lifetime token itself was
                        // cancelled, so it reaches the outer handler and ends the loop quietly.
                        throw;
                    }
                    catch (AsRunBacklogWriteException)
                    {
                        // The backlog keeps its rows for the next retry.
                    }
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// The journal id is derived from the runtime's correlation id, the literal "armed" and the
    /// airing sequence. For example, correlation "c1" with sequence 7 gives "c1|armed|7", so the
    /// same airing of the same run yields the same input.
    /// </summary>
    private static PlayoutAsRunEntry ArmedEntry(
        ActiveChannelRuntime active,
        ArmedAiringRecord airing) => new(
            StableJournalId($"{active.CorrelationId}|armed|{airing.Sequence}"),
            active.ChannelId,
            active.BroadcastDate.ToString("yyyy-MM-dd"),
            active.ExecutionPlanId,
            airing.Action.Id,
            airing.Action.EventId,
            airing.PlannedStartFrame,
            airing.PlannedEndFrame,
            airing.StartedAt,
            airing.EndedAt,
            airing.ActualStartFrame,
            airing.ActualEndFrame,
            airing.Result,
            airing.ErrorCode,
            active.CorrelationId,
            airing.EndedAt,
            airing.ActualEndFrame == airing.ActualStartFrame
                ? null
                : LoudnessNormalisation.GainDb(
                    active.AudioNormalisation,
                    airing.Action.Source.IntegratedLufs,
                    airing.Action.Source.TruePeakDbtp));

    private void TransferFinishedAdvertisingJournal(ActiveChannelRuntime ended)
    {
        // The per-runtime lock and the AdvertisingJournalTransferred flag make this transfer run
        // at most once per ended runtime, even if several shutdown paths call it.
        lock (ended.AdvertisingJournalTransferGate)
        {
            if (ended.AdvertisingJournalTransferred)
            {
                return;
            }

            var backlog = History(ended);
            var airings = ended.Session.ArmedAirings.Read();
            foreach (var airing in airings.Records)
            {
                // Each armed record is queued in the channel backlog before it is acknowledged in
                // the session's journal.
                backlog.Enqueue(ArmedEntry(ended, airing));
                ended.Session.ArmedAirings.Acknowledge(airing.Sequence);
            }
            // Preserve bounded-journal losses occurring after the last success as well.
            backlog.AddKnownLoss(Math.Max(0, airings.Dropped - ended.ReportedArmedJournalLoss));
            // When rows remain unwritten and the journal health has a recorded problem, its detail
            // and start time are copied onto the backlog as a failure.
            if (backlog.Read().Backlog > 0 && ended.JournalHealth.Read() is {} health)
            {
                backlog.NoteFailure(health.Detail, health.Since);
            }
            ended.AdvertisingJournalTransferred = true;
            // The retry loop is started only if rows are queued or the backlog has unreported
            // losses.
            if (backlog.Read().Backlog > 0 || backlog.Read().Dropped > backlog.Read().Retained)
            {
                EnsureHistoryRetry();
            }
        }
    }

    /// <summary>
    /// Registers the ownership attempt and only then uses the ordinary local start boundary.
    /// </summary>
    internal async Task<OwnershipTransferRun> CommitOwnershipTransferAndStartAsync(
        OwnershipTransferRequest request,
        ChannelOwnershipTransfer sourceRelease,
        string actor,
        string commandId,
        CancellationToken token) =>
        await CommitOwnershipTransferAndStartCoreAsync(request, sourceRelease, actor, commandId, token, null);

    private async Task<OwnershipTransferRun> CommitOwnershipTransferAndStartCoreAsync(
        OwnershipTransferRequest request,
        ChannelOwnershipTransfer sourceRelease,
        string actor,
        string commandId,
        CancellationToken token,
        OwnershipTransferPreparation? preparation)
    {
        // The request must pass protocol validation and must be the one the release proof was
        // issued for, before any state is touched.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(sourceRelease);
        PlayoutOwnershipTransferProtocol.ValidateRequest(TransferIdentity(request));
        if (sourceRelease.Request != request)
        {
            throw new InvalidOperationException("The release proof belongs to another transfer.");
        }
        var channelId = Required(request.ChannelId, nameof(request.ChannelId));
        Required(actor, nameof(actor));
        Required(commandId, nameof(commandId));
        // Register the pending start before any journal work.
        var pending = RegisterStartOperation(channelId);
        try
        {
            // Work stops when the caller's token, the host token or this start's stop token is
            // cancelled.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                token,
                pending.HostToken,
                pending.StopToken);
            // The shared mutation lock is taken before the per-channel gate, and both are held
            // through journal checks and the commit.
            using var mutation = await _mutations.EnterSharedAsync(linked.Token);
            var gate = Gate(channelId);
            await gate.WaitAsync(linked.Token);
            OwnershipTransferRun attempt;
            try
            {
                EnsureNotDisposed();
                // Repeating a start with the same operation id is idempotent: the same request
                // with Ownership purpose returns the existing run, and any other payload or
                // purpose throws.
                if (_ownershipTransferRuns.TryGetValue(request.OperationId, out var existing))
                {
                    if (existing.Request != request ||
                        existing.Purpose != PlayoutTransferRunPurpose.Ownership)
                    {
                        throw new InvalidOperationException(
                            "The transfer start has a different immutable payload or purpose.");
                    }
                    return existing;
                }
                var journal = _outputReleaseFailures.RequireOwnershipJournal();
                // This host must be the transfer target, and the proof must show the source in the
                // Released state.
                if (journal.HostId != request.TargetHostId ||
                    sourceRelease.Request != request ||
                    sourceRelease.State != OwnershipTransferState.Released)
                {
                    throw new InvalidOperationException(
                        "A verified source release is required by the transfer target.");
                }
                // A channel with an unconfirmed output release, or one already running here,
                // cannot receive the transfer.
                _outputReleaseFailures.ThrowIfUnconfirmed(channelId);
                if (_active.ContainsKey(channelId))
                {
                    throw new InvalidOperationException("An unrelated runtime already owns this channel.");
                }
                // The journal must still hold this exact request in the Reserved state. A missing,
                // different or already advanced reservation throws.
                var reservation = journal.ReadTransfer(request.OperationId);
                if (reservation?.Request != request || reservation.State !=
                    OwnershipTransferState.Reserved)
                {
                    throw new InvalidOperationException(
                        "The transfer start is unknown or no longer a fresh reservation.");
                }
                var channel = await RequireChannelAsync(channelId, linked.Token);
                if (preparation is not null)
                {
                    await RequireTransferPreparationAsync(request, preparation, linked.Token);
                }
                _transferRecoveryScope?.Require(this, journal.HostId, true);
                await ConfirmPreviousLocalRunBeforeNewRootAsync(channelId, linked.Token);
                var generation = await _database.GetCheckpointDatabaseGenerationAsync(linked.Token);
                // The last cancellation check comes before the journal commit, so a cancel during
                // the awaits above leaves the reservation uncommitted.
                linked.Token.ThrowIfCancellationRequested();
                attempt = new OwnershipTransferRun(
                    this,
                    request,
                    generation,
                    TransferConfigurationFingerprint(channel),
                    PlayoutTransferRunPurpose.Ownership);
                // The transfer is committed in the journal with the run id, database generation
                // and configuration fingerprint before the run is added to the local map. A
                // concurrent add after that point throws.
                journal.CommitTransferAndRegisterRun(
                    request,
                    sourceRelease,
                    attempt.RunId,
                    _ownershipTransferLifetime,
                    attempt.DatabaseGeneration,
                    attempt.ConfigurationFingerprint);
                if (!_ownershipTransferRuns.TryAdd(request.OperationId, attempt))
                {
                    throw new InvalidOperationException("The transfer start was registered concurrently.");
                }
                _transferPreparations.TryRemove(request.OperationId, out _);
            }
            finally
            {
                // The gate is released before StartRegisteredAsync, so the start runs outside this
                // channel lock.
                gate.Release();
            }
            try
            {
                await StartRegisteredAsync(
                    channelId,
                    actor,
                    commandId,
                    linked.Token,
                    null,
                    null,
                    null,
                    pending,
                    attempt,
                    null);
            }
            catch (Exception exception)
            {
                // A failed start completes the run as failed. Only cancellation propagates; other
                // failures are recorded on the run, which is still returned so the caller can
                // inspect it.
                CompleteFailedTransferStart(attempt, exception);
                if (exception is OperationCanceledException)
                {
                    throw;
                }
            }
            return attempt;
        }
        finally
        {
            if (pending is not null)
            {
                // The pending start registration is disposed on every exit path, including
                // idempotent returns and validation failures.
                await pending.DisposeAsync();
            }
        }
    }

    internal async Task<OwnershipTransferRunSnapshot> GetOwnershipTransferRunAsync(
        OwnershipTransferRun attempt,
        CancellationToken token)
    {
        // The run is checked with RequireTransferRun before its stored request and purpose are
        // used for the lookup.
        RequireTransferRun(attempt);
        return await GetOwnershipTransferRunAsync(attempt.Request, token, attempt.Purpose);
    }
}
