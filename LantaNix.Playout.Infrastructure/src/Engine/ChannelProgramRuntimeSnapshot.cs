using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>
/// Authoritative state emitted by the channel delivery engine.
/// </summary>
/// <param name="ChannelId">Channel identifier.</param>
/// <param name="State">Current delivery state.</param>
/// <param name="CurrentActionId">Action currently being delivered, when one exists.</param>
/// <param name="CurrentEventId">Occurrence event containing <paramref name="CurrentActionId"/>.</param>
/// <param name="NextActionId">Next compiled action, when one exists.</param>
/// <param name="NextEventId">Occurrence event containing <paramref name="NextActionId"/>.</param>
/// <param name="PlanFrame">Most recent frame request delivered to the mixer.</param>
/// <param name="ReadyThroughPlanFrame">Last frame known to be rendered and delivered.</param>
/// <param name="UpcomingRiskActionId">Near-term action whose source decision or preparation is unresolved.</param>
/// <param name="UpcomingRiskEventId">Occurrence event containing <paramref name="UpcomingRiskActionId"/>.</param>
/// <param name="UpcomingRiskCode">Machine-readable unresolved condition for the near-term action.</param>
/// <param name="ProgramPreviewPath">Latest fixed-size still preview of the active output frame.</param>
/// <param name="ProgramPreviewCapturedAt">UTC capture time for <paramref name="ProgramPreviewPath"/>.</param>
/// <param name="ProgramPreviewPlanFrame">Plan frame represented by <paramref name="ProgramPreviewPath"/>.</param>
/// <param name="ProgramPreviewErrorCode">Latest bounded preview-sampling failure, when available.</param>
/// <param name="AudioLevelLeftDbfs">Left-channel RMS level for the active output frame.</param>
/// <param name="AudioLevelRightDbfs">Right-channel RMS level for the active output frame.</param>
/// <param name="AudioPeakLeftDbfs">Left-channel peak level for the active output frame.</param>
/// <param name="AudioPeakRightDbfs">Right-channel peak level for the active output frame.</param>
/// <param name="AudioIsClipping">Whether the active output frame reached full scale.</param>
/// <param name="AudioCapturedAt">UTC capture time represented by the audio-level fields.</param>
/// <param name="FramesDelivered">Exact number of accepted contiguous frames.</param>
/// <param name="FramesLateByMoreThanOneFrame">Frames completed after one frame duration.</param>
/// <param name="MaximumLatenessMilliseconds">Largest observed lateness.</param>
/// <param name="FallbackActivations">Times local fallback video replaced a missing or stale source.</param>
/// <param name="LiveSourceReturns">Times a playable source returned and the engine stopped fallback.</param>
/// <param name="IsUsingFallback">Whether local fallback video is currently selected.</param>
/// <param name="ErrorCode">Stable error code for <see cref="ChannelProgramRuntimeState.Error"/>.</param>
/// <param name="ErrorDetail">Actionable error detail.</param>
/// <param name="UpdatedAt">UTC time this snapshot was updated.</param>
/// <param name="Outputs">Per-output sink status.</param>
/// <param name="SkippedActionIds">Actions skipped due to disabled outputs.</param>
/// <param name="ActiveAdBreakBlockId">Stable ad-break block currently occupying the Source, if any.</param>
/// <param name="AdBreaksAired">Number of ad breaks begun in the current compiled Plan execution.</param>
/// <param name="CanReturnToLive">Whether the holder may explicitly re-enter the compiled live timeline.</param>
/// <param name="ActionOutcomes">Stable result (aired, aborted, skipped, or discarded) per action outcome key, if any.</param>
/// <param name="InterruptedActionEndFrames">Scheduled end frame observed before an operator hold, keyed by occurrence action id.</param>
/// <param name="InterruptedActionSpans">
/// Whole-program span of a source action interrupted by a program restart, keyed by occurrence action id.
/// </param>
/// <param name="LastProgramDelivery">
/// Latest program delivery, or null when nothing has been delivered yet.
/// </param>
public sealed record ChannelProgramRuntimeSnapshot(
    string ChannelId,
    ChannelProgramRuntimeState State,
    string? CurrentActionId,
    string? CurrentEventId,
    string? NextActionId,
    string? NextEventId,
    long PlanFrame,
    long ReadyThroughPlanFrame,
    string? UpcomingRiskActionId,
    string? UpcomingRiskEventId,
    string? UpcomingRiskCode,
    string? ProgramPreviewPath,
    DateTimeOffset? ProgramPreviewCapturedAt,
    long? ProgramPreviewPlanFrame,
    string? ProgramPreviewErrorCode,
    double? AudioLevelLeftDbfs,
    double? AudioLevelRightDbfs,
    double? AudioPeakLeftDbfs,
    double? AudioPeakRightDbfs,
    bool AudioIsClipping,
    DateTimeOffset? AudioCapturedAt,
    bool IsHeld,
    long OperatorControlSequence,
    string? LastOperatorCommand,
    string? LastOperatorActionId,
    long? LastOperatorPlanFrame,
    long FramesDelivered,
    long FramesLateByMoreThanOneFrame,
    double MaximumLatenessMilliseconds,
    int FallbackActivations,
    int LiveSourceReturns,
    bool IsUsingFallback,
    string? ErrorCode,
    string? ErrorDetail,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<OutputVariantRuntimeSnapshot> Outputs,
    IReadOnlyList<string> SkippedActionIds,
    string? ActiveAdBreakBlockId = null,
    int AdBreaksAired = 0,
    bool CanReturnToLive = false,
    IReadOnlyDictionary<string, string>? ActionOutcomes = null,
    string? WaitingForEventId = null,
    double ClockAdjustmentMilliseconds = 0,
    int ClockJumps = 0,
    IReadOnlyDictionary<string, long>? InterruptedActionEndFrames = null,
    IReadOnlyDictionary<string, InterruptedProgramSpan>? InterruptedActionSpans = null,
    ProgramDeliveryTail? LastProgramDelivery = null)
{
}
