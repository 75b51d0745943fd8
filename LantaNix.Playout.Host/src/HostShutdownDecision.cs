namespace LantaNix.Playout.Host;

/// <summary>
/// Whether a host will, or will not, begin to shut down.
/// </summary>
internal readonly record struct HostShutdownVerdict(
    bool Accepted, string? RefusalCode, string? RefusalMessage);

/// <summary>
/// Requests across the redundancy link are always refused; otherwise a request
/// is refused while channels are on air, unless it is forced.
/// </summary>
internal static class HostShutdownDecision
{
    /// <summary>Channels are on air, preparing, or have unconfirmed outputs.</summary>
    public const string ChannelsOnAirCode = "host.shutdown.channels_on_air";

    /// <summary>The caller is across the redundancy link. Never honoured.</summary>
    public const string RemoteCode = "redundancy.command.not_allowed";

    /// <summary>
    /// A remote caller is refused even with force, so the remote check must stay first.
    /// </summary>
    public static HostShutdownVerdict Decide(
        bool isRemoteCaller, bool force, IReadOnlyList<string> channelsOnAir)
    {
        ArgumentNullException.ThrowIfNull(channelsOnAir);

        if (isRemoteCaller)
        {
            return new HostShutdownVerdict(false, RemoteCode,
                "ShutdownHost may only be issued from a workstation, not across the redundancy link.");
        }

        // With nothing on air force makes no difference; the request is accepted either way.
        if (channelsOnAir.Count == 0 || force)
        { return new HostShutdownVerdict(true, null, null); }

        // One channel is named alone; several are counted and listed in the order given.
        return new HostShutdownVerdict(false, ChannelsOnAirCode,
            channelsOnAir.Count == 1
                ? $"Channel {channelsOnAir[0]} is on air, preparing, or has unconfirmed outputs. " +
                  "Stop it first, or repeat the request with Force."
                : $"{channelsOnAir.Count} channels are on air, preparing, or have unconfirmed outputs " +
                  $"({string.Join(", ", channelsOnAir)}). Stop them first, or repeat the request with Force.");
    }
}
