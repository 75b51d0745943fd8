/*
 * Immutable request and response records for redundancy administration, holding data only with no
 * behavior or validation.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record SavePlayoutRedundancyRequest(
    string Role,
    bool ListenerEnabled,
    string ListenerAddress,
    int ListenerPort,
    string PeerAddress,
    int PeerPort,
    bool ReplicationEnabled,
    int ReplicationIntervalSeconds
);

public sealed record SavePlayoutRedundancyResponse(PlayoutRedundancySnapshot Redundancy);

public sealed record SetPlayoutRedundancyKeyRequest(string Value);

/// <summary>
/// Has no members, so the request's type alone carries its meaning.
/// </summary>
public sealed record ClearPlayoutRedundancyKeyRequest();

/// <summary>
/// RequirePeer is true unless a caller passes false explicitly.
/// </summary>
public sealed record SwitchPlayoutToStandbyRequest(
    string[] ChannelIds,
    bool RequirePeer = true
);

/// <summary>
/// ReplicaCode is optional and is null when omitted.
/// </summary>
public sealed record SwitchPlayoutToStandbyResponse(
    string[] StartedChannelIds,
    string[] StoppedOnPeerChannelIds,
    bool PeerAnswered,
    double GapSeconds,
    string[] FailedChannelIds,
    string? ReplicaCode = null
);

public sealed record ReturnPlayoutToPrimaryRequest(string[] ChannelIds);
