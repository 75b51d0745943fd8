/*
 * Request record naming the channel whose live inputs are being asked for.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record GetPlayoutLiveInputsRequest(string ChannelId);
