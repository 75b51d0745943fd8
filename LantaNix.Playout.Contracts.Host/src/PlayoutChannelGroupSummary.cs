/*
 * Positional record carrying a channel group's identifier, display fields, sort position and
 * revision.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutChannelGroupSummary(
    string Id,
    string Name,
    string ColorHex,
    int SortOrder,
    long Revision);
