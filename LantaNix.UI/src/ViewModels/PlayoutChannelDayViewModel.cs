/*
 * Builds the row for one channel on one broadcast day. FromDto turns a schedule day DTO into
 * state, count text, coloured block segments and the hour where the ring starts. The static
 * helpers read a broadcast-day start such as "06:00" as an hour value and find today's broadcast
 * date in the channel's time zone.
 */
using System.Globalization;
using LantaNix.UI.Controls;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutChannelDayViewModel(
    string ChannelName,
    string State,
    string CountsText,
    IReadOnlyList<ScheduleDaySegment> Blocks,
    double DayStartHour = 0)
{
    /// <summary>The clock position of the first slot — where the 24-hour ring starts.</summary>
    public static double DayStartHourOf(string? broadcastDayStart)
    {
        // A null start counts as midnight and an unparseable string gives 0. Minutes become a
        // fraction, so "06:30" gives 6.5, and seconds are dropped.
        return TimeOnly.TryParse(broadcastDayStart ?? "00:00", CultureInfo.InvariantCulture, out var start)
            ? start.Hour + (start.Minute / 60d) : 0;
    }

    /// <summary>Today on the playout channel's broadcast calendar — the day boundary
    /// (e.g. 06:00) keeps a show on the same day it is on air.</summary>
    public static string CurrentBroadcastDate(DateTimeOffset utcNow, string timeZoneId, string broadcastDayStart)
    {
        TimeZoneInfo zone;
        try
        {
            // A blank id uses the machine's local zone, and an unknown or malformed id also falls
            // back to local instead of throwing.
            zone = string.IsNullOrWhiteSpace(timeZoneId) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            zone = TimeZoneInfo.Local;
        }

        // A null or unparseable day start becomes midnight.
        var start = TimeOnly.TryParse(broadcastDayStart ?? "00:00", CultureInfo.InvariantCulture, out var parsed)
            ? parsed : TimeOnly.MinValue;
        // Now is converted to the zone's wall clock before the day boundary is applied, and the
        // result is an invariant yyyy-MM-dd string.
        return PlayoutAirClock.BroadcastDateOf(TimeZoneInfo.ConvertTime(utcNow, zone), start)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any state other than Published or Draft, including an unrecognised one, reads as Empty.
    /// </summary>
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

    public static PlayoutChannelDayViewModel FromDto(
        string channelName,
        LantaNix.Playout.Contracts.Host.PlayoutScheduleWeekDayDto day,
        string? broadcastDayStart = null)
    {
        ArgumentNullException.ThrowIfNull(day);

        // Only the exact "Empty" state shows a dash instead of counts. Each block becomes an Event
        // segment with its three flags off and a colour chosen from its category.
        return new PlayoutChannelDayViewModel(
            channelName,
            day.State,
            day.State == "Empty" ? "—" : string.Format(
                CultureInfo.CurrentCulture,
                Localization.Get("playoutWeekCounts", "{0} blocks · {1} items"),
                day.BlockCount,
                day.EventCount),
            day.Blocks.Select(block => new ScheduleDaySegment(
                block.BlockId, block.StartFraction, block.WidthFraction,
                ScheduleDaySegmentKind.Event, false, false, false, block.Name,
                PlayoutScheduleCategoryColors.HexFor(block.Category))).ToArray(),
            DayStartHourOf(broadcastDayStart));
    }
}
