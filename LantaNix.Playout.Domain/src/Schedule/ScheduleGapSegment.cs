/*
 * Immutable description of one gap in the day's timeline: a half-open frame range, how the gap
 * should be filled, what it targets, and optionally a filler policy override and the event it
 * waits for.
 */
namespace LantaNix.Playout.Domain.Schedule;

public sealed record ScheduleGapSegment(
    long StartFrame,
    long EndFrameExclusive,
    ScheduleGapFillKind FillKind,
    string TargetKind,
    string TargetId,
    string? FillerPolicyOverride = null,
    string? WaitsForEventId = null);
