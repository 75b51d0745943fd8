/*
 * Request record holding only the id of the channel whose outputs are requested.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record GetPlayoutOutputsRequest(string ChannelId);
