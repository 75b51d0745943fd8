namespace LantaNix.Playout.Infrastructure.Persistence;

/// <summary>
/// A stored graphics preset: its layers as JSON and when it was last updated.
/// </summary>
public sealed record StoredGraphicsPreset(
    string Name,
    string LayersJson,
    DateTimeOffset UpdatedAt);

/// <summary>
/// An entry in the playout as-run log — evidence of what actually happened.
/// </summary>
public sealed record PlayoutAsRunEntry(
    string Id,
    string ChannelId,
    string BroadcastDate,
    string? ExecutionPlanId,
    string ActionId,
    string EventId,
    long PlannedStartFrame,
    long PlannedEndFrame,
    DateTimeOffset ActualStartAt,
    DateTimeOffset ActualEndAt,
    long ActualStartFrame,
    long ActualEndFrame,
    string Result,
    string? ErrorCode,
    string? CorrelationId,
    DateTimeOffset RecordedAt,
    double? AppliedGainDb = null,
    string? OperatorNote = null);

/// <summary>
/// A multi-output endpoint failure interval.
/// </summary>
public sealed record PlayoutOutputOutage(
    string Id,
    string ChannelId,
    string? VariantId,
    string EndpointId,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    string FailurePolicy,
    string Confidence,
    string ErrorCode,
    string? CorrelationId);
