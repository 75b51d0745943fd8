/*
 * Keeps one in-memory ChannelRuntime per channel id and maps each host command onto it, returning
 * a ChannelActionResult or ManagedChannel for the caller. Start and restart first stage a start
 * context from the database outside the lock, since preparation needs exactly one configured
 * channel. Under the semaphore they then reuse or rebuild the runtime with resolver callbacks,
 * start it, and publish any programme-action failure the callbacks captured. Stop, source
 * switching, target moves, rule evaluation and override, and problem resolution also take the
 * semaphore, look the channel up, and delegate to its runtime. Status reads skip the lock, and
 * disposal takes it one last time to dispose every runtime.
 */
using System.Net.Http;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Inputs;
using LantaNix.Playout.Infrastructure.Outputs;
using ProgrammeSignallingGraph = LantaNix.Playout.Infrastructure.Programmes.ProgrammeSignallingGraph;
using OutputSecretDiagnosticCodes = LantaNix.Playout.Infrastructure.Outputs.OutputSecretDiagnosticCodes;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Host;

/// <summary>
/// Status view returned by StatusAsync, which fills it positionally when no runtime exists yet. In
/// that default view the twenty-first argument sets ProgrammeCondition to the Clear wire value,
/// while SourceRole and Programme stay null and PreviewOutputsActive keeps its false default.
/// </summary>
internal sealed record ManagedChannel(
    string Id,
    string Name,
    string State,
    bool RuntimeRequested,
    string? Acceleration,
    string? RuntimeVersion,
    string? PlatformName,
    string? Architecture,
    string? ProcessId,
    string? LastFailure,
    DateOnly? BroadcastDate,
    string? RundownVersionId,
    string? RundownFingerprint,
    string? PlanFingerprint,
    string? ConfigurationFingerprint,
    long? StartingPlanFrame,
    string? PlanState,
    string? ScheduleSourceStatus,
    string? CurrentSource,
    string? CurrentRequestedSource,
    string? ProgrammeCondition = null,
    string? SourceRole = null,
    ProgrammeSourceFacts? Programme = null,
    bool PreviewOutputsActive = false);

/// <summary>
/// Outcome of a channel command. In the shown paths Code is null exactly when Success is true.
/// Transport is filled only by start and restart, from the output classifications the runtime
/// recorded during that start.
/// </summary>
internal sealed record ChannelActionResult(bool Success, string? Stage, string? Detail, string? Code, TransportType? Transport = null);

/// <summary>
/// A reason preparation cannot go ahead. When no start context can be built, PrepareStartAsync
/// returns a single generic blocker whose target list is empty.
/// </summary>
internal sealed record ChannelStartBlocker(string Code, string Message, IReadOnlyList<string> TargetIds);

/// <summary>One host-side programme/action failure notification the scheduler should emit.</summary>
internal readonly record struct ProgrammeIssueNotice(string? PlayoutEventId, string Message);

/// <summary>
/// The supervisor uses ResolveMediaAsync for scheduled media and for the selected slate, and
/// ResolveInputAsync for streaming inputs. A null result is treated as unavailable; for the slate
/// it becomes the slate_offline result. A ProgrammeUnavailableException thrown from inside the
/// runtime callbacks is turned into a published notice instead of propagating.
/// </summary>
internal interface IChannelAssetResolver
{
    /// <summary>Returns the durable file for one immutable, healthy asset profile.</summary>
    /// <remarks>
    /// This resolver is provider neutral. It must not scan media libraries, run metadata extraction for a
    /// whole collection, or alter schedule ordering. Callers already have a concrete selected input.
    /// </remarks>
    Task<ResolvedMediaSource?> ResolveMediaAsync(ScheduleSourceReference request, ChannelFormat format, CancellationToken cancellationToken);

    /// <summary>Returns the durable URI for one scheduled streaming-input action.</summary>
    Task<ResolvedMediaSource?> ResolveInputAsync(ScheduleSourceReference request, CancellationToken cancellationToken);
}

/// <summary>
/// Owns the set of persistent broadcast channels and dispatches their lifecycle on background task.
///
/// The Tauri command plane must remain responsive, so every method here returns once the
/// state machine has been transitioned and the actual transition is queued.
/// </summary>
internal sealed partial class ChannelRuntimeSupervisor(
    ISecurePlayoutDatabase database,
    IChannelProcessManager processManager,
    IPlayoutEngineContract contract,
    IOutputCapabilityDiscovery capabilityDiscovery,
    IChannelAssetResolver assetResolver,
    IManualQueueStore? manualQueueAccess = null,
    IBroadcastPlanner? broadcastPlanner = null) : IAsyncDisposable
{
    private readonly ISecurePlayoutDatabase _database = database;
    /// <summary>
    /// Discover runs once, when the supervisor is constructed, so this instance keeps that single
    /// capability snapshot for its whole lifetime.
    /// </summary>
    private readonly OutputCapabilitySnapshot _capabilities = capabilityDiscovery.Discover();
    /// <summary>
    /// When no planner is injected, a default BroadcastPlanner is created here.
    /// </summary>
    private readonly IBroadcastPlanner _planner = broadcastPlanner ?? new BroadcastPlanner();
    /// <summary>
    /// Runtimes keyed by channel id with ordinal comparison. Every mutating command reads and
    /// writes this map under _gate; StatusAsync and EnsureSingleton read it without taking the
    /// gate.
    /// </summary>
    private readonly Dictionary<string, ChannelRuntime> _channels = new(StringComparer.Ordinal);
    /// <summary>
    /// A single-entry semaphore that serialises commands, so two operations never act on the same
    /// runtime at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set to true under the gate at the start of DisposeAsync.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Read-only preview that never takes the gate. A null context collapses every cause (no
    /// channel, several channels, or a failed staging) into the one channel.preflight_blocked
    /// blocker.
    /// </summary>
    public async Task<ChannelPreparationView> PrepareStartAsync(
        ChannelStartRequest? request,
        CancellationToken cancellationToken)
    {
        var context = await PrepareStartContextAsync(request, cancellationToken).ConfigureAwait(false);
        return context is null
            ? new ChannelPreparationView(false, [new ChannelStartBlocker("channel.preflight_blocked", "Resolve the preflight blockers before preparing playout.", [])])
            : PreparationView(context);
    }

    /// <summary>
    /// Preparation works only when the database lists exactly one channel. With zero or two
    /// channels it returns null, which callers report as blocked or preparation_changed. The single
    /// channel is passed to the full overload with an empty third argument.
    /// </summary>
    internal async Task<ChannelStartContext?> PrepareStartContextAsync(
        ChannelStartRequest? request,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<PlayoutChannel> channels = await _database.ListChannelsAsync(cancellationToken).ConfigureAwait(false);
        if (channels.Count != 1)
            return null;
        return await PrepareStartContextAsync(channels[0], request, [], cancellationToken).ConfigureAwait(false);
    }

    public async Task<ChannelActionResult> StartAsync(
        ChannelStartRequest? request,
        CancellationToken cancellationToken)
    {
        // Staging runs before the gate is taken, so the database reads it does are not serialised
        // with other commands. The channel is then looked up again under the gate, and a missing
        // channel gives the same preparation_changed result.
        ChannelStartContext? staged = await PrepareStartContextAsync(request, cancellationToken).ConfigureAwait(false);
        if (staged is null)
            return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PlayoutChannel? channel = await _database.FindChannelAsync(request?.ChannelId, cancellationToken).ConfigureAwait(false);
            if (channel is null)
                return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");

            // The resolver lambdas below capture this local. If several programme actions fail
            // during this start, each overwrites the notice, so only the last one is published
            // once the runtime start returns.
            ProgrammeIssueNotice? programmeIssueNotice = null;
            ChannelRuntimeSnapshot startedSnapshot;
            IReadOnlyList<OutputRuntimeClassification> startedClassifications;
            // The scope is disposed as soon as the runtime start returns, before the notice is
            // published and before the result is built.
            using (IDisposable interactiveTraffic = InteractiveEngineTrafficScope.Enter())
            {
                // A runtime is keyed by channel id. StopAsync and MoveTargetAsync can also create
                // it, and then it has no resolvers or staged credentials, so it is replaced here.
                if (!_channels.TryGetValue(channel.Id, out ChannelRuntime runtime) || runtime.MediaResolver is null)
                {
                    // The old runtime is disposed before its map entry is overwritten, so there
                    // are never two live runtimes for one channel id.
                    if (runtime is not null) await runtime.DisposeAsync().ConfigureAwait(false);
                    runtime = new ChannelRuntime(
                        channel,
                        processManager,
                        contract,
                        _database,
                        eventTitles: staged.EventTitles,
                        advertising: staged.Advertising,
                        securePassphrases: staged.ResolvedLiveInputPassphrases,
                        liveInputAuthentication: staged.ResolvedLiveInputAuthentication,
                        liveInputTrust: staged.ResolvedLiveInputTrust,
                        ownershipIdentity: staged.PublishedProgramme.EvidenceFingerprint,
                        manualQueues: manualQueueAccess);
                    // Only ProgrammeUnavailableException is absorbed here: it becomes a null
                    // source plus a notice tagged with the playout event id, for example
                    // "Programme action failed: <message>". Any other exception from the asset
                    // resolver propagates into the runtime.
                    runtime.MediaResolver = async (request, format, token) =>
                    {
                        try
                        {
                            return await assetResolver.ResolveMediaAsync(request.Source, format, token).ConfigureAwait(false);
                        }
                        catch (ProgrammeUnavailableException exception)
                        {
                            programmeIssueNotice = new ProgrammeIssueNotice(request.PlayoutEventId, $"Programme action failed: {exception.Message}");
                            return null;
                        }
                    };
                    // The runtime's token is discarded and CancellationToken.None is passed, so
                    // cancelling the command does not cancel input resolution. Failures are
                    // handled the same way as in the media resolver.
                    runtime.InputResolver = async (request, _) =>
                    {
                        try
                        {
                            return await assetResolver.ResolveInputAsync(request.Source, CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (ProgrammeUnavailableException exception)
                        {
                            programmeIssueNotice = new ProgrammeIssueNotice(request.PlayoutEventId, $"Programme action failed: {exception.Message}");
                            return null;
                        }
                    };
                    // The runtime is stored only after both resolvers are assigned. A later start
                    // therefore sees a non-null MediaResolver and reuses this runtime rather than
                    // rebuilding it.
                    _channels[channel.Id] = runtime;
                }

                startedSnapshot = await runtime.StartAsync(staged, cancellationToken).ConfigureAwait(false);
                startedClassifications = runtime.LastOutputRuntimeClassifications;
            }
            // If Program.ActionEvents is null, the captured notice is dropped without being
            // published.
            if (programmeIssueNotice is { } issue)
            {
                ActionEventsController? events = Program.ActionEvents;
                if (events is not null) await events.PublishAsync(issue.PlayoutEventId, IdleFill.ProgrammeActionFailedProblem, issue.Message).ConfigureAwait(false);
            }
            // A readiness whose ClassifiedAt is DateTime.MinValue counts as never classified and
            // becomes null. Otherwise PrimaryCode is preferred and Code is the fallback, so a
            // readiness with PrimaryCode null and Code ReadyClear yields ReadyClear.
            ProgrammeDiagnosticCode? readiness = startedSnapshot.CurrentReadiness?.ClassifiedAt == DateTime.MinValue
                ? null : startedSnapshot.CurrentReadiness?.PrimaryCode ?? startedSnapshot.CurrentReadiness?.Code;
            // Ready requires all four conditions: the Running state, preview outputs not lost, a
            // classified ReadyClear readiness, and a programme condition of "Clear" or null. An
            // unclassified readiness is never ready, even when the channel is Running.
            bool ready = startedSnapshot.State == ChannelTransitionState.Running.ToString() &&
                !startedSnapshot.PreviewOutputsLost &&
                readiness == ProgrammeDiagnosticCode.ReadyClear &&
                startedSnapshot.ProgrammeCondition is "Clear" or null;
            string stage = ready ? "Running" : "Blocked";
            // Failure detail precedence is a non-clear readiness wire value, then
            // preview_outputs_lost, then the programme condition, then live_start_failed. For
            // example, Running with ReadyClear and condition "Degraded" gives detail "Degraded".
            // With readiness null, preview intact and condition null, the detail is
            // live_start_failed.
            string detail = ready
                ? "ready_clear"
                : readiness is not ProgrammeDiagnosticCode.ReadyClear and not null
                    ? readiness.Value.WireValue()
                    : startedSnapshot.PreviewOutputsLost
                        ? "preview_outputs_lost"
                        : startedSnapshot.ProgrammeCondition ?? "live_start_failed";
            return new ChannelActionResult(
                ready,
                stage,
                detail,
                ready ? null : "channel.live_start_failed",
                SelectClassifiedOutputTransport(startedClassifications));
        }
        finally
        {
            // Releasing in finally frees the gate on every early return and on any exception
            // thrown by staging lookups or the runtime.
            _gate.Release();
        }
    }

    /// <summary>
    /// Stop works even when the channel was never started. In that case it builds a bare runtime
    /// with no resolvers or staged credentials from the single configured channel and stores it
    /// under the request's channel id. A later StartAsync replaces that bare runtime because its
    /// MediaResolver is null. The result reports success whenever the runtime stop returns without
    /// throwing.
    /// </summary>
    public async Task<ChannelActionResult> StopAsync(
        ChannelControlRequest request,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_channels.TryGetValue(request.ChannelId, out ChannelRuntime runtime))
            {
                runtime = new ChannelRuntime(
                    RequireSingletonChannel(await _database.ListChannelsAsync(cancellationToken).ConfigureAwait(false)),
                    processManager,
                    contract,
                    _database);
                _channels[request.ChannelId] = runtime;
            }

            await runtime.StopAsync(null, cancellationToken).ConfigureAwait(false);

            return new ChannelActionResult(true, "NotStarted", "stopped", null);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Rebuilds or reuses the runtime exactly as StartAsync does and starts it again with a freshly
    /// staged context. Only the readiness check after the start differs.
    /// </summary>
    public async Task<ChannelActionResult> RestartAsync(
        ChannelStartRequest? request,
        CancellationToken cancellationToken)
    {
        ChannelStartContext? staged = await PrepareStartContextAsync(request, cancellationToken).ConfigureAwait(false);
        if (staged is null)
            return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PlayoutChannel? channel = await _database.FindChannelAsync(request?.ChannelId, cancellationToken).ConfigureAwait(false);
            if (channel is null)
                return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");

            ProgrammeIssueNotice? programmeIssueNotice = null;
            ChannelRuntimeSnapshot snapshot;
            IReadOnlyList<OutputRuntimeClassification> classifications;
            using (InteractiveEngineTrafficScope.Enter())
            {
                if (!_channels.TryGetValue(channel.Id, out ChannelRuntime runtime) || runtime.MediaResolver is null)
                {
                    if (runtime is not null) await runtime.DisposeAsync().ConfigureAwait(false);
                    runtime = new ChannelRuntime(
                        channel,
                        processManager,
                        contract,
                        _database,
                        eventTitles: staged.EventTitles,
                        advertising: staged.Advertising,
                        securePassphrases: staged.ResolvedLiveInputPassphrases,
                        liveInputAuthentication: staged.ResolvedLiveInputAuthentication,
                        liveInputTrust: staged.ResolvedLiveInputTrust,
                        ownershipIdentity: staged.PublishedProgramme.EvidenceFingerprint,
                        manualQueues: manualQueueAccess);
                    runtime.MediaResolver = async (request, format, token) =>
                    {
                        try
                        {
                            return await assetResolver.ResolveMediaAsync(request.Source, format, token).ConfigureAwait(false);
                        }
                        catch (ProgrammeUnavailableException exception)
                        {
                            programmeIssueNotice = new ProgrammeIssueNotice(request.PlayoutEventId, $"Programme action failed: {exception.Message}");
                            return null;
                        }
                    };
                    runtime.InputResolver = async (request, _) =>
                    {
                        try
                        {
                            return await assetResolver.ResolveInputAsync(request.Source, CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (ProgrammeUnavailableException exception)
                        {
                            programmeIssueNotice = new ProgrammeIssueNotice(request.PlayoutEventId, $"Programme action failed: {exception.Message}");
                            return null;
                        }
                    };
                    _channels[channel.Id] = runtime;
                }

                snapshot = await runtime.StartAsync(staged, cancellationToken).ConfigureAwait(false);
                classifications = runtime.LastOutputRuntimeClassifications;
            }
            if (programmeIssueNotice is { } issue)
            {
                ActionEventsController? events = Program.ActionEvents;
                if (events is not null) await events.PublishAsync(issue.PlayoutEventId, IdleFill.ProgrammeActionFailedProblem, issue.Message).ConfigureAwait(false);
            }
            // Unlike StartAsync, readiness codes and programme condition are not checked here. On
            // failure the stage is the raw snapshot state and the detail is the input status. For
            // example, a Running snapshot with preview outputs lost gives Success false, stage
            // "Running" and code channel.restart_blocked.
            bool ready = snapshot.State == ChannelTransitionState.Running.ToString() && !snapshot.PreviewOutputsLost;
            string stage = ready ? "Running" : snapshot.State;
            return new ChannelActionResult(ready, stage, snapshot.InputStatus, ready ? null : "channel.restart_blocked", SelectClassifiedOutputTransport(classifications));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Does not take the gate, so it can run while a command holds the lock. A missing channel
    /// throws KeyNotFoundException rather than returning a result.
    /// </summary>
    public async Task<ManagedChannel> StatusAsync(
        ChannelControlRequest? request,
        CancellationToken cancellationToken)
    {
        // Once runtimes exist in memory, throws unless they hold exactly one channel, the same
        // singleton rule that preparation applies.
        if (_channels.Count > 0) EnsureSingleton();

        PlayoutChannel? configured = await _database.FindChannelAsync(request?.ChannelId, cancellationToken).ConfigureAwait(false);
        if (configured is null)
            throw new KeyNotFoundException("The requested channel does not exist.");

        // A live runtime's snapshot wins over the configured defaults below.
        if (_channels.TryGetValue(configured.Id, out ChannelRuntime runtime))
            return Map(runtime.Snapshot());

        // The defaults for a channel that has never run: state Created, no runtime requested,
        // acceleration "Automatic" only for the channel id "local" and "Software" otherwise, and
        // last failure channel_has_not_been_started.
        return new ManagedChannel(
            configured.Id,
            configured.Name,
            ChannelTransitionState.Created.ToString(),
            false,
            configured.Id == "local" ? "Automatic" : "Software",
            null,
            null,
            null,
            null,
            "channel_has_not_been_started",
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            ProgrammeConditionCode.Clear.WireValue(),
            null,
            null);
    }

    /// <summary>
    /// Switches one named source-role policy. The named slate does not add an independent
    /// route; a healthy slate can remain current only when it is a verified output-compatible
    /// publication. Scheduled and fallback restore continue the known programme.
    /// </summary>
    public async Task<ChannelActionResult> SwitchProgrammeSourceAsync(
        ChannelSourceSwitchRequest request,
        CancellationToken cancellationToken)
    {
        // Source switching needs a runtime that already exists; unlike Stop and MoveTarget it
        // never creates one. The Scheduled role returns CoverWithScheduledAsync's result directly
        // and skips the success result at the end.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PlayoutChannel? channel = await _database.FindChannelAsync(request.ChannelId, cancellationToken)
                .ConfigureAwait(false);
            if (channel is null)
                return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");
            if (!_channels.TryGetValue(channel.Id, out ChannelRuntime runtime))
                return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");
            if (request.SourceRole == ProgrammeSourceRole.Scheduled)
                return await CoverWithScheduledAsync(runtime, channel, cancellationToken).ConfigureAwait(false);

            switch (request.SourceRole)
            {
                case ProgrammeSourceRole.OwnershipTransfer:
                    await runtime.UseOwnershipTransferSourceAsync(cancellationToken).ConfigureAwait(false); break;
                case ProgrammeSourceRole.Holding:
                    await runtime.UseHoldingSourceAsync(cancellationToken).ConfigureAwait(false); break;
                case ProgrammeSourceRole.Slate:
                    // Choosing the slate while it is already being served acts as a toggle. The
                    // selection is cleared and the call reports failure with stage Quarantined
                    // instead of selecting it again.
                    if (await runtime.IsCurrentlyServingSelectedSlateAsync(cancellationToken).ConfigureAwait(false))
                    {
                        await runtime.ClearSelectedSlateAsync(cancellationToken).ConfigureAwait(false);
                        return new ChannelActionResult(false, "Quarantined", "selected_slate_fault_ended", "selected_slate_fault_ended");
                    }
                    ProgrammeSlateOption? selected = await ActiveSlateAsync(channel.Id, cancellationToken)
                        .ConfigureAwait(false);
                    if (selected is null)
                        return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");
                    // The active slate is resolved as a media asset revision in the channel's
                    // configured format. A null result stops the switch before any compatibility
                    // work starts.
                    ResolvedMediaSource? slate = await assetResolver.ResolveMediaAsync(
                        new ScheduleSourceReference(ScheduleSourceKind.MediaAsset, selected.AssetRevisionId),
                        channel.Configuration.Format,
                        cancellationToken).ConfigureAwait(false);
                    if (slate is null)
                        return new ChannelActionResult(false, "Blocked", "slate_offline", "channel.preflight.slate_offline");
                    // Throws ProgrammeUnavailableException when the slate cannot be prepared for
                    // this channel. That exception is not caught in this method, so it leaves the
                    // command after the finally block releases the gate.
                    await EnsureSelectedSlateCompatibilityAsync(
                        runtime,
                        channel,
                        selected,
                        slate,
                        cancellationToken).ConfigureAwait(false);
                    // slateSwitch@0.2.0 has no per-switch override for the runtime install cap.
                    // The generic transition supplies the runtime default explicitly; the first
                    // failed selected-slate attempt records that cap and prevents retry storms.
                    await runtime.SelectSlateAsync(selected.Id, slate, cancellationToken).ConfigureAwait(false);
                    break;
                case ProgrammeSourceRole.Fallback:
                    await runtime.UseFallbackSourceAsync(cancellationToken).ConfigureAwait(false); break;
                default:
                    return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");
            }
            // On success the detail is the requested role's wire value, and the stage is the
            // runtime state read after the switch.
            return new ChannelActionResult(true, runtime.Snapshot().State, request.SourceRole.WireValue(), null);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Tests whether the resolved slate can be prepared for the channel's outputs by running a
    /// throwaway preparation; the prepared result is discarded. Only InvalidOperationException and
    /// PreparedMediaSourceException are mapped to the slate_incompatible code, and any other
    /// exception propagates unchanged.
    /// </summary>
    private async Task EnsureSelectedSlateCompatibilityAsync(
        ChannelRuntime runtime,
        PlayoutChannel channel,
        ProgrammeSlateOption selected,
        ResolvedMediaSource slate,
        CancellationToken cancellationToken)
    {
        try
        {
            // A one-second synthetic media event that points at the resolved slate URI, placed at
            // DateTimeOffset.MinValue so it does not depend on the real schedule.
            PlayoutEvent slateEvent = new(
                selected.Id,
                "programme-preflight",
                selected.Title,
                DateTimeOffset.MinValue,
                TimeSpan.FromSeconds(1),
                PlayoutEventKind.Media,
                new ScheduledEventSource(PlayoutEventSourceKind.MediaAssetRevision, slate.Uri));
            // The plan has one block and one event, and its day runs from MinValue to MinValue
            // plus one second. Its fingerprint comes from the channel format, and TerminalHold
            // means it does not loop.
            var plan = new ExecutionPlan
            {
                BroadcastDay = new BroadcastDay(
                    channel.Id,
                    new DateOnly(1900, 1, 1),
                    DateTimeOffset.MinValue,
                    DateTimeOffset.MinValue.Add(slateEvent.Duration)),
                ScheduleFingerprint = ChannelFormatFingerprint.Compute(channel.Configuration.Format),
                Blocks = [new ExecutionBlock
                {
                    BlockId = "programme-preflight",
                    Name = "Programme preflight",
                    StartsAt = DateTimeOffset.MinValue,
                    Duration = slateEvent.Duration,
                    Events = [slateEvent]
                }],
                LoopPolicy = ExecutionLoopPolicy.TerminalHold
            };
            // Uses the runtime's current output reservations and slate, so compatibility is judged
            // against what the running channel already holds.
            await EnableRingBufferPlayoutProcess.PrepareAsync(
                channel,
                plan,
                DateTimeOffset.MinValue,
                slateEvent.Duration,
                runtime.RequiredOutputReservations,
                [runtime.Slate],
                DateTimeOffset.MinValue,
                inputFactsResolved: true,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or PreparedMediaSourceException)
        {
            throw new ProgrammeUnavailableException("channel.preflight.slate_incompatible", exception.Message);
        }
    }

    /// <summary>
    /// Like Stop, this creates a bare runtime when none exists. On success the detail is
    /// target_moved; on failure the runtime error code is returned with the current input status.
    /// </summary>
    public async Task<ChannelActionResult> MoveTargetAsync(ChannelTargetMoveRequest request, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PlayoutChannel? channel = await _database.FindChannelAsync(request.ChannelId, cancellationToken).ConfigureAwait(false);
            if (channel is null) return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");
            if (!_channels.TryGetValue(channel.Id, out ChannelRuntime runtime))
            {
                runtime = new ChannelRuntime(channel, processManager, contract, _database);
                _channels[channel.Id] = runtime;
            }
            Error? failure = await runtime.MoveTargetAsync(request.TargetIdentity, cancellationToken).ConfigureAwait(false);
            ChannelRuntimeSnapshot snapshot = runtime.Snapshot();
            return failure is null
                ? new ChannelActionResult(true, snapshot.State, "target_moved", null)
                : new ChannelActionResult(false, snapshot.State, snapshot.InputStatus, failure.Value.Code);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The rule commands and problem resolution share one pattern: they need an existing runtime,
    /// report its state and input status, and carry the runtime's error code only on failure.
    /// </summary>
    public async Task<ChannelActionResult> EvaluateRuleAsync(ChannelProgrammeEvaluationRequest request, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PlayoutChannel? channel = await _database.FindChannelAsync(request.ChannelId, cancellationToken).ConfigureAwait(false);
            if (channel is null) return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");
            if (!_channels.TryGetValue(channel.Id, out ChannelRuntime runtime))
                return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");
            Error? failure = await runtime.EvaluateRuleAsync(request.RuleIdentity, cancellationToken).ConfigureAwait(false);
            ChannelRuntimeSnapshot snapshot = runtime.Snapshot();
            return failure is null
                ? new ChannelActionResult(true, snapshot.State, snapshot.InputStatus, null)
                : new ChannelActionResult(false, snapshot.State, snapshot.InputStatus, failure.Value.Code);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Takes no identity from the request beyond the channel id; the runtime decides which problem
    /// is resolved.
    /// </summary>
    public async Task<ChannelActionResult> ResolveProblemAsync(ChannelProblemResolveRequest request, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PlayoutChannel? channel = await _database.FindChannelAsync(request.ChannelId, cancellationToken).ConfigureAwait(false);
            if (channel is null) return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");
            if (!_channels.TryGetValue(channel.Id, out ChannelRuntime runtime))
                return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");
            Error? failure = await runtime.ResolveProblemAsync(cancellationToken).ConfigureAwait(false);
            ChannelRuntimeSnapshot snapshot = runtime.Snapshot();
            return failure is null
                ? new ChannelActionResult(true, snapshot.State, snapshot.InputStatus, null)
                : new ChannelActionResult(false, snapshot.State, snapshot.InputStatus, failure.Value.Code);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Same shape as EvaluateRuleAsync, but it calls the runtime's override for the given rule
    /// identity.
    /// </summary>
    public async Task<ChannelActionResult> OverrideRuleAsync(ChannelProgrammeEvaluationRequest request, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PlayoutChannel? channel = await _database.FindChannelAsync(request.ChannelId, cancellationToken).ConfigureAwait(false);
            if (channel is null) return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");
            if (!_channels.TryGetValue(channel.Id, out ChannelRuntime runtime))
                return new ChannelActionResult(false, "Blocked", "preparation_changed", "channel.preparation_changed");
            Error? failure = await runtime.OverrideRuleAsync(request.RuleIdentity, cancellationToken).ConfigureAwait(false);
            ChannelRuntimeSnapshot snapshot = runtime.Snapshot();
            return failure is null
                ? new ChannelActionResult(true, snapshot.State, snapshot.InputStatus, null)
                : new ChannelActionResult(false, snapshot.State, snapshot.InputStatus, failure.Value.Code);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Checks the channels held by all in-memory runtimes against the singleton rule. The returned
    /// channel is discarded because only the check matters.
    /// </summary>
    private void EnsureSingleton()
    {
        _ = RequireSingletonChannel(_channels.Values.Select(item => item.Channel).ToArray());
    }

    /// <summary>
    /// Waits on the gate without a token, so disposal blocks until any running command finishes.
    /// The gate is released before it is disposed, because SemaphoreSlim throws
    /// ObjectDisposedException on Release after Dispose. Any later command waiting on the gate
    /// fails the same way.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _disposed = true;
            // Runtimes are disposed one at a time while the gate is held, so no command can use
            // one mid-disposal.
            foreach (ChannelRuntime runtime in _channels.Values)
                await runtime.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }
}
