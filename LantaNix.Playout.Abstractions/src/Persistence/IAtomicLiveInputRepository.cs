using LantaNix.Playout.Domain.Inputs;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Atomically commits live-input profile, referential state, and audit together.</summary>
public interface IAtomicLiveInputRepository
{
	/// <summary>Creates the profile and, for protected inputs, its disabled receive-authentication plan atomically.</summary>
	Task<LiveInput> CreateLiveInputWithProtectedEditsAsync(
		LiveInput input,
		LiveInputProtectedEdits edits,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Compare-and-swaps the nonsecret content and commits any typed receive-authentication update.</summary>
	Task<LiveInput> SaveLiveInputWithProtectedEditsAsync(
		LiveInput input,
		long expectedRevision,
		LiveInputProtectedEdits edits,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);
}
