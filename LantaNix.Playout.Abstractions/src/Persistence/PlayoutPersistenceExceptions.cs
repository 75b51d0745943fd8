using LantaNix.Playout.Domain.Channels;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Indicates an optimistic-concurrency conflict while saving an aggregate.</summary>
/// <param name="aggregateId">Identifier of the aggregate whose revision did not match.</param>
/// <param name="expectedRevision">Revision the caller expected to update.</param>
public sealed class PlayoutPersistenceConflictException(string aggregateId, long expectedRevision)
    : InvalidOperationException($"Playout aggregate '{aggregateId}' changed before revision {expectedRevision} could be saved.")
{
    /// <summary>Gets the identifier of the conflicting aggregate.</summary>
    public string AggregateId { get; } = aggregateId;

    /// <summary>Gets the revision the caller expected to update.</summary>
    public long ExpectedRevision { get; } = expectedRevision;
}

/// <summary>Raised when creating a channel would exceed the maximum number of channels.</summary>
/// <param name="maximumChannels">Maximum number of channels supported by the appliance.</param>
public sealed class PlayoutChannelLimitException(int maximumChannels)
    : InvalidOperationException($"The playout appliance supports at most {maximumChannels} channels.")
{
    /// <summary>Gets the maximum number of channels supported by the appliance.</summary>
    public int MaximumChannels { get; } = maximumChannels;
}

/// <summary>Raised when deleting a non-empty channel group is requested.</summary>
/// <param name="groupId">Identifier of the group the caller tried to delete.</param>
public sealed class PlayoutGroupNotEmptyException(string groupId)
    : InvalidOperationException($"Channel group '{groupId}' contains channels and cannot be deleted.")
{
    /// <summary>Gets the identifier of the group the caller tried to delete.</summary>
    public string GroupId { get; } = groupId;
}

/// <summary>Indicates that a channel deletion was requested while the channel is in a state that does not allow it.</summary>
/// <param name="channelId">Identifier of the channel the caller tried to delete.</param>
/// <param name="state">Current lifecycle state the domain reported.</param>
public sealed class PlayoutChannelNotDeletableException(string channelId, PlayoutChannelState state)
    : InvalidOperationException($"Playout channel '{channelId}' cannot be deleted while its state is {state}.")
{
    /// <summary>Gets the identifier of the channel the caller tried to delete.</summary>
    public string ChannelId { get; } = channelId;

    /// <summary>Gets the lifecycle state the channel was in when deletion was rejected.</summary>
    public PlayoutChannelState State { get; } = state;
}
