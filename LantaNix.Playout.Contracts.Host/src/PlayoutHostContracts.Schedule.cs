/*
 * Immutable records describe a playout schedule in which each block holds its events as an array;
 * both levels carry an order key, a revision number and durations counted in frames, with kinds
 * and policies passed as plain strings.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// PlannedDurationFrames is a long frame count; start, deadline and trim reuse shared time and trim
/// records.
/// </summary>
public sealed record PlayoutScheduleEventDto(
    string Id,
    string BlockId,
    string OrderKey,
    string Kind,
    string Title,
    string SourceKind,
    string SourceReferenceId,
    string TriggerType,
    long PlannedDurationFrames,
    PlayoutScheduledLocalTimeDto PlannedStart,
    PlayoutMediaTrimDto Trim,
    string OverrunPolicy,
    string MissingPolicy,
    string Transition,
    string ManualWaitPolicy,
    PlayoutScheduledLocalTimeDto ManualDeadline,
    string HardTimeUnderrunPolicy,
    string HardTimeOverrunPolicy,
    string JoinPolicy,
    string Notes,
    string[] Tags,
    string ExternalId,
    int RepeatCount,
    long Revision);

/// <summary>
/// When omitted, StartTrigger defaults to "Scheduled" and TriggerName to null; a null
/// TargetDurationFrames leaves the block without a target length.
/// </summary>
public sealed record PlayoutScheduleBlockDto(
    string Id,
    string Name,
    string OrderKey,
    string Category,
    PlayoutScheduledLocalTimeDto TargetStart,
    long? TargetDurationFrames,
    string HardEndPolicy,
    string FillerPolicyOverride,
    long Revision,
    PlayoutScheduleEventDto[] Events,
    string StartTrigger = "Scheduled",
    string? TriggerName = null);
