/*
 * Immutable record gathering one broadcast day's entries, gaps and readiness windows, plus undated
 * totals and nullable first-risk fields.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// The frame rate is numerator over denominator, so non-integer rates fit in two ints.
/// </summary>
public sealed record PlayoutScheduleTimelineDto(
    string BroadcastDayStart,
    string BroadcastDayEnd,
    long BroadcastDayFrameCount,
    int FrameRateNumerator,
    int FrameRateDenominator,
    PlayoutScheduleTimelineEntryDto[] Entries,
    PlayoutScheduleGapDto[] Gaps,
    PlayoutScheduleReadinessWindowDto[] ReadinessWindows,
    int UndatedBlockingCount,
    int UndatedWarningCount,
    string? FirstRiskEventId,
    string? FirstRiskCode,
    string? FirstRiskAt);
