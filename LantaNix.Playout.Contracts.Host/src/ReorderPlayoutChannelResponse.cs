/*
 * Returns the moved channel's summary together with the summary of the channel it swapped with.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record ReorderPlayoutChannelResponse(
    PlayoutChannelSummary Channel,
    PlayoutChannelSummary SwappedWith);
