namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Stores and queries redacted operator audit history.</summary>
public interface IOperatorAuditRepository
{
	/// <summary>Appends one already-redacted audit entry.</summary>
	Task AppendAuditAsync(OperatorAuditWrite audit, CancellationToken cancellationToken = default);

	/// <summary>Lists retained audit entries newest first without exceeding the requested bounds.</summary>
	Task<IReadOnlyList<OperatorAuditEntry>> ListAuditAsync(
		int maximumCount,
		CancellationToken cancellationToken = default,
		DateTimeOffset? occurredFromUtc = null,
		DateTimeOffset? occurredBeforeUtc = null);
}
