/*
 * Immutable value record for an ad mark; BreakDurationSeconds may be null.
 */
namespace LantaNix.Playout.Infrastructure.Inputs;

public sealed record AdMark(string Detector, bool IsStart, string MarkName, double? BreakDurationSeconds);
