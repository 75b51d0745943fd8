/*
 * Carries the operator-facing side of the channel runtime supervisor: control commands, ad-break
 * triggers, live-input probes, status reads, validation and the loop that chains programmes.
 * Resume, take next, skip and return to live all pass through one method that takes the channel's
 * gate, checks that the channel is on air, asks the running session to act, turns a refusal into a
 * coded exception and writes an audit record before returning a fresh snapshot. Ad breaks start
 * either from a caller or from DTMF and SCTE-35 marks on the current input. Both paths check that
 * the runtime is still the one registered in _active, then write an as-run entry or raise an
 * unclaimed-trigger alert. Status reads share the per-channel gate with control commands, but fall
 * back to a cached snapshot when the gate is busy.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Inputs;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

/// <summary>
/// Owns the channel runtime lifecycle. A running channel supervises every later programme
/// until it stops or fails.
/// </summary>
internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Resume takes no operator comment, so the audit payload's Comment field is null for it.
    /// </summary>
    public Task<PlayoutChannelRuntimeDto> ResumeAsync(string channelId, string actor, string commandId, CancellationToken cancellationToken) =>
        ApplyOperatorControlAsync(channelId, actor, commandId, RuntimeOperatorControl.Resume, comment: null, cancellationToken);

    /// <summary>
    /// The normalized comment, not the raw text, is what ends up in the audit payload.
    /// </summary>
    public Task<PlayoutChannelRuntimeDto> TakeNextAsync(string channelId, string? comment, string actor, string commandId, CancellationToken cancellationToken) =>
        ApplyOperatorControlAsync(channelId, actor, commandId, RuntimeOperatorControl.TakeNext, NormalizeOperatorComment(comment), cancellationToken);

    public Task<PlayoutChannelRuntimeDto> ReturnToLiveAsync(string channelId, string actor, string commandId, CancellationToken cancellationToken) =>
        ApplyOperatorControlAsync(channelId, actor, commandId, RuntimeOperatorControl.ReturnToLive, comment: null, cancellationToken);

    /// <summary>
    /// Skip is the only control that names a target. Both actionId and the comment are evaluated as
    /// arguments, so they are checked and normalized before ApplyOperatorControlAsync takes the
    /// channel gate.
    /// </summary>
    public Task<PlayoutChannelRuntimeDto> SkipAsync(
        string channelId,
        string actionId,
        string? comment,
        string actor,
        string commandId,
        CancellationToken cancellationToken) =>
        ApplyOperatorControlAsync(
            channelId,
            actor,
            commandId,
            RuntimeOperatorControl.Skip,
            NormalizeOperatorComment(comment),
            cancellationToken,
            Required(actionId, nameof(actionId)));

    /// <summary>Asks the on-air session to cue the named break; yields nothing when the channel
    /// is not on air or the session refuses the break.</summary>
    public Task<string?> TriggerAdBreakAsync(
        string channelId,
        string? markName,
        string detector,
        CancellationToken cancellationToken)
    {
        // The id is looked up exactly as given, without trimming. A channel with no active runtime
        // yields null and raises no alert.
        if (!_active.TryGetValue(channelId, out var active))
        {
            return Task.FromResult<string?>(null);
        }

        // The break itself is started through the shared helper, which the mark handlers also call
        // with a runtime they have already resolved.
        return TriggerOwnedAdBreakAsync(active, markName, detector, cancellationToken);
    }

    /// <summary>
    /// Works on a runtime the caller has already resolved. A refused request raises a per-channel
    /// alert and returns null. An accepted one writes a Joined as-run entry covering the break's
    /// frames, remembers the block as aired and returns its id.
    /// </summary>
    private async Task<string?> TriggerOwnedAdBreakAsync(
        ActiveChannelRuntime active,
        string? markName,
        string detector,
        CancellationToken cancellationToken)
    {
        var channelId = active.ChannelId;
        // A null result means the session declined to open a break for this mark name.
        var started = active.Session.RequestAdBreak(markName);
        // This single timestamp is used as the start and end time of the as-run entry and as part
        // of its journal id.
        var startedAt = DateTimeOffset.UtcNow;
        if (started is null)
        {
            // The alert key is the same for every unclaimed trigger on this channel. The detail is
            // the detector alone, or for example "dtmf: A" when a mark name is given.
            await _database.RaiseAlertAsync(
                channelId + ":trigger:unclaimed",
                channelId,
                "Warning",
                "trigger.unclaimed",
                "playoutAlertTriggerUnclaimed",
                markName is null ? detector : $"{detector}: {markName}",
                active.CorrelationId,
                startedAt,
                cancellationToken);
            return null;
        }

        // The journal id is derived from the correlation id, the block id and the round-trip ISO
        // 8601 time, so the same block triggered at two moments gets two ids. The frame span runs
        // from the first action's start to the last action's exclusive end, so started.Actions
        // must hold at least one action.
        await QueueAsRunAsync(
            active,
            new PlayoutAsRunEntry(
                StableJournalId($"{active.CorrelationId}|trigger|{started.BlockId}|{startedAt:O}"),
                channelId,
                active.BroadcastDate.ToString("yyyy-MM-dd"),
                active.ExecutionPlanId,
                "trigger:" + started.BlockId,
                null,
                started.Actions[0].StartFrame,
                started.Actions[^1].EndFrameExclusive,
                startedAt,
                startedAt,
                active.Session.GetSnapshot().PlanFrame,
                active.Session.GetSnapshot().PlanFrame,
                "Joined",
                markName is null ? "trigger." + detector : $"trigger.{detector}:{markName}",
                active.CorrelationId,
                startedAt),
            cancellationToken);
        // The block is recorded only after the as-run entry has been queued; if queueing throws,
        // it is not added.
        active.AiredArmedBreaks.Add(started.BlockId);
        return started.BlockId;
    }

    /// <summary>Releases the break the session currently holds; false when none is active.</summary>
    public bool TriggerAdReturn(string channelId)
        => _active.TryGetValue(channelId, out var active) && active.Session.RequestAdReturn();

    /// <summary>
    /// Routes the channel's input-carried ad marks (DTMF and SCTE-35) to the runtime. A mark
    /// that arrives while its input is no longer the current one is dropped.
    /// </summary>
    private void StartMarkMonitor(ActiveChannelRuntime active, ChannelStartContext context)
    {
        // With no armed break, no DTMF or SCTE-35 listener exists for this runtime, so input marks
        // can never open a break on it.
        if (context.Plan.ArmedBreaks.Count == 0)
        {
            // No break is armed in the plan, so no listener is started.
            return;
        }

        // The mark callback checks current() before dispatching, so a mark from an input that is
        // no longer current costs nothing. The handler checks it again before acting.
        active.Session.StartProgrammeDtmf(
            (mark, current) => current() ? HandleCurrentInputAdMarkAsync(active, mark, current) : Task.CompletedTask,
            async code =>
            {
                // A listener that outlives its runtime, because the channel stopped or was
                // replaced by a transfer, raises no alert against the newer run.
                if (!_active.TryGetValue(active.ChannelId, out var owner) || !ReferenceEquals(active, owner))
                {
                    return;
                }

                var line = DescribeMarkListenerDiagnostic("dtmf", code);
                // The alert write uses CancellationToken.None, so no caller token can cut it
                // short.
                await _database.RaiseAlertAsync(
                    active.ChannelId + ":trigger:dtmf",
                    active.ChannelId,
                    line.Severity,
                    line.Code,
                    line.Message,
                    line.Diagnostic,
                    active.CorrelationId,
                    DateTimeOffset.UtcNow,
                    CancellationToken.None);
            });
        // Same wiring for SCTE-35, with its own alert key, so DTMF and SCTE-35 listener alerts are
        // kept apart.
        active.Session.StartProgrammeScte(
            (mark, current) => current() ? HandleCurrentInputAdMarkAsync(active, mark, current) : Task.CompletedTask,
            async code =>
            {
                if (!_active.TryGetValue(active.ChannelId, out var owner) || !ReferenceEquals(active, owner))
                {
                    return;
                }

                var line = DescribeMarkListenerDiagnostic("scte35", code);
                await _database.RaiseAlertAsync(
                    active.ChannelId + ":trigger:scte35",
                    active.ChannelId,
                    line.Severity,
                    line.Code,
                    line.Message,
                    line.Diagnostic,
                    active.CorrelationId,
                    DateTimeOffset.UtcNow,
                    CancellationToken.None);
            });
    }

    /// <summary>
    /// Only "trigger.listener_stop_unconfirmed" becomes a Critical alert that keeps its own code,
    /// with detail "SCTE-35" for detector "scte35" and "DTMF" for any other detector. Every other
    /// code becomes the Warning "trigger.listener_degraded", with detail such as "scte35: timeout"
    /// for detector "scte35" and code "timeout".
    /// </summary>
    internal static (string Severity, string Code, string Message, string Diagnostic) DescribeMarkListenerDiagnostic(string detector, string code)
    {
        if (code == "trigger.listener_stop_unconfirmed")
        {
            return ("Critical", code, "playoutCodeTriggerListenerStopUnconfirmed", detector == "scte35" ? "SCTE-35" : "DTMF");
        }

        return ("Warning", "trigger.listener_degraded", "playoutAlertTriggerListener", detector + ": " + code);
    }

    /// <summary>
    /// Handles a mark with no current-input check; only the ownership check applies.
    /// </summary>
    private Task HandleAdMarkAsync(ActiveChannelRuntime owner, AdMark mark) =>
        HandleCurrentInputAdMarkAsync(owner, mark, currentInput: null);

    /// <summary>
    /// A null currentInput skips the input check entirely.
    /// </summary>
    private async Task HandleCurrentInputAdMarkAsync(ActiveChannelRuntime owner, AdMark mark, Func<bool>? currentInput)
    {
        if (currentInput is not null && !currentInput())
        {
            return;
        }

        // Timing is recorded before the ownership check, so marks that reach a replaced runtime
        // are still timed. Any detector other than "dtmf" is labelled as SCTE-35.
        owner.Session.Timing.Record((mark.Detector == "dtmf" ? "mark-dtmf" : "mark-scte35") + ":dispatch", -1, -1, 0);
        // The runtime that received the mark must still be the registered one; otherwise the mark
        // is dropped.
        if (!_active.TryGetValue(owner.ChannelId, out var active) || !ReferenceEquals(owner, active))
        {
            return;
        }

        // An end mark always asks for a return, whichever break is running, and ignores whether
        // the session accepted it.
        if (!mark.IsStart)
        {
            active.Session.RequestAdReturn();
            return;
        }

        // Inside an active break, only a DTMF mark that the break answers to returns to the
        // programme; any other mark is ignored. Outside a break, a start mark asks the session
        // to open a break.
        var activeBreak = active.Session.ActiveAdBreakBlockId;
        // A SCTE-35 mark, or a break whose block is not among the plan's armed breaks, falls
        // through to return. A start mark therefore never opens a second break over a running one.
        if (activeBreak is not null)
        {
            if (mark.Detector == "dtmf"
                && active.Plan.ArmedBreaks.FirstOrDefault(item => item.BlockId == activeBreak) is { } inProgress
                && inProgress.Answers(mark.MarkName))
            {
                active.Session.RequestAdReturn();
            }

            return;
        }

        // This is the same path an operator trigger uses, so an unclaimed mark raises the same
        // alert and an accepted one writes the same as-run entry. The returned block id is
        // discarded.
        await TriggerOwnedAdBreakAsync(active, mark.MarkName, mark.Detector, CancellationToken.None);
    }

    /// <summary>
    /// Returns a sorted copy of the keys (ordinal order), so later changes to _active do not affect
    /// the returned list.
    /// </summary>
    public IReadOnlyList<string> OnAirChannelIds =>
        _active.Keys.OrderBy(static id => id, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Which part of the schedule the running programme still owns. An active runtime yields its
    /// protected window; a channel without one is unconstrained.
    /// </summary>
    public ProtectedScheduleZone GetProtectedZone(string channelId, DateOnly broadcastDate, DateTimeOffset now)
    {
        // Unlike the trigger lookup, this one trims the id. A blank or unknown id yields an
        // unconstrained zone.
        if (string.IsNullOrWhiteSpace(channelId) ||
            !_active.TryGetValue(channelId.Trim(), out var active))
        {
            return ProtectedScheduleZone.None;
        }

        // The item being aired is protected, plus the preparation window ahead.
        return ProtectedScheduleZone.Resolve(
            broadcastDate,
            active.BroadcastDate,
            active.Plan,
            active.NextDayPlan,
            now + active.PreparationWindow,
            () =>
            {
                // The session position is read only when Resolve invokes this delegate, not when
                // the zone request is made.
                var position = active.Session.GetSnapshot();
                return new ProtectedScheduleZone.ProgramPosition(
                    position.PlanFrame,
                    position.CurrentActionId,
                    position.NextActionId);
            });
    }

    /// <summary>
    /// All controls on a channel are serialized on its gate. The channel must be in Committed,
    /// BlackSecurity or PlaylistProgramme state and have a registered runtime. The snapshot taken
    /// before the request serves two purposes: it picks the refusal reason, and it records the
    /// pre-change position in the audit. The final snapshot is read while the gate is still held.
    /// </summary>
    private async Task<PlayoutChannelRuntimeDto> ApplyOperatorControlAsync(
        string channelId,
        string actor,
        string commandId,
        RuntimeOperatorControl control,
        string? comment,
        CancellationToken cancellationToken,
        string? targetActionId = null)
    {
        // The three required values are checked before the gate, so bad input never waits behind
        // another command.
        var id = Required(channelId, nameof(channelId));
        var normalizedActor = Required(actor, nameof(actor));
        var normalizedCommandId = Required(commandId, nameof(commandId));
        var gate = Gate(id);
        // If the wait is cancelled, it throws before the try block, so Release is never called for
        // a gate that was not taken.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again after the wait, because the supervisor may have been disposed while
            // this call was queued.
            EnsureNotDisposed();
            var channel = (await RequireChannelAsync(id, cancellationToken)).State;
            // Operator controls need a committed programme with a running engine.
            if (channel is not (PlayoutChannelState.Committed or PlayoutChannelState.BlackSecurity
                    or PlayoutChannelState.PlaylistProgramme)
                || !_active.TryGetValue(id, out var active))
            {
                throw new ChannelRuntimeControlException(
                    "channel.control.not_on_air",
                    "The channel must be on air before an operator control can be used.");
            }

            // Captured before the request, so refusal messages and the audit describe the position
            // the operator acted on.
            var before = active.Session.GetSnapshot();
            // A control value not listed here yields false and ends in "channel.control.rejected".
            var changed = control switch
            {
                RuntimeOperatorControl.Hold => active.Session.RequestHold(),
                RuntimeOperatorControl.Resume => active.Session.RequestResume(),
                RuntimeOperatorControl.TakeNext => active.Session.RequestTakeNext(),
                RuntimeOperatorControl.Skip => active.Session.RequestSkip(targetActionId!),
                RuntimeOperatorControl.ReturnToLive => active.Session.RequestReturnToLive(),
                _ => false,
            };
            if (!changed)
            {
                // TakeNext reports "next_unavailable" only when the earlier snapshot had no next
                // item; any other refusal falls to the generic rejection. For Skip, a target that
                // is currently on air (ordinal match) is reported separately from one that is no
                // longer ahead of the play head.
                var message = control switch
                {
                    RuntimeOperatorControl.Hold => new ChannelRuntimeControlException(
                        "channel.control.already_held",
                        "The channel is already held."),
                    RuntimeOperatorControl.Resume => new ChannelRuntimeControlException(
                        "channel.control.not_held",
                        "The channel is not held."),
                    RuntimeOperatorControl.TakeNext when before.NextActionId is null =>
                        new ChannelRuntimeControlException(
                            "channel.control.next_unavailable",
                            "There is no next schedule item to take."),
                    RuntimeOperatorControl.Skip when string.Equals(before.CurrentActionId, targetActionId, StringComparison.Ordinal) =>
                        new ChannelRuntimeControlException(
                            "channel.control.skip_on_air",
                            "The item is already on air; use take next to end it early."),
                    RuntimeOperatorControl.Skip => new ChannelRuntimeControlException(
                        "channel.control.skip_unavailable",
                        "That item is not ahead of the play head any more."),
                    RuntimeOperatorControl.ReturnToLive => new ChannelRuntimeControlException(
                        "channel.control.not_on_fallback",
                        "The programme is not on the fallback for a live item with a manual return policy."),
                    _ => new ChannelRuntimeControlException(
                        "channel.control.rejected",
                        "The running engine rejected the operator control."),
                };
                // A refused control throws here, before any audit record is written.
                throw message;
            }

            // The default arm cannot be reached, because an unlisted control has already been
            // refused above.
            var action = control switch
            {
                RuntimeOperatorControl.Hold => "channel.hold",
                RuntimeOperatorControl.Resume => "channel.resume",
                RuntimeOperatorControl.TakeNext => "channel.take_next",
                RuntimeOperatorControl.Skip => "channel.skip",
                RuntimeOperatorControl.ReturnToLive => "channel.return_to_live",
                _ => throw new ArgumentOutOfRangeException(nameof(control)),
            };
            await _database.AppendAuditAsync(new OperatorAuditWrite(
                normalizedActor,
                action,
                id,
                normalizedCommandId,
                "Succeeded",
                JsonSerializer.Serialize(new
                {
                    CurrentActionId = before.CurrentActionId,
                    NextActionId = before.NextActionId,
                    TargetActionId = targetActionId,
                    PlanFrame = before.PlanFrame,
                    Comment = comment,
                })), cancellationToken);
            // Because the gate is still held, the returned snapshot reflects this control with no
            // other command interleaved.
            return await SnapshotLockedAsync(id, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Runs without the channel gate. It resolves the passphrase, builds the channel's raw format,
    /// prepares the source for a single frame within the budget, and reports the elapsed time
    /// before disposing the source.
    /// </summary>
    public async Task<ProbePlayoutLiveInputResponse> ProbeLiveInputAsync(
        string liveInputId,
        CancellationToken cancellationToken)
    {
        var id = Required(liveInputId, nameof(liveInputId));
        EnsureNotDisposed();
        // A deleted input throws rather than producing a failed probe response.
        var input = await _database.GetLiveInputAsync(id, cancellationToken)
            ?? throw new KeyNotFoundException($"Live input '{id}' no longer exists.");
        var channel = await RequireChannelAsync(input.ChannelId, cancellationToken);
        string? passphrase = null;
        // The secret is resolved only when a reference is set. An unreadable secret returns a
        // failed response with 0 ms without opening the source.
        if (!string.IsNullOrEmpty(input.PassphraseSecretReference))
        {
            var (value, failure) = await _database.ResolveAsync(input.PassphraseSecretReference!, cancellationToken);
            if (failure != PlayoutSecretFailure.None || value is null)
            {
                return new ProbePlayoutLiveInputResponse(
                    id,
                    false,
                    0,
                    "live_input.passphrase_unavailable",
                    "The passphrase for this source cannot be read on this machine.",
                    DateTimeOffset.UtcNow.ToString("O"));
            }

            passphrase = value;
        }

        // Any scan mode other than Progressive is requested as OneFieldFirst.
        var format = channel.Configuration.Format;
        // The probe opens the source with the channel's own raw format request.
        var rawFormat = new FfmpegRawInputFormat(
            format.Width,
            format.Height,
            format.FrameRate,
            format.ScanMode == VideoScanModeSetting.Progressive ? VideoScanMode.Progressive : VideoScanMode.OneFieldFirst,
            format.AudioSampleRate,
            format.AudioLayout);
        // The declared connect window plus a fixed ten-second ceiling.
        var budget = TimeSpan.FromMilliseconds(input.ConnectTimeoutMilliseconds) + TimeSpan.FromSeconds(10);
        // The stopwatch covers trust and authentication resolution as well as preparation; with a
        // 5000 ms connect timeout, for example, the whole probe has a 15 s budget.
        var started = Stopwatch.StartNew();
        try
        {
            var descriptor = LiveInputExecutionDescriptor.From(input);
            var certificateAuthorities = await LiveInputCertificateTrustRuntime.ResolveAsync(
                descriptor,
                _database,
                cancellationToken);
            var authentication = await LiveInputAuthenticationRuntime.ResolveAsync(
                descriptor,
                _database,
                cancellationToken);
            var source = await FfmpegPreparedLiveSource.PrepareAsync(
                _ffmpegPath,
                descriptor,
                rawFormat,
                frameCount: 1,
                budget,
                passphrase,
                cancellationToken,
                authentication: authentication,
                certificateAuthorities: certificateAuthorities,
                disableNativeTransportRetries: false,
                disableLocalLoopbackProxy: false);
            // The response is built first; the prepared source is disposed afterwards, whatever
            // the outcome.
            try
            {
                started.Stop();
                return new ProbePlayoutLiveInputResponse(
                    id,
                    true,
                    (int)started.ElapsedMilliseconds,
                    null,
                    null,
                    DateTimeOffset.UtcNow.ToString("O"));
            }
            finally
            {
                await source.DisposeAsync();
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation propagates to the caller; any other error becomes a failed response. An
            // exception from disposing the source also lands here, so the probe reports failure
            // even after preparation succeeded.
            started.Stop();
            return new ProbePlayoutLiveInputResponse(
                id,
                false,
                (int)started.ElapsedMilliseconds,
                exception is PreparedMediaSourceException coded ? coded.Code : "live_input.probe_failed",
                Summarize(exception.Message),
                DateTimeOffset.UtcNow.ToString("O"));
        }
    }

    private static string Summarize(string message)
    {
        // Line breaks become spaces and the text is trimmed, then cut to 300 characters; for
        // example, a 450-character message keeps its first 300.
        var text = message.ReplaceLineEndings(" ").Trim();
        return text.Length <= 300 ? text : text[..300];
    }

    public async Task<PlayoutChannelRuntimeDto> GetSnapshotAsync(string channelId, CancellationToken cancellationToken)
    {
        var id = Required(channelId, nameof(channelId));
        EnsureNotDisposed();
        var gate = Gate(id);
        // Status polling does not queue behind a control command holding the gate: a busy channel
        // with a cached snapshot is answered from that cache. Otherwise the read waits for the gate.
        if (!await gate.WaitAsync(0, cancellationToken))
        {
            // The cache is given a resolver rather than a runtime, so it looks up the current
            // runtime at read time.
            if (_lastSnapshots.TryGetValue(id, out var cached))
            {
                return cached.Read(() => _active.TryGetValue(id, out var a) ? a : null);
            }

            // With no cached snapshot, the read waits for the gate like any command.
            await gate.WaitAsync(cancellationToken);
        }

        try
        {
            // Checked again after the gate is taken, since disposal may have happened during the
            // wait.
            EnsureNotDisposed();
            return await SnapshotLockedAsync(id, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<PlayoutChannelRuntimeDto>> GetAllSnapshotsAsync(CancellationToken cancellationToken)
    {
        EnsureNotDisposed();
        // The channel reads run concurrently, and a failure on any one channel faults the whole
        // result through Task.WhenAll.
        var channels = await _database.ListAsync(cancellationToken);
        // Each read takes that channel's own lock, so the snapshots are taken at different moments
        // rather than one consistent one.
        return await Task.WhenAll(channels.Select(channel => GetSnapshotAsync(channel.Id, cancellationToken)));
    }

    /// <summary>
    /// Accepts only Configured, ValidationFailed or Ready, and passes through Validating. Any
    /// blocking issue, or a missing context, ends in ValidationFailed and returns a null context.
    /// Otherwise the channel becomes Ready and the outcome carries the context along with any
    /// non-blocking issues.
    /// </summary>
    private async Task<ValidationOutcome> ValidateLockedAsync(
        string channelId,
        string actor,
        string commandId,
        CancellationToken cancellationToken,
        ChannelStartOptions options,
        bool audit = true,
        DateOnly? recoveryBroadcastDate = null)
    {
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        if (channel.State is not (PlayoutChannelState.Configured or PlayoutChannelState.ValidationFailed or PlayoutChannelState.Ready))
        {
            throw new InvalidOperationException($"Channel cannot be validated while in {channel.State} state.");
        }

        await TransitionAsync(channel, PlayoutChannelState.Validating, actor, commandId, cancellationToken, audit: audit);
        var issues = new List<RuntimeIssue>();
        ChannelStartContext? context = null;
        try
        {
            context = await BuildStartContextAsync(
                channel,
                issues,
                cancellationToken,
                new StartContextRequest(
                    recoveryBroadcastDate,
                    SlateWhenUnpublished: options.SlateUntilPublished));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A preflight exception other than cancellation becomes a blocking issue with a
            // sanitized message, so the channel ends in ValidationFailed instead of throwing.
            issues.Add(Block("channel.preflight.failed", Sanitize(exception.Message)));
        }

        // Warnings alone do not prevent Ready; only issues with severity "Blocking" do.
        if (issues.Any(static item => item.Severity == "Blocking") || context is null)
        {
            await TransitionAsync(channel, PlayoutChannelState.ValidationFailed, actor, commandId, cancellationToken, audit: audit);
            return new ValidationOutcome(null, issues);
        }

        await TransitionAsync(channel, PlayoutChannelState.Ready, actor, commandId, cancellationToken, audit: audit);
        return new ValidationOutcome(context, issues);
    }

    /// <summary>Replaces the output capability snapshot used by the supervisor.</summary>
    public void UpdateOutputCapabilities(OutputCapabilitySnapshot capabilities)
    {
        // Null is rejected. The reference is swapped as a whole, so later readers see either the
        // old snapshot or the new one.
        ArgumentNullException.ThrowIfNull(capabilities);
        _capabilities = capabilities;
    }

    /// <summary>
    /// Each programme run yields a failure and an optional next runtime. The next programme is
    /// started before the previous run is released. A release failure is carried into the next
    /// iteration and merged with that run's result, so it ends the loop there.
    /// </summary>
    private async Task RunManagedAsync(ActiveChannelRuntime first)
    {
        var active = first;
        var running = RunOneProgrammeAsync(active);
        Exception? previousReleaseFailure = null;
        while (true)
        {
            // When both failures are present, the carried release failure comes first in the
            // aggregate.
            var (failure, next) = await running;
            if (previousReleaseFailure is not null)
            {
                failure = failure is null ? previousReleaseFailure : new AggregateException(previousReleaseFailure, failure);
            }

            // The loop ends when the run has no successor or when any failure has been collected.
            if (next is null || failure is not null)
            {
                // A transfer may have replaced the registered runtime; release the old run and
                // finalize the one that now owns the channel.
                if (_active.TryGetValue(active.ChannelId, out var transferred) && !ReferenceEquals(active, transferred))
                {
                    try
                    {
                        await DisposeRunAsync(active);
                    }
                    catch (Exception releaseFailure)
                    {
                        _outputReleaseFailures.Record(active.ChannelId, releaseFailure);
                        failure = failure is null ? releaseFailure : new AggregateException(failure, releaseFailure);
                    }

                    // From here on, finalization and the transfer failure apply to the runtime
                    // that now owns the channel.
                    active = transferred;
                }

                if (failure is not null)
                {
                    // The failure is reported to the transfer, if there is one, before the runtime
                    // is finalized.
                    active.TransferRun?.Fail(FailureCode(failure));
                }

                await FinalizeRuntimeAsync(active, failure);
                return;
            }

            // The next programme starts before the previous run is released; a failed release
            // stops the next programme and ends the loop with that failure.
            var nextProgramme = RunOneProgrammeAsync(next);
            try
            {
                await DisposeRunAsync(active);
            }
            catch (Exception releaseFailure)
            {
                _outputReleaseFailures.Record(active.ChannelId, releaseFailure);
                previousReleaseFailure = releaseFailure;
                try
                {
                    // Stopping the next session makes its run complete; the next await then merges
                    // the carried failure and leaves the loop.
                    next.Session.RequestStop();
                }
                catch (Exception stopFailure)
                {
                    _outputReleaseFailures.Record(active.ChannelId, stopFailure);
                    previousReleaseFailure = new AggregateException(releaseFailure, stopFailure);
                }
            }

            // The successor becomes the current runtime even after a failed release, so that it is
            // the one finalized.
            active = next;
            running = nextProgramme;
        }
    }
}
