/*
 * Builds one broadcast day's rule-driven placements by walking the enabled rules in order. Each
 * slot rule pins one item at a fixed start time, and any other kind packs items back to back into
 * the timeline's gaps. All rules share one list of occupied frame spans. The list starts from the
 * timeline entries that are neither armed nor skipped, and each placement is added to it, so an
 * earlier rule can block a later one. Slot rules report their advanced list position through the
 * returned cursor map, and every problem comes back as a keyed note rather than an exception.
 * StartOf turns a placement's frame back into a calendar date and a channel time.
 */
using System.Security.Cryptography;
using System.Text;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Schedule;

public static class ScheduleRuleGenerator
{
    public static ScheduleRuleGenerationResult Generate(
        IReadOnlyList<ScheduleRule> rules,
        IReadOnlyList<ScheduleRuleMediaItem> library,
        ScheduleTimelineResult timeline,
        DateOnly broadcastDate,
        long framesPerDay,
        Rational frameRate)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(timeline);
        if (framesPerDay <= 0) throw new ArgumentOutOfRangeException(nameof(framesPerDay));

        var placements = new List<ScheduleRulePlacement>();
        var notes = new List<ScheduleRuleNote>();
        // Maps a rule id to the list position its next run should use. A rule only gets an entry
        // when its slot was actually placed.
        var cursors = new Dictionary<string, int>(StringComparer.Ordinal);
        // When the library repeats a revision id, the first item wins. This lookup is only used by
        // explicit-list sources.
        var byRevision = library.GroupBy(item => item.RevisionId, StringComparer.Ordinal)
                                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Spans are half-open (start, end) frame pairs. Armed entries and entries skipped by the
        // next boundary do not block rule placements.
        var occupied = timeline.Entries
                               .Where(entry => !entry.IsArmed && !entry.SkippedByNextBoundary)
                               .Select(entry => (entry.StartFrame, entry.EndFrameExclusive))
                               .ToList();

        // Ties in SortOrder fall back to ordinal Id so the order is deterministic. Order matters
        // because earlier rules claim frames first.
        foreach (var rule in rules.OrderBy(item => item.SortOrder).ThenBy(item => item.Id, StringComparer.Ordinal))
        {
            if (!rule.Enabled) continue;
            if (!rule.AppliesTo(broadcastDate))
            {
                // Only slot rules explain why they did not run today. Fill rules that do not apply
                // are skipped without a note.
                if (rule.Kind == ScheduleRuleKind.Slot)
                    notes.Add(new ScheduleRuleNote(rule.Id, "rule.not_today", rule.Name));
                continue;
            }

            var candidates = Resolve(rule, library, byRevision);
            if (candidates.Count == 0)
            {
                notes.Add(new ScheduleRuleNote(rule.Id, "rule.source_empty", rule.Name));
                continue;
            }

            // Any kind other than Slot is handled as a fill rule.
            if (rule.Kind == ScheduleRuleKind.Slot)
                PlaceSlot(rule, candidates, timeline, broadcastDate, framesPerDay, frameRate,
                          occupied, placements, notes, cursors);
            else
                PlaceFill(rule, candidates, timeline, broadcastDate, occupied, placements, notes);
        }

        return new ScheduleRuleGenerationResult(placements, notes, cursors);
    }

    public static ScheduledLocalTime StartOf(
        ScheduleRulePlacement placement,
        BroadcastDayWindow day,
        Rational frameRate)
    {
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(day);
        if (placement.StartFrame < 0)
            throw new ArgumentOutOfRangeException(nameof(placement), "A placement cannot start before the day.");

        // The sum can pass midnight. For example, a day starting at 06:00 with a placement 20
        // hours in gives 26h, so dayOffset is 1 and the time becomes 02:00 on the next date.
        var seconds = day.BroadcastDayStart.ToTimeSpan() + FrameMath.Duration(placement.StartFrame, frameRate);
        var dayOffset = (int)Math.Floor(seconds.TotalDays);
        seconds -= TimeSpan.FromDays(dayOffset);
        var channelTime = TimeOnly.FromTimeSpan(seconds);
        // A planned start replaces the displayed time, but the date still comes from the computed
        // frame.
        var displayed = placement.PlannedStart ?? channelTime;
        return new ScheduledLocalTime(day.BroadcastDate.AddDays(dayOffset), displayed, AmbiguousLocalTimeOccurrence.Earlier);
    }

    private static void PlaceSlot(
        ScheduleRule rule,
        IReadOnlyList<ScheduleRuleMediaItem> items,
        ScheduleTimelineResult timeline,
        DateOnly broadcastDate,
        long framesPerDay,
        Rational frameRate,
        List<(long Start, long End)> occupied,
        List<ScheduleRulePlacement> placements,
        List<ScheduleRuleNote> notes,
        Dictionary<string, int> cursors)
    {
        var currentCursor = rule.Cursor;
        // A cursor past the end of the list either wraps to the first item or ends the rule with a
        // note. In the second case no cursor entry is written.
        if (currentCursor >= items.Count)
        {
            if (!rule.RestartAtEnd)
            {
                notes.Add(new ScheduleRuleNote(rule.Id, "rule.list_finished", rule.Name));
                return;
            }
            currentCursor = 0;
        }

        var item = items[currentCursor];
        // Slot rules are expected to carry a StartTime.
        var startFrame = FrameOf(rule.StartTime!.Value, timeline.BroadcastDay, frameRate, framesPerDay);
        var endFrame = startFrame + item.DurationFrames;
        // The overlap test is half-open. A slot at (100, 200) does not conflict with a span at
        // (200, 300).
        var conflicts = occupied.Any(span => startFrame < span.End && endFrame > span.Start);
        if (conflicts)
        {
            notes.Add(new ScheduleRuleNote(rule.Id, "rule.slot_occupied", item.Title));
            return;
        }
        // An overlap is reported before a day-end overrun, so a slot that does both only gets the
        // occupied note.
        if (endFrame > framesPerDay)
        {
            notes.Add(new ScheduleRuleNote(rule.Id, "rule.slot_past_day_end", item.Title));
            return;
        }

        placements.Add(new ScheduleRulePlacement(
            rule.Id, ScheduleRulePlacementKind.Slot, item.RevisionId, item.Title,
            item.DurationFrames, startFrame, rule.StartTime, rule.StartTimeIsPromise));
        occupied.Add((startFrame, endFrame));

        var next = currentCursor + 1;
        // With 3 items and cursor 2, next is 3. That becomes 0 when RestartAtEnd is set, and
        // otherwise stays 3, which makes the next run note "list finished".
        cursors[rule.Id] = next >= items.Count && rule.RestartAtEnd ? 0 : next;
    }

    private static void PlaceFill(
        ScheduleRule rule,
        IReadOnlyList<ScheduleRuleMediaItem> items,
        ScheduleTimelineResult timeline,
        DateOnly broadcastDate,
        List<(long Start, long End)> occupied,
        List<ScheduleRulePlacement> placements,
        List<ScheduleRuleNote> notes)
    {
        // A seed derived from the rule and the date makes the picks repeat for the same rule on
        // the same day.
        var random = new Random(Seed(rule.Id, broadcastDate));
        // Repeats are tracked per rule across all of today's gaps, not across rules.
        var usedToday = new List<string>();
        string? previous = null;
        var changed = false;

        foreach (var gap in timeline.Gaps.OrderBy(item => item.StartFrame))
        {
            // Holes are the parts of the gap not yet occupied, including fill items placed earlier
            // in this same loop.
            foreach (var hole in Free(gap, occupied))
            {
                var cursor = hole.Start;
                var remaining = hole.End - hole.Start;
                // A hole shorter than the rule's minimum is left empty.
                if (remaining < rule.MinimumGapFrames || remaining <= 0) continue;

                // The item limit applies to each hole, so a gap split into two holes can take
                // twice as many items.
                for (var count = 0; count < rule.MaximumItemsPerGap && remaining > 0; count++)
                {
                    var item = Choose(items, remaining, previous, usedToday, random);
                    // A null result means no item fits in the remaining frames.
                    if (item is null) break;

                    placements.Add(new ScheduleRulePlacement(
                        rule.Id, ScheduleRulePlacementKind.Fill, item.RevisionId, item.Title,
                        item.DurationFrames, cursor, null, false));
                    occupied.Add((cursor, cursor + item.DurationFrames));
                    changed = true;
                    usedToday.Add(item.RevisionId);
                    previous = item.RevisionId;
                    // Items are packed back to back. In a 500-frame hole, items of 200 and 250
                    // leave 50 frames unfilled.
                    cursor += item.DurationFrames;
                    remaining -= item.DurationFrames;
                }
            }
        }

        // The note appears only when the rule placed nothing in any gap.
        if (!changed)
            notes.Add(new ScheduleRuleNote(rule.Id, "rule.no_gap_to_fill", rule.Name));
    }

    private static IEnumerable<(long Start, long End)> Free(
        ScheduleGapSegment gap,
        IReadOnlyList<(long Start, long End)> occupied)
    {
        var cursor = gap.StartFrame;
        // Overlapping spans are merged by keeping the furthest end. For gap (0, 1000) with spans
        // (200, 300) and (250, 400), the holes are (0, 200) and (400, 1000).
        foreach (var span in occupied.Where(span => span.Start < gap.EndFrameExclusive && span.End > gap.StartFrame)
                                     .OrderBy(span => span.Start))
        {
            var start = Math.Max(gap.StartFrame, span.Start);
            var end = Math.Min(gap.EndFrameExclusive, span.End);
            if (start > cursor)
                yield return (cursor, start);
            cursor = Math.Max(cursor, end);
        }
        if (cursor < gap.EndFrameExclusive)
            yield return (cursor, gap.EndFrameExclusive);
    }

    private static ScheduleRuleMediaItem? Choose(
        IReadOnlyList<ScheduleRuleMediaItem> items,
        long remaining,
        string? previous,
        List<string> usedToday,
        Random random)
    {
        // Items with zero or negative duration are never chosen, so every placement moves the
        // cursor forward.
        var fits = items.Where(item => item.DurationFrames > 0 && item.DurationFrames <= remaining).ToList();
        if (fits.Count == 0) return null;
        // Each preference below applies only if it leaves at least one candidate. The order is:
        // items not yet used today, then items different from the one just placed.
        var fresh = fits.Where(item => !usedToday.Contains(item.RevisionId, StringComparer.Ordinal)).ToList();
        var pool = fresh.Count > 0 ? fresh : fits;
        if (pool.Count > 1 && previous is not null)
        {
            var differentAdjacent = pool.Where(item => !string.Equals(item.RevisionId, previous, StringComparison.Ordinal)).ToList();
            if (differentAdjacent.Count > 0) pool = differentAdjacent;
        }
        // The choice is uniformly random among the remaining pool.
        return pool[random.Next(pool.Count)];
    }

    private static IReadOnlyList<ScheduleRuleMediaItem> Resolve(
        ScheduleRule rule,
        IReadOnlyList<ScheduleRuleMediaItem> library,
        Dictionary<string, ScheduleRuleMediaItem> byRevision)
    {
        if (rule.Source.IsExplicitList)
            return rule.Source.RevisionIds.Select(id => byRevision.GetValueOrDefault(id))
                                          .OfType<ScheduleRuleMediaItem>()
                                          .ToArray();

        // A stable title-then-id order matters because slot cursors index into this list.
        return library.Where(item => Matches(item, rule.Source))
                      .OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
                      .ThenBy(item => item.RevisionId, StringComparer.Ordinal)
                      .ToArray();
    }

    private static bool Matches(ScheduleRuleMediaItem item, ScheduleRuleSource source)
    {
        // A blank category or tag means no filter on that field. When both are set, both must
        // match.
        if (!string.IsNullOrWhiteSpace(source.Category) &&
            !string.Equals(item.Category, source.Category, StringComparison.CurrentCultureIgnoreCase))
            return false;
        if (!string.IsNullOrWhiteSpace(source.Tag) &&
            (item.Tags is null || !item.Tags.Contains(source.Tag, StringComparer.CurrentCultureIgnoreCase)))
            return false;
        return true;
    }

    private static long FrameOf(TimeOnly time, BroadcastDayWindow day, Rational frameRate, long framesPerDay)
    {
        var offset = day.BroadcastDayStart.ToTimeSpan().TotalSeconds;
        var seconds = time.ToTimeSpan().TotalSeconds - offset;
        // A time earlier than the day start belongs to the next calendar day. With a 06:00 start,
        // 02:00 gives 72000 s, which at 25/1 is 1,800,000 frames.
        if (seconds < 0) seconds += TimeSpan.FromDays(1).TotalSeconds;
        var frame = (long)Math.Round(seconds * frameRate.Numerator / frameRate.Denominator);
        // The result is rounded to the nearest frame and clamped to the day. A slot clamped to
        // framesPerDay is then rejected as running past the day end.
        return Math.Clamp(frame, 0, framesPerDay);
    }

    private static int Seed(string ruleId, DateOnly date)
    {
        // Hashing the rule id and ISO date gives a seed that does not change between processes,
        // unlike string.GetHashCode.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{ruleId}|{date:yyyy-MM-dd}"));
        return BitConverter.ToInt32(bytes, 0);
    }
}
