namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Result of sending local playout back to the primary: optional standby <c>StopAllChannels</c> and local
/// <c>StartAllChannels</c>.
/// </summary>
/// <param name="StoppedChannelIds">Scene ids stopped on the standby (before the primary starts).</param>
/// <param name="StartedOnPeerChannelIds">Scene ids started on the primary (after an optional overlap gap).</param>
/// <param name="PeerAnswered">
/// <see langword="true"/> when the standby <c>StopAllChannels</c> RPC returned successfully.
/// <see langword="false"/> when the standby did not answer and only the local start path was attempted.
/// </param>
/// <param name="GapSeconds">Applied overlap gap between stop and start (0–60 s).</param>
public sealed record ReturnPlayoutToPrimaryResponse(
    string[] StoppedChannelIds,
    string[] StartedOnPeerChannelIds,
    bool PeerAnswered,
    double GapSeconds,
    string[] FailedChannelIds);
