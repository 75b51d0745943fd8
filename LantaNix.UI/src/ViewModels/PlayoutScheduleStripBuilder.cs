using LantaNix.Playout.Contracts.Host;
using LantaNix.UI.Controls;

namespace LantaNix.UI.ViewModels;

/// <summary>The day strip above the table: events, holes and overlaps as fractions of the broadcast day.</summary>
public static class PlayoutScheduleStripBuilder
{
    public static IReadOnlyList<ScheduleDaySegment> Build(
        PlayoutScheduleTimelineDto? timeline,
        PlayoutScheduleValidationDto? validation,
        IReadOnlyDictionary<string, string> blockCategories,
        IReadOnlyCollection<string> hardTimeEventIds)
    {
        // A day of zero or fewer frames would make Segment divide by it, so no strip is drawn.
        if (timeline is null || timeline.BroadcastDayFrameCount <= 0) return [];
        double day = timeline.BroadcastDayFrameCount;
        var issues = (validation?.Issues ?? []).ToLookup(issue => issue.TargetId, StringComparer.Ordinal);
        var segments = new List<ScheduleDaySegment>();
        foreach (var entry in timeline.Entries.OrderBy(entry => entry.StartFrame))
        {
            // The overlap is drawn over the first OverlapFramesBefore frames of this entry, always
            // as a warning. It shares the event's start, and the stable sort below keeps it ahead
            // of the event because it is added first.
            if (entry.OverlapFramesBefore > 0)
                segments.Add(Segment(null, entry.StartFrame, entry.StartFrame + entry.OverlapFramesBefore, day, ScheduleDaySegmentKind.Overlap, false, true, string.Empty, null));
            // Issues are matched by event id. A Blocking issue marks the event as blocking, and
            // any other severity marks it as a warning.
            var own = issues[entry.EventId].ToArray();
            segments.Add(Segment(entry.EventId, entry.StartFrame, entry.EndFrameExclusive, day, ScheduleDaySegmentKind.Event,
                own.Any(issue => issue.Severity == "Blocking"), own.Any(issue => issue.Severity != "Blocking"), string.Empty,
                PlayoutScheduleCategoryColors.HexFor(blockCategories.GetValueOrDefault(entry.BlockId) ?? string.Empty))
                with { IsHardTime = hardTimeEventIds.Contains(entry.EventId) });
        }
        foreach (var gap in timeline.Gaps)
            segments.Add(Segment(null, gap.StartFrame, gap.EndFrameExclusive, day, ScheduleDaySegmentKind.Gap, false, false, gap.FillKind, null));
        // Gaps are appended after all events, so this sort on start fraction interleaves them.
        // OrderBy is stable, so segments with equal starts keep the order they were added in.
        return segments.OrderBy(segment => segment.StartFraction).ToArray();
    }

    /// <summary>Labels the events that start at an exact time, so the strip shows where the day is pinned.</summary>
    public static IReadOnlyList<ScheduleDaySegment> WithHardTimes(IReadOnlyList<ScheduleDaySegment> segments) =>
        segments.Select(segment => segment.IsHardTime && segment.Label.Length == 0 ? segment with { Label = "⏱" } : segment).ToArray();

    private static ScheduleDaySegment Segment(string? id, long start, long end, double day, ScheduleDaySegmentKind kind,
        bool blocking, bool warning, string label, string? color)
    {
        // Worked example: a day of 1000 frames with start 900 and end 1200 gives from 0.9 and to
        // 1.0, a width of 0.1.
        var from = Math.Clamp(start / day, 0, 1);
        // The lower bound is from, so the width is never negative even when end precedes start.
        var to = Math.Clamp(end / day, from, 1);
        return new ScheduleDaySegment(id, from, to - from, kind, false, blocking, warning, label, color);
    }
}
