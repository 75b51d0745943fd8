namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>
/// Passage entre le compositeur et le runtime des OutputVariants.
/// </summary>
public sealed record ProgramRunHandoff(
    System.Diagnostics.Stopwatch Clock,
    long RunFrame,
    DateTimeOffset ProgramStartedAt,
    TimeSpan ClockAdjustment = default);
