/*
 * Lays a rundown version out on a frame timeline for one broadcast day, with every position
 * counted in frames from the window start. Blocks and their events are walked in order with one
 * cursor: a block may move the cursor to its resolved target start, each event's trigger picks its
 * start frame, and each event's end becomes the new cursor. Gaps and problems go into lists beside
 * the entries instead of being thrown; exceptions come only from null arguments, a missing
 * hard-time policy or an unknown trigger. Armed blocks are laid out but then rewind the cursor, so
 * they take no time from later blocks. Timestamps are moved into the channel's zone once, after
 * all frames are settled.
 */
using LantaNix.Playout.Domain.Channels;

namespace LantaNix.Playout.Domain.Schedule;

public static class ScheduleTimeline
{
    public static ScheduleTimelineResult Build(
        RundownVersion version,
        PlayoutChannelConfiguration channel,
        DateOnly broadcastDate)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(channel);
        var window = BroadcastClock.GetWindow(broadcastDate, channel.TimeZoneId, channel.BroadcastDayStart);
        // dayLimit is the last whole frame at or before the window end, counted from its start, so
        // it is the day's length in frames; starts must lie in [0, dayLimit) and ends beyond it
        // count as overruns.
        var dayLimit = FrameMath.FrameAtOrBefore(window.StartsAt, window.EndsAt, channel.Format.FrameRate);
        var entries = new List<ScheduleTimelineEntry>();
        var gaps = new List<ScheduleGapSegment>();
        var issues = new List<ScheduleIssue>();
        long cursor = 0;
        foreach (var block in version.Blocks)
        {
            // Saved so an armed block can rewind the cursor to it after its events are laid out.
            long previousCursor = cursor;
            var blockAnchor = cursor;
            if (block.TargetStart is not null)
            {
                // An unresolvable target start has already been reported by TryResolveFrame; the
                // block then anchors at the cursor as if it had no target.
                if (!TryResolveFrame(block.TargetStart, channel, window, block.Id, "block", issues, out blockAnchor))
                    blockAnchor = cursor;
                // Example: cursor 900 and anchor 1000 give a gap segment [900, 1000), slate if the
                // hard-end policy is Slate and filler otherwise, plus a warning carrying 100.
                if (blockAnchor > cursor)
                {
                    gaps.Add(new ScheduleGapSegment(cursor, blockAnchor, block.HardEndPolicy == BlockHardEndPolicy.Slate ? ScheduleGapFillKind.Slate : ScheduleGapFillKind.Filler, "block", block.Id, block.FillerPolicyOverride, null));
                    issues.Add(new ScheduleIssue("block.gap.before", ScheduleIssueSeverity.Warning, "block", block.Id, (blockAnchor - cursor).ToString()));
                }
                else if (blockAnchor < cursor)
                {
                    // An anchor before the cursor is blocking, yet the cursor still moves back to
                    // it, so this block's events overlap the previous ones.
                    issues.Add(new ScheduleIssue("block.overlap.before", ScheduleIssueSeverity.Blocking, "block", block.Id, (cursor - blockAnchor).ToString()));
                }
                cursor = blockAnchor;
            }

            // Marks where this block's entries begin, so TrimLast can only touch an entry of this
            // block.
            int firstEventIndex = entries.Count;
            foreach (var eventItem in block.Events)
            {
                long plannedStart = cursor;
                if (eventItem.PlannedStart is not null &&
                    !TryResolveFrame(eventItem.PlannedStart, channel, window, eventItem.Id, "event", issues, out plannedStart))
                    plannedStart = cursor;
                // Armed blocks ignore planned starts and triggers: every event follows on, so
                // gapBefore and overlapBefore stay zero.
                if (block.IsArmed)
                    plannedStart = cursor;
                // At most one of these is non-zero; they record how far the planned start misses
                // the cursor, whatever the trigger.
                long gapBefore = Math.Max(0L, plannedStart - cursor);
                long overlapBefore = Math.Max(0L, cursor - plannedStart);
                long start = cursor;
                long joinStart = 0;
                bool manualBlocked = false;
                var decision = ScheduleBoundaryDecision.Follow;
                var trigger = block.IsArmed ? EventTriggerType.Follow : eventItem.TriggerType;
                switch (trigger)
                {
                    case EventTriggerType.Manual:
                        // A manual event waits only with a policy other than ContinueSchedule and
                        // a deadline that resolves to a frame after the cursor; otherwise it is
                        // laid out as Follow. The deadline is resolved, and possibly reported as
                        // invalid, only when the first two checks pass.
                        if (eventItem.ManualWaitPolicy == ManualWaitPolicy.ContinueSchedule ||
                            eventItem.ManualDeadline is null ||
                            !TryResolveFrame(eventItem.ManualDeadline, channel, window, eventItem.Id, "event", issues, out var deadline) ||
                            deadline <= cursor)
                            goto case EventTriggerType.Follow;
                        // The event sits at the deadline, and the wait [cursor, deadline) becomes
                        // a hold or slate gap tagged with the event id.
                        manualBlocked = true;
                        start = deadline;
                        decision = eventItem.ManualWaitPolicy == ManualWaitPolicy.HoldCurrent ? ScheduleBoundaryDecision.HoldPrevious : ScheduleBoundaryDecision.SlateGap;
                        gaps.Add(new ScheduleGapSegment(cursor, deadline, eventItem.ManualWaitPolicy == ManualWaitPolicy.HoldCurrent ? ScheduleGapFillKind.HoldPrevious : ScheduleGapFillKind.Slate, "event", eventItem.Id, null, eventItem.Id));
                        // Holding needs something to hold: a non-armed, non-skipped entry of
                        // positive length that ends exactly at the cursor.
                        if (eventItem.ManualWaitPolicy == ManualWaitPolicy.HoldCurrent &&
                            !entries.Any(entry => !entry.IsArmed && !entry.SkippedByNextBoundary && entry.EndFrameExclusive == cursor && entry.EndFrameExclusive > entry.StartFrame))
                            issues.Add(new ScheduleIssue("event.hold_without_previous", ScheduleIssueSeverity.Blocking, "event", eventItem.Id));
                        break;
                    case EventTriggerType.HardTime:
                        // Underrun: the hard time is after the cursor, so the event waits and the
                        // wait is filled as the underrun policy says.
                        if (gapBefore > 0)
                        {
                            decision = eventItem.HardTimeUnderrunPolicy switch
                            {
                                HardTimeUnderrunPolicy.Fill => ScheduleBoundaryDecision.FillGap,
                                HardTimeUnderrunPolicy.Slate => ScheduleBoundaryDecision.SlateGap,
                                HardTimeUnderrunPolicy.HoldCurrent => ScheduleBoundaryDecision.HoldPrevious,
                                _ => throw new InvalidOperationException("Hard-time underrun policy is missing.")
                            };
                            start = plannedStart;
                            gaps.Add(new ScheduleGapSegment(cursor, plannedStart, eventItem.HardTimeUnderrunPolicy == HardTimeUnderrunPolicy.Fill ? ScheduleGapFillKind.Filler : eventItem.HardTimeUnderrunPolicy == HardTimeUnderrunPolicy.Slate ? ScheduleGapFillKind.Slate : ScheduleGapFillKind.HoldPrevious, "event", eventItem.Id, null, null));
                            if (eventItem.HardTimeUnderrunPolicy == HardTimeUnderrunPolicy.HoldCurrent &&
                                !entries.Any(entry => !entry.IsArmed && !entry.SkippedByNextBoundary && entry.EndFrameExclusive == cursor && entry.EndFrameExclusive > entry.StartFrame))
                                issues.Add(new ScheduleIssue("event.hold_without_previous", ScheduleIssueSeverity.Blocking, "event", eventItem.Id));
                        }
                        else if (overlapBefore > 0)
                        {
                            // Overrun: the hard time is before the cursor. AllowDelay keeps the
                            // cursor as start and runs the event late; the other two policies
                            // start at the planned frame and cut back whatever already runs past
                            // it.
                            decision = eventItem.HardTimeOverrunPolicy switch
                            {
                                HardTimeOverrunPolicy.TrimCurrent => ScheduleBoundaryDecision.TrimPrevious,
                                HardTimeOverrunPolicy.TakeNext => ScheduleBoundaryDecision.TakeNext,
                                HardTimeOverrunPolicy.AllowDelay => ScheduleBoundaryDecision.DelayHardTime,
                                _ => throw new InvalidOperationException("Hard-time overrun policy is missing.")
                            };
                            start = eventItem.HardTimeOverrunPolicy == HardTimeOverrunPolicy.AllowDelay ? cursor : plannedStart;
                            // With a start before the cursor, earlier entries ending after that
                            // start are shortened or skipped.
                            if (start < cursor && entries.Count > 0)
                                TrimPriorEntries(entries, start, window, channel, issues, eventItem.Id);
                        }
                        else
                            start = plannedStart;
                        break;
                    case EventTriggerType.JoinInProgress:
                        // Example: planned 100 and cursor 130 give start 130 and joinStart 30, so
                        // playback joins 30 frames in; with an earlier cursor the event waits for
                        // its planned frame and joins at zero.
                        start = Math.Max(cursor, plannedStart);
                        joinStart = Math.Max(0L, start - plannedStart);
                        decision = ScheduleBoundaryDecision.JoinAtScheduleOffset;
                        break;
                    case EventTriggerType.Follow:
                    case EventTriggerType.External:
                        start = cursor;
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown event trigger {eventItem.TriggerType}.");
                }
                long end;
                try
                {
                    // checked makes an overflowing duration raise instead of wrapping to a
                    // negative end.
                    end = checked(start + eventItem.TotalDurationFrames);
                }
                catch (OverflowException)
                {
                    issues.Add(new ScheduleIssue("event.duration.overflow", ScheduleIssueSeverity.Blocking, "event", eventItem.Id));
                    // An overflowing end is pinned one frame past dayLimit so it is also reported
                    // as overrunning the day.
                    end = checked(dayLimit + 1);
                }

                // Both false flags start unset; trimming and skipping are applied later by
                // replacing the entry with a modified copy.
                entries.Add(new ScheduleTimelineEntry(
                    block.Id,
                    eventItem.Id,
                    start,
                    end,
                    FrameMath.TimestampAtFrame(window.StartsAt, start, channel.Format.FrameRate),
                    FrameMath.TimestampAtFrame(window.StartsAt, end, channel.Format.FrameRate),
                    gapBefore,
                    overlapBefore,
                    decision,
                    false,
                    false,
                    joinStart,
                    block.IsArmed,
                    manualBlocked));
                // The cursor advances even inside armed blocks; the rewind happens once the whole
                // block is done.
                cursor = end;
                // Day-bound, gap and overlap issues are raised only for non-armed events.
                if (!block.IsArmed)
                {
                    if (start < 0 || start >= dayLimit)
                        issues.Add(new ScheduleIssue("event.start.outside_broadcast_day", ScheduleIssueSeverity.Blocking, "event", eventItem.Id));
                    if (end > dayLimit)
                        issues.Add(new ScheduleIssue("event.overruns_broadcast_day", ScheduleIssueSeverity.Warning, "event", eventItem.Id, (end - dayLimit).ToString()));
                    if (gapBefore > 0)
                        issues.Add(new ScheduleIssue("event.gap.before", ScheduleIssueSeverity.Warning, "event", eventItem.Id, gapBefore.ToString()));
                    // The warning code depends only on the overrun policy: delayed for AllowDelay,
                    // trimmed for the others.
                    if (overlapBefore > 0)
                        issues.Add(new ScheduleIssue(eventItem.HardTimeOverrunPolicy == HardTimeOverrunPolicy.AllowDelay ? "event.hard_time.delayed" : "event.previous.trimmed_for_hard_time", ScheduleIssueSeverity.Warning, "event", eventItem.Id, overlapBefore.ToString()));
                }
            }

            // The target is measured from the block anchor. Example: anchor 1000 and duration 500
            // give targetEnd 1500; a cursor of 1450 is a 50-frame underrun, 1600 a 100-frame
            // overrun.
            if (block.TargetDurationFrames is { } targetDuration)
            {
                long targetEnd;
                try { targetEnd = checked(blockAnchor + targetDuration); }
                catch (OverflowException)
                {
                    issues.Add(new ScheduleIssue("block.duration.overflow", ScheduleIssueSeverity.Blocking, "block", block.Id));
                    // Pinned past dayLimit, as with an overflowing event duration.
                    targetEnd = checked(dayLimit + 1);
                }
                long delta = cursor - targetEnd;
                if (delta < 0)
                {
                    issues.Add(new ScheduleIssue("block.underrun", ScheduleIssueSeverity.Warning, "block", block.Id, (-delta).ToString()));
                    // Only Pad and Slate fill the shortfall and move the cursor to targetEnd;
                    // other policies leave it at the last event's end.
                    if (block.HardEndPolicy is BlockHardEndPolicy.Pad or BlockHardEndPolicy.Slate)
                    {
                        gaps.Add(new ScheduleGapSegment(cursor, targetEnd, block.HardEndPolicy == BlockHardEndPolicy.Slate ? ScheduleGapFillKind.Slate : ScheduleGapFillKind.Filler, "block", block.Id, block.FillerPolicyOverride, null));
                        cursor = targetEnd;
                    }
                }
                else if (delta > 0)
                {
                    // An overrun is blocking only under the Overflow policy.
                    var severity = block.HardEndPolicy == BlockHardEndPolicy.Overflow ? ScheduleIssueSeverity.Blocking : ScheduleIssueSeverity.Warning;
                    issues.Add(new ScheduleIssue("block.overrun", severity, "block", block.Id, delta.ToString()));
                    // TrimLast cuts just the block's last entry, clamped to its start so its
                    // length never goes negative; the cursor is set back to targetEnd even if that
                    // is before the clamped end.
                    if (block.HardEndPolicy == BlockHardEndPolicy.TrimLast && entries.Count > firstEventIndex)
                    {
                        var last = entries[^1];
                        entries[^1] = last with
                        {
                            EndFrameExclusive = Math.Max(last.StartFrame, targetEnd),
                            EndsAt = FrameMath.TimestampAtFrame(window.StartsAt, Math.Max(last.StartFrame, targetEnd), channel.Format.FrameRate),
                            TrimmedByNextBoundary = true
                        };
                        cursor = targetEnd;
                    }
                }
            }
            // Rewinding makes an armed block take no time: the next block starts where this one
            // did.
            if (block.IsArmed)
                cursor = previousCursor;
        }

        // Entry timestamps were built from the window start; here they are converted into the
        // window's time zone. Gap segments hold frames only and need no conversion.
        var localZone = TimeZoneInfo.FindSystemTimeZoneById(window.TimeZoneId);
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            entries[i] = entry with
            {
                StartsAt = TimeZoneInfo.ConvertTime(entry.StartsAt, localZone),
                EndsAt = TimeZoneInfo.ConvertTime(entry.EndsAt, localZone)
            };
        }

        return new ScheduleTimelineResult(window, entries, gaps, issues, dayLimit);
    }

    /// <summary>
    /// Walks backward from the newest entry, passing over armed ones, and cuts each non-armed entry
    /// ending after boundaryFrame, stopping at the first non-armed entry that already ends at or
    /// before it. Example with boundary 900: [800, 1000) becomes [800, 900) and is marked trimmed;
    /// [950, 1100) ends at 950 with zero length, is marked skipped and is reported with the hard
    /// event id as detail.
    /// </summary>
    private static void TrimPriorEntries(
        IList<ScheduleTimelineEntry> entries,
        long boundaryFrame,
        BroadcastDayWindow window,
        PlayoutChannelConfiguration channel,
        ICollection<ScheduleIssue> issues,
        string hardEventId)
    {
        for (int index = entries.Count - 1; index >= 0; index--)
        {
            var entry = entries[index];
            if (entry.IsArmed)
                continue;
            if (entry.EndFrameExclusive <= boundaryFrame)
                break;
            long trimmedEnd = Math.Max(entry.StartFrame, boundaryFrame);
            bool skipped = trimmedEnd == entry.StartFrame;
            entries[index] = entry with
            {
                EndFrameExclusive = trimmedEnd,
                EndsAt = FrameMath.TimestampAtFrame(window.StartsAt, trimmedEnd, channel.Format.FrameRate),
                TrimmedByNextBoundary = !skipped,
                SkippedByNextBoundary = skipped
            };
            if (skipped)
                issues.Add(new ScheduleIssue("event.skipped_for_hard_time", ScheduleIssueSeverity.Warning, "event", entry.EventId, hardEventId));
        }
    }

    /// <summary>
    /// Resolves a local schedule time in the channel's zone and takes the frame at or after it,
    /// relative to the window start. An invalid local time yields a blocking issue against the
    /// given target, frame 0 and false; callers then fall back to the cursor.
    /// </summary>
    private static bool TryResolveFrame(
        ScheduledLocalTime local,
        PlayoutChannelConfiguration channel,
        BroadcastDayWindow window,
        string targetId,
        string targetKind,
        ICollection<ScheduleIssue> issues,
        out long frame)
    {
        try
        {
            var offset = local.Resolve(channel.TimeZoneId);
            frame = FrameMath.FrameAtOrAfter(window.StartsAt, offset, channel.Format.FrameRate);
            return true;
        }
        catch (InvalidLocalScheduleTimeException)
        {
            issues.Add(new ScheduleIssue("schedule.local_time.invalid", ScheduleIssueSeverity.Blocking, targetKind, targetId));
            frame = 0;
            return false;
        }
    }
}
