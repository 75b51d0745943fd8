/*
 * Asks to move a channel group, earlier when MoveEarlier is true, carrying an expected revision.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record ReorderPlayoutChannelGroupRequest(
    string GroupId,
    bool MoveEarlier,
    long ExpectedRevision);
