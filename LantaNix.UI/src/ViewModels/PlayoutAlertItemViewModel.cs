/*
 * Turns a host failure report into the alert drawer's flat record. The message comes from the
 * DTO's message key or, failing that, its code, while severity and state are turned into labels by
 * exact string match. The raw severity and state strings stay in the record beside their labels,
 * and the tone and the acknowledge flag are derived from them. The journal entries-lost code is
 * handled apart: its detail is shown as a lost-entry count and its occurrence counter is
 * suppressed.
 */
using LantaNix.Playout.Contracts.Host;
using System.Globalization;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// One saved failure: a stable identity, a bounded translated message, and the
/// presentation state the shared alert drawer renders from (severity label and
/// tone, whether it can still be acknowledged).
/// </summary>
public sealed record PlayoutAlertItemViewModel(string Id, string Severity, string SeverityText, string State, string StateText, string Code, string Message, string Detail, string OccurredText, string CountText, string Tone, bool CanAcknowledge)
{
    /// <summary>Maps a Playout host failure into the shared alert drawer's presentation model.</summary>
    /// <param name="item">Immutable Host failure report.</param>
    public static PlayoutAlertItemViewModel FromDto(PlayoutAlertDto item)
    {
        // LocalizeMessage tries the MessageKey first. An unrecognised or absent key falls through
        // to PlayoutHostCodes.Describe on the stable code.
        var message = LocalizeMessage(item);
        // Anything other than exactly Critical or Warning, including an unexpected value, gets the
        // Info label. The raw Severity still goes into the record unchanged and drives the tone
        // below.
        var severityText = item.Severity switch
        {
            "Critical" => Localization.Get("playoutAlertCritical", "Critical"),
            "Warning" => Localization.Get("playoutAlertWarning", "Warning"),
            _ => Localization.Get("playoutAlertInfo", "Info")
        };
        // Any state other than Open or Acknowledged is labelled Resolved. Yet only an exact
        // Resolved mutes the tone, and only an exact Open allows acknowledging. So an unexpected
        // state reads as Resolved while keeping its severity tone.
        var stateText = item.State switch
        {
            "Open" => Localization.Get("playoutAlertOpen", "Open"),
            "Acknowledged" => Localization.Get("playoutAlertAcknowledged", "Acknowledged"),
            _ => Localization.Get("playoutAlertResolved", "Resolved")
        };
        // For the entries-lost code, Detail holds the count, so it is formatted as "Lost entries:
        // 12" and the ×N counter is left empty. Other codes run Detail through the exit-code
        // explainer and show, for example, ×3 only when OccurrenceCount exceeds 1. A Resolved
        // Critical alert gets tone Muted, while an Open one keeps Critical.
        return new PlayoutAlertItemViewModel(
            item.Id,
            item.Severity,
            severityText,
            item.State,
            stateText,
            item.Code,
            message,
            item.Code == "channel.journal.entries_lost"
                ? string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutJournalLostEntriesCount", "Lost entries: {0}"), item.Detail)
                : PlayoutExitCodeText.Explain(item.Detail),
            PlayoutWorkspaceViewModel.FormatLocalTimestamp(item.LastOccurredAt),
            item.Code != "channel.journal.entries_lost" && item.OccurrenceCount > 1 ? $"×{item.OccurrenceCount}" : string.Empty,
            item.State == "Resolved" ? "Muted" : item.Severity,
            item.State == "Open");
    }

    /// <summary>
    /// Renders one failure's operator-facing text in the current UI language. A
    /// failure carrying a stable <c>MessageKey</c> uses it; otherwise the stable
    /// code resolves a short label.
    /// </summary>
    public static string LocalizeMessage(PlayoutAlertDto item) => item.MessageKey switch
    {
        "playoutAlertJournalEntriesLost" => Localization.Get("playoutAlertJournalEntriesLost", "Some broadcast history entries were lost. Air continues."),
        "playoutAlertRequiredOutputLost" => Localization.Get("playoutAlertRequiredOutputLost", "Required output is unavailable"),
        "playoutAlertOptionalOutputLost" => Localization.Get("playoutAlertOptionalOutputLost", "Optional output is unavailable"),
        "playoutAlertFallbackActive" => Localization.Get("playoutAlertFallbackActive", "Emergency fallback is on air"),
        "playoutAlertProgramFailed" => Localization.Get("playoutAlertProgramFailed", "The channel program stopped with an error"),
        "playoutAlertUpcomingNotReady" => Localization.Get("playoutAlertUpcomingNotReady", "An upcoming item is not ready"),
        "playoutAlertGraphicsLayerFailed" => Localization.Get("playoutAlertGraphicsLayerFailed", "A branding layer could not be drawn"),
        "playoutAlertGraphicsSourceFailed" => Localization.Get("playoutAlertGraphicsSourceFailed", "A crawl's text source stopped answering"),
        "playoutAlertGraphicsFieldFeedFailed" => Localization.Get("playoutAlertGraphicsFieldFeedFailed", "A dynamic field's data feed stopped answering"),
        "playoutAlertBlockMissed" => Localization.Get("playoutAlertBlockMissed", "An advertising block did not air"),
        "playoutAlertTriggerUnclaimed" => Localization.Get("playoutAlertTriggerUnclaimed", "A mark arrived that no advertising break answers"),
        "playoutAlertTriggerListener" => Localization.Get("playoutAlertTriggerListener", "The mark listener is degraded"),
        "playoutAlertNextDayMissing" => Localization.Get("playoutAlertNextDayMissing", "The next broadcast day has no published schedule"),
        "playoutAlertScheduleJoinFailed" => Localization.Get("playoutAlertScheduleJoinFailed", "The published schedule could not replace the slate"),
        "playoutAlertScte35Unsupported" => Localization.Get("playoutAlertScte35Unsupported", "SCTE-35 marks cannot be inserted into this destination's stream"),
        _ => PlayoutHostCodes.Describe(item.Code, null)
    };
}
