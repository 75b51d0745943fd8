/*
 * Decides when tracked modules are due for a restart and raises RestartRequired for each one that
 * is due. After Start, a timer checks every tracked config once a minute. A due module has its
 * LastRestartUtc stamped before the event fires, and ShouldRestart and RecordRestart write back
 * into the stored config objects. The static IsTimeToRestart holds the rule: an interval elapsed
 * since the last restart, or a matching local hour and minute filtered by weekday and month-day
 * lists.
 */
using System.Collections.Concurrent;
using System.Linq;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Core.Services;

public sealed class ScheduledRestartService : IScheduledRestartService
{
    private readonly IConfigurationStore _configStore;
    private Timer? _checkTimer;
    /// <summary>
    /// Keyed by ModuleId; tracking a config with an existing id replaces the earlier one.
    /// </summary>
    private readonly ConcurrentDictionary<string, ScheduledRestartConfig> _trackedModules = new();

    public event Action<string>? RestartRequired;

    public ScheduledRestartService(IConfigurationStore configStore)
    {
        _configStore = configStore;
    }

    public void Start()
    {
        // The first check runs after 60 seconds, then every 60 seconds.
        _checkTimer = new Timer(_ => Check(), null, 60000, 60000);
    }

    public void Stop()
    {
        _checkTimer?.Dispose();
        _checkTimer = null;
    }

    public void TrackModule(ScheduledRestartConfig config)
    {
        _trackedModules[config.ModuleId] = config;
    }

    public void UntrackModule(string moduleId)
    {
        _trackedModules.TryRemove(moduleId, out _);
    }

    public bool ShouldRestart(string moduleId)
    {
        if (!_trackedModules.TryGetValue(moduleId, out var config)) return false;

        // Without a recorded last restart the interval test never applies, so an interval config
        // is stamped now and its first interval counts from this check.
        if (config.EveryValue > 0 && string.IsNullOrWhiteSpace(config.LastRestartUtc))
        {
            config.LastRestartUtc = DateTime.UtcNow.ToString("O");
        }

        return IsTimeToRestart(
            config.Enabled, config.DaysOfWeek, config.DaysOfMonth,
            config.At, config.LastRestartUtc, config.EveryValue, config.EveryUnit);
    }

    public void RecordRestart(string moduleId)
    {
        if (_trackedModules.TryGetValue(moduleId, out var config))
            config.LastRestartUtc = DateTime.UtcNow.ToString("O");
    }

    private void Check()
    {
        // Enumeration of the concurrent dictionary does not throw when modules are tracked or
        // untracked at the same time.
        foreach (var (moduleId, _) in _trackedModules)
        {
            if (ShouldRestart(moduleId))
            {
                // Stamping before the event means the handler sees the new time, and the
                // two-minute guard stops the same clock minute firing again.
                RecordRestart(moduleId);
                RestartRequired?.Invoke(moduleId);
            }
        }
    }

    public static bool IsTimeToRestart(
            bool enabled, string daysOfWeek, string daysOfMonth,
            string at, string lastRestartUtc, int everyValue, string everyUnit)
        => IsTimeToRestart(
            enabled, daysOfWeek, daysOfMonth, at, lastRestartUtc,
            everyValue, everyUnit, DateTime.UtcNow, TimeZoneInfo.Local);

    internal static bool IsTimeToRestart(
        bool enabled, string daysOfWeek, string daysOfMonth,
        string at, string lastRestartUtc, int everyValue, string everyUnit,
        DateTime utcNow, TimeZoneInfo zone)
    {
        if (!enabled) return false;

        // An empty or unparseable value leaves hasLast false, which disables both the interval
        // test and the two-minute guard.
        bool hasLast = DateTime.TryParse(
            lastRestartUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var lastUtc);
        // Local-kind values are converted, while unspecified ones are taken as already UTC.
        if (hasLast)
            lastUtc = lastUtc.Kind == DateTimeKind.Local
                ? lastUtc.ToUniversalTime()
                : DateTime.SpecifyKind(lastUtc, DateTimeKind.Utc);

        // everyValue/everyUnit: pure interval since last restart, independent of the
        // time-of-day and day checks below.

        if (everyValue > 0 && !string.IsNullOrWhiteSpace(everyUnit) && hasLast)
        {
            var safeInterval = CreateSafeInterval(everyValue, everyUnit);
            // Example: every 6 hours with the last restart at 00:00 UTC is not due at 05:59 but is
            // due at 06:00; an unknown unit gives zero and never fires.
            if (safeInterval > TimeSpan.Zero && utcNow - lastUtc >= safeInterval) return true;
        }

        if (!string.IsNullOrWhiteSpace(at))
        {
            var local = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), zone);
            var parts = at.Split(':');
            // The time must be exactly hour:minute and is matched in the given zone; the
            // minute-level match works because the timer checks once a minute.
            if (parts.Length == 2
                && int.TryParse(parts[0], out var hour)
                && int.TryParse(parts[1], out var minute)
                && local.Hour == hour && local.Minute == minute)
            {
                if (!string.IsNullOrWhiteSpace(daysOfWeek))
                {
                    // Sunday is 0 and Saturday is 6, so "0,6" limits restarts to weekends.
                    var dayNum = (int)local.DayOfWeek;
                    if (!daysOfWeek.Split(',').Any(d => d.Trim() == dayNum.ToString())) return false;
                }
                if (!string.IsNullOrWhiteSpace(daysOfMonth))
                {
                    // Days are compared as text, so "05" does not match day 5.
                    if (!daysOfMonth.Split(',').Any(d => d.Trim() == local.Day.ToString())) return false;
                }
                // A second restart within 2 minutes of the last one is suppressed.
                if (hasLast)
                {
                    // Covers two checks landing in the same matching minute, or an interval
                    // restart just before the scheduled time.
                    if ((utcNow - lastUtc).TotalMinutes < 2) return false;
                }
                return true;
            }
        }

        return false;
    }

    private static TimeSpan CreateSafeInterval(int value, string unit)
    {
        if (value <= 0) return TimeSpan.Zero;

        try
        {
            return unit.ToLowerInvariant() switch
            {
                "seconds" => TimeSpan.FromSeconds(value),
                "minutes" => TimeSpan.FromMinutes(value),
                "hours" => TimeSpan.FromHours(value),
                "days" => TimeSpan.FromDays(value),
                // Unknown unit types are treated as a misconfiguration and cannot be evaluated.
                _ => TimeSpan.Zero
            };
        }
        catch (ArgumentOutOfRangeException)
        {
            return TimeSpan.Zero;
        }
    }
}
