/*
 * Immutable records describing a compiled playout plan for one channel and broadcast date: ordered
 * actions, the decisions recorded while compiling, graphics layers with their frame windows, and
 * armed breaks whose actions are kept apart from the main list.
 */
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Schedule;

public sealed record ExecutionPlan(
    string Id,
    string ChannelId,
    string RundownVersionId,
    string RundownContentHash,
    DateOnly BroadcastDate,
    BroadcastDayWindow BroadcastDay,
    string ChannelFormatFingerprint,
    int MinimumProtocolVersion,
    IReadOnlyList<ExecutionPlanAction> Actions,
    IReadOnlyList<ExecutionPlanDecision> Decisions,
    IReadOnlyList<string> RequiredOutputReservations,
    string PlanHash,
    IReadOnlyList<ExecutionPlanGraphicsLayer> GraphicsLayers,
    IReadOnlyList<ExecutionPlanArmedBreak> ArmedBreaks);

public sealed record ExecutionPlanArmedBreak(
    string BlockId,
    string Name,
    string? TriggerName,
    IReadOnlyList<ExecutionPlanAction> Actions);

public sealed record ExecutionPlanDecision(string Code, string? SubjectId, long AtFrame, string? Detail);

/// <summary>
/// Activation frames are half-open, counted from the broadcast day start at the channel frame rate;
/// the compiler leaves Source null when a layer names no media and for every age-rating plate.
/// </summary>
public sealed record ExecutionPlanGraphicsLayer(
    string Id,
    string? ParentEventId,
    SecondaryEventKind Kind,
    int Layer,
    long ActivationStartFrame,
    long ActivationEndFrameExclusive,
    SecondaryEventData Data,
    GraphicsFailurePolicy FailurePolicy,
    ResolvedScheduleSource? Source,
    long FadeInFrames,
    long FadeOutFrames);
