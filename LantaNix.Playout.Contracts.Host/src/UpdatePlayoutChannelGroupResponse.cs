/*
 * Response record carrying the summary of the updated channel group.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record UpdatePlayoutChannelGroupResponse(PlayoutChannelGroupSummary Group);
