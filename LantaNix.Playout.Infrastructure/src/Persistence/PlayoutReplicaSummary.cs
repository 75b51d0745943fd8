namespace LantaNix.Playout.Infrastructure.Persistence;

/// <summary>Summary of a replica.</summary>
public sealed record PlayoutReplicaSummary(DateTimeOffset CapturedAt, int ChannelCount, int PublishedDayCount, int SchemaVersion, long SizeBytes);
