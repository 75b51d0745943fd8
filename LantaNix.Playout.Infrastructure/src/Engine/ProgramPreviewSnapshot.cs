namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>Outcome of the latest diagnostic preview write.</summary>
public sealed record ProgramPreviewSnapshot(
    string DestinationPath,
    DateTimeOffset? CapturedAt,
    long? PlanFrame,
    string? ErrorCode);
