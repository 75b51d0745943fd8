/*
 * Asks to move a channel, earlier when MoveEarlier is true, carrying an expected revision.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record ReorderPlayoutChannelRequest(
    string ChannelId,
    bool MoveEarlier,
    long ExpectedRevision);
