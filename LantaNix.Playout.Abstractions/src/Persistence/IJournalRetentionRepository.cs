using LantaNix.Playout.Domain.Journals;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Reads and replaces journal retention policy and performs bounded cleanup.</summary>
public interface IJournalRetentionRepository
{
	/// <summary>Returns the installation retention policy, creating defaults when absent.</summary>
	Task<JournalRetentionSettings> GetJournalRetentionAsync(CancellationToken cancellationToken = default);

	/// <summary>Atomically replaces bounded retention thresholds.</summary>
	Task SaveJournalRetentionAsync(
		JournalRetentionSettings settings,
		OperatorAuditWrite? audit = null,
		CancellationToken cancellationToken = default);

	/// <summary>
	///     Deletes only audit rows or channel-isolation events exceeding both protected age
	///     and retained-count thresholds.
	/// </summary>
	Task<JournalSweepReport> SweepJournalsAsync(
		JournalRetentionSettings settings,
		DateTimeOffset now,
		CancellationToken cancellationToken = default);
}
