/*
 * Builds a snapshot for an on-air clock from a UTC instant: Read resolves the zone, converts the
 * instant, formats the local time and an offset label, derives the broadcast date and counts down
 * to the earliest future hard time. The public helpers can also be used on their own, and nothing
 * keeps state between calls.
 */
using System.Globalization;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutAirClockReading(
    string TimeText,
    string ZoneAbbreviation,
    DateOnly BroadcastDate,
    string? CountdownText,
    string? CountdownTargetTitle,
    bool IsCountdownImminent);

public sealed record PlayoutHardTime(DateTimeOffset At, string Title);

public static class PlayoutAirClock
{
    /// <summary>
    /// Countdowns of one minute or less, the minute included, set IsCountdownImminent.
    /// </summary>
    public static readonly TimeSpan ImminentWindow = TimeSpan.FromMinutes(1);

    public static PlayoutAirClockReading Read(
        DateTimeOffset utcNow,
        string timeZoneId,
        TimeOnly broadcastDayStart,
        IEnumerable<PlayoutHardTime>? hardTimes = null)
    {
        var zone = ResolveZone(timeZoneId);
        var local = TimeZoneInfo.ConvertTime(utcNow, zone);
        // Only hard times strictly after utcNow count; a null sequence or one with no future item
        // leaves the countdown, its text and its title null.
        var nextHardTime = hardTimes?
            .Where(item => item.At > utcNow)
            .OrderBy(item => item.At)
            .FirstOrDefault();
        var countdown = nextHardTime is null ? (TimeSpan?)null : nextHardTime.At - utcNow;
        return new PlayoutAirClockReading(
            local.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            FormatOffset(local.Offset),
            BroadcastDateOf(local, broadcastDayStart),
            countdown is null ? null : FormatCountdown(countdown.Value),
            nextHardTime?.Title,
            countdown is not null && countdown.Value <= ImminentWindow);
    }

    public static DateOnly BroadcastDateOf(DateTimeOffset local, TimeOnly broadcastDayStart)
    {
        var time = TimeOnly.FromTimeSpan(local.TimeOfDay);
        var date = DateOnly.FromDateTime(local.Date);
        // Times before the day start belong to the previous broadcast day: with a 06:00 start,
        // 03:30 on the 5th gives the 4th.
        return time >= broadcastDayStart ? date : date.AddDays(-1);
    }

    public static string FormatCountdown(TimeSpan remaining)
    {
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        // Hours are not padded and take in whole days: 1h05m09s gives 1:05:09, 26h gives 26:00:00,
        // and 4m07s gives 04:07.
        return remaining.TotalHours >= 1
            ? $"{(int)remaining.TotalHours}:{remaining.Minutes:D2}:{remaining.Seconds:D2}"
            : $"{remaining.Minutes:D2}:{remaining.Seconds:D2}";
    }

    public static TimeZoneInfo ResolveZone(string timeZoneId)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId))
            return TimeZoneInfo.Local;
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return TimeZoneInfo.Local;
        }
    }

    /// <summary>
    /// Hours and minutes both carry the offset's sign, so Math.Abs is applied to each: an offset of
    /// -03:30 gives UTC-03:30.
    /// </summary>
    private static string FormatOffset(TimeSpan offset) => offset == TimeSpan.Zero
        ? "UTC"
        : $"UTC{(offset < TimeSpan.Zero ? "-" : "+")}{Math.Abs(offset.Hours):D2}:{Math.Abs(offset.Minutes):D2}";
}
