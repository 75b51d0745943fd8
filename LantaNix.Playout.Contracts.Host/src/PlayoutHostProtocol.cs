/*
 * Declares the immutable records exchanged to list, save and delete a channel's playout schedule
 * rules, pairing each request with its snapshot or response type.
 */
using System.Text.Json;

namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutScheduleRuleDto(
    string Id,
    string ChannelId,
    string Name,
    string Kind,
    bool Enabled,
    string[] RevisionIds,
    string Category,
    string Tag,
    int[] Weekdays,
    string StartTime,
    bool StartTimeIsPromise,
    int Cursor,
    bool RestartAtEnd,
    long MinimumGapFrames,
    int MaximumItemsPerGap,
    int SortOrder,
    long Revision);

public sealed record GetPlayoutScheduleRulesRequest(string ChannelId);
public sealed record PlayoutScheduleRulesSnapshot(PlayoutScheduleRuleDto[] Rules);
/// <summary>
/// ExpectedRevision is nullable here but required on delete, so a save can be sent without naming a
/// revision to match.
/// </summary>
public sealed record SavePlayoutScheduleRuleRequest(PlayoutScheduleRuleDto Rule, long? ExpectedRevision);
public sealed record SavePlayoutScheduleRuleResponse(PlayoutScheduleRuleDto Rule);
public sealed record DeletePlayoutScheduleRuleRequest(string Id, long ExpectedRevision);
public sealed record DeletePlayoutScheduleRuleResponse(string Id);
