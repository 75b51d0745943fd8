using LantaNix.Playout.Domain.Installation;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Reads and replaces installation-scoped operational settings.</summary>
public interface IPlayoutInstallationRepository
{
	/// <summary>Reads redundancy settings, including the safe authenticated default if unset.</summary>
	Task<PlayoutRedundancySettings> GetRedundancyAsync(CancellationToken cancellationToken = default);

	/// <summary>Persists complete redundancy settings.</summary>
	Task SaveRedundancyAsync(
		PlayoutRedundancySettings settings,
		OperatorAuditWrite? audit = null,
		CancellationToken cancellationToken = default);

	/// <summary>Reads web-monitor settings, including the disabled default if unset.</summary>
	Task<PlayoutWebMonitorSettings> GetWebMonitorAsync(CancellationToken cancellationToken = default);

	/// <summary>Persists complete web-monitor settings.</summary>
	Task SaveWebMonitorAsync(
		PlayoutWebMonitorSettings settings,
		OperatorAuditWrite? audit = null,
		CancellationToken cancellationToken = default);

	/// <summary>
	///     Reads the installation replication/failover generation state required by its
	///     passphrase-protected singleton row, initializing a new installation lazily.
	/// </summary>
	Task<PlayoutReplicationState> GetReplicationStateAsync(CancellationToken cancellationToken = default);

	/// <summary>
	///     Atomically persists one complete, already internally consistent generation state.
	///     Ordinary event/content row applications remain independent of this lifecycle save.
	/// </summary>
	Task SaveReplicationStateAsync(
		PlayoutReplicationState state,
		CancellationToken cancellationToken = default);
}
