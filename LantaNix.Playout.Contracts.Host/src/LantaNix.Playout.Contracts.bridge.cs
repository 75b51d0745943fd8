using System.Text.Json.Serialization;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Date and time are kept as separate strings in local schedule time rather than as an offset
/// instant. AmbiguousOccurrence chooses between the two instants a local time can map to when it
/// repeats.
/// </summary>
public sealed record PlayoutScheduledLocalTimeDto(string Date, string Time, string AmbiguousOccurrence);
/// <summary>
/// The trim covers frames from InFrameInclusive up to but not including OutFrameExclusive, so the
/// length is Out minus In. For example, 100 to 250 at 25/1 is 150 frames, or 6 seconds.
/// </summary>
public sealed record PlayoutMediaTrimDto(long InFrameInclusive, long OutFrameExclusive, long FrameRateNumerator, long FrameRateDenominator);
/// <summary>
/// Code, Severity and TargetKind are plain strings, not enums.
/// </summary>
public sealed record PlayoutScheduleIssueDto(string Code, string Severity, string TargetKind, string TargetId, string Detail);
/// <summary>Request body asking the playout host to render the supplied secondary events as a branding preview.</summary>
public sealed record RenderBrandingPreviewRequest(string ChannelId, PlayoutSecondaryEventDto[] Layers);

/// <summary>Response body for a branding preview render. PreviewPath is the path of the rendered preview.</summary>
public sealed record RenderBrandingPreviewResponse(string PreviewPath, string CapturedAtUtc);

/// <summary>One saved graphics preset with its layers.</summary>
public sealed record PlayoutGraphicsPresetDto(string Name, PlayoutSecondaryEventDto[] Layers, string UpdatedAtUtc);

/// <summary>Response body listing the saved graphics presets.</summary>
public sealed record ListGraphicsPresetsResponse(PlayoutGraphicsPresetDto[] Presets);

/// <summary>Request body to save a named graphics preset.</summary>
public sealed record SaveGraphicsPresetRequest(string Name, PlayoutSecondaryEventDto[] Layers);
