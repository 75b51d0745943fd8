/*
 * Request record holding only the id of the channel whose output preflight is wanted.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record GetPlayoutOutputPreflightRequest(string ChannelId);
