/*
 * Immutable records that carry requests and status for binding a playout channel to a pair of
 * hosts and asking about its ownership. All states are plain strings.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutChannelPairContext(
    string LocalHostId,
    string PeerHostId);

public sealed record BindPlayoutChannelPairRequest(
    string OperationId,
    string ChannelId,
    string InitialOwnerHostId,
    string ExpectedPeerHostId);

public sealed record PlayoutChannelBindingRequest(
    string OperationId,
    string ChannelId,
    string InitialOwnerHostId,
    string OtherHostId);

/// <summary>
/// OwnerHostId and Epoch default to null, so a status can be built from the five required values
/// alone.
/// </summary>
public sealed record PlayoutChannelBindingStatus(
    string OperationId,
    string ChannelId,
    string InitialOwnerHostId,
    string OtherHostId,
    string State,
    string? OwnerHostId = null,
    long? Epoch = null);

public sealed record BindPlayoutChannelPairResponse(
    string OperationId,
    string ChannelId,
    string LocalState,
    string PeerState,
    string? OwnerHostId,
    bool IsComplete);

public sealed record GetPlayoutChannelOwnershipRequest(string ChannelId);
