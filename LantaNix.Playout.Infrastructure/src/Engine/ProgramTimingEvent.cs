namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>Immutable timing sample for one observed stage.</summary>
/// <param name="Sequence">Sequence number of the sample.</param>
/// <param name="Stage">Stage name.</param>
/// <param name="Frame">Program frame.</param>
/// <param name="SourceFrame">Source asset frame.</param>
/// <param name="Started">Timestamp at stage start.</param>
/// <param name="Finished">Timestamp at stage end.</param>
internal readonly record struct ProgramTimingEvent(
    long Sequence, string Stage, long Frame, long SourceFrame, long Started, long Finished);

/// <summary>Timing events together with the number of dropped events.</summary>
internal sealed record ProgramTimingBatch(
    long Dropped, ProgramTimingEvent[] Events);
