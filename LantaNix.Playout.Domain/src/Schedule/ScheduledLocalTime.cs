namespace LantaNix.Playout.Domain.Schedule;

/// <summary>
/// A wall-clock time in the channel's zone. On a fall-back day the same wall time occurs twice,
/// and the occurrence picks which one is meant.
/// </summary>
public sealed record ScheduledLocalTime(
    DateOnly Date,
    TimeOnly Time,
    AmbiguousLocalTimeOccurrence AmbiguousOccurrence = AmbiguousLocalTimeOccurrence.Earlier)
{
    /// <summary>
    /// The absolute instant in the given zone; a time inside a spring-forward gap throws
    /// <see cref="InvalidLocalScheduleTimeException"/>.
    /// </summary>
    public DateTimeOffset Resolve(string timeZoneId) =>
        BroadcastClock.ResolveScheduleTime(Date, Time, timeZoneId, AmbiguousOccurrence);
}
