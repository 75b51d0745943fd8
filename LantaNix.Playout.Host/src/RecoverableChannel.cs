using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Domain.Channels;

namespace LantaNix.Playout.Host;
/// <summary>
/// A channel already on air always passes, so reconfiguring a live channel never counts against the
/// ceiling.
/// </summary>
internal static class ChannelOnAirLimit
{
    /// <summary>
    /// True when an off-air channel cannot enter the live reservation because
    /// the configured ceiling is reached. A channel already on air is never
    /// refused.
    /// </summary>
    public static bool Refuses(IReadOnlyCollection<string> onAir,
        string channelId, int maximumChannels)
        => !onAir.Contains(channelId, StringComparer.Ordinal) &&
           onAir.Count >= maximumChannels;
}

/// <summary>
/// Builds configuration-change audit rows. Domain-state machines cannot write
/// their own operator journal without becoming persistence-aware, so the host
/// gets a pure description of the observable breaks and records it before the
/// new actor starts.
/// </summary>
public static class ChannelReconfigureAudit
{
    public const string Action = "channel.failure.cleared_by_reconfigure";

    /// <summary>One row when a settings save performs the same break Configure would.</summary>
    public static OperatorAuditWrite? ClearedFailure(PlayoutChannelState stateBefore,
        string failureCodeBefore, string channelId, string actor, string commandId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        // Only a Faulted channel produces a row; any other prior state returns null and nothing is
        // audited.
        return stateBefore != PlayoutChannelState.Faulted
            ? null
            : new OperatorAuditWrite(actor, Action, channelId, commandId, "Succeeded",
                System.Text.Json.JsonSerializer.Serialize(new { failureCode = failureCodeBefore }));
    }
}
