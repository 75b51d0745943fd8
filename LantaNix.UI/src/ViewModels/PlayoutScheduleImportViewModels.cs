/*
 * Turns Host copy notes and parsed schedule-import rows into immutable display records, each
 * pairing localized text with a tone string such as "Warning" or "Critical" for the UI. Both
 * factories are static and keep no state. They look up text with Localization.Get, passing an
 * English fallback. Import rows also take a frames-per-second value, which is needed only to
 * format durations held as frame counts.
 */
namespace LantaNix.UI.ViewModels;

public sealed record PlayoutScheduleCopyNoteViewModel(string Message, string Tone)
{
    /// <summary>Maps a stable Host copy-note code to displayable, localized text.</summary>
    public static PlayoutScheduleCopyNoteViewModel FromDto(Playout.Contracts.Host.PlayoutScheduleCopyNoteDto note)
    {
        ArgumentNullException.ThrowIfNull(note);
        // Known codes use a localized template with Detail placed at {0} under the current
        // culture. An ambiguous time is only "Info", since the first occurrence was kept. Any
        // other code still displays, as raw "code: detail" text with "Muted" tone.
        return note.Code switch
        {
            "copy.source.missing" => new(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Localization.Get("playoutCopyNoteMissing", "Media not available on the new date: {0}"),
                note.Detail), "Warning"),
            "copy.time.shifted" => new(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Localization.Get("playoutCopyNoteShifted", "This time does not exist on the new date and was moved: {0}"),
                note.Detail), "Warning"),
            "copy.time.ambiguous" => new(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Localization.Get("playoutCopyNoteAmbiguous", "This time happens twice on the new date; the first was kept: {0}"),
                note.Detail), "Info"),
            _ => new(note.Code + ": " + note.Detail, "Muted"),
        };
    }
}

/// <summary>One parsed row in the schedule-import preview table.</summary>
public sealed record PlayoutScheduleImportRowViewModel(
    int LineNumber, string StartText, string Title, string DurationText,
    string MediaText, string StatusText, string StatusTone, bool IsImported, string DateText = "")
{
    /// <summary>
    /// framesPerSecond matters only when the row has no original duration text and a positive frame
    /// count.
    /// </summary>
    public static PlayoutScheduleImportRowViewModel From(
        Services.ScheduleImport.ImportedScheduleRow row, int framesPerSecond)
    {
        // InvalidOrder reuses the invalid-start-time label. Any state not listed shows as skipped
        // in "Muted" tone, and the detail "row.duration_unknown" selects the no-duration wording.
        var (status, tone) = row.State switch
        {
            Services.ScheduleImport.ImportRowState.Matched => (Localization.Get("playoutScheduleImportRowReady", "Ready"), "Healthy"),
            Services.ScheduleImport.ImportRowState.MediaNotFound => (Localization.Get("playoutScheduleImportRowNoMedia", "Media not found"), "Warning"),
            Services.ScheduleImport.ImportRowState.MediaAmbiguous => (Localization.Get("playoutScheduleImportRowAmbiguous", "Several media match"), "Warning"),
            Services.ScheduleImport.ImportRowState.InvalidTime => (Localization.Get("playoutScheduleImportRowInvalidTime", "Invalid start time"), "Critical"),
            Services.ScheduleImport.ImportRowState.InvalidOrder => (Localization.Get("playoutScheduleImportRowInvalidTime", "Invalid start time"), "Critical"),
            Services.ScheduleImport.ImportRowState.InvalidDuration => (Localization.Get("playoutImportBadDuration", "Invalid duration"), "Critical"),
            _ => (row.Detail == "row.duration_unknown"
                ? Localization.Get("playoutScheduleImportRowNoDuration", "Skipped: no duration")
                : Localization.Get("playoutScheduleImportRowSkipped", "Skipped"), "Muted"),
        };
        // Each text column prefers the file's original text, then a value formatted from parsed
        // data, then "—". For example, with no OriginalDuration and DurationFrames 0 the duration
        // shows "—". A parsed Start renders as 24-hour HH:mm:ss.
        return new PlayoutScheduleImportRowViewModel(
            row.LineNumber,
            row.OriginalStart ?? row.Start?.ToString("HH:mm:ss") ?? "—",
            row.Title.Length > 0 ? row.Title : "—",
            row.OriginalDuration ?? (row.DurationFrames > 0
                ? PlayoutScheduleTimecode.FormatDuration(row.DurationFrames, framesPerSecond)
                : "—"),
            row.MediaReference ?? "—",
            status, tone, row.IsImported);
    }
}

public sealed record PlayoutRecoveredInlineEdit(string Context, string Text);
