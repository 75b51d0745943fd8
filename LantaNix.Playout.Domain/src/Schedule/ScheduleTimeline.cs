namespace LantaNix.Playout.Domain.Schedule;

/// <summary>Placement av ett event på tidslinjen.</summary>
public sealed record ScheduleTimelineEntry(
    string BlockId,
    string EventId,
    long StartFrame,
    long EndFrameExclusive,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    long GapFramesBefore,
    long OverlapFramesBefore,
    ScheduleBoundaryDecision BoundaryDecision,
    bool TrimmedByNextBoundary,
    bool SkippedByNextBoundary,
    long JoinOffsetFrames,
    bool IsArmed = false,
    bool WaitsForOperator = false);

/// <summary>Tidslinje plus gap- och issue-lista.</summary>
public sealed record ScheduleTimelineResult(
    BroadcastDayWindow BroadcastDay,
    IReadOnlyList<ScheduleTimelineEntry> Entries,
    IReadOnlyList<ScheduleGapSegment> Gaps,
    IReadOnlyList<ScheduleIssue> Issues,
    long BroadcastDayFrameCount);
