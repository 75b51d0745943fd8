/*
 * Checks how the broadcast clock maps local broadcast days and scheduled times onto instants in a
 * zone with clock changes: day windows that stretch or shrink, a day start that falls in the
 * spring gap, scheduled times in the gap or the repeated hour, and the broadcast date of instants
 * before the day start.
 */
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Domain.Tests;

// Europe/Berlin springs forward on 2026-03-29 (02:00 -> 03:00) and falls back on 2026-10-25
// (03:00 -> 02:00).
public class BroadcastClockTests
{
    [Theory]
    [InlineData(2026, 3, 29, 23)]
    [InlineData(2026, 10, 25, 25)]
    [InlineData(2026, 6, 1, 24)]
    public void A_broadcast_day_lasts_as_long_as_the_clock_change_makes_it(int year, int month, int day, int hours)
    {
        // With the day starting at midnight, the spring day loses an hour (23), the autumn day
        // gains one (25) and an ordinary June day keeps 24.
        var window = BroadcastClock.GetWindow(new DateOnly(year, month, day), Fixtures.Zone, new TimeOnly(0, 0));
        Assert.Equal(TimeSpan.FromHours(hours), window.Duration);
    }

    [Fact]
    public void A_day_start_inside_the_spring_gap_moves_past_it()
    {
        // 02:30 does not exist on that date, so the window starts at 03:30 summer time, pushed
        // forward by the one-hour gap.
        var window = BroadcastClock.GetWindow(new DateOnly(2026, 3, 29), Fixtures.Zone, new TimeOnly(2, 30));
        Assert.Equal(new DateTimeOffset(2026, 3, 29, 3, 30, 0, TimeSpan.FromHours(2)), window.StartsAt);
    }

    [Fact]
    public void A_scheduled_time_in_the_spring_gap_is_refused()
    {
        var local = new ScheduledLocalTime(new DateOnly(2026, 3, 29), new TimeOnly(2, 30));
        // Unlike a day start, a scheduled time in the gap is not moved; resolving it throws.
        Assert.Throws<InvalidLocalScheduleTimeException>(() => local.Resolve(Fixtures.Zone));
    }

    [Fact]
    public void The_twice_occurring_fall_back_hour_resolves_by_occurrence()
    {
        var date = new DateOnly(2026, 10, 25);
        // 02:30 occurs twice: Earlier resolves in summer time (+02:00), Later in winter time
        // (+01:00), one real hour apart.
        var earlier = new ScheduledLocalTime(date, new TimeOnly(2, 30), AmbiguousLocalTimeOccurrence.Earlier).Resolve(Fixtures.Zone);
        var later = new ScheduledLocalTime(date, new TimeOnly(2, 30), AmbiguousLocalTimeOccurrence.Later).Resolve(Fixtures.Zone);
        Assert.Equal(TimeSpan.FromHours(2), earlier.Offset);
        Assert.Equal(TimeSpan.FromHours(1), later.Offset);
        Assert.Equal(TimeSpan.FromHours(1), later - earlier);
    }

    [Fact]
    public void Night_hours_belong_to_the_previous_broadcast_date()
    {
        // 03:00 falls before the 06:00 day start, so it belongs to 1 June; three hours later it is
        // exactly 06:00, which already counts as 2 June.
        var instant = new DateTimeOffset(2026, 6, 2, 3, 0, 0, TimeSpan.FromHours(2));
        Assert.Equal(new DateOnly(2026, 6, 1), BroadcastClock.GetBroadcastDate(instant, Fixtures.Zone, new TimeOnly(6, 0)));
        Assert.Equal(new DateOnly(2026, 6, 2), BroadcastClock.GetBroadcastDate(instant.AddHours(3), Fixtures.Zone, new TimeOnly(6, 0)));
    }
}
