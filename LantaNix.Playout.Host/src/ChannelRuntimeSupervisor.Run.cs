using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    private static readonly TimeSpan ObservationInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan CheckpointInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Runs one programme (a day, the slate or a joined plan) on air and watches it until it ends:
    /// as-run, outages, alerts, clock jumps, the transfer run, the channel's operational state,
    /// checkpoints and the preparation of what follows. A run that reaches its end or a joined cut
    /// hands its outputs to the prepared continuation, which is returned as the next runtime.
    /// </summary>
    private async Task<(Exception? Failure, ActiveChannelRuntime? Next)> RunOneProgrammeAsync(ActiveChannelRuntime active)
    {
        var run = active.Session.RunAsync(active.Handoff);
        PlayoutChannelState? reported = null;
        while (!run.IsCompleted)
        {
            await Task.WhenAny(run, Task.Delay(ObservationInterval));
            if (run.IsCompleted) break;
            var snapshot = active.Session.GetSnapshot();
            ObserveTransferRun(active, snapshot);
            if (snapshot.ClockJumps > active.ReportedClockJumps)
            {
                active.ReportedClockJumps = snapshot.ClockJumps;
                await AppendClockJumpAsync(active, snapshot, snapshot.ClockJumps);
            }
            await ObserveRuntimeSafelyAsync(active, snapshot, false, null);
            await MaintainContinuationSafelyAsync(active, snapshot);
            var desired = active.OnSlateBecause is not null
                || active.Plan.Actions.FirstOrDefault(item => item.Id == snapshot.CurrentActionId)?.Kind == ExecutionActionKind.Slate
                ? PlayoutChannelState.PlayingSlate : PlayoutChannelState.PlayingProgram;
            if (desired != reported)
            {
                await SynchronizeOperationalStateAsync(active.ChannelId, desired);
                reported = desired;
            }
            if (DateTimeOffset.UtcNow - active.LastCheckpointAt >= CheckpointInterval)
                await PersistCheckpointSafelyAsync(active);
        }

        Exception? failure = null;
        try { await run; }
        catch (Exception error) { failure = error; }
        var final = active.Session.GetSnapshot();
        ObserveTransferRun(active, final);
        if (failure is null && active.Session.Handoff is not null)
        {
            var (next, rolloverFailure) = await TakeContinuationAsync(active);
            if (next is not null)
            {
                await ObserveRuntimeSafelyAsync(active, final, true, null, continuing: true);
                await AppendDayRolledOverAsync(active, next, DateTimeOffset.UtcNow);
                await PersistCheckpointSafelyAsync(next);
                return (null, next);
            }
            failure = rolloverFailure;
        }

        RetainUnselectedContinuations(active, null!);
        await ObserveRuntimeSafelyAsync(active, final, true, failure);
        return (failure, null);
    }

    /// <summary>
    /// Picks the continuation for the boundary just reached (the joined plan at a join cut, else the
    /// next day), falling back to the slate when the next day could not be prepared, and registers it
    /// as the channel's runtime on the outputs the ended run hands over.
    /// </summary>
    private async Task<(ActiveChannelRuntime? Next, Exception? Failure)> TakeContinuationAsync(ActiveChannelRuntime active)
    {
        var joined = active.JoinRequested && active.JoinContinuation is not null;
        var selected = joined ? active.JoinContinuation! : active.DayContinuation ?? BeginSlateContinuation(active)!;
        ContinuationCandidate? candidate;
        try
        {
            candidate = await selected;
        }
        catch (Exception error) when (!joined)
        {
            var decision = ReferenceEquals(selected, active.SlateContinuation)
                ? RolloverDecision.AfterSlateFailed(active.NextBroadcastDate, error)
                : RolloverDecision.Decide(active.NextBroadcastDate, error);
            if (decision.Outcome is not RolloverOutcome.ContinueOnSlate)
                return (null, new ChannelRolloverException(active.NextBroadcastDate, decision.Code, decision.Detail, error));
            TrackCandidateRelease(active, selected!);
            await RaiseNextDayPrepareFailedAsync(active, decision, DateTimeOffset.UtcNow);
            selected = BeginSlateContinuation(active)!;
            try { candidate = await selected; }
            catch (Exception slateError)
            {
                var slateDecision = RolloverDecision.AfterSlateFailed(active.NextBroadcastDate, slateError);
                return (null, new ChannelRolloverException(active.NextBroadcastDate, slateDecision.Code, slateDecision.Detail, slateError));
            }
        }
        catch (Exception error)
        {
            return (null, error);
        }
        if (candidate is null)
            return (null, new ChannelRolloverException(active.NextBroadcastDate, RolloverDecision.Failed, "No continuation was prepared."));

        RetainUnselectedContinuations(active, selected!);
        var context = candidate.Context;
        var session = candidate.Session;
        session.OnBackgroundError = error => _ = StopAndPersistBackgroundFailureAsync(active.ChannelId, error);
        session.KeepOutputsOpenAtPlanEnd = true;
        var next = new ActiveChannelRuntime(
            active.ChannelId, context.BroadcastDate, context.Plan, context.EventTitles, context.AdvertisingBlocks,
            new HashSet<string>(StringComparer.Ordinal), context.Routes, session, active.Session.DetachOutputs(),
            context.WaitsForPublishedPlan, Guid.NewGuid().ToString("N"), active.PreparationWindow,
            active.AudioNormalisation, context.MovingPreviewPort ?? active.MovingPreviewPort, active.OnAirSince,
            active.FrameRate, active.EndpointPolicies, new ChannelJournalHealth())
        {
            TransferRun = active.TransferRun,
            OutputRelease = active.OutputRelease,
            OnSlateBecause = ReferenceEquals(selected, active.SlateContinuation) ? active.NextDayOnSlateBecause : null,
        };
        next.OpenOutages.UnionWith(active.OpenOutages);
        lock (_disposeGate)
        {
            // A stop or transfer that replaced the runtime meanwhile keeps the channel; the candidate is released.
            if (!_active.TryUpdate(active.ChannelId, next, active))
            {
                TrackCandidateRelease(active, selected!);
                return (null, null);
            }
            StartMarkMonitor(next, context);
        }
        return (next, null);
    }
}
