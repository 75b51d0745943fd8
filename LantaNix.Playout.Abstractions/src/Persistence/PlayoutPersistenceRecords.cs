namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>
/// Stores an audit mutation before the abstraction assigns its durable sequence number.
/// </summary>
/// <param name="Actor">Stable identifier of the operator or control component.</param>
/// <param name="Action">Stable audited action name.</param>
/// <param name="TargetId">Stable identifier of the affected object.</param>
/// <param name="CommandId">Optional command correlation identifier.</param>
/// <param name="Result">Stable result or error code.</param>
/// <param name="DetailsJson">Redacted JSON details used for reconstruction.</param>
public sealed record OperatorAuditWrite(
    string Actor,
    string Action,
    string TargetId,
    string CommandId,
    string Result,
    string DetailsJson);

/// <summary>
/// Represents one append-only operator audit entry returned by durable persistence.
/// </summary>
/// <param name="Sequence">Durable monotonic sequence number.</param>
/// <param name="OccurredAt">UTC timestamp assigned by the durable backend.</param>
/// <param name="Actor">Stable identifier of the operator or control component.</param>
/// <param name="Action">Stable audited action name.</param>
/// <param name="TargetId">Stable identifier of the affected object.</param>
/// <param name="CommandId">Optional command correlation identifier.</param>
/// <param name="Result">Stable result or error code.</param>
/// <param name="DetailsJson">Redacted JSON details used for reconstruction.</param>
public sealed record OperatorAuditEntry(
    long Sequence,
    DateTimeOffset OccurredAt,
    string Actor,
    string Action,
    string TargetId,
    string CommandId,
    string Result,
    string DetailsJson);
