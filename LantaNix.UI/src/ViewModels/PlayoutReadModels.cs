/*
 * Turns host report data into operator-facing text. Host instants are parsed and shown in local
 * time. Result codes become localized labels, and unknown codes pass through unchanged. FromDto
 * puts these together to phrase one export manifest row.
 */
using System.Globalization;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>Pure export gating.</summary>
internal static class PlayoutReportGate
{
    /// <summary>
    /// Export is allowed only when no export is running, a channel is selected and the host is
    /// connected.
    /// </summary>
    public static bool CanExport(bool exporting, bool hasChannel, bool hostConnected)
        => !exporting && hasChannel && hostConnected;
}

/// <summary>Local time and run-history phrasing for reports.</summary>
public static class PlayoutReportText
{
    /// <summary>
    /// Day and month without a year, followed by the time in seconds.
    /// </summary>
    public const string LocalTimeFormat = "dd.MM HH:mm:ss";

    /// <summary>Local operator time for a host instant; an absent or malformed value
    /// renders as a dash rather than a crash or a wrong date.</summary>
    public static string LocalTime(string? instant)
        => !TryParseInstant(instant, out var parsed)
            ? "—"
            : parsed.ToLocalTime().ToString(LocalTimeFormat, CultureInfo.CurrentCulture);

    public static bool TryParseInstant(string? instant, out DateTimeOffset parsed)
    {
        // The out value must be set here, because a blank input skips TryParse through
        // short-circuiting and leaves it otherwise unassigned.
        parsed = default;
        // The input is trimmed and parsed with invariant culture. A value with no offset is taken
        // as UTC.
        return !string.IsNullOrWhiteSpace(instant)
            && DateTimeOffset.TryParse(instant.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed);
    }

    /// <summary>
    /// A null result becomes an empty string. Any unlisted code is shown raw.
    /// </summary>
    public static string AsRunResult(string? result) => result switch
    {
        "Completed" => Localization.Get("playoutAsRunCompleted", "Completed"),
        "Interrupted" => Localization.Get("playoutAsRunInterrupted", "Interrupted"),
        "Failed" => Localization.Get("playoutChannelFailed", "Error"),
        "Fallback" => Localization.Get("playoutAsRunFallback", "Fallback used"),
        "Joined" => Localization.Get("playoutAsRunJoined", "Joined in progress"),
        "Slate" => Localization.Get("playoutAsRunSlate", "Safety slate used"),
        "DayRolledOver" => Localization.Get("playoutAsRunDayRolledOver", "Broadcast day rolled over"),
        "Overran" => Localization.Get("playoutAsRunOverran", "Overran a hard time"),
        "Skipped" => Localization.Get("playoutAsRunSkipped", "Skipped"),
        _ => result ?? string.Empty,
    };

    /// <summary>
    /// The kind picks which table applies. Any other kind, including null, falls back to the as-run
    /// wording.
    /// </summary>
    public static string ExportResult(string? kind, string? result) => kind switch
    {
        "Outage" => result switch
        {
            "Open" => Localization.Get("playoutOutageActive", "Ongoing"),
            "Recovered" => Localization.Get("playoutOutageResolved", "Restored"),
            _ => result ?? string.Empty,
        },
        "Operator" => result switch
        {
            "Succeeded" => Localization.Get("playoutReportSucceeded", "Done"),
            "Rejected" => Localization.Get("playoutReportRejected", "Rejected"),
            "Partial" => Localization.Get("playoutReportPartial", "Partly done"),
            _ => result ?? string.Empty,
        },
        _ => AsRunResult(result),
    };
}

/// <summary>One manifest row, already phrased.</summary>
public sealed record PlayoutExportPreviewRowViewModel(
    string StartedText, string Duration, string Title, string Block, string ResultText)
{
    /// <summary>
    /// A null row throws. Duration, title and block are copied as they are, and only the start time
    /// and the result are rephrased.
    /// </summary>
    public static PlayoutExportPreviewRowViewModel FromDto(PlayoutExportRowDto row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return new(
            PlayoutReportText.LocalTime(row.StartedAt),
            row.Duration,
            row.Title,
            row.Block,
            PlayoutReportText.ExportResult(row.Kind, row.Result));
    }
}
