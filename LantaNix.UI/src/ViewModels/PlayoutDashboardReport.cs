/*
 * Turns playout host DTOs for as-run entries and output outages into display records with
 * formatted times, durations, localized state text and a tone label. Each FromDto parses
 * timestamps through PlayoutReportText and shows "—" when no duration can be worked out.
 */
using System.Globalization;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutAsRunItemViewModel(string Title, string StartedText, string DurationText, string ResultText,
    string Tone, string ErrorCode, string? EventId = null, string Id = "", string? Note = null)
{
    public bool HasNote => !string.IsNullOrEmpty(Note);

    public static PlayoutAsRunItemViewModel FromDto(PlayoutAsRunEntryDto item, string title, string? note = null)
    {
        var hasStart = PlayoutReportText.TryParseInstant(item.ActualStartAt, out var start);
        var hasEnd = PlayoutReportText.TryParseInstant(item.ActualEndAt, out var end);
        var result = PlayoutReportText.AsRunResult(item.Result);
        // Results not listed here, including null, fall through to "Critical".
        var tone = item.Result switch
        {
            "Completed" => "Healthy",
            "Joined" or "DayRolledOver" => "Info",
            "Interrupted" or "Fallback" or "Slate"
                or "Overran" => "Warning",
            _ => "Critical"
        };
        // A duration is shown only when both instants parse. Runs under an hour use mm:ss, so 90
        // seconds gives "01:30" and 75 minutes gives "01:15:00".
        return new PlayoutAsRunItemViewModel(title, PlayoutReportText.LocalTime(item.ActualStartAt),
            hasStart && hasEnd ? FormatDuration(end - start) : "—", result, tone, item.ErrorCode, item.EventId,
            item.Id, note);
    }

    private static string FormatDuration(TimeSpan duration) =>
        duration.TotalHours >= 1
            ? duration.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
            : duration.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
};

public sealed record PlayoutOutageItemViewModel(string EndpointName, string StartedText, string DurationText,
    string StateText, string ConfidenceText, string Tone)
{
    public static PlayoutOutageItemViewModel FromDto(PlayoutOutputOutageDto item, string endpointName)
    {
        var hasStart = PlayoutReportText.TryParseInstant(item.StartedAt, out var start);
        var hasEnd = PlayoutReportText.TryParseInstant(item.EndedAt, out var end);
        // With no parsed end, the outage is measured up to the current UTC time, so an ongoing
        // outage's duration keeps growing on each rebuild.
        var duration = (hasEnd ? end : DateTimeOffset.UtcNow) - start;
        // Total hours are written whole, so 26h 5m 3s shows "26:05:03". An unparsed start or a
        // negative span shows "—".
        return new PlayoutOutageItemViewModel(endpointName, PlayoutReportText.LocalTime(item.StartedAt),
            hasStart && duration >= TimeSpan.Zero
                ? string.Format(CultureInfo.InvariantCulture, @"{0:00}:{1:mm\:ss}", (int)duration.TotalHours, duration)
                : "—",
            hasEnd ? Localization.Get("playoutOutageResolved", "Restored") : Localization.Get("playoutOutageActive", "Ongoing"),
            item.Confidence, hasEnd ? "Muted" : "Critical");
    }
}

public sealed record PlayoutOutputOption(string Id, string Name, string? ResourceKey = null, bool IsUnavailable = false)
    : PlayoutLocalizedChoice
{
    /// <summary>
    /// Keeps the name given at construction as fallback text, since the Name property below is
    /// overridden.
    /// </summary>
    private readonly string _fallback = Name;

    /// <summary>
    /// Unavailable outputs show their Id with a localized suffix in place of the name.
    /// </summary>
    public override string Name => IsUnavailable
        ? $"{Id} · {Localization.Get("playoutOutputUnavailableOption", "Unavailable on this host")}"
        : Localization.Get(ResourceKey ?? string.Empty, _fallback);
    public override string ToString() => Name;
}
