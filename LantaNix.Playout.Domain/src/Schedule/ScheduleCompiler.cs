/*
 * Turns a published rundown version into an execution plan for one channel and broadcast date,
 * after checking its stored hash and validation. Compile takes frame positions from the built
 * timeline and emits primary actions for every repeat of each aired event. It routes events of
 * armed blocks into per-block break lists, then fills the remaining gaps with slate, filler or a
 * held last frame. Graphics layers, including one age-rating plate per qualifying event, are
 * compiled against the same timeline. One decisions list is shared across these steps, so skips,
 * trims, holds and dropped layers are all recorded. Actions are sorted before the plan hash is
 * computed, and the plan id is taken from that hash.
 */
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Schedule;

public static class ScheduleCompiler
{
    public static ExecutionPlan Compile(RundownVersion version, ScheduleCompilationContext context)
    {
        // Rejections come in order: not published or no stored hash, then a stored hash that
        // differs from a fresh computation, then blocking validation issues; each throws
        // ScheduleCompilationException with a code and the version id.
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(context);
        if (version.State != RundownVersionState.Published || version.ContentHash is null)
        {
            throw new ScheduleCompilationException("rundown.not_published", version.Id);
        }
        // Ordinal comparison against a recomputed hash means content that no longer matches its
        // published hash cannot be compiled.
        if (!string.Equals(version.ContentHash, RundownContentHasher.Compute(version), StringComparison.Ordinal))
        {
            throw new ScheduleCompilationException("rundown.integrity_mismatch", version.Id);
        }
        var validation = ScheduleValidator.Validate(version, context.Validation);
        if (validation.HasBlockingIssues)
        {
            throw new ScheduleCompilationException("rundown.validation_blocked", version.Id);
        }

        var timeline = ScheduleTimeline.Build(version, context.Channel, context.BroadcastDate);
        var actions = new List<ExecutionPlanAction>();
        var decisions = new List<ExecutionPlanDecision>();
        // armedActions maps an armed block id to its actions and gets an entry only when that
        // block actually produces an action.
        var armedActions = new Dictionary<string, List<ExecutionPlanAction>>(StringComparer.Ordinal);
        var armedBlocks = version.Blocks.Where(block => block.IsArmed).ToDictionary(block => block.Id, StringComparer.Ordinal);
        // ToDictionary throws on a repeated event id, so event ids must be unique across all
        // blocks of the version.
        var eventsById = version.Blocks.SelectMany(block => block.Events)
            .ToDictionary(item => item.Id, StringComparer.Ordinal);

        // With no timeline entries, one fallback action covers the whole day from frame 0 to the
        // day's frame count, and gaps are not processed at all.
        if (timeline.Entries.Count == 0)
        {
            var fallback = new ScheduleSourceReference(ScheduleSourceKind.MediaAssetRevision,
                context.Channel.FallbackAssetRevisionId);
            actions.Add(Action("empty-day-fallback", ExecutionActionKind.EmptyDayFallback, null,
                context.Resolve(fallback), 0, timeline.BroadcastDayFrameCount, timeline, context, 0,
                ExecutionActionEndBehavior.Normal, EventOverrunPolicy.Continue, MissingSourcePolicy.StopAndSlate));
            decisions.Add(new("schedule.empty.uses_fallback", version.Id, 0, null));
        }
        else
        {
            foreach (var scheduled in timeline.Entries)
            {
                // An entry skipped by the next boundary, or left with no frames because its end is
                // at or before its start, yields no action, only a decision at its start frame.
                if (scheduled.SkippedByNextBoundary || scheduled.EndFrameExclusive <= scheduled.StartFrame)
                {
                    decisions.Add(new("event.skipped_for_boundary", scheduled.EventId, scheduled.StartFrame, null));
                    continue;
                }
                // Armed entries go into their block's own list instead of the main list, so they
                // never appear in Actions and are never matched by a hold-previous gap.
                var sink = scheduled.IsArmed
                    ? armedActions.TryGetValue(scheduled.BlockId, out var armed) ? armed
                        : armedActions[scheduled.BlockId] = new List<ExecutionPlanAction>()
                    : actions;
                // The indexer throws if the timeline names an event that no block of this version
                // contains.
                var eventDefinition = eventsById[scheduled.EventId];
                var duration = eventDefinition.PlannedDurationFrames;
                var trimOffset = TrimOffsetFrames(eventDefinition, context.Channel.Format.FrameRate);
                long cursor = scheduled.StartFrame;
                // Each repeat lasts PlannedDurationFrames from where the previous one ended, the
                // last repeat always runs to the entry end, and the loop stops once the cursor
                // reaches the end. Example: start 0, end 250, duration 100, RepeatCount 3 gives
                // 0–100, 100–200, 200–250; with end 150 only 0–100 and 100–150 are made. A
                // RepeatCount of 0 makes no action.
                for (var iteration = 0; iteration < eventDefinition.RepeatCount && cursor < scheduled.EndFrameExclusive; iteration++)
                {
                    long repeatEnd = iteration == eventDefinition.RepeatCount - 1
                        ? scheduled.EndFrameExclusive
                        : Math.Min(scheduled.EndFrameExclusive, checked(cursor + duration));
                    // A null join policy is compared as the enum's default value; any policy other
                    // than StartFromBeginning seeks by the timeline's join offset.
                    long offset = eventDefinition.JoinPolicy.GetValueOrDefault() == JoinInProgressPolicy.StartFromBeginning
                        ? 0
                        : scheduled.JoinOffsetFrames;
                    // The first repeat is event:<id> and later ones event:<id>#n. Only the first
                    // repeat adds the join offset to the trim offset, so later repeats start again
                    // at the trimmed in point. The hard-time flag and overrun policy are set only
                    // for HardTime triggers.
                    sink.Add(Action(
                        iteration == 0 ? $"event:{scheduled.EventId}" : $"event:{scheduled.EventId}#{iteration + 1}",
                        ExecutionActionKind.Primary,
                        scheduled.EventId,
                        context.Resolve(eventDefinition.Source),
                        cursor,
                        repeatEnd,
                        timeline,
                        context,
                        iteration == 0 ? checked(offset + trimOffset) : trimOffset,
                        ExecutionActionEndBehavior.Normal,
                        eventDefinition.OverrunPolicy,
                        eventDefinition.MissingPolicy,
                        eventDefinition.TriggerType == EventTriggerType.HardTime,
                        hardTimeOverrun: eventDefinition.TriggerType == EventTriggerType.HardTime
                            ? eventDefinition.HardTimeOverrunPolicy : null));
                    cursor = repeatEnd;
                }
                if (eventDefinition.RepeatCount > 1)
                {
                    decisions.Add(new("event.repeated", scheduled.EventId, scheduled.StartFrame, null));
                }
                if (scheduled.TrimmedByNextBoundary)
                {
                    decisions.Add(new("event.trimmed_for_boundary", scheduled.EventId, scheduled.EndFrameExclusive, null));
                }
            }

            // Gaps run in start order because a hold extends the held action's end to the gap end,
            // which lets an adjacent later hold gap find and extend the same action again.
            foreach (var gap in timeline.Gaps.OrderBy(item => item.StartFrame))
            {
                if (gap.EndFrameExclusive <= gap.StartFrame)
                {
                    continue;
                }
                // A gap aimed at an armed block is left unfilled, and the ignored fill is
                // recorded.
                if (gap.TargetKind == "block" && armedBlocks.ContainsKey(gap.TargetId))
                {
                    decisions.Add(new("block.armed.fill_ignored", gap.TargetId, gap.StartFrame, null));
                    continue;
                }
                ResolvedScheduleSource source;
                if (gap.FillKind == ScheduleGapFillKind.HoldPrevious)
                {
                    // Only a primary action in the main list that ends exactly at the gap start
                    // can be held; filler, slate and armed actions don't qualify, and finding none
                    // throws.
                    int previous = actions.FindLastIndex(action => action.Kind == ExecutionActionKind.Primary
                        && action.EndFrameExclusive == gap.StartFrame);
                    if (previous < 0)
                    {
                        throw new ScheduleCompilationException("gap.hold_without_previous", gap.TargetId);
                    }
                    var existing = actions[previous];
                    // The original end is kept as PlaybackEndFrameExclusive only the first time,
                    // through ??. Playback therefore still stops there, while the action and its
                    // EndsAt stretch to the gap end holding the last frame. The decision detail is
                    // the held frame count, e.g. a gap from 500 to 575 gives "75".
                    actions[previous] = existing with
                    {
                        PlaybackEndFrameExclusive = existing.PlaybackEndFrameExclusive ?? existing.EndFrameExclusive,
                        EndFrameExclusive = gap.EndFrameExclusive,
                        EndsAt = FrameMath.TimestampAtFrame(timeline.BroadcastDay.StartsAt,
                            gap.EndFrameExclusive, context.Channel.Format.FrameRate),
                        EndBehavior = ExecutionActionEndBehavior.HoldLastFrame,
                        WaitsForEventId = gap.WaitsForEventId
                    };
                    decisions.Add(new("gap.hold_previous", gap.TargetId, gap.StartFrame,
                        (gap.EndFrameExclusive - gap.StartFrame).ToString()));
                    continue;
                }
                // Slate gaps play the channel fallback asset; other fills use the gap's filler
                // override or else the channel filler policy id, both resolved as media asset
                // revisions.
                var reference = gap.FillKind == ScheduleGapFillKind.Slate
                    ? new ScheduleSourceReference(ScheduleSourceKind.MediaAssetRevision,
                        context.Channel.FallbackAssetRevisionId)
                    : new ScheduleSourceReference(ScheduleSourceKind.MediaAssetRevision,
                        gap.FillerPolicyOverride ?? context.Channel.FillerPolicyId);
                source = context.Resolve(reference);
                // The id combines target kind, target id and start frame, so two gaps for one
                // target stay distinct when they start on different frames.
                actions.Add(Action($"gap:{gap.TargetKind}:{gap.TargetId}:{gap.StartFrame}",
                    gap.FillKind == ScheduleGapFillKind.Slate ? ExecutionActionKind.Slate : ExecutionActionKind.FillerLoop,
                    null, source, gap.StartFrame, gap.EndFrameExclusive, timeline, context, 0,
                    ExecutionActionEndBehavior.Normal, EventOverrunPolicy.Continue, MissingSourcePolicy.StopAndSlate,
                    isHardTime: false, waitsForEventId: gap.WaitsForEventId));
            }
        }

        // At the same start frame non-primary actions sort before primary ones, and ordinal id
        // breaks any remaining tie, giving one fixed order for the hash and the plan.
        actions = actions.OrderBy(action => action.StartFrame)
            .ThenBy(action => action.Kind == ExecutionActionKind.Primary ? 1 : 0)
            .ThenBy(action => action.Id, StringComparer.Ordinal)
            .ToList();
        var formatHash = ChannelFormatFingerprint.Compute(context.Channel.Format);
        // Graphics layers and the decisions they add are not passed to the hash, and decisions go
        // in as added rather than in the sorted order stored in the plan.
        var planHash = ComputePlanHash(context, version, timeline.BroadcastDay, formatHash, actions, decisions);
        var graphicsLayers = CompileGraphicsLayers(version, timeline, context, decisions);
        // The id is "plan-" plus the first 32 characters of the hash. Armed breaks are kept only
        // for blocks with at least one action, ordered by block id and named from the armed block
        // definition.
        return new ExecutionPlan(
            id: "plan-" + planHash[..32],
            channelId: context.ChannelId,
            rundownVersionId: version.Id,
            rundownContentHash: version.ContentHash!,
            broadcastDate: context.BroadcastDate,
            broadcastDay: timeline.BroadcastDay,
            channelFormatHash: formatHash,
            minimumProtocolVersion: context.MinimumProtocolVersion,
            actions: actions,
            decisions: decisions.OrderBy(item => item.AtFrame).ThenBy(item => item.Code, StringComparer.Ordinal).ToArray(),
            requiredOutputReservations: context.RequiredOutputReservations,
            integrityHash: planHash,
            graphicsLayers: graphicsLayers,
            armedBreaks: [.. armedActions
                .Where(pair => pair.Value.Count > 0)
                .Select(pair => new ExecutionPlanArmedBreak(pair.Key, armedBlocks[pair.Key].Name,
                    armedBlocks[pair.Key].TriggerName, pair.Value))
                .OrderBy(item => item.BlockId, StringComparer.Ordinal)]);
    }

    // The compositing layers: each enabled layer is active over its parent
    // event's window, or the whole broadcast day for a standalone layer, and
    // carries resolved media only where it names one (a logo image or a
    // squeeze background). Layers are ordered by layer, then id; layers whose
    // parent wasn't aired are dropped with a decision.
    private static IReadOnlyList<ExecutionPlanGraphicsLayer> CompileGraphicsLayers(
        RundownVersion version,
        ScheduleTimelineResult timeline,
        ScheduleCompilationContext context,
        List<ExecutionPlanDecision> decisions)
    {
        var secondary = version.SecondaryEvents;
        if (secondary.Count == 0)
        {
            return Array.Empty<ExecutionPlanGraphicsLayer>();
        }
        // When the timeline has several aired entries for one event, the first in entry order
        // supplies the parent window.
        var airedEvents = timeline.Entries
            .Where(entry => !entry.SkippedByNextBoundary && entry.EndFrameExclusive > entry.StartFrame)
            .GroupBy(entry => entry.EventId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var eventsById = version.Blocks.SelectMany(block => block.Events)
            .ToDictionary(item => item.Id, StringComparer.Ordinal);
        var blockCategories = version.Blocks.ToDictionary(block => block.Id, block => block.Category, StringComparer.Ordinal);
        var compiled = new List<ExecutionPlanGraphicsLayer>();
        foreach (var layer in secondary)
        {
            if (!layer.Enabled)
            {
                continue;
            }
            // Age-rating layers fan out into per-event plates on their own path and skip the
            // window logic below.
            if (layer.Data is AgeRatingLayerData plate)
            {
                CompileAgeRatingPlates(layer, plate, timeline, context, eventsById, blockCategories, airedEvents, compiled, decisions);
                continue;
            }
            long activationStart, activationEnd;
            if (layer.ParentEventId is { } parentId)
            {
                if (!airedEvents.TryGetValue(parentId, out var parent))
                {
                    // The decision is placed at frame 0 because an unaired parent has no window.
                    decisions.Add(new("graphics.parent_not_aired", layer.Id, 0, null));
                    continue;
                }
                activationStart = parent.StartFrame;
                activationEnd = parent.EndFrameExclusive;
            }
            else
            {
                activationStart = 0;
                activationEnd = timeline.BroadcastDayFrameCount;
            }
            // The layer narrows its activation range; an empty or inverted result drops the layer
            // with a decision at the activation start.
            var (windowStart, windowEnd) = layer.Window(activationStart, activationEnd);
            if (windowEnd <= windowStart)
            {
                decisions.Add(new("graphics.window_empty", layer.Id, activationStart, null));
                continue;
            }
            ResolvedScheduleSource? source = null;
            var mediaReference = layer.Data switch
            {
                LogoLayerData logo => logo.MediaAssetRevisionId,
                SqueezeLayerData squeeze => squeeze.BackgroundImageRevisionId,
                _ => null
            };
            // A null, empty or whitespace reference leaves Source null rather than being resolved.
            if (!string.IsNullOrWhiteSpace(mediaReference))
            {
                source = context.Resolve(new ScheduleSourceReference(ScheduleSourceKind.MediaAssetRevision, mediaReference));
            }
            compiled.Add(new ExecutionPlanGraphicsLayer(layer.Id, layer.ParentEventId, layer.Kind, layer.Layer,
                windowStart, windowEnd, layer.Data, layer.FailurePolicy, source, layer.FadeInFrames, layer.FadeOutFrames));
        }
        return compiled.OrderBy(item => item.Layer).ThenBy(item => item.Id, StringComparer.Ordinal).ToArray();
    }

    // One age-rating plate per aired content event: a standalone plate
    // ("film overall") covers every aired event except advertising; a
    // parent-linked plate covers its one parent. Each plate resolves its own
    // window inside its event, carries the plate's override or the event's
    // own rating as a value — never an image — and compiles to a decision
    // instead of a plate for an event whose rating is unstated and not
    // overridden.
    private static void CompileAgeRatingPlates(
        SecondaryEvent layer,
        AgeRatingLayerData plate,
        ScheduleTimelineResult timeline,
        ScheduleCompilationContext context,
        IReadOnlyDictionary<string, PlayoutEvent> eventsById,
        IReadOnlyDictionary<string, string> blockCategories,
        IReadOnlyDictionary<string, ScheduleTimelineEntry> aired,
        List<ExecutionPlanGraphicsLayer> compiled,
        List<ExecutionPlanDecision> decisions)
    {
        var format = context.Channel.Format.FrameRate;
        // Seconds become frames at the channel rate with integer truncation, and the result is
        // never below one frame. For example, 5 seconds at 25/1 is 125 frames, and at 30000/1001
        // it is 150000/1001, truncated to 149.
        var defaultVisibleFrames = Math.Max(1, plate.EffectiveVisibleSeconds * format.Numerator / format.Denominator);
        IEnumerable<ScheduleTimelineEntry> entries;
        if (layer.ParentEventId is { } parentId)
        {
            if (!aired.TryGetValue(parentId, out var parent))
            {
                decisions.Add(new("graphics.parent_not_aired", layer.Id, 0, null));
                return;
            }
            // A parent-linked plate covers only its parent's first aired entry.
            entries = [parent];
        }
        else
        {
            // Advertising wears zero plates.
            entries = timeline.Entries
                .Where(entry => !entry.SkippedByNextBoundary && entry.EndFrameExclusive > entry.StartFrame)
                .Where(entry => !BlockCategories.IsAdvertising(blockCategories.GetValueOrDefault(entry.BlockId)))
                .OrderBy(entry => entry.StartFrame)
                .ThenBy(entry => entry.EventId, StringComparer.Ordinal);
        }
        foreach (var entry in entries)
        {
            // The plate's override wins; otherwise the rating comes from the event's resolved
            // source, looked up only when the event id is known.
            var rating = plate.Override;
            if (!MediaAgeRatings.IsStated(rating) && eventsById.TryGetValue(entry.EventId, out var eventDefinition))
            {
                rating = context.Resolve(eventDefinition.Source).AgeRating;
            }
            if (!MediaAgeRatings.IsStated(rating))
            {
                // A decision, not a plate.
                decisions.Add(new("graphics.age_rating.unknown", layer.Id, entry.StartFrame, entry.EventId));
                continue;
            }
            // The plate starts offset frames into the entry, is dropped silently if that lands at
            // or past the entry end, and is clamped to the entry end. Example: entry 1000–1500,
            // offset 50, no duration, default 125 gives 1050–1175; with offset 480 it gives
            // 1480–1500.
            var start = checked(entry.StartFrame + layer.OffsetFromStartFrames);
            if (start >= entry.EndFrameExclusive)
            {
                continue;
            }
            var end = Math.Min(entry.EndFrameExclusive, checked(start + (layer.DurationFrames ?? defaultVisibleFrames)));
            if (end <= start)
            {
                continue;
            }
            // Standalone plates get the id layer#event so each event's plate stays distinct, while
            // a parent-linked plate keeps the layer id; the plate data is copied with the chosen
            // rating.
            compiled.Add(new ExecutionPlanGraphicsLayer(
                layer.ParentEventId == null ? layer.Id + "#" + entry.EventId : layer.Id,
                entry.EventId, layer.Kind, layer.Layer, start, end,
                plate with { Rating = rating }, layer.FailurePolicy, null,
                layer.FadeInFrames, layer.FadeOutFrames));
        }
    }

    // A trimmed event airs from its in point: the in point, converted from the
    // source rate to the channel rate, becomes the action's source offset and
    // is added to a join seek on the first iteration.
    private static long TrimOffsetFrames(PlayoutEvent scheduled, Rational channelRate)
    {
        var trim = scheduled.Trim;
        if (trim == null)
        {
            return 0;
        }
        var inPoint = trim.InPointInclusive;
        if (inPoint.Frame == 0)
        {
            return 0;
        }
        var sourceRate = inPoint.FrameRate;
        // The formula is frame × channel numerator × source denominator ÷ (channel denominator ×
        // source numerator), truncated, and checked makes overflow throw. Example: in point 50 at
        // 25/1 on a 50/1 channel gives 50×50×1÷(1×25) = 100.
        return checked(inPoint.Frame * channelRate.Numerator * sourceRate.Denominator
            / (channelRate.Denominator * sourceRate.Numerator));
    }

    /// <summary>
    /// Start and end timestamps come from the broadcast day start at the channel frame rate, and
    /// every action is given a cut transition.
    /// </summary>
    private static ExecutionPlanAction Action(string id, ExecutionActionKind kind, string? eventId,
        ResolvedScheduleSource source, long start, long end, ScheduleTimelineResult timeline,
        ScheduleCompilationContext context, long sourceOffset, ExecutionActionEndBehavior endBehavior,
        EventOverrunPolicy overrun, MissingSourcePolicy missing,
        bool isHardTime = false, string? waitsForEventId = null,
        HardTimeOverrunPolicy? hardTimeOverrun = null)
    {
        var startsAt = FrameMath.TimestampAtFrame(timeline.BroadcastDay.StartsAt, start, context.Channel.Format.FrameRate);
        var endsAt = FrameMath.TimestampAtFrame(timeline.BroadcastDay.StartsAt, end, context.Channel.Format.FrameRate);
        return new ExecutionPlanAction(id, kind, eventId, source, start, end, startsAt, endsAt, sourceOffset,
            EventTransitionKind.Cut, overrun, missing, endBehavior, isHardTime, waitsForEventId, hardTimeOverrun);
    }

    /// <summary>
    /// The version content hash is non-null here because Compile rejects a version without one
    /// before reaching this call.
    /// </summary>
    private static string ComputePlanHash(
        ScheduleCompilationContext context,
        RundownVersion version,
        BroadcastDayWindow window,
        string formatHash,
        IReadOnlyList<ExecutionPlanAction> actions,
        IReadOnlyList<ExecutionPlanDecision> decisions) =>
        ExecutionPlanHash.Compute(context.ChannelId, version.Id, version.ContentHash!, context.BroadcastDate,
            window, formatHash, context.MinimumProtocolVersion, context.RequiredOutputReservations,
            actions, decisions);
}
