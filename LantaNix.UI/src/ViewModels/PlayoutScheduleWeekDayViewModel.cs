/*
 * Turns one day of a weekly schedule DTO into a week-view column. It parses the broadcast date
 * into short weekday and day labels and exposes the state as flags, localised text and a tone. It
 * also maps blocks to coloured event segments, while isOpenDay comes from the caller rather than
 * the DTO.
 */
using System.Globalization;
using LantaNix.UI.Controls;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutScheduleWeekDayViewModel(
    string BroadcastDate,
    string WeekdayText,
    string DayText,
    string State,
    int BlockCount,
    int EventCount,
    int BlockingCount,
    bool IsOpenDay,
    IReadOnlyList<ScheduleDaySegment> Blocks)
{
    /// <summary>
    /// These flags compare the raw state string, so an unrecognised state sets none of the three
    /// yet still displays as Empty.
    /// </summary>
    public bool IsEmptyDay => State == "Empty";
    public bool IsPublished => State == "Published";
    public bool IsDraft => State == "Draft";
    public bool HasBlocking => BlockingCount > 0;

    public string StateText => State switch
    {
        "Published" => Localization.Get("playoutWeekPublished", "Published"),
        "Draft" => Localization.Get("playoutWeekDraft", "Draft"),
        _ => Localization.Get("playoutWeekEmpty", "Empty")
    };

    public string StateTone => State switch
    {
        "Published" => "Healthy",
        "Draft" => "Warning",
        _ => "Muted"
    };

    /// <summary>
    /// A dash replaces the counts only for the Empty state. Under the default pattern, 4 blocks and
    /// 9 events give "4 blocks · 9 items".
    /// </summary>
    public string CountsText => IsEmptyDay
        ? "—"
        : string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutWeekCounts", "{0} blocks · {1} items"), BlockCount, EventCount);

    public static PlayoutScheduleWeekDayViewModel FromDto(LantaNix.Playout.Contracts.Host.PlayoutScheduleWeekDayDto day, bool isOpenDay)
    {
        ArgumentNullException.ThrowIfNull(day);
        // Only an exact yyyy-MM-dd string parses. Otherwise today's local date drives the labels,
        // while BroadcastDate keeps the original string.
        var date = DateOnly.TryParseExact(day.BroadcastDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : DateOnly.FromDateTime(DateTime.Today);
        // "ddd" gives the culture's abbreviated weekday name, and the dot in "dd.MM" is literal,
        // so the fifth of March shows as 05.03.
        return new PlayoutScheduleWeekDayViewModel(
            day.BroadcastDate,
            date.ToString("ddd", CultureInfo.CurrentCulture),
            date.ToString("dd.MM", CultureInfo.CurrentCulture),
            day.State,
            day.BlockCount,
            day.EventCount,
            day.BlockingCount,
            isOpenDay,
            day.Blocks.Select(block => new ScheduleDaySegment(
                block.BlockId,
                block.StartFraction,
                block.WidthFraction,
                ScheduleDaySegmentKind.Event,
                false,
                false,
                false,
                block.Name,
                PlayoutScheduleCategoryColors.HexFor(block.Category))).ToArray());
    }
}
