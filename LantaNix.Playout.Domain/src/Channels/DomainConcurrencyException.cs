namespace LantaNix.Playout.Domain.Channels;

/// <summary>Raised when a caller's expected revision no longer matches the aggregate's revision.</summary>
public sealed class DomainConcurrencyException(string aggregateId, long expectedRevision, long actualRevision)
    : InvalidOperationException($"Aggregate '{aggregateId}' changed from revision {expectedRevision} to {actualRevision}.")
{
    public string AggregateId { get; } = aggregateId;
    public long ExpectedRevision { get; } = expectedRevision;
    public long ActualRevision { get; } = actualRevision;
}
