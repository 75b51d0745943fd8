/*
 * Supervises the playout channels hosted by this process: it validates, starts, stops and holds
 * them, and it reconciles their stored state when the host starts. Mutating calls pass two layers
 * of admission. First comes the `_mutations` barrier, entered shared or exclusive. Then comes the
 * channel's gate. The host lifetime token is read under `_disposeGate`, and callers link it to
 * their own tokens. A start is first registered as a `PendingChannelStart`, so `StopAsync` can
 * cancel queued starts before it waits for the channel gate. Running channels live in `_active`,
 * and output-release failures are recorded in and checked against the `OutputReleaseFailureFence`.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Serilog;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    private readonly SqlitePlayoutDatabase _database;
    private readonly CrawlTextSourceReader _crawlText = new();
    private readonly GraphicsFieldFeedReader _fieldFeeds = new();
    private readonly SystemFontCatalog _fonts = new();
    private readonly string _ffmpegPath;
    private readonly string _ffprobePath;
    private readonly string _previewDirectory;
    private readonly CuePreviewGenerator _cuePreviews;
    /// <summary>
    /// Ordinal comparison makes channel ids case-sensitive, so ids that differ only in case get
    /// separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _channelLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Channels running in this process, keyed by id. An entry here blocks validation, makes
    /// `StopAsync` stop the session rather than only update stored state, and makes
    /// `BeginQuiescentMutationAsync` refuse.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveChannelRuntime> _active = new(StringComparer.Ordinal);
    /// <summary>
    /// Validation and starts enter through `EnterSharedAsync`. Initial-binding and quiescent
    /// mutations enter through `EnterExclusiveAsync`.
    /// </summary>
    private readonly AsyncMutationBarrier _mutations = new();
    /// <summary>
    /// Being volatile, lock-free readers get the most recently written reference.
    /// </summary>
    private volatile OutputCapabilitySnapshot _capabilities;
    private readonly ConcurrentDictionary<string, RuntimeSnapshotReadCache<ActiveChannelRuntime, PlayoutChannelRuntimeDto>> _lastSnapshots = new(StringComparer.Ordinal);
    /// <summary>
    /// Validation, start, binding and quiescent operations link their tokens to this one, so
    /// cancelling it aborts their queued waits.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards the disposal checks, reads of `_lifetime.Token`, `_pendingStarts` and
    /// `_shutdownAdmission` together. A start therefore cannot register after shutdown admission
    /// has been set.
    /// </summary>
    private readonly object _disposeGate = new();
    /// <summary>
    /// Read and written only under `_disposeGate`, because `HashSet` is not thread-safe.
    /// </summary>
    private readonly HashSet<PendingChannelStart> _pendingStarts = [];
    private readonly OutputReleaseFailureFence _outputReleaseFailures;
    private Task _disposal;
    private Task _sharedDisposal;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, AsRunBacklog> _historyBacklogs = new(StringComparer.Ordinal);
    private Task _historyRetry = Task.CompletedTask;
    private bool _historyRetryStarted;
    private readonly ConcurrentDictionary<string, OwnershipTransferRun> _ownershipTransferRuns = new(StringComparer.Ordinal);
    private readonly string _ownershipTransferLifetime = Guid.NewGuid().ToString("D");
    private readonly TransferRecoveryScope _transferRecoveryScope;
    private readonly Guid _recoveryScope = Guid.NewGuid();
    private readonly ConcurrentDictionary<string, ChannelRecoveryCandidate> _deferredRecoveries = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, OwnershipTransferPreparation> _transferPreparations = new(StringComparer.Ordinal);
    private long _recoveryContextEpoch;
    private int _shuttingDown;
    private int _disposed;
    internal const int StartupDeliveryGraceMilliseconds = 8000;
    /// <summary>
    /// Error code that `RegisterStartOperation` reports once `_shutdownAdmission` is set.
    /// </summary>
    internal const string ShutdownPendingCode = "host.shutdown.pending";
    /// <summary>
    /// Once this is non-null, `RegisterStartOperation` refuses every new start.
    /// </summary>
    private ShutdownAdmission _shutdownAdmission;

    public ChannelRuntimeSupervisor(
        SqlitePlayoutDatabase database,
        string ffmpegPath,
        string ffprobePath,
        string previewDirectory,
        OutputCapabilitySnapshot capabilities,
        ILogger logger,
        OutputReleaseFailureFence outputReleaseFailures = null,
        TransferRecoveryScope transferRecoveryScope = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // When no fence is supplied, one built with two null arguments is used, so later calls on
        // `_outputReleaseFailures` never meet a null field.
        _outputReleaseFailures = outputReleaseFailures ?? new(null, null);
        _transferRecoveryScope = transferRecoveryScope;
        transferRecoveryScope?.Attach(this);
        _database = database ?? throw new ArgumentNullException(nameof(database));
        // `GetFullPath` resolves relative paths against the current directory at construction,
        // fixing the tool and preview locations for the supervisor's lifetime.
        _ffmpegPath = Path.GetFullPath(ffmpegPath);
        _ffprobePath = Path.GetFullPath(ffprobePath);
        _previewDirectory = Path.GetFullPath(previewDirectory);
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        _cuePreviews = new CuePreviewGenerator(_ffmpegPath, _previewDirectory);
    }

    /// <summary>
    /// Reads the host token under `_disposeGate` and links it to the caller token. It then holds a
    /// shared barrier admission for the whole validation; the `using` releases it on return or
    /// throw.
    /// </summary>
    public async Task<ValidatePlayoutChannelResponse> ValidateAsync(
        string channelId,
        string actor,
        string commandId,
        CancellationToken cancellationToken,
        ChannelStartOptions options = null)
    {
        CancellationToken hostToken;
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            hostToken = _lifetime.Token;
        }
        using var queuedOperation = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken, hostToken);
        using var admission = await _mutations.EnterSharedAsync(queuedOperation.Token);
        return await ValidateCoreAsync(
            channelId, actor, commandId, queuedOperation.Token, options);
    }

    /// <summary>
    /// Under the channel gate, refuses a disposed host, blocked outputs and a running channel, then
    /// runs validation. It returns whether a start context was produced, the issues as DTOs, and a
    /// fresh snapshot.
    /// </summary>
    private async Task<ValidatePlayoutChannelResponse> ValidateCoreAsync(
        string channelId,
        string actor,
        string commandId,
        CancellationToken cancellationToken,
        ChannelStartOptions options = null)
    {
        var id = Required(channelId, nameof(channelId));
        var gate = Gate(id);
        await gate.WaitAsync(cancellationToken);
        try
        {
            EnsureNotDisposed();
            // The fence is consulted for this channel before any validation work is done.
            _outputReleaseFailures.ThrowIfCannotStart(id);
            if (_active.ContainsKey(id))
                throw new InvalidOperationException("A running channel cannot be validated again.");

            var validation = await ValidateLockedAsync(id, actor, commandId, cancellationToken, options ?? ChannelStartOptions.Default);
            var issues = validation.Issues
                .Select(ToDto)
                .ToArray();
            var snapshot = await SnapshotLockedAsync(id, cancellationToken);
            // Validity depends on whether a start context came back, not on whether the issue list
            // is empty.
            return new(validation.Context is not null, issues, snapshot);
        }
        finally { gate.Release(); }
    }

    public Task<PlayoutChannelRuntimeDto> StartAsync(
        string channelId,
        string actor,
        string commandId,
        CancellationToken cancellationToken,
        PlayoutEngineCheckpoint recoveryCheckpoint = null,
        ChannelStartOptions options = null) => StartCoreAsync(
            channelId, actor, commandId, cancellationToken, recoveryCheckpoint, options);

    /// <summary>
    /// Registers a start as pending so stop and shutdown can find it. Registration is refused after
    /// disposal or once shutdown admission exists. The release callback handed to the entry removes
    /// it from `_pendingStarts` again.
    /// </summary>
    internal PendingChannelStart RegisterStartOperation(string channelId)
    {
        var id = Required(channelId, nameof(channelId));
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            if (_shutdownAdmission is not null)
                throw new ChannelRuntimeControlException(
                    ShutdownPendingCode, "The host is preparing to shut down; new channel starts are refused.");
            var pending = new PendingChannelStart(
                this, id, _lifetime.Token, ReleaseStartOperationAsync);
            _pendingStarts.Add(pending);
            return pending;
        }
    }

    private ValueTask ReleaseStartOperationAsync(PendingChannelStart pending)
    {
        // `HashSet.Remove` returns false for an absent entry, so a repeated release does no harm.
        lock (_disposeGate) _pendingStarts.Remove(pending);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Snapshots the channel's pending starts under `_disposeGate`, revokes any pending source
    /// resume, then asks each start to stop and waits for all of them. The token bounds only this
    /// wait; it does not withdraw the stop requests.
    /// </summary>
    internal async Task RequestStopPreparationsAsync(string channelId, CancellationToken token)
    {
        var id = Required(channelId, nameof(channelId));
        token.ThrowIfCancellationRequested();
        PendingChannelStart[] starts;
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            starts = _pendingStarts
                .Where(start => start.ChannelId == id)
                .ToArray();
        }
        // Never await a queued Start while holding the per-channel mutation gate.
        RevokeOperatorSourceResume(id);
        await Task.WhenAll(
                starts.Select(start => start.RequestStopAsync()))
            .WaitAsync(token);
    }

    /// <summary>
    /// Returns false instead of throwing, so callers can carry on, and the failure is recorded
    /// against the channel. When the fence has no ownership journal, nothing is revoked and true is
    /// returned.
    /// </summary>
    private bool RevokeOperatorSourceResume(string id)
    {
        try
        {
            _outputReleaseFailures.OwnershipJournalOrNull?.RevokePendingTransferSourceResume(id);
            return true;
        }
        catch (Exception failure)
        {
            _outputReleaseFailures.Record(id, failure);
            return false;
        }
    }

    /// <summary>
    /// Runs a start that the caller registered earlier. The owner check keeps an entry made by
    /// another supervisor out of this one's gates and sets. Disposing the entry stays with the
    /// caller.
    /// </summary>
    internal Task<PlayoutChannelRuntimeDto> StartSubmittedAsync(
        PendingChannelStart pending, string actor, string commandId,
        CancellationToken token, ChannelStartOptions options)
    {
        if (!ReferenceEquals(pending.Owner, this))
            throw new ArgumentException("Start belongs to another supervisor.");
        return StartCoreAsync(pending.ChannelId, actor, commandId, token, options: options, submitted: pending);
    }

    /// <summary>
    /// Links three tokens: the caller's, the host lifetime and the pending entry's stop token, so
    /// any of the three can cancel. A supplied `QuiescentMutation` permit provides the admission in
    /// place of a new shared barrier entry.
    /// </summary>
    private async Task<PlayoutChannelRuntimeDto> StartCoreAsync(
        string channelId,
        string actor,
        string commandId,
        CancellationToken cancellationToken,
        PlayoutEngineCheckpoint recoveryCheckpoint = null,
        ChannelStartOptions options = null,
        QuiescentMutation permit = null,
        ChannelRecoveryCandidate recoveryCandidate = null,
        PendingChannelStart submitted = null)
    {
        var id = Required(channelId, nameof(channelId));
        // A start the caller did not register is registered here and disposed in the finally
        // block.
        var pending = submitted ?? RegisterStartOperation(id);
        try
        {
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, pending.HostToken, pending.StopToken);
            using var admission = permit is null
                ? await _mutations.EnterSharedAsync(operation.Token)
                : permit.Use(this);
            // A registration exists only when the checkpoint carries a transfer.
            // `StartRegisteredAsync` may fill its `Attempt`.
            TransferRunRecoveryRegistration recoveryRegistration =
                recoveryCheckpoint?.Transfer is null ? null : new();
            try
            {
                return await StartRegisteredAsync(
                    id, actor, commandId, operation.Token, recoveryCheckpoint,
                    options, recoveryCandidate, pending, recoveryRegistration: recoveryRegistration);
            }
            catch (Exception ex) when (recoveryRegistration?.Attempt is { } failedAttempt)
            {
                // Runs only once a transfer attempt was recorded. The attempt is completed as
                // failed and its recovery claim retired. If retiring fails, the cleanup error is
                // recorded in the fence and thrown together with the original one.
                CompleteFailedTransferStart(failedAttempt, ex);
                try { await RetireFailedRecoveryClaimAsync(recoveryRegistration); }
                catch (Exception cleanup)
                {
                    _outputReleaseFailures.Record(id, cleanup);
                    throw new AggregateException(ex, cleanup);
                }
                // A bare `throw` keeps the original exception and stack trace.
                throw;
            }
        }
        catch (OperationCanceledException) when (pending.IsStopRequested &&
            !cancellationToken.IsCancellationRequested && !pending.HostToken.IsCancellationRequested)
        {
            // This catch applies only when the cancellation came from the pending entry's stop
            // request, not from the caller or the host. A recovery start then reports superseded,
            // and any other start reports it was cancelled by Stop. Caller or host cancellation
            // propagates unchanged.
            if (recoveryCheckpoint is not null)
                throw SupersededRecovery();
            throw new ChannelRuntimeControlException(
                "channel.start.cancelled", "Channel start was cancelled by Stop.");
        }
        finally
        {
            if (submitted is null) await pending.DisposeAsync();
        }
    }

    /// <summary>
    /// Runs the supplied synchronous mutation while holding the exclusive barrier first and then
    /// the channel gate. Before that it checks that outputs are confirmed released and that the
    /// channel exists. With `allowCurrentAir` false, a channel running in this process refuses the
    /// binding.
    /// </summary>
    internal async Task<T> MutateInitialBindingAsync<T>(
        string channelId, bool allowCurrentAir,
        Func<T> mutation, CancellationToken token)
    {
        var id = Required(channelId, nameof(channelId));
        CancellationToken hostToken;
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            hostToken = _lifetime.Token;
        }
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(token, hostToken);
        using var admission = await _mutations.EnterExclusiveAsync(operation.Token);
        var gate = Gate(id);
        await gate.WaitAsync(operation.Token);
        try
        {
            EnsureNotDisposed();
            _outputReleaseFailures.ThrowIfUnconfirmed(id);
            if (!allowCurrentAir && _active.ContainsKey(id))
                throw new ChannelRuntimeControlException(
                    "channel.ownership.binding_target_active",
                    "The other server is still using this channel's outputs. Stop it before binding.");
            await RequireChannelAsync(id, operation.Token);
            // Checked again after the database read, so a cancellation that arrives during it
            // stops the mutation, which itself takes no token.
            operation.Token.ThrowIfCancellationRequested();
            return mutation();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns a permit that owns the exclusive admission, but only when no channel is running. On
    /// any failure before the return, the admission is disposed here instead. `StartCoreAsync`
    /// accepts such a permit as its admission.
    /// </summary>
    internal async Task<QuiescentMutation> BeginQuiescentMutationAsync(CancellationToken token)
    {
        CancellationToken hostToken;
        lock (_disposeGate)
        {
            EnsureNotDisposed();
            hostToken = _lifetime.Token;
        }
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(token, hostToken);
        var admission = await _mutations.EnterExclusiveAsync(operation.Token);
        try
        {
            lock (_disposeGate)
            {
                EnsureNotDisposed();
                // The emptiness of `_active` is checked under `_disposeGate`, together with the
                // disposal check.
                if (!_active.IsEmpty)
                    throw new ChannelRuntimeControlException(
                        "restore.channel_on_air",
                        "Stop all local channels and wait for their outputs before preparing a restore.");
            }
            return new QuiescentMutation(this, admission);
        }
        catch
        {
            admission.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reconciles stored channels when the host starts. Running becomes Stopped, and every state
    /// other than Stopped and Interrupted becomes Interrupted. Each channel is reread after its
    /// transition. A checkpoint admitted by the auto-start policy then becomes a recovery attempt.
    /// A checkpoint that is not admitted, or whose channel is no longer listed, is deleted.
    /// </summary>
    public async Task RecoverPersistedChannelsAsync(CancellationToken cancellationToken)
    {
        EnsureNotDisposed();
        // `ToDictionary` throws `ArgumentException` if two checkpoints share a channel id.
        var checkpoints = (await _database.ListEngineCheckpointsAsync(cancellationToken))
            .ToDictionary(item => item.ChannelId, StringComparer.Ordinal);
        var channels = await _database.ListAsync(cancellationToken);
        foreach (var listed in channels)
        {
            cancellationToken.ThrowIfCancellationRequested();
            checkpoints.TryGetValue(listed.Id, out var checkpoint);
            var channel = listed;

            if (channel.State == PlayoutChannelState.Running)
            {
                await TransitionAsync(
                    channel, PlayoutChannelState.Stopped, "playout-host", "host-startup-reconcile", cancellationToken);
                // Reread so that `channel.Revision`, which is passed to
                // `CaptureRecoveryCandidateAsync` below, reflects the transition just written.
                channel = await RequireChannelAsync(channel.Id, cancellationToken);
            }
            else if (channel.State is not PlayoutChannelState.Stopped and not PlayoutChannelState.Interrupted)
            {
                await TransitionAsync(
                    channel, PlayoutChannelState.Interrupted, "playout-host", "host-startup-reconcile",
                    cancellationToken, "channel.host.interrupted");
                channel = await RequireChannelAsync(channel.Id, cancellationToken);
            }

            if (checkpoint is not null && PlayoutRecoveryDecision.ShouldAutoStart(
                    channel.Configuration.AutoStartPolicy, checkpoint.WasOnAir, checkpoint.CleanShutdown))
            {
                ChannelRecoveryCandidate candidate = null;
                // Failures are sorted by kind. A superseded recovery is only logged. A pending
                // ownership is deferred if a candidate was captured. Other errors mark the
                // recovery failed. Cancellation propagates and ends the loop.
                try
                {
                    candidate = await CaptureRecoveryCandidateAsync(checkpoint, cancellationToken, channel.Revision);
                    // A null candidate skips the start, and the checkpoint is not deleted in this
                    // branch.
                    if (candidate is not null)
                        await RunStartupRecoveryAsync(candidate, cancellationToken);
                }
                catch (ChannelRuntimeControlException exception)
                    when (exception.Code == "channel.recovery.superseded")
                {
                    _logger.Information("Saved channel recovery intention was superseded; automatic start was not admitted");
                }
                catch (ChannelOwnershipBlockedException exception)
                    when (exception.Code == "channel.ownership.pending" && candidate is not null)
                {
                    await DeferPendingRecoveryAsync(candidate, exception, cancellationToken);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    await MarkRecoveryFailedAsync(channel.Id, exception, cancellationToken);
                }
            }
            else if (checkpoint is not null)
            {
                await _database.DeleteEngineCheckpointAsync(channel.Id, cancellationToken);
            }
        }

        // Runs after the loop and removes checkpoints whose channel no longer appears in the
        // listed channels.
        foreach (var stale in checkpoints.Values)
        {
            if (channels.All(channel => channel.Id != stale.ChannelId))
            {
                await _database.DeleteEngineCheckpointAsync(stale.ChannelId, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Revokes source resume and cancels queued starts before taking the channel gate, then revokes
    /// again under the gate. If either revocation fails, `resumeRevocationFailed` is set. That flag
    /// skips the fence's unconfirmed check so the stop can still go ahead.
    /// </summary>
    public async Task<PlayoutChannelRuntimeDto> StopAsync(
        string channelId,
        string actor,
        string commandId,
        CancellationToken cancellationToken)
    {
        var id = Required(channelId, nameof(channelId));
        var resumeRevocationFailed = false;
        RevokeResume();
        await RequestStopPreparationsAsync(id, cancellationToken);
        var gate = Gate(id);
        await gate.WaitAsync(cancellationToken);
        try
        {
            EnsureNotDisposed();
            RevokeResume();

            // A running channel is moved to Stopping if it is not there already, and its session
            // is asked to stop. The snapshot returns without waiting for outputs;
            // `WaitForOutputsStoppedAsync` does that.
            if (_active.TryGetValue(id, out var runtime))
            {
                var stateFailure = (Exception)null;
                try
                {
                    // Errors in this preparatory stop leg must not prevent the
                    // session stop requested below.
                    if (!resumeRevocationFailed)
                        _outputReleaseFailures.ThrowIfUnconfirmed(id);
                    var channel = await RequireChannelAsync(id, cancellationToken);
                    if (channel.State != PlayoutChannelState.Stopping)
                    {
                        await TransitionAsync(channel, PlayoutChannelState.Stopping, actor, commandId, cancellationToken);
                    }
                }
                catch (Exception failure)
                {
                    stateFailure = failure;
                    _outputReleaseFailures.Record(id, failure);
                }
                try
                {
                    // `RequestStop` runs even if the state step failed. A failure here is combined
                    // with any earlier one, recorded, and thrown as an unconfirmed release.
                    runtime.Session.RequestStop();
                }
                catch (Exception terminalObservationFailure)
                {
                    var unconfirmed = stateFailure is null
                        ? terminalObservationFailure
                        : new AggregateException(
                            stateFailure, terminalObservationFailure);
                    _outputReleaseFailures.Record(id, unconfirmed);
                    throw new OutputReleaseUnconfirmedException(unconfirmed);
                }
                // A state failure on its own is still reported, after the stop request has gone
                // through.
                if (stateFailure is not null)
                    throw new OutputReleaseUnconfirmedException(stateFailure);
                return await SnapshotLockedAsync(id, cancellationToken);
            }

            if (!resumeRevocationFailed)
                _outputReleaseFailures.ThrowIfUnconfirmed(id);
            var storedChannel = await RequireChannelAsync(id, cancellationToken);
            // For a channel not running here, the checkpoint is deleted first, so
            // `RecoverPersistedChannelsAsync` will find no checkpoint to auto-start it from.
            await _database.DeleteEngineCheckpointAsync(id, cancellationToken);
            // Any other state, Stopped and Stopping included, is left as stored.
            switch (storedChannel.State)
            {
                case PlayoutChannelState.Ready or PlayoutChannelState.Running:
                    await TransitionAsync(storedChannel, PlayoutChannelState.Stopped, actor, commandId, cancellationToken);
                    break;
                // These states must pass through Stopping before Stopped; a direct jump is
                // presumably not an allowed transition.
                // Interrupted is stored as Failed, so an interrupted channel takes this way too.
                case PlayoutChannelState.Starting or PlayoutChannelState.Holding or PlayoutChannelState.Faulted:
                    await TransitionAsync(storedChannel, PlayoutChannelState.Stopping, actor, commandId, cancellationToken);
                    await TransitionAsync(storedChannel, PlayoutChannelState.Stopped, actor, commandId, cancellationToken);
                    break;
            }
            return await SnapshotLockedAsync(id, cancellationToken);
        }
        finally { gate.Release(); }

        // Revocation errors are recorded rather than thrown, so this only sets the flag read in
        // both fence checks above.
        void RevokeResume()
        {
            if (!RevokeOperatorSourceResume(id))
                resumeRevocationFailed = true;
        }
    }

    /// <summary>
    /// Reads the running channel's output-release task under the gate. It waits for that task
    /// without the gate, so Stop and the session can progress, then retakes the gate to confirm the
    /// channel was not restarted. A channel that is not running returns a snapshot at once.
    /// </summary>
    public async Task<PlayoutChannelRuntimeDto> WaitForOutputsStoppedAsync(
        string channelId, CancellationToken cancellationToken)
    {
        var id = Required(channelId, nameof(channelId));
        var gate = Gate(id);
        await gate.WaitAsync(cancellationToken);
        Task<Exception> completed;
        Exception failed;
        try
        {
            EnsureNotDisposed();
            _outputReleaseFailures.ThrowIfUnconfirmed(id);
            if (!_active.TryGetValue(id, out var runtime))
                return await SnapshotLockedAsync(id, cancellationToken);
            completed = runtime.OutputRelease.Task;
        }
        finally { gate.Release(); }

        // A non-null `Exception` result means the release failed. If the task has not completed
        // after 30 seconds, `WaitAsync` throws `TimeoutException`.
        failed = await completed.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
        if (failed is not null)
            throw new OutputReleaseUnconfirmedException(failed);
        await gate.WaitAsync(cancellationToken);
        try
        {
            EnsureNotDisposed();
            _outputReleaseFailures.ThrowIfUnconfirmed(id);
            // A new runtime under the same id means the release just observed belonged to the
            // previous session.
            if (_active.ContainsKey(id))
                throw new InvalidOperationException(
                    "The channel was started again while its shutdown was being confirmed.");
            return await SnapshotLockedAsync(id, cancellationToken);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Hold goes through the shared operator-control path, with no comment attached.
    /// </summary>
    public Task<PlayoutChannelRuntimeDto> HoldAsync(string channelId, string actor, string commandId, CancellationToken cancellationToken) =>
        ApplyOperatorControlAsync(
            channelId, actor, commandId, RuntimeOperatorControl.Hold, comment: null, cancellationToken: cancellationToken);
}
