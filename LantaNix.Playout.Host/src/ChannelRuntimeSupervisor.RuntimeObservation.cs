/*
 * Turns each runtime snapshot of a channel into persisted records: as-run journal entries for
 * graphics failures, skipped or interrupted actions and closed programme actions, plus raised and
 * resolved alerts for output outages, variant restarts, HLS cleanup, SCTE-35 rewrite limits,
 * upcoming-source risk, fallback and programme errors. Fields on ActiveChannelRuntime (cursors,
 * counters, sets of reported ids, the currently open alert codes) let each method compare the new
 * snapshot with what was already reported, so a condition is raised on change and resolved when it
 * clears. Journal ids are hashes of correlation id and event details, so identical inputs yield
 * identical ids. When final is passed, open outages and some alerts are closed and missed
 * advertising blocks are checked.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using LantaNix.Playout.Application.Outputs;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;
using Serilog;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    /// <summary>
    /// The drained failures are kept in one list and walked twice: first every failure is queued as
    /// an as-run entry, then warnings are alerted, then every failure is alerted, so all journal
    /// entries for this call are queued before any failure alert.
    /// </summary>
    private async Task RecordGraphicsFailuresAsync(ActiveChannelRuntime active, ChannelProgramRuntimeSnapshot snapshot)
    {
        var failures = active.Session.DrainGraphicsFailures();
        // One timestamp serves as start, end and record time for every graphics entry queued in
        // this call.
        var failureAt = DateTimeOffset.UtcNow;
        foreach (var failure in failures)
        {
            // When no plan layer has the failing id, the entry falls back to a one-frame span at
            // the current plan frame, e.g. plan frame 900 gives frames 900 to 901.
            var layer = active.Plan.GraphicsLayers.FirstOrDefault(item =>
                string.Equals(item.Id, failure.LayerId, StringComparison.Ordinal));
            // The journal id is hashed from correlation, the literal graphics tag and the layer id
            // only, so repeated failures of one layer within one correlation produce the same id.
            await QueueAsRunAsync(active, new PlayoutAsRunEntry(
                StableJournalId(active.CorrelationId + "|graphics|" + failure.LayerId),
                active.ChannelId, active.BroadcastDate.ToString("yyyy-MM-dd"), active.ExecutionPlanId,
                "graphics:" + failure.LayerId, failure.EventId,
                layer?.StartFrame ?? snapshot.PlanFrame,
                layer?.EndFrameExclusive ?? snapshot.PlanFrame + 1,
                failureAt, failureAt, snapshot.PlanFrame, snapshot.PlanFrame,
                "GraphicsFailed", failure.ErrorCode ?? "graphics.failed", active.CorrelationId, failureAt),
                CancellationToken.None);
        }
        foreach (var warning in active.Session.DrainGraphicsWarnings())
        {
            // The alert key is per channel and layer; a missing warning code defaults to the crawl
            // source code, and only the field feed code selects the field-feed message key.
            await _database.RaiseAlertAsync(
                active.ChannelId + ":graphics-source:" + warning.LayerId, active.ChannelId, "Warning",
                warning.WarningCode ?? "graphics.crawl.source_failed",
                warning.WarningCode == "graphics.field_feed.failed"
                    ? "playoutAlertGraphicsFieldFeedFailed"
                    : "playoutAlertGraphicsSourceFailed",
                warning.WarningDetail, active.CorrelationId, DateTimeOffset.UtcNow, CancellationToken.None);
        }
        foreach (var failure in failures)
        {
            // Unlike the as-run entries above, each failure alert takes its own current timestamp.
            var at = DateTimeOffset.UtcNow;
            await _database.RaiseAlertAsync(
                active.ChannelId + ":graphics:" + failure.LayerId, active.ChannelId, "Warning",
                "graphics.layer_failed", "playoutAlertGraphicsLayerFailed",
                failure.ErrorDetail ?? failure.ErrorCode, active.CorrelationId, at,
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Keeps the cue preview fields in step with the snapshot's next action: no next action clears
    /// all five fields, an unchanged requested id returns at once, and an id absent from the plan
    /// returns without being marked as requested, so it is checked again on later snapshots.
    /// </summary>
    private void RefreshCuePreview(ActiveChannelRuntime active, ChannelProgramRuntimeSnapshot snapshot)
    {
        if (snapshot.NextActionId is not { } nextActionId)
        {
            active.CuePreviewRequestedActionId = null;
            active.CuePreviewPath = null;
            active.CuePreviewCapturedAt = null;
            active.CuePreviewActionId = null;
            active.CuePreviewErrorCode = null;
            return;
        }
        if (string.Equals(active.CuePreviewRequestedActionId, nextActionId, StringComparison.Ordinal))
            return;
        var action = active.Plan.Actions.FirstOrDefault(item => string.Equals(item.Id, nextActionId, StringComparison.Ordinal));
        if (action is null) return;
        // Marking the request before the work starts makes later snapshots return early while
        // generation is still running.
        active.CuePreviewRequestedActionId = nextActionId;
        // The preview is generated on the thread pool and not awaited, so the observation loop
        // does not wait for it.
        _ = Task.Run(async () =>
        {
            try
            {
                var preview = await _cuePreviews.GenerateAsync(
                    active.ChannelId, action.Id, action.Source.ResolvedUri,
                    action.SourceOffsetFrames, active.FrameRate, CancellationToken.None);
                // If the next action changed while the preview was being generated, the result is
                // dropped so it cannot overwrite fields for the newer action.
                if (!string.Equals(active.CuePreviewRequestedActionId, action.Id, StringComparison.Ordinal)) return;
                active.CuePreviewPath = preview.Path;
                active.CuePreviewCapturedAt = preview.CapturedAt;
                // The action id is recorded only when a path was produced, while the error code is
                // stored in either case.
                active.CuePreviewActionId = preview.Path is null ? null : action.Id;
                active.CuePreviewErrorCode = preview.ErrorCode;
            }
            catch (Exception error)
            {
                // On an exception only the error code is set; the requested id stays, so this
                // action is not requested again, and the other preview fields keep their earlier
                // values.
                active.CuePreviewErrorCode = "cue.failed";
                HostLogging.ForChannel(_logger, active.ChannelId)
                    .Warning(error, "Cue preview failed");
            }
        });
    }

    /// <summary>
    /// RecordedSkippedActions is a cursor into SkippedActionIds, so only ids added since the last
    /// call are handled; with cursor 2 and five ids, indices 2, 3 and 4 are processed and the
    /// cursor becomes 5. This relies on the list only growing.
    /// </summary>
    private async Task RecordSkippedActionsAsync(ActiveChannelRuntime active, ChannelProgramRuntimeSnapshot snapshot)
    {
        for (var index = active.RecordedSkippedActions; index < snapshot.SkippedActionIds.Count; index++)
        {
            var skippedId = snapshot.SkippedActionIds[index];
            var action = active.Plan.Actions.FirstOrDefault(item =>
                string.Equals(item.Id, skippedId, StringComparison.Ordinal));
            // Ids missing from the plan and the action still being observed are not queued here;
            // the observed action is closed by FinalizeAsRunAsync.
            if (action is not null && active.CurrentAction?.Action.Id != skippedId)
            {
                var now = DateTimeOffset.UtcNow;
                // The planning outcome for the action is used as the code, defaulting to an
                // operator skip.
                var code = snapshot.ActionOutcomes?.GetValueOrDefault(action.Id) ?? "operator.skip";
                // With an interrupted span the entry is marked Interrupted and carries the span's
                // real times and frames; without one it is Skipped, with now as both times and a
                // zero-length span at the planned start frame.
                var interrupted = snapshot.InterruptedActionSpans?.GetValueOrDefault(action.Id);
                await QueueAsRunAsync(active, new PlayoutAsRunEntry(
                    StableJournalId(active.CorrelationId + "|" + action.Id + "|skipped"),
                    active.ChannelId, active.BroadcastDate.ToString("yyyy-MM-dd"), active.ExecutionPlanId,
                    action.Id, action.EventId, action.StartFrame, action.EndFrameExclusive,
                    interrupted?.StartedAt ?? now, interrupted?.EndedAt ?? now,
                    interrupted?.StartFrame ?? action.StartFrame, interrupted?.EndFrame ?? action.StartFrame,
                    interrupted is null ? "Skipped" : "Interrupted", code, active.CorrelationId, now),
                    CancellationToken.None);
            }
        }
        // The cursor advances past every id, including ones not queued above, so they are never
        // revisited.
        active.RecordedSkippedActions = snapshot.SkippedActionIds.Count;
    }

    /// <summary>
    /// Closes the observed programme action: works out actual start and end, picks a result state,
    /// queues the as-run entry, records the closing, clears CurrentAction and resolves an open
    /// fallback alert. CurrentAction must be set before calling, as it is dereferenced with the
    /// null-forgiving operator.
    /// </summary>
    private async Task FinalizeAsRunAsync(
        ActiveChannelRuntime active,
        ChannelProgramRuntimeSnapshot snapshot,
        Exception? failure,
        bool final,
        DateTimeOffset? deliveredEndAt = null)
    {
        var observed = active.CurrentAction!;
        var span = snapshot.LastProgramDelivery;
        // The last delivery span is trusted only if it belongs to this action and covers its
        // observed start frame; with actual start 1000, a span from 990 to 1250 matches but one
        // from 1010 to 1250 does not.
        var matchedSpan = span is not null && span.ActionId == observed.Action.Id
            && span.StartFrame <= observed.ActualStartFrame && span.EndFrame > observed.ActualStartFrame
            ? span
            : null;
        // End time precedence is the explicit delivered end, then the matched span end, then the
        // current time.
        var endedAt = deliveredEndAt ?? matchedSpan?.EndedAt ?? DateTimeOffset.UtcNow;
        var actualStart = matchedSpan?.StartFrame ?? observed.ActualStartFrame;
        var actualStartAt = matchedSpan?.StartedAt ?? observed.ActualStartAt;
        // Clamping keeps the recorded end time from falling before the start time.
        if (endedAt < actualStartAt) endedAt = actualStartAt;
        // End frame precedence is the manual end, then the snapshot's interrupted end, then the
        // matched span end, then the plan frame; Math.Max keeps it at or after the actual start
        // frame.
        var endFrame = Math.Max(actualStart,
            observed.ManualEndFrame ?? (snapshot.InterruptedActionEndFrames?.TryGetValue(observed.Action.Id, out var dynamicEnd) == true
                ? dynamicEnd
                : matchedSpan?.EndFrame ?? snapshot.PlanFrame));
        var ranUntilPlannedEnd = endFrame >= observed.Action.EndFrameExclusive;
        // True when the end frame came from a span that ended before the current plan frame; in
        // that case an ending runtime does not mark a short action as Interrupted.
        var reachedFrameWithoutRenderedSpan = matchedSpan is not null
            && endFrame == matchedSpan.EndFrame && matchedSpan.EndFrame < snapshot.PlanFrame;
        var planningOutcome = snapshot.ActionOutcomes?.GetValueOrDefault(observed.Action.Id);
        // The first matching rule wins: failure, manual result, planning outcomes, slate use, more
        // fallback activations than at start, ending short of the planned end, a late start, then
        // Completed. For example an action planned from frame 500 that started at 520 and ran to
        // its planned end with no outcome becomes Joined.
        var state = failure is not null ? "Failed" : observed.ManualResult is { } manual ? manual
            : planningOutcome == "overrun.continue" ? "Overran"
            : planningOutcome is "overrun.trim" or "overrun.take_next" or "overrun.slate" or "source.missing" ? "Interrupted"
            : planningOutcome == "source.missing_slate" ? "Slate"
            : observed.UsedSlate ? "Slate"
            : snapshot.FallbackActivations > observed.FallbackActivationsAtStart ? "Fallback"
            : (final || snapshot.State is ChannelProgramRuntimeState.Ending or ChannelProgramRuntimeState.Ended)
                && !ranUntilPlannedEnd && !reachedFrameWithoutRenderedSpan ? "Interrupted"
            : actualStart > observed.Action.StartFrame ? "Joined"
            : "Completed";
        // Only Completed, Joined and Overran actions count their event as delivered, which the
        // advertising block check reads later.
        if (observed.Action.EventId is not null && state is "Completed" or "Joined" or "Overran")
        {
            active.DeliveredEvents.Add(observed.Action.EventId);
        }
        // Including actual start frame and time in the hash gives each distinct start of the same
        // action its own journal id.
        var journalId = StableJournalId($"{active.CorrelationId}|{observed.Action.Id}|{actualStart}|{actualStartAt:O}");
        // The result code takes the manual code, then the planning outcome, then the snapshot
        // error, then the failure code; the gain comes from the channel normalisation setting and
        // the source's integrated loudness and true peak.
        await QueueAsRunAsync(active, new PlayoutAsRunEntry(
            journalId, active.ChannelId, active.BroadcastDate.ToString("yyyy-MM-dd"),
            active.ExecutionPlanId, observed.Action.Id, observed.Action.EventId,
            observed.Action.StartFrame, observed.Action.EndFrameExclusive,
            actualStartAt, endedAt, actualStart, endFrame,
            state, observed.ManualCode ?? planningOutcome ?? snapshot.ErrorCode ?? (failure is null ? null : FailureCode(failure)), active.CorrelationId,
            endedAt, LoudnessNormalisation.GainDb(
                active.AudioNormalisation, observed.Action.Source.IntegratedLufs,
                observed.Action.Source.TruePeakDbtp)), CancellationToken.None);
        // The closed action and its end frame are kept on the runtime after CurrentAction is
        // cleared.
        active.LastClosedProgrammeActionId = observed.Action.Id;
        active.LastClosedProgrammeEnd = endFrame;
        active.CurrentAction = null;
        // The fallback alert opened by ObserveRuntimeAlertsAsync is resolved when the action
        // closes, stamped with the action's end time.
        if (active.SourceFallbackAlertOpen)
        {
            await _database.ResolveAlertAsync(active.ChannelId + ":source:fallback", endedAt, CancellationToken.None);
            active.SourceFallbackAlertOpen = false;
        }
    }

    /// <summary>
    /// Clamps the configured preparation window into 30 seconds to 5 minutes: 10 seconds becomes 30
    /// seconds, 2 minutes stays, 10 minutes becomes 5 minutes. A null configuration throws.
    /// </summary>
    internal static TimeSpan PreparationBudget(PlayoutChannelConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var programmed = configuration.PreparationWindow;
        var bounded = programmed > TimeSpan.FromSeconds(30) ? programmed : TimeSpan.FromSeconds(30);
        return bounded <= TimeSpan.FromMinutes(5) ? bounded : TimeSpan.FromMinutes(5);
    }

    private async Task ObserveOutputOutagesAsync(
        ActiveChannelRuntime active, ChannelProgramRuntimeSnapshot snapshot, bool final)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var variant in snapshot.Outputs)
        {
            // A missing restart entry reads as 0; the alert is raised only when the restart count
            // rises above the last reported value, which is then stored.
            if (variant.RestartCount > active.ReportedVariantRestarts.GetValueOrDefault(variant.VariantId))
            {
                active.ReportedVariantRestarts[variant.VariantId] = variant.RestartCount;
                await _database.RaiseAlertAsync(
                    active.ChannelId + ":variant-restart:" + variant.VariantId, active.ChannelId,
                    "Warning", "output.variant_restarted", "playoutAlertVariantRestarted",
                    variant.ErrorDetail, active.CorrelationId + ":" + variant.VariantId, now, CancellationToken.None);
            }
            // HashSet.Add returns false for a variant already reported, so the lost alert is
            // raised at most once per variant for this runtime.
            if (variant.State == OutputVariantRuntimeState.Failed
                && variant.ErrorCode is "output.variant_restart_exhausted" or "output.variant_restart_failed"
                && active.ReportedVariantFailures.Add(variant.VariantId))
            {
                await _database.RaiseAlertAsync(
                    active.ChannelId + ":variant-lost:" + variant.VariantId, active.ChannelId,
                    "Critical", "output.variant_lost", "playoutAlertVariantLost",
                    variant.ErrorDetail, active.CorrelationId + ":" + variant.VariantId, now, CancellationToken.None);
            }
            foreach (var endpoint in variant.Endpoints)
            {
                // Endpoints without a policy on the runtime are skipped entirely, including the
                // outage checks below.
                if (!active.EndpointPolicies.TryGetValue(endpoint.EndpointId, out var policy)) continue;
                if (policy.Endpoint.Protocol == OutputProtocol.Hls)
                {
                    var cleanupAlert = active.ChannelId + ":hls-cleanup:" + endpoint.EndpointId;
                    // cleanupResolved is true only the first time an HLS endpoint is seen, so a
                    // clean first observation resolves any cleanup alert left under this key.
                    var cleanupResolved = active.HlsCleanupObserved.Add(endpoint.EndpointId);
                    if (!string.IsNullOrEmpty(endpoint.HlsCleanupErrorDetail))
                    {
                        // The cleanup warning is raised again only when its detail text differs
                        // from the one last reported.
                        if (active.HlsCleanupWarnings.GetValueOrDefault(endpoint.EndpointId) != endpoint.HlsCleanupErrorDetail)
                        {
                            await _database.RaiseAlertAsync(
                                cleanupAlert, active.ChannelId, "Warning", "output.hls.cleanup_failed",
                                "playoutHostHlsCleanupFailed",
                                policy.Endpoint.Name + ": " + endpoint.HlsCleanupErrorDetail,
                                active.CorrelationId, now, CancellationToken.None);
                            active.HlsCleanupWarnings[endpoint.EndpointId] = endpoint.HlsCleanupErrorDetail;
                        }
                    }
                    else if (active.HlsCleanupWarnings.Remove(endpoint.EndpointId) || cleanupResolved)
                    {
                        await _database.ResolveAlertAsync(cleanupAlert, now, CancellationToken.None);
                    }
                }
                if (endpoint.Scte35RewriteUnsupported && active.Scte35UnsupportedReported.Add(endpoint.EndpointId))
                {
                    await _database.RaiseAlertAsync(
                        active.ChannelId + ":scte35:" + endpoint.EndpointId, active.ChannelId,
                        "Warning", "scte35.pmt_unsupported", "playoutAlertScte35Unsupported",
                        policy.Endpoint.Name, active.CorrelationId, now, CancellationToken.None);
                }
                // Before any write, the grace is the startup grace or the reconnect maximum,
                // whichever is larger; after writes it is at least 2000 ms, so a reconnect maximum
                // of 1500 ms gives 2000 ms.
                var graceMs = endpoint.LastWriteAt is null && endpoint.BytesWritten == 0
                    ? Math.Max(StartupDeliveryGraceMilliseconds, policy.Endpoint.ReconnectMaximumMilliseconds)
                    : Math.Max(2000, policy.Endpoint.ReconnectMaximumMilliseconds);
                var threshold = TimeSpan.FromMilliseconds(graceMs);
                // An outage is sustained at once in the Failed state, or when Degraded or
                // Reconnecting has lasted at least the grace since the outage started.
                var sustained = endpoint.State == OutputDeliveryState.Failed ||
                                (endpoint.OutageStartedAt is { } outageAt && now - outageAt >= threshold &&
                                 endpoint.State is OutputDeliveryState.Degraded or OutputDeliveryState.Reconnecting);
                var open = active.OpenOutages.Contains(endpoint.EndpointId);
                // Recovery needs both the Healthy state and confidence of at least Local.
                var healthy = endpoint.State == OutputDeliveryState.Healthy && endpoint.Confidence >= OutputConfidenceLevel.Local;
                var dedupKey = active.ChannelId + ":output:" + endpoint.EndpointId;
                if (sustained && !open)
                {
                    var correlation = active.CorrelationId + ":" + endpoint.EndpointId;
                    // The outage id is hashed from the endpoint correlation and the outage start
                    // time, falling back to now when no start is known.
                    await _database.OpenOutputOutageAsync(new PlayoutOutputOutage(
                        StableJournalId(correlation + "|" + (endpoint.OutageStartedAt ?? now).ToString("O")),
                        active.ChannelId, variant.VariantId, endpoint.EndpointId,
                        endpoint.OutageStartedAt ?? now, null, policy.Endpoint.FailurePolicy.ToString(),
                        endpoint.Confidence.ToString(), endpoint.ErrorCode, correlation), CancellationToken.None);
                    await _database.RaiseAlertAsync(
                        dedupKey, active.ChannelId,
                        policy.Endpoint.IsRequired ? "Critical" : "Warning",
                        policy.Endpoint.IsRequired ? "output.required_unavailable" : "output.optional_unavailable",
                        policy.Endpoint.IsRequired ? "playoutAlertRequiredOutputLost" : "playoutAlertOptionalOutputLost",
                        endpoint.ErrorDetail, correlation, now, CancellationToken.None);
                    active.OpenOutages.Add(endpoint.EndpointId);
                }
                else if (open && (healthy || final))
                {
                    // An open outage closes only when the endpoint is healthy again or the runtime
                    // is finishing; a still degraded endpoint keeps it open.
                    await _database.CloseOutputOutageAsync(endpoint.EndpointId, now, endpoint.Confidence.ToString(), CancellationToken.None);
                    await _database.ResolveAlertAsync(dedupKey, now, CancellationToken.None);
                    active.OpenOutages.Remove(endpoint.EndpointId);
                }
            }
        }
        if (final)
        {
            // The final sweep closes outages whose endpoints no longer appear in the snapshot; the
            // set is copied first because it is modified inside the loop, and confidence is
            // recorded as None.
            foreach (var endpointId in active.OpenOutages.ToArray())
            {
                await _database.CloseOutputOutageAsync(endpointId, now, "None", CancellationToken.None);
                await _database.ResolveAlertAsync(active.ChannelId + ":output:" + endpointId, now, CancellationToken.None);
                active.OpenOutages.Remove(endpointId);
            }
        }
    }

    private async Task ObserveRuntimeAlertsAsync(
        ActiveChannelRuntime active, ChannelProgramRuntimeSnapshot snapshot,
        bool final, Exception? failure)
    {
        var now = DateTimeOffset.UtcNow;
        if (snapshot.UpcomingRiskActionId is not null)
        {
            // When the at-risk upcoming action changes, the alert for the previous action is
            // resolved before the new one is raised; the same action raises nothing again.
            if (!string.Equals(active.UpcomingRiskActionId, snapshot.UpcomingRiskActionId, StringComparison.Ordinal))
            {
                if (active.UpcomingRiskActionId is not null)
                    await _database.ResolveAlertAsync(active.ChannelId + ":upcoming:" + active.UpcomingRiskActionId, now, CancellationToken.None);
                await _database.RaiseAlertAsync(
                    active.ChannelId + ":upcoming:" + snapshot.UpcomingRiskActionId,
                    active.ChannelId, "Warning", snapshot.UpcomingRiskCode ?? "engine.source.upcoming_not_ready",
                    "playoutAlertUpcomingNotReady",
                    snapshot.UpcomingRiskEventId ?? snapshot.UpcomingRiskActionId,
                    active.CorrelationId, now, CancellationToken.None);
                active.UpcomingRiskActionId = snapshot.UpcomingRiskActionId;
            }
        }
        else if (active.UpcomingRiskActionId is not null)
        {
            await _database.ResolveAlertAsync(active.ChannelId + ":upcoming:" + active.UpcomingRiskActionId, now, CancellationToken.None);
            active.UpcomingRiskActionId = null;
        }

        // Each rise in fallback activations raises the fallback alert and sets the open flag,
        // which FinalizeAsRunAsync later clears.
        if (snapshot.FallbackActivations > active.LastFallbackActivations)
        {
            await _database.RaiseAlertAsync(
                active.ChannelId + ":source:fallback", active.ChannelId, "Critical",
                "engine.source.fallback_active", "playoutAlertFallbackActive",
                BoundAlertDetail(snapshot.ErrorDetail), active.CorrelationId, now, CancellationToken.None);
            active.SourceFallbackAlertOpen = true;
            active.LastFallbackActivations = snapshot.FallbackActivations;
        }

        var failureCode = failure is null ? null : FailureCode(failure);
        // An exception's failure code takes precedence over the snapshot's error code.
        var programCode = failureCode ?? snapshot.ErrorCode;
        // The slate code and any code starting with engine.source. never raise a programme alert
        // here.
        if (programCode is not null && programCode != "engine.output.slate"
            && !programCode.StartsWith("engine.source.", StringComparison.Ordinal))
        {
            // At most one programme alert is tracked; a different code resolves the previous alert
            // before raising the new one.
            if (!string.Equals(active.ProgramAlertCode, programCode, StringComparison.Ordinal))
            {
                if (active.ProgramAlertCode is not null)
                    await _database.ResolveAlertAsync(active.ChannelId + ":program:" + active.ProgramAlertCode, now, CancellationToken.None);
                await _database.RaiseAlertAsync(
                    active.ChannelId + ":program:" + programCode, active.ChannelId, "Critical",
                    programCode, "playoutAlertProgramFailed",
                    BoundAlertDetail(snapshot.ErrorDetail ?? failure?.Message), active.CorrelationId, now, CancellationToken.None);
                active.ProgramAlertCode = programCode;
            }
        }
        else if (active.ProgramAlertCode is not null && !final)
        {
            // A cleared programme code resolves the alert only while the runtime is not finishing;
            // on a final call the alert is left open.
            await _database.ResolveAlertAsync(active.ChannelId + ":program:" + active.ProgramAlertCode, now, CancellationToken.None);
            active.ProgramAlertCode = null;
        }

        if (final && active.UpcomingRiskActionId is not null)
        {
            await _database.ResolveAlertAsync(active.ChannelId + ":upcoming:" + active.UpcomingRiskActionId, now, CancellationToken.None);
            active.UpcomingRiskActionId = null;
        }
        // Missed advertising blocks are checked only on the final call.
        if (final) await ReportMissedAdvertisingBlocksAsync(active, snapshot.PlanFrame, now);
    }

    private async Task ReportMissedAdvertisingBlocksAsync(ActiveChannelRuntime active, long planFrame, DateTimeOffset now)
    {
        if (active.AdvertisingBlocks.Count == 0) return;
        // The day end is the exclusive end of the last action in plan order, or 0 for an empty
        // plan.
        var dayEndFrame = active.Plan.Actions.Count == 0
            ? 0
            : active.Plan.Actions[^1].EndFrameExclusive;
        foreach (var block in active.AdvertisingBlocks)
        {
            bool missed;
            string summary;
            if (block.IsArmed)
            {
                // Armed blocks are judged only once the plan frame reaches the day end, and count
                // as missed when their id is not among the aired armed breaks.
                if (planFrame < dayEndFrame) continue;
                missed = !active.AiredArmedBreaks.Contains(block.Id);
                summary = block.Name;
            }
            else
            {
                // Other blocks are judged once the plan frame reaches the end of their last event;
                // a block with no matching action gets 0 and is skipped. With three events of
                // which two were delivered, the summary reads name: 2/3 and the block is missed.
                var endFrame = BlockEndFrame(active.Plan, block);
                if (endFrame <= 0 || planFrame < endFrame) continue;
                var delivered = block.EventIds.Count(active.DeliveredEvents.Contains);
                missed = delivered < block.EventIds.Count;
                summary = $"{block.Name}: {delivered}/{block.EventIds.Count}";
            }
            if (!missed) continue;
            await _database.RaiseAlertAsync(
                active.ChannelId + ":block-missed:" + block.Id, active.ChannelId, "Critical",
                "block.missed", "playoutAlertBlockMissed", summary, active.CorrelationId, now,
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Returns the largest exclusive end frame among actions whose event id belongs to the block,
    /// compared ordinally, or 0 when none match.
    /// </summary>
    private static long BlockEndFrame(ExecutionPlan plan, AdvertisingBlock block)
    {
        var end = 0L;
        foreach (var action in plan.Actions)
        {
            if (action.EventId is { } eventId && block.EventIds.Contains(eventId, StringComparer.Ordinal)
                && action.EndFrameExclusive > end)
            {
                end = action.EndFrameExclusive;
            }
        }
        return end;
    }

    /// <summary>
    /// Hashes the UTF-8 text with SHA-256 and keeps the first 32 lowercase hex characters, 128
    /// bits, so the same input always gives the same id.
    /// </summary>
    private static string StableJournalId(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..32];

    /// <summary>
    /// Runs under the per-channel gate and moves the stored channel state toward the desired state
    /// when allowed; any error is logged and not rethrown, and the gate is released in every case.
    /// </summary>
    private async Task SynchronizeOperationalStateAsync(
        string channelId, PlayoutChannelState desired)
    {
        var gate = Gate(channelId);
        await gate.WaitAsync();
        try
        {
            // A channel no longer in the active runtimes is left untouched.
            if (!_active.ContainsKey(channelId)) return;
            var channel = await RequireChannelAsync(channelId, CancellationToken.None);
            // Nothing changes when the channel already has the desired state or is in Recovery.
            if (channel.State == desired || channel.State == PlayoutChannelState.Recovery) return;
            // Transitions the state machine does not allow are skipped without logging.
            if (PlayoutChannelStateMachine.CanTransition(channel.State, desired))
            {
                await TransitionAsync(channel, desired, "playout-host", "runtime-state", CancellationToken.None);
            }
        }
        catch (Exception error)
        {
            HostLogging.ForChannel(_logger, channelId).Error(error,
                "Channel state synchronization failed");
        }
        finally
        {
            gate.Release();
        }
    }
}
