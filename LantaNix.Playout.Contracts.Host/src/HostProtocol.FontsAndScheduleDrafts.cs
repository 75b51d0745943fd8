/*
 * Immutable positional records for host protocol messages that delete a graphics preset, list
 * system fonts with an optional Cyrillic check, create a playout schedule and save a schedule
 * draft.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace LantaNix.Playout.Contracts.Host;

public sealed record DeleteGraphicsPresetRequest(string Name);
public sealed record ListSystemFontsRequest(string? CheckCyrillicForFamily = null);
/// <summary>
/// SupportsCyrillic is nullable and defaults to null, so a font can be reported without a Cyrillic
/// result.
/// </summary>
public sealed record PlayoutFontDto(string Family, bool? SupportsCyrillic = null);
public sealed record ListSystemFontsResponse(PlayoutFontDto[] Fonts);
public sealed record PlayoutScheduleValidationDto(
    int BlockingCount,
    int WarningCount,
    PlayoutScheduleIssueDto[] Issues);
public sealed record CreatePlayoutScheduleRequest(string ChannelId, string BroadcastDate);
public sealed record CreatePlayoutScheduleResponse(PlayoutScheduleSnapshot Schedule);
/// <summary>
/// UnlockToken is optional and defaults to null.
/// </summary>
public sealed record SavePlayoutScheduleDraftRequest(
    string ChannelId,
    string BroadcastDate,
    long ExpectedRevision,
    PlayoutRundownVersionDto Draft,
    string? UnlockToken = null);
/// <summary>
/// Returns the draft together with its validation counts and issues.
/// </summary>
public sealed record SavePlayoutScheduleDraftResponse(
    PlayoutRundownVersionDto Draft,
    PlayoutScheduleValidationDto Validation);
