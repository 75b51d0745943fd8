/*
 * Defines immutable request and response records for saving, applying and deleting playout
 * schedule templates and for requesting a schedule week, with each property bound to a fixed
 * camelCase key by JsonPropertyName, which takes precedence over any serializer naming policy.
 */
using System.Text.Json.Serialization;

namespace LantaNix.Playout.Contracts.Host;

public sealed record SavePlayoutScheduleTemplateResponse(
    [property: JsonPropertyName("template")] PlayoutScheduleTemplateDto Template);

/// <summary>
/// ExpectedTarget has a null default, so a JSON payload without an expectedTarget key still
/// deserializes, leaving it null.
/// </summary>
public sealed record ApplyPlayoutScheduleTemplateRequest(
    [property: JsonPropertyName("channelId")] string ChannelId,
    [property: JsonPropertyName("broadcastDate")] string BroadcastDate,
    [property: JsonPropertyName("templateId")] string TemplateId,
    [property: JsonPropertyName("expectedTarget")] PlayoutScheduleTargetExpectation? ExpectedTarget = null);

/// <summary>
/// Returns the resulting schedule snapshot together with block, event and unresolved counts and any
/// copy notes.
/// </summary>
public sealed record ApplyPlayoutScheduleTemplateResponse(
    [property: JsonPropertyName("schedule")] PlayoutScheduleSnapshot Schedule,
    [property: JsonPropertyName("blockCount")] int BlockCount,
    [property: JsonPropertyName("eventCount")] int EventCount,
    [property: JsonPropertyName("unresolvedCount")] int UnresolvedCount,
    [property: JsonPropertyName("notes")] PlayoutScheduleCopyNoteDto[] Notes);

public sealed record DeletePlayoutScheduleTemplateRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision);

public sealed record DeletePlayoutScheduleTemplateResponse(
    [property: JsonPropertyName("id")] string Id);

/// <summary>
/// Dates travel as plain strings here and in the apply request, so their format is not checked by
/// these types.
/// </summary>
public sealed record GetPlayoutScheduleWeekRequest(
    [property: JsonPropertyName("channelId")] string ChannelId,
    [property: JsonPropertyName("weekStartDate")] string WeekStartDate);

/// <summary>
/// Start and width are doubles named as fractions, not times or durations.
/// </summary>
public sealed record PlayoutScheduleWeekBlockDto(
    [property: JsonPropertyName("blockId")] string BlockId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("startFraction")] double StartFraction,
    [property: JsonPropertyName("widthFraction")] double WidthFraction);
