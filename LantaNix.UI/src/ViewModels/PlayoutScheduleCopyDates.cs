namespace LantaNix.UI.ViewModels;

/// <summary>Pure date resolution behind the destination-keyed copy: every
/// relative source names one day, the picker supplies the only free input, and
/// the target day itself is never a source.</summary>
public static class PlayoutScheduleCopyDates
{
    /// <returns>The source day, or <see langword="null"/> when the choice cannot
    /// be resolved; a null is declined, never coerced onto some other day.</returns>
    public static DateOnly? Resolve(PlayoutScheduleCopySource source, DateOnly target, DateOnly? picked) => source switch
    {
        PlayoutScheduleCopySource.Yesterday => target.AddDays(-1),
        PlayoutScheduleCopySource.SameWeekdayLastWeek => target.AddDays(-7),
        PlayoutScheduleCopySource.LastMonday => LastMondayBefore(target),
        _ => picked is { } day && day != target ? day : null,
    };

    private static DateOnly LastMondayBefore(DateOnly target)
    {
        // Days back to the most recent Monday. Example: Wednesday gives 2, Monday gives 0, Sunday
        // gives 6.
        var back = ((int)target.DayOfWeek - 1 + 7) % 7;
        // A Monday target goes back a full week, because the target day is never its own source.
        return target.AddDays(-(back == 0 ? 7 : back));
    }
}
