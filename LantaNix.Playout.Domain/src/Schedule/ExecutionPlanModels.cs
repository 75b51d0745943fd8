/*
 * Holds the immutable output records of plan building: timed playback actions on the frame grid
 * with their policies, and decision entries that tie a code to a target id and a frame.
 */
namespace LantaNix.Playout.Domain.Schedule;

public sealed record ExecutionPlanAction(
    string Id,
    ExecutionActionKind Kind,
    string EventId,
    ResolvedScheduleSource Source,
    long StartFrame,
    long EndFrameExclusive,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    long SourceOffsetFrames,
    EventTransitionKind Transition,
    EventOverrunPolicy OverrunPolicy,
    MissingSourcePolicy MissingPolicy,
    ExecutionActionEndBehavior EndBehavior,
    bool IsHardTime = false,
    string? WaitsForEventId = null,
    HardTimeOverrunPolicy? HardTimeOverrun = null,
    long? PlaybackEndFrameExclusive = null)
{
    /// <summary>
    /// Counts only the half-open StartFrame to EndFrameExclusive range and ignores
    /// PlaybackEndFrameExclusive.
    /// </summary>
    public long DurationFrames => EndFrameExclusive - StartFrame;
}

public sealed record ExecutionPlanDecision(string Code, string TargetId, long AtFrame, string? Detail = null);
