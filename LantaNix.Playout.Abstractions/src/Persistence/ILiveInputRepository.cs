using LantaNix.Playout.Domain.Inputs;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Provides compare-and-swap CRUD for channel-owned authenticated live-input profiles.</summary>
public interface ILiveInputRepository
{
	/// <summary>Returns a channel's non-deleted inputs in deterministic display order.</summary>
	Task<IReadOnlyList<LiveInput>> ListLiveInputsAsync(string channelId,
		CancellationToken cancellationToken = default);

	/// <summary>Returns one input or null when it does not exist.</summary>
	Task<LiveInput?> GetLiveInputAsync(string inputId, CancellationToken cancellationToken = default);

	/// <summary>
	///     Creates an input below its explicit parent channel without replacing protected
	///     receive credentials through ordinary persistence.
	/// </summary>
	Task CreateLiveInputAsync(LiveInput input, OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>
	///     Saves a complete non-secret replacement only when its revision matches the read
	///     copy, preserving protected receive credentials already stored for the input.
	/// </summary>
	Task SaveLiveInputAsync(LiveInput input, long expectedRevision, OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Deletes an unreferenced input only when its ordinary name/content revision still matches.</summary>
	Task DeleteLiveInputAsync(
		string inputId,
		long expectedRevision,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);
}
