namespace LantaNix.Playout.Infrastructure.Persistence;

/// <summary>A durable operator alert with its (possibly absent) acknowledgement and resolution.</summary>
public sealed record PlayoutAlertRecord(
    string Id,
    string DeduplicationKey,
    string ChannelId,
    string Severity,
    string State,
    string Code,
    string MessageKey,
    string Detail,
    DateTimeOffset FirstOccurredAt,
    DateTimeOffset LastOccurredAt,
    int OccurrenceCount,
    string? AcknowledgedBy,
    DateTimeOffset? AcknowledgedAt,
    string? AcknowledgementComment,
    DateTimeOffset? ResolvedAt,
    string CorrelationId);
