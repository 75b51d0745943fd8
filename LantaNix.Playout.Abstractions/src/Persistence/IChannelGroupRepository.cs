using LantaNix.Playout.Domain.Channels;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Provides local CRUD for broadcast-channel directory groups.</summary>
public interface IChannelGroupRepository
{
	/// <summary>Returns one group or null when it does not exist.</summary>
	Task<ChannelGroup?> GetGroupAsync(string groupId, CancellationToken cancellationToken = default);

	/// <summary>Lists non-deleted groups sorted deterministically by display name.</summary>
	Task<IReadOnlyList<ChannelGroup>> ListGroupsAsync(CancellationToken cancellationToken = default);

	/// <summary>Creates a group whose identifier is not already used.</summary>
	Task CreateGroupAsync(
		ChannelGroup group,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);

	/// <summary>Saves a complete replacement only when its revision still matches the read copy.</summary>
	Task SaveGroupAsync(
		ChannelGroup group,
		long expectedRevision,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);

	/// <summary>Deletes a group only when its revision still matches and no channel references it.</summary>
	Task DeleteGroupAsync(
		string groupId,
		long expectedRevision,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);

	/// <summary>
	///     Persists operator-chosen official order for exactly two distinct groups with
	///     optimistic concurrency. Both compare-and-swap updates commit or neither commits.
	/// </summary>
	Task SaveGroupOrderPairAsync(
		ChannelGroup first,
		long firstExpectedRevision,
		ChannelGroup second,
		long secondExpectedRevision,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);
}
