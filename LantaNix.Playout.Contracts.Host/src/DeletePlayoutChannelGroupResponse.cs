/*
 * Response record returning only the identifier of the deleted channel group.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record DeletePlayoutChannelGroupResponse(string GroupId);
