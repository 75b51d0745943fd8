/*
 * Returns the moved group's summary together with the summary of the group it swapped with.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record ReorderPlayoutChannelGroupResponse(
    PlayoutChannelGroupSummary Group,
    PlayoutChannelGroupSummary SwappedWith);
