using LantaNix.Playout.Domain.Channels;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Provides local CRUD for broadcast channels through the playout host.</summary>
public interface IPlayoutChannelRepository
{
	/// <summary>Returns one channel or null when it does not exist.</summary>
	Task<PlayoutChannel?> GetAsync(string channelId, CancellationToken cancellationToken = default);

	/// <summary>Lists non-deleted channels sorted deterministically by display name.</summary>
	Task<IReadOnlyList<PlayoutChannel>> ListAsync(CancellationToken cancellationToken = default);

	/// <summary>Creates a channel when it is newly valid and below the instance budget.</summary>
	Task CreateAsync(
		PlayoutChannel channel,
		int maximumChannels,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);

	/// <summary>Saves a complete replacement only when its revision still matches the read copy.</summary>
	Task SaveAsync(
		PlayoutChannel channel,
		long expectedRevision,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);

	/// <summary>
	///     Deletes a channel only when its revision still matches and no persisted inputs or
	///     outputs require the parent for isolation.
	/// </summary>
	Task DeleteAsync(
		string channelId,
		long expectedRevision,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);

	/// <summary>
	///     Persists operator-chosen official order for exactly two distinct channels with
	///     optimistic concurrency. Both compare-and-swap updates commit or neither commits.
	/// </summary>
	Task SaveChannelOrderPairAsync(
		PlayoutChannel first,
		long firstExpectedRevision,
		PlayoutChannel second,
		long secondExpectedRevision,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);
}
