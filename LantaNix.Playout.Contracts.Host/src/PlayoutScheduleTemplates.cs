/*
 * Immutable records for a channel's schedule templates: a summary with block and event counts and
 * a revision, the stored blocks and decoration, and the requests and snapshot used to list or save
 * templates.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutScheduleTemplateDto(
    string Id,
    string ChannelId,
    string Name,
    int BlockCount,
    int EventCount,
    string CreatedAt,
    long Revision);

public sealed record PlayoutScheduleTemplateContentDto(
    PlayoutScheduleBlockDto[] Blocks,
    PlayoutSecondaryEventDto[] Decoration);

public sealed record GetPlayoutScheduleTemplatesRequest(string ChannelId);

public sealed record PlayoutScheduleTemplatesSnapshot(PlayoutScheduleTemplateDto[] Templates);

/// <summary>
/// The request names a channel, a broadcast date and a template name, and carries no blocks or
/// decoration of its own.
/// </summary>
public sealed record SavePlayoutScheduleTemplateRequest(
    string ChannelId,
    string BroadcastDate,
    string Name);
