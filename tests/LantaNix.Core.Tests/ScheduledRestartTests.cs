/*
 * Checks ScheduledRestartService.IsTimeToRestart against a fixed Monday at 03:00:20 UTC. It covers
 * interval rules measured from a last-restart time and time-of-day rules filtered by weekday or
 * day of month.
 */
using LantaNix.Core.Services;

namespace LantaNix.Core.Tests;

public class ScheduledRestartTests
{
    // Monday 2026-03-02 03:00 UTC.
    private static readonly DateTime Now = new(2026, 3, 2, 3, 0, 20, DateTimeKind.Utc);

    /// <summary>
    /// Fixes the first argument to true, the clock to Now and the zone to UTC; every rule left out
    /// is passed as an empty string or zero.
    /// </summary>
    private static bool Due(string daysOfWeek = "", string daysOfMonth = "", string at = "", string last = "",
        int every = 0, string unit = "") =>
        ScheduledRestartService.IsTimeToRestart(true, daysOfWeek, daysOfMonth, at, last, every, unit, Now, TimeZoneInfo.Utc);

    [Fact]
    public void Interval_and_time_of_day_rules_decide_when_a_module_restarts()
    {
        // Exactly two hours since the last restart counts as due, while one hour does not.
        Assert.True(Due(last: Now.AddHours(-2).ToString("O"), every: 2, unit: "hours"));
        Assert.False(Due(last: Now.AddHours(-1).ToString("O"), every: 2, unit: "hours"));
        // An unrecognised unit never fires, however long ago the last restart was.
        Assert.False(Due(last: Now.AddDays(-400).ToString("O"), every: 2, unit: "fortnights"));
        // Without a last-restart time, an interval rule alone does not fire.
        Assert.False(Due(every: 1, unit: "minutes"));

        // Weekday 1 matches Now's Monday; 0 and 6 match no day here, and neither does day of month
        // 15.
        Assert.True(Due(at: "03:00", daysOfWeek: "1,5"));
        Assert.False(Due(at: "03:00", daysOfWeek: "0,6"));
        Assert.False(Due(at: "03:00", daysOfMonth: "15"));
        // The time of day must match Now's minute, 03:00, not a minute later.
        Assert.False(Due(at: "03:01"));
        // A restart one minute earlier blocks a second one inside the same scheduled minute.
        Assert.False(Due(at: "03:00", last: Now.AddMinutes(-1).ToString("O")));
        // With the first argument false, nothing fires even though 03:00 matches.
        Assert.False(ScheduledRestartService.IsTimeToRestart(false, "", "", "03:00", "", 0, "", Now, TimeZoneInfo.Utc));
    }
}
