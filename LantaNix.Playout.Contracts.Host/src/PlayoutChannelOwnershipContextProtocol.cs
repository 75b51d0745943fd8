using System.Text;
using System.Text.Json;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Checks a channel ownership read: the request names one channel, each host's view is about that
/// channel and only its own pair of hosts, and two views fit together as one pair.
/// </summary>
public static class PlayoutChannelOwnershipContextProtocol
{
    public static void Validate(GetPlayoutChannelOwnershipRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!IsChannelId(request.ChannelId))
            throw new ArgumentException("A channel is required.", nameof(request));
    }

    public static void Validate(PlayoutChannelOwnershipContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        string local = context.LocalHostId;
        string? other = context.OtherHostId;
        // An owner is always one of the two hosts and always comes with its epoch; pending work
        // names this channel and no third host.
        if (!IsChannelId(context.ChannelId) || !PlayoutTransportAuthentication.IsHostId(local) ||
            other is not null && (!PlayoutTransportAuthentication.IsHostId(other) || other == local) ||
            (context.OwnerHostId is null) != (context.Epoch is null) || context.Epoch < 1 ||
            context.OwnerHostId is not null && context.OwnerHostId != local && context.OwnerHostId != other ||
            context.PendingBinding is { } binding && (binding.ChannelId != context.ChannelId ||
                !IsPair(binding.InitialOwnerHostId, binding.OtherHostId, local, other)) ||
            context.PendingTransfer is { } transfer && (transfer.ChannelId != context.ChannelId ||
                !IsPair(transfer.SourceHostId, transfer.TargetHostId, local, other)))
        {
            throw new JsonException("The channel ownership view is inconsistent.");
        }
    }

    public static void Validate(PlayoutChannelPairOwnership pair)
    {
        ArgumentNullException.ThrowIfNull(pair);
        Validate(pair.Local);
        Validate(pair.Peer);
        // The two views must describe the same channel from the two ends of one pair, and at a
        // shared epoch they must name the same owner.
        if (pair.Local.ChannelId != pair.Peer.ChannelId || pair.Local.LocalHostId == pair.Peer.LocalHostId ||
            pair.Local.OtherHostId is { } peer && peer != pair.Peer.LocalHostId ||
            pair.Peer.OtherHostId is { } local && local != pair.Local.LocalHostId ||
            pair.Local.Epoch is { } epoch && epoch == pair.Peer.Epoch && pair.Local.OwnerHostId != pair.Peer.OwnerHostId)
        {
            throw new JsonException("The two hosts' ownership views do not describe one pair.");
        }
    }

    private static bool IsChannelId(string? channelId) =>
        !string.IsNullOrWhiteSpace(channelId) && channelId == channelId.Trim() && Encoding.UTF8.GetByteCount(channelId) <= 4096;

    /// <summary>Both hosts are this host and its recorded peer, in either order.</summary>
    private static bool IsPair(string first, string second, string local, string? other) =>
        first != second && (first == local || first == other) && (second == local || second == other);
}
