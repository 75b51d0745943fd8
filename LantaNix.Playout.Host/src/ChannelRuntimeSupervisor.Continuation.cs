/*
 * Carries a channel runtime across broadcast-day boundaries and journals what it aired.
 * MaintainContinuationAsync takes a snapshot and starts the next-day candidate when the
 * preparation window is reached. It also watches for a missing next-day plan or a plan for the
 * current day that could be joined, and falls back to a slate candidate when next-day preparation
 * fails. The candidates live in the DayContinuation, JoinContinuation and SlateContinuation fields
 * of ActiveChannelRuntime, and TrackCandidateRelease disposes each unused candidate once.
 * ObserveAsRunAsync turns snapshots into as-run rows and acknowledges armed airing receipts.
 * DisposeRunAsync tears down a finished run and reports its timing.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Persistence;
using Serilog;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Logs the jump count and total adjustment, then queues a one-frame as-run marker at the
    /// current plan frame. A negative PlanFrame is clamped, so -5 gives the span 0..1. A journaling
    /// failure is recorded on the runtime's operations journal health and logged. It never
    /// propagates to the caller.
    /// </summary>
    private async Task AppendClockJumpAsync(ActiveChannelRuntime active, ChannelProgramRuntimeSnapshot snapshot, int jumps)
    {
        // One timestamp serves as the start, end and record time, so the marker has zero
        // wall-clock length.
        var at = DateTimeOffset.UtcNow;
        HostLogging.ForChannel(_logger, active.ChannelId).Warning(
            "The pacing clock was re-based on the wall clock ({Jumps} time(s); {Adjustment:F0} ms in total)",
            jumps,
            snapshot.ClockAdjustmentMilliseconds);
        // The entry is queued with CancellationToken.None, so no caller token can abandon the
        // write part-way.
        try
        {
            // One durable marker per observed jump. A stable delta ID would drop later
            // re-bases after the first one, exactly when the clock is least trustworthy.
            await QueueAsRunAsync(active,
                new PlayoutAsRunEntry(
                    StableJournalId($"{active.CorrelationId}|clock-jump|{jumps}"),
                    active.ChannelId,
                    active.BroadcastDate.ToString("yyyy-MM-dd"),
                    active.ExecutionPlanId,
                    $"clock-jump:{jumps}",
                    snapshot.CurrentEventId,
                    Math.Max(0, snapshot.PlanFrame),
                    Math.Max(0, snapshot.PlanFrame) + 1,
                    at,
                    at,
                    Math.Max(0, snapshot.PlanFrame),
                    Math.Max(0, snapshot.PlanFrame),
                    "ClockJump",
                    $"clock.jump:{snapshot.ClockAdjustmentMilliseconds:F0}ms",
                    active.CorrelationId,
                    at),
                CancellationToken.None);
        }
        catch (Exception failure)
        {
            active.JournalHealth.Fail(JournalWriter.Operations, failure.Message, DateTimeOffset.UtcNow);
            HostLogging.ForChannel(_logger, active.ChannelId).Error(failure, "A clock jump could not be journaled");
        }
    }

    /// <summary>
    /// Records the handoff as a zero-length marker against the ended run's date and plan, at the
    /// last action's EndFrameExclusive. It carries the started run's correlation ID so the two days
    /// can be linked. Both plans need at least one action. With an empty action list the indexing
    /// throws inside the try, and the throw is handled like any journal failure.
    /// </summary>
    private async Task AppendDayRolledOverAsync(
        ActiveChannelRuntime ended, ActiveChannelRuntime started, DateTimeOffset at)
    {
        try
        {
            // The first action of the new day is named in the detail, which reads
            // oldDate->newDate:planId:firstActionId.
            var first = started.Plan.Actions[0];
            await QueueAsRunAsync(ended,
                new PlayoutAsRunEntry(
                    StableJournalId($"{ended.CorrelationId}|rollover|{started.BroadcastDate:yyyy-MM-dd}"),
                    ended.ChannelId,
                    ended.BroadcastDate.ToString("yyyy-MM-dd"),
                    ended.ExecutionPlanId,
                    $"rollover:{started.BroadcastDate:yyyy-MM-dd}",
                    null,
                    ended.Plan.Actions[^1].EndFrameExclusive,
                    ended.Plan.Actions[^1].EndFrameExclusive + 1,
                    at,
                    at,
                    ended.Plan.Actions[^1].EndFrameExclusive,
                    ended.Plan.Actions[^1].EndFrameExclusive,
                    "DayRolledOver",
                    $"{ended.BroadcastDate:yyyy-MM-dd}->{started.BroadcastDate:yyyy-MM-dd}:{started.ExecutionPlanId}:{first.Id}" +
                        (started.OnSlateBecause is { } kept ? ":on_slate:" + kept : string.Empty),
                    started.CorrelationId,
                    at),
                CancellationToken.None);
        }
        catch (Exception failure)
        {
            // Journal failures go to the ended runtime's health, because the row was queued
            // against that runtime.
            ended.JournalHealth.Fail(JournalWriter.Operations, failure.Message, DateTimeOffset.UtcNow);
            HostLogging.ForChannel(_logger, ended.ChannelId).Error(failure, "Day rollover could not be journaled");
        }
    }

    /// <summary>
    /// Builds the default request for tomorrow. It starts at frame 0, uses the published plan,
    /// keeps the current routes and moving preview port, and does not carry over clock
    /// synchronization.
    /// </summary>
    private static StartContextRequest NextDayRequest(ActiveChannelRuntime active)
    {
        return new StartContextRequest(
            active.NextBroadcastDate,
            FrameOverride: 0,
            IgnorePublishedPlan: false,
            active.Routes,
            active.MovingPreviewPort,
            PreserveClockSynchronization: false);
    }

    /// <summary>
    /// Idempotent: while a slate candidate exists it is returned unchanged, so repeated failures do
    /// not start more preparations. MaintainContinuationAsync ignores the returned task, because
    /// the fields hold it.
    /// </summary>
    private Task<ContinuationCandidate> BeginSlateContinuation(ActiveChannelRuntime active)
    {
        if (active.SlateContinuation is { } existing)
        {
            return existing;
        }

        if (active.DayContinuation is { } dayCandidate)
        {
            // The day candidate that could not be prepared is released before the slate replaces it.
            TrackCandidateRelease(active, dayCandidate);
        }

        // The with expression copies the default next-day request and changes only
        // IgnorePublishedPlan. The candidate is therefore prepared for the same date and frame 0
        // without the published plan.
        var failCorrect = PrepareContinuationAsync(active, NextDayRequest(active) with
        {
            IgnorePublishedPlan = true
        });
        // The same task goes into both fields, so boundary code that looks at DayContinuation
        // finds the slate. RetainUnselectedContinuations deduplicates the task and releases it at
        // most once.
        active.SlateContinuation = failCorrect;
        active.DayContinuation = failCorrect;
        return failCorrect;
    }

    /// <summary>The operator alert ID for the tomorrow-preparation problem of this channel and date.</summary>
    private static string NextDayPrepareFailedAlertKey(string channelId, DateOnly date)
    {
        // The key includes the date, so each failing date gets its own alert instead of
        // overwriting an earlier one.
        return $"{channelId}:schedule:next_day_prepare_failed:{date:yyyy-MM-dd}";
    }

    /// <summary>The alert ID for the join race loss of this channel.</summary>
    private static string JoinFailedAlertKey(string channelId)
    {
        // One key per channel, with no plan or date, so repeated join failures update a single
        // alert.
        return $"{channelId}:schedule:join_failed";
    }

    /// <summary>
    /// Marks the next day as crossing on the slate, logs, and raises a Critical alert. A failed
    /// alert write is absorbed here, so the caller still goes on to start the slate candidate.
    /// </summary>
    private async Task RaiseNextDayPrepareFailedAsync(
        ActiveChannelRuntime active, RolloverDecision decision, DateTimeOffset now)
    {
        // Set before the database call, so the slate reason survives even when the alert cannot be
        // stored.
        active.NextDayOnSlateBecause = decision.Code;
        HostLogging.ForChannel(_logger, active.ChannelId).Error(
            "The programme for {BroadcastDate} could not be prepared; the channel will cross the boundary on the slate: {Reason}",
            active.NextBroadcastDate,
            decision.Detail);
        try
        {
            await _database.RaiseAlertAsync(
                NextDayPrepareFailedAlertKey(active.ChannelId, active.NextBroadcastDate),
                active.ChannelId,
                "Critical",
                "schedule.next_day.prepare_failed",
                "playoutAlertNextDayPrepareFailed",
                decision.Detail,
                active.CorrelationId,
                now,
                CancellationToken.None);
        }
        catch (Exception failure)
        {
            active.JournalHealth.Fail(JournalWriter.Operations, failure.Message, DateTimeOffset.UtcNow);
            HostLogging.ForChannel(_logger, active.ChannelId).Error(
                failure, "The next-day preparation failure could not be journaled");
        }
    }

    /// <summary>
    /// Cancellation passes through to the caller. Every other failure of the upkeep pass is only
    /// logged, so one bad pass does not end the runtime loop.
    /// </summary>
    private async Task MaintainContinuationSafelyAsync(ActiveChannelRuntime active, ChannelProgramRuntimeSnapshot snapshot)
    {
        try
        {
            await MaintainContinuationAsync(active, snapshot, DateTimeOffset.UtcNow);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            HostLogging.ForChannel(_logger, active.ChannelId).Error(failure, "Channel continuation upkeep failed");
        }
    }

    private async Task MaintainContinuationAsync(ActiveChannelRuntime active, ChannelProgramRuntimeSnapshot snapshot, DateTimeOffset now)
    {
        // Continuation work only happens while the programme is Running, Playing or Paused. Other
        // states leave all candidates untouched.
        if (snapshot.State is not (ChannelProgramRuntimeState.Running or ChannelProgramRuntimeState.Playing or ChannelProgramRuntimeState.Paused))
        {
            return;
        }

        // Start preparing the next day once the end of the current day is inside the
        // preparation window.
        var remaining = active.Plan.BroadcastDay.EndsAt - now;
        // Example: 20 minutes remaining with a 30-minute window starts preparation. The null check
        // means this happens once per day, or again only after DayContinuation has been cleared.
        if (active.DayContinuation is null && remaining <= active.PreparationWindow)
        {
            // A staged mid-day join is abandoned in favour of the day boundary. The session's
            // pending cut is cancelled before the candidate is released, and both join fields are
            // cleared.
            if (active.JoinContinuation is { } joined)
            {
                active.Session.CancelRollover();
                TrackCandidateRelease(active, joined);
                active.JoinContinuation = null;
                active.JoinAtPlanFrame = null;
            }
            active.DayContinuation = PrepareContinuationAsync(active, NextDayRequest(active));
        }

        // The next day's absence is an alertable fact, and a plan published for the current
        // day mid-flight can still be joined.
        if (now - active.LastPlanWatchAt >= PlanWatchInterval)
        {
            // The watch time is stamped before the awaits. A watch that throws still waits a full
            // PlanWatchInterval before it is tried again.
            active.LastPlanWatchAt = now;
            await WatchNextDayAsync(active, remaining, now);
            // A join is only considered while the runtime waits for a published plan and no day or
            // join candidate exists.
            if (active.WaitsForPublishedPlan && active.DayContinuation is null && active.JoinContinuation is null)
            {
                await WatchForPublishedPlanAsync(active, now);
            }
        }

        // Only a faulted day candidate that is not the slate itself qualifies, and only while no
        // slate exists. A faulted slate is therefore never replaced by another slate here.
        if (active.DayContinuation is { IsFaulted: true } failed && !ReferenceEquals(failed, active.SlateContinuation)
            && active.SlateContinuation is null)
        {
            // A boundary needs a candidate; a next day that could not be prepared falls back to the slate.
            var failure = failed.Exception?.GetBaseException() ?? new InvalidOperationException("unknown");
            var decision = RolloverDecision.Decide(active.NextBroadcastDate, failure);
            // Outcomes other than ContinueOnSlate leave the faulted day candidate in place and raise no
            // alert.
            if (decision.Outcome is RolloverOutcome.ContinueOnSlate)
            {
                // The day will cross the boundary on the slate, so name that, loudly.
                TrackCandidateRelease(active, failed);
                await RaiseNextDayPrepareFailedAsync(active, decision, now);
                BeginSlateContinuation(active);
            }
        }

        // The cut is requested only after the join candidate is ready. RequestRolloverAt returns
        // whether the session accepted it, and a false result leaves JoinRequested unset so the
        // next pass asks again.
        if (active.JoinContinuation is { IsCompletedSuccessfully: true } && active.JoinAtPlanFrame is { } joinAt)
        {
            if (!active.JoinRequested)
            {
                // A rejected cut is observed on a later tick. Do not let a boolean suppress the retry.
                active.JoinRequested = active.Session.RequestRolloverAt(joinAt);
            }
        }
        // A failed join is released and cleared. Its plan ID and time are stored for the back-off
        // in WatchForPublishedPlanAsync, and a Warning alert is raised. This alert call is not
        // wrapped, so its failure leaves the method for MaintainContinuationSafelyAsync to log.
        if (active.JoinContinuation is { IsFaulted: true } joinFailed)
        {
            TrackCandidateRelease(active, joinFailed);
            // Only the sanitized base message reaches the alert detail.
            var joinFailure = Sanitize(joinFailed.Exception?.GetBaseException().Message ?? "unknown");
            active.JoinContinuation = null;
            active.JoinAtPlanFrame = null;
            // A failed race is remembered so the same plan cannot re-stage in a loop;
            // it still gets its chance once the back-off passes.
            active.FailedJoinPlanId = active.JoinPlanId;
            active.FailedJoinAt = now;
            await _database.RaiseAlertAsync(
                JoinFailedAlertKey(active.ChannelId),
                active.ChannelId,
                "Warning",
                "schedule.join_failed",
                "playoutAlertScheduleJoinFailed",
                joinFailure,
                active.CorrelationId,
                now,
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Checks whether tomorrow's plan is published once the boundary is within the larger of
    /// PreparationWindow and NextDayWarningLead. If it is published, any raised alert is resolved.
    /// If not, the alert is raised, and raised again only when its severity changes. Example, with
    /// a 2-hour warning lead and a 30-minute critical lead: at 90 minutes remaining a Warning is
    /// raised, at 25 minutes it escalates to Critical, and later passes raise nothing more.
    /// </summary>
    private async Task WatchNextDayAsync(ActiveChannelRuntime active, TimeSpan remaining, DateTimeOffset now)
    {
        var warningLead = active.PreparationWindow > NextDayWarningLead ? active.PreparationWindow : NextDayWarningLead;
        if (remaining > warningLead)
        {
            return;
        }

        var nextDate = active.NextBroadcastDate;
        // Only the presence of the plan matters here; its content is not read.
        var present = await _database.GetPublishedExecutionPlanAsync(active.ChannelId, nextDate, CancellationToken.None) is not null;
        var alertKey = NextDayMissingAlertKey(active.ChannelId, nextDate);
        if (present)
        {
            // A plan published mid-flight resolves the condition without waiting to roll over.
            if (active.NextDayAlertSeverity is not null)
            {
                // The alert is resolved only if this runtime raised it, which avoids a database
                // call on every watch.
                await _database.ResolveAlertAsync(alertKey, now, CancellationToken.None);
                active.NextDayAlertSeverity = null;
            }

            return;
        }

        var severity = remaining <= NextDayCriticalLead ? "Critical" : "Warning";
        if (string.Equals(active.NextDayAlertSeverity, severity, StringComparison.Ordinal))
        {
            return;
        }

        await _database.RaiseAlertAsync(
            alertKey,
            active.ChannelId,
            severity,
            "schedule.next_day_missing",
            "playoutAlertNextDayMissing",
            nextDate.ToString("yyyy-MM-dd"),
            active.CorrelationId,
            now,
            CancellationToken.None);
        // The severity is stored only after the raise succeeds, so a failed raise is retried on
        // the next watch.
        active.NextDayAlertSeverity = severity;
    }

    private static string NextDayMissingAlertKey(string channelId, DateOnly date) => $"{channelId}:schedule:next_day_missing:{date:yyyy-MM-dd}";

    /// <summary>
    /// Stages a join of a plan published for the current day. The cut frame is the first frame at
    /// or after now plus the preparation window, counted from the day's start. Example: a day
    /// starting at 06:00 at 25 fps, now 10:00 and a 1-minute window gives 3660 seconds, so frame
    /// 91500.
    /// </summary>
    private async Task WatchForPublishedPlanAsync(ActiveChannelRuntime active, DateTimeOffset now)
    {
        var candidate = await _database.GetPublishedExecutionPlanAsync(active.ChannelId, active.BroadcastDate, CancellationToken.None);
        if (candidate is null)
        {
            return;
        }

        // The same plan ID is refused until FailedJoinRetryInterval has passed since its failure.
        // A different plan is staged at once.
        if (string.Equals(candidate.Id, active.FailedJoinPlanId, StringComparison.Ordinal)
            && now - active.FailedJoinAt < FailedJoinRetryInterval)
        {
            // This exact plan just lost its race; it does not deserve a re-stage loop.
            return;
        }

        var day = BroadcastDayPlan.DayFrames(active.Plan.BroadcastDay, active.FrameRate);
        var roundedFrame = FrameMath.FrameAtOrAfter(
            active.Plan.BroadcastDay.StartsAt,
            now + active.PreparationWindow,
            active.FrameRate);
        // No join when the cut would fall outside the day, or when at most twice the preparation
        // window remains. Those last minutes belong to next-day preparation.
        if (roundedFrame >= day
            || active.Plan.BroadcastDay.EndsAt - now <= active.PreparationWindow * 2)
        {
            return;
        }

        active.JoinAtPlanFrame = roundedFrame;
        // Resetting JoinRequested lets the new candidate's cut be requested once it is ready.
        active.JoinRequested = false;
        active.JoinPlanId = candidate.Id;
        // The candidate is prepared for today's date, starting at the cut frame, from the
        // published plan.
        active.JoinContinuation = PrepareContinuationAsync(active, new StartContextRequest(
            active.BroadcastDate,
            roundedFrame,
            IgnorePublishedPlan: false,
            active.Routes,
            active.MovingPreviewPort,
            PreserveClockSynchronization: false));
        // Resolves the missing-plan alert keyed to today's date, which was raised while today was
        // still the next day.
        await _database.ResolveAlertAsync(
            NextDayMissingAlertKey(active.ChannelId, active.BroadcastDate), now, CancellationToken.None);
    }

    /// <summary>Disposes a candidate's session once its preparation has ended.</summary>
    private static Task DisposeCandidateAsync(Task<ContinuationCandidate> pending)
    {
        return AsyncResourceRelease.ReleasePreparedAsync(pending, candidate => candidate.Session.DisposeAsync(), null).AsTask();
    }

    /// <summary>
    /// Queues disposal of a candidate at most once per task. CandidateReleases is keyed by the
    /// pending task itself.
    /// </summary>
    private static void TrackCandidateRelease(ActiveChannelRuntime active, Task<ContinuationCandidate> pending)
    {
        // The Lazy makes sure one candidate is disposed only once, however often it is released.
        var created = new Lazy<Task>(() => DisposeCandidateAsync(pending), LazyThreadSafetyMode.ExecutionAndPublication);
        var release = active.CandidateReleases.GetOrAdd(pending, created);
        // Value is read only on the Lazy that won GetOrAdd. A losing Lazy is never evaluated, so
        // its factory never runs.
        var task = release.Value;
        // Only the caller that inserted the Lazy records the task in PendingReleases, so each
        // release task appears there once.
        if (ReferenceEquals(created, release))
        {
            active.PendingReleases.Add(task);
        }
    }

    /// <summary>
    /// Releases every candidate except the selected one, then clears all three fields. If selected
    /// is null, every candidate is released.
    /// </summary>
    private static void RetainUnselectedContinuations(ActiveChannelRuntime active, Task<ContinuationCandidate> selected)
    {
        // The three properties may name one candidate; release each unselected one once.
        foreach (var pending in new[] { active.DayContinuation, active.JoinContinuation, active.SlateContinuation }.OfType<Task<ContinuationCandidate>>().Distinct())
        {
            if (!ReferenceEquals(pending, selected))
            {
                TrackCandidateRelease(active, pending);
            }
        }
        active.DayContinuation = null;
        active.JoinContinuation = null;
        active.SlateContinuation = null;
    }

    private ValueTask ReleaseRuntimeResourcesAsync(ActiveChannelRuntime active)
    {
        // Cancel/Close and terminal completion can both ask to release one runtime. The second
        // caller waits for and reuses the same Once instead of admitting overlapping disposals.
        return AsyncResourceRelease.OnceAsync(active.ResourceReleaseGate, ref active.ResourceRelease, () => ReleaseRuntimeResourcesCoreAsync(active));
    }

    /// <summary>
    /// Finishes an ended run. First the advertising journal transfer, then mark-monitor abort (if
    /// any) and recording finish, handed to AsyncResourceRelease.RunAsync together.
    /// </summary>
    private async Task DisposeRunAsync(ActiveChannelRuntime ended)
    {
        TransferFinishedAdvertisingJournal(ended);
        var release = new List<Func<ValueTask>>();
        if (ended.MarkMonitor is { } monitor)
        {
            // The field is cleared before release, so later code no longer sees a monitor that is
            // being aborted.
            ended.MarkMonitor = null;
            release.Add(() => AbortMarkMonitorAsync(ended, monitor));
        }
        release.Add(() => FinishSessionRecordingAsync(ended.Session));
        try
        {
            // The using scope ends with the try block, so the teardown measurement is closed
            // before ReportTiming drains it.
            using var teardown = ended.Session.Timing.Measure("host-old-run-release", -1);
            await AsyncResourceRelease.RunAsync(release);
        }
        finally
        {
            // Timing is drained in finally, so events are logged even when release throws.
            ReportTiming(ended);
        }
    }

    /// <summary>
    /// Drains the session's timing collector into the log. It warns with a count when events were
    /// dropped. Ticks are logged with Stopwatch.Frequency, so a stage lasted (Finished - Started) /
    /// Frequency seconds.
    /// </summary>
    private void ReportTiming(ActiveChannelRuntime active)
    {
        try
        {
            var batch = active.Session.Timing.Drain();
            if (batch.Dropped != 0)
            {
                HostLogging.ForChannel(_logger, active.ChannelId).Warning(
                    "Runtime timing events dropped: {Count}", batch.Dropped);
            }

            foreach (var item in batch.Events)
            {
                HostLogging.ForChannel(_logger, active.ChannelId).Information(
                    "Runtime timing {Plan} #{Sequence} {Stage}; frame {Frame}; source {SourceFrame}; ticks {Started}..{Finished}; frequency {Frequency}",
                    active.ExecutionPlanId,
                    item.Sequence,
                    item.Stage,
                    item.Frame,
                    item.SourceFrame,
                    item.Started,
                    item.Finished,
                    Stopwatch.Frequency);
            }
        }
        catch (Exception)
        {
            // A cancelled or closed private collector has no journal work to lose.
        }
    }

    /// <summary>
    /// Runs as-run, outage and alert observation in that order. Success marks the operations
    /// journal healthy again. continuing keeps outages and alerts from treating a final snapshot as
    /// the end, while as-run still closes its action.
    /// </summary>
    private async Task ObserveRuntimeSafelyAsync(
        ActiveChannelRuntime active,
        ChannelProgramRuntimeSnapshot snapshot,
        bool final,
        Exception? failure,
        bool continuing = false)
    {
        try
        {
            await ObserveAsRunAsync(active, snapshot, final, failure);
            await ObserveOutputOutagesAsync(active, snapshot, final && !continuing);
            await ObserveRuntimeAlertsAsync(active, snapshot, final && !continuing, failure);
            active.JournalHealth.Recover(JournalWriter.Operations);
        }
        catch (Exception failureCase)
        {
            // An AsRunBacklogWriteException leaves the operations health unchanged here and is
            // only logged.
            if (failureCase is not AsRunBacklogWriteException)
            {
                active.JournalHealth.Fail(JournalWriter.Operations, failureCase.Message, DateTimeOffset.UtcNow);
            }

            HostLogging.ForChannel(_logger, active.ChannelId).Error(failureCase, "Channel operations journal failed");
        }
    }

    /// <summary>
    /// Persists a checkpoint and keeps its result on the separate Checkpoint health, so checkpoint
    /// trouble does not mark the operations journal failed.
    /// </summary>
    private async Task PersistCheckpointSafelyAsync(ActiveChannelRuntime active)
    {
        try
        {
            await PersistCheckpointAsync(active, false, CancellationToken.None);
            active.JournalHealth.Recover(JournalWriter.Checkpoint);
        }
        catch (Exception failure)
        {
            active.JournalHealth.Fail(JournalWriter.Checkpoint, failure.Message, DateTimeOffset.UtcNow);
            HostLogging.ForChannel(_logger, active.ChannelId).Warning(failure, "Channel checkpoint failed");
        }
    }

    /// <summary>
    /// Turns one snapshot into as-run state in this order: operator commands, skipped actions,
    /// closing the previous action, opening the current one, slate marking, closing the final
    /// delivery, then graphics failures, cue preview, armed airings and history flush.
    /// </summary>
    private async Task ObserveAsRunAsync(ActiveChannelRuntime active, ChannelProgramRuntimeSnapshot snapshot, bool final, Exception? failure)
    {
        // Each operator control sequence is handled once. The stored sequence advances even when
        // the command is not a TakeNext of the current action.
        if (snapshot.OperatorControlSequence > active.LastOperatorControlSequence)
        {
            if (string.Equals(snapshot.LastOperatorCommand, "TakeNext", StringComparison.Ordinal)
                && active.CurrentAction is { } skippedAction
                && string.Equals(skippedAction.Action.Id, snapshot.LastOperatorActionId, StringComparison.Ordinal))
            {
                // A TakeNext on the open action marks it Skipped, ending at the plan frame the
                // operator acted on, before it is closed below.
                skippedAction.ManualResult = "Skipped";
                skippedAction.ManualCode = "operator.take_next";
                skippedAction.ManualEndFrame = snapshot.LastOperatorPlanFrame;
            }
            active.LastOperatorControlSequence = snapshot.OperatorControlSequence;
        }

        await RecordSkippedActionsAsync(active, snapshot);

        var actionId = snapshot.CurrentActionId;
        // The open action is closed when the current ID differs, including when it is null, or on
        // a final snapshot.
        if (active.CurrentAction is not null && (!string.Equals(active.CurrentAction.Action.Id, actionId, StringComparison.Ordinal) || final))
        {
            await FinalizeAsRunAsync(active, snapshot, failure, final);
        }

        // A new record is opened only on a non-final snapshot with nothing open, a current ID, and
        // an ID not reported as skipped.
        if (!final && active.CurrentAction is null && actionId is not null
            && !snapshot.SkippedActionIds.Contains(actionId, StringComparer.Ordinal))
        {
            var action = active.Plan.Actions.FirstOrDefault(item => string.Equals(item.Id, actionId, StringComparison.Ordinal));
            if (action is not null)
            {
                // Reuse the retained delivery start when it belongs to this action and covers
                // the current frame; otherwise the action is taken as starting now.
                var delivery = snapshot.LastProgramDelivery;
                // Example: a delivery for this action spanning frames 100..250 at PlanFrame 180
                // gives start frame 100 and its StartedAt. At PlanFrame 250 the span no longer
                // covers the frame, so the start becomes max(action.StartFrame, 250) and the time
                // becomes now.
                var observedStart = delivery is { ActionId: var lastAction }
                    && lastAction == action.Id
                    && delivery.StartFrame <= snapshot.PlanFrame
                    && delivery.EndFrame > snapshot.PlanFrame
                    ? delivery
                    : null;
                var startedAt = observedStart?.StartedAt ?? DateTimeOffset.UtcNow;
                var startFrame = observedStart?.StartFrame ?? Math.Max(action.StartFrame, snapshot.PlanFrame);
                // A delivery that already used the fallback has counted its own activation.
                active.CurrentAction = new ActiveAsRunAction(
                    action,
                    startedAt,
                    startFrame,
                    observedStart?.UsedFallback == true
                        ? snapshot.FallbackActivations - 1
                        : snapshot.FallbackActivations)
                {
                    UsedSlate = observedStart?.UsedSlate ?? false
                };
            }
        }

        // The exact error code engine.output.slate marks the open action as having aired on the
        // slate. The flag is never cleared here.
        if (active.CurrentAction is not null && snapshot.ErrorCode == "engine.output.slate")
        {
            // Remember that the current action fell back to the slate.
            active.CurrentAction.UsedSlate = true;
        }

        // A terminal action may already have handed off to another action or day before the final
        // host snapshot. Its retained delivery tail closes that programme.
        if (final && active.CurrentAction is null && snapshot.LastProgramDelivery is { } delivered
            && (active.LastClosedProgrammeActionId != delivered.ActionId || active.LastClosedProgrammeEnd <= delivered.StartFrame)
            && active.Plan.Actions.FirstOrDefault(action => action.Id == delivered.ActionId) is { } deliveredAction)
        {
            active.CurrentAction = new ActiveAsRunAction(
                deliveredAction,
                delivered.StartedAt,
                delivered.StartFrame,
                delivered.UsedFallback ? snapshot.FallbackActivations - 1 : snapshot.FallbackActivations)
            {
                UsedSlate = delivered.UsedSlate
            };
            // The delivery's own EndedAt is passed as the end time, instead of the snapshot time.
            await FinalizeAsRunAsync(active, snapshot, failure, final, delivered.EndedAt);
        }

        await RecordGraphicsFailuresAsync(active, snapshot);
        RefreshCuePreview(active, snapshot);
        await RecordArmedAiringsAsync(active);
        await FlushHistoryAsync(active);
    }

    /// <summary>
    /// Makes every armed airing receipt durable and then acknowledges it; a receipt that conflicts
    /// with its stored row stops the pass.
    /// </summary>
    private async Task RecordArmedAiringsAsync(ActiveChannelRuntime active)
    {
        History(active);
        // Once the advertising journal is marked transferred, this runtime no longer reads or
        // acknowledges receipts.
        if (active.AdvertisingJournalTransferred)
        {
            return;
        }
        // Observe first, append second. Source release may remove a record concurrently; reading
        // after success could acknowledge an appended row whose record no longer exists.
        var (airings, lost) = active.Session.ArmedAirings.Read();
        // Appends are idempotent by ID: a missing row is appended, and a stored row equal apart
        // from OperatorNote is accepted. On a conflict the throw stops the loop, so that receipt
        // and the ones after it stay unacknowledged.
        foreach (var airing in airings)
        {
            var wanted = ArmedEntry(active, airing);
            var stored = await _database.GetAsRunAsync(wanted.Id, CancellationToken.None);
            if (stored is null)
            {
                await _database.AppendAsRunAsync(wanted, CancellationToken.None);
            }
            else if (stored with { OperatorNote = null } != wanted)
            {
                throw new InvalidDataException("An advertising journal receipt conflicts with its stored row.");
            }
            // Only Completed airings with an event ID count as delivered events.
            if (airing.Result == "Completed" && airing.Action.EventId is { } aired)
            {
                active.DeliveredEvents.Add(aired);
            }
            active.Session.ArmedAirings.Acknowledge(airing.Sequence);
        }
        // lost is a running total. An alert is raised only when it grows, so 3 then 5 re-raises
        // once with "5" under the same correlation-based key.
        if (lost > active.ReportedArmedJournalLoss)
        {
            await _database.RaiseAlertAsync(
                active.CorrelationId + ":armed-journal-loss",
                active.ChannelId,
                "Warning",
                "channel.journal.entries_lost",
                "playoutAlertJournalEntriesLost",
                lost.ToString(System.Globalization.CultureInfo.InvariantCulture),
                active.CorrelationId,
                DateTimeOffset.UtcNow,
                CancellationToken.None);
            active.ReportedArmedJournalLoss = lost;
        }
    }
}
