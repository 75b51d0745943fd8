/*
 * Identifies a channel group to delete, along with the caller's expected revision.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record DeletePlayoutChannelGroupRequest(string GroupId, long ExpectedRevision);
