namespace LantaNix.Playout.Contracts.Host;

/// <summary>Reads one channel's current runtime without changing it.</summary>
public sealed record GetPlayoutChannelRuntimeRequest(string ChannelId);

public sealed record GetPlayoutChannelRuntimeResponse(PlayoutChannelRuntimeDto Runtime);

/// <summary>The optional comment is written to the as-run record of the take.</summary>
public sealed record TakeNextPlayoutChannelRequest(string ChannelId, string? Comment = null);

public sealed record TakeNextPlayoutChannelResponse(PlayoutChannelRuntimeDto Runtime);

/// <summary>ActionId names the upcoming action that is skipped.</summary>
public sealed record SkipPlayoutActionRequest(string ChannelId, string ActionId, string? Comment = null);

public sealed record SkipPlayoutActionResponse(PlayoutChannelRuntimeDto Runtime);

public sealed record ReturnToLivePlayoutChannelRequest(string ChannelId);

public sealed record ReturnToLivePlayoutChannelResponse(PlayoutChannelRuntimeDto Runtime);

/// <summary>BroadcastDate is the channel-local day, yyyy-MM-dd.</summary>
public sealed record GetPlayoutScheduleRequest(string ChannelId, string BroadcastDate);

/// <summary>
/// One host's journal view of a channel's ownership: the current owner and epoch, the other host
/// of the pair, and any binding or transfer still pending.
/// </summary>
public sealed record PlayoutChannelOwnershipContext(
    string ChannelId,
    string LocalHostId,
    string? OtherHostId,
    string? OwnerHostId,
    long? Epoch,
    PlayoutChannelBindingRequest? PendingBinding,
    PlayoutOwnershipTransferRequest? PendingTransfer);

/// <summary>Both hosts' views of one channel with each host's redundancy role.</summary>
public sealed record PlayoutChannelPairOwnership(
    PlayoutChannelOwnershipContext Local,
    PlayoutChannelOwnershipContext Peer,
    string LocalRole,
    string PeerRole);
