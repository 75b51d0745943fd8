namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>
/// One spreadsheet row on its way to (or past) becoming a playlist entry — the line it came from, the title
/// to put on it, an instant of the clock it runs at, the run time to give it, and the media it should play.
/// </summary>
/// <remarks>
/// A single clock time rather than a start/end range: an entry carries a start instant and a duration.
/// </remarks>
public sealed record ImportedScheduleRow(
    int LineNumber,
    string Title,
    TimeOnly? Start,
    long DurationFrames,
    string? MediaReference,
    string? MediaRevisionId,
    ImportRowState State,
    string? Detail = null,
    string? OriginalStart = null,
    string? OriginalDuration = null)
{
    /// <summary>True only for rows that will become playlist entries.</summary>
    public bool IsImported => State is ImportRowState.Ready or ImportRowState.Reassigned or ImportRowState.Continuation;
}
