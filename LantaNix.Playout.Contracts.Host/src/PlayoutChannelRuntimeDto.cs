/*
 * Carries one snapshot of a playout channel's runtime state as plain values. It covers what is on
 * air and next, plan frame positions, upcoming risk, graphics layers, cue and program previews,
 * frame delivery timing, fallback use, errors, output variants, audio meters and operator hold
 * state. Timestamps travel as strings and frame positions as long counts, and the record declares
 * no methods.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// As a positional record it compares by value and gets a primary constructor, and a
/// with-expression can copy it while changing chosen fields. Parameters up to UpdatedAt are
/// required. Every audio, operator and waiting field after it has a default, so a caller that
/// passes only the required values leaves those fields null, false or zero.
/// </summary>
public sealed record PlayoutChannelRuntimeDto(
    string ChannelId,
    string State,
    string? OnAirSince,
    string BroadcastDate,
    string? ExecutionPlanId,
    string? RundownVersionId,
    string? CurrentActionId,
    string? CurrentEventId,
    string? CurrentEventTitle,
    long? CurrentActionStartFrame,
    long? CurrentActionEndFrameExclusive,
    string? NextActionId,
    string? NextEventId,
    string? NextEventTitle,
    long PlanFrame,
    long ReadyThroughPlanFrame,
    string? UpcomingRiskActionId,
    string? UpcomingRiskEventId,
    string? UpcomingRiskTitle,
    string? UpcomingRiskCode,
    PlayoutGraphicsLayerRuntimeDto[] GraphicsLayers,
    string? CuePreviewPath,
    string? CuePreviewCapturedAt,
    string? CuePreviewActionId,
    string? CuePreviewErrorCode,
    string? ProgramPreviewPath,
    string? ProgramPreviewCapturedAt,
    long? ProgramPreviewPlanFrame,
    string? ProgramPreviewConfidence,
    long FramesDelivered,
    long FramesLateByMoreThanOneFrame,
    double MaximumLatenessMilliseconds,
    int FallbackActivations,
    int LiveSourceReturns,
    bool IsUsingFallback,
    string? ErrorCode,
    string? ErrorDetail,
    PlayoutOutputVariantRuntimeDto[] Outputs,
    string UpdatedAt,
    // Program audio level, dBFS.
    double? AudioLevelLeftDbfs = null,
    double? AudioLevelRightDbfs = null,
    // Peak-hold levels, dBFS.
    double? AudioPeakLeftDbfs = null,
    double? AudioPeakRightDbfs = null,
    bool AudioIsClipping = false,
    string? AudioCapturedAt = null,
    // Hold/preroll operator control state. These fields are later in the
    // record, with defaults, so existing producers keep compatibility.
    bool IsHeld = false,
    long OperatorControlSequence = 0,
    string? LastOperatorCommand = null,
    string? LastOperatorActionId = null,
    long? LastOperatorPlanFrame = null,
    string? JournalDegradedSince = null,
    string? JournalDegradedDetail = null,
    string? MovingPreviewUrl = null,
    bool CanReturnToLive = false,
    string? WaitingForEventId = null,
    string? WaitingForEventTitle = null);
