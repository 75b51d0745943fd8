/*
 * Immutable record carrying one schedule gap as a frame range plus fill-target text.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutScheduleGapDto(
    long StartFrame,
    long EndFrameExclusive,
    string EstimatedStart,
    string FillKind,
    string TargetKind,
    string TargetId);
