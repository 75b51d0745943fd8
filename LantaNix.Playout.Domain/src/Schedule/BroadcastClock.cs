/*
 * Turns a broadcast date and local day-start time in a named zone into an absolute half-open
 * window, maps instants back to broadcast dates and resolves local schedule times across
 * daylight-saving gaps and overlaps. BroadcastDayPlan fits an execution plan to the window's frame
 * count: it drops or trims actions past the end, fills the leading and trailing gaps with slate,
 * and rehashes the plan only when something changed. For an unpublished day it builds a
 * deterministic plan that is slate throughout.
 */
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Schedule;

public sealed record BroadcastDayWindow(
    DateOnly BroadcastDate,
    string TimeZoneId,
    TimeOnly BroadcastDayStart,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt)
{
    /// <summary>
    /// Both bounds are resolved separately from local wall-clock times, so the duration is not
    /// always 24 hours: with a 06:00 day start and a one-hour spring-forward in between, the window
    /// is 23 hours.
    /// </summary>
    public TimeSpan Duration => EndsAt - StartsAt;
    /// <summary>
    /// Half-open: an instant equal to EndsAt belongs to the next broadcast day, so adjacent windows
    /// never share an instant.
    /// </summary>
    public bool Contains(DateTimeOffset instant) => instant >= StartsAt && instant < EndsAt;
}

/// <summary>
/// Raised only for a daylight-saving-gap time under the rejecting policy; as an ArgumentException,
/// handlers for that type also catch it.
/// </summary>
public sealed class InvalidLocalScheduleTimeException(DateOnly localDate, TimeOnly localTime, string timeZoneId)
    : ArgumentException($"Local time {localDate:yyyy-MM-dd} {localTime:HH:mm:ss.fffffff} does not exist in time zone '{timeZoneId}'.")
{
    public DateOnly LocalDate { get; } = localDate;
    public TimeOnly LocalTime { get; } = localTime;
    public string TimeZoneId { get; } = timeZoneId;
}

public static class BroadcastClock
{
    /// <summary>
    /// The end is the next date's start resolved with the same rules, so consecutive windows abut
    /// exactly. A day start inside a gap moves forward by the gap length, and one inside an overlap
    /// takes its first occurrence.
    /// </summary>
    public static BroadcastDayWindow GetWindow(DateOnly broadcastDate, string timeZoneId, TimeOnly broadcastDayStart)
    {
        var zone = ResolveTimeZone(timeZoneId);
        var starts = ResolveLocal(
            broadcastDate, broadcastDayStart, zone,
            AmbiguousLocalTimeOccurrence.Earlier, InvalidLocalTimePolicy.ShiftForwardByTransitionGap);
        var ends = ResolveLocal(
            broadcastDate.AddDays(1), broadcastDayStart, zone,
            AmbiguousLocalTimeOccurrence.Earlier, InvalidLocalTimePolicy.ShiftForwardByTransitionGap);
        if (ends <= starts) throw new InvalidTimeZoneException("The resolved broadcast-day window is not increasing.");
        return new BroadcastDayWindow(broadcastDate, zone.Id, broadcastDayStart, starts, ends);
    }

    /// <summary>
    /// Takes the local calendar date as a guess and corrects it by one day against that date's
    /// window: with a 06:00 day start, 03:00 local on the 10th precedes the 10th's window and maps
    /// to the 9th.
    /// </summary>
    public static DateOnly GetBroadcastDate(DateTimeOffset instant, string timeZoneId, TimeOnly broadcastDayStart)
    {
        var zone = ResolveTimeZone(timeZoneId);
        var local = TimeZoneInfo.ConvertTime(instant, zone);
        var candidate = DateOnly.FromDateTime(local.DateTime);
        var window = GetWindow(candidate, zone.Id, broadcastDayStart);
        if (instant < window.StartsAt) return candidate.AddDays(-1);
        if (instant >= window.EndsAt) return candidate.AddDays(1);
        return candidate;
    }

    /// <summary>
    /// Unlike window bounds, a nonexistent local time here throws InvalidLocalScheduleTimeException
    /// instead of being shifted; ambiguous times follow the caller's occurrence.
    /// </summary>
    public static DateTimeOffset ResolveScheduleTime(
        DateOnly localDate,
        TimeOnly localTime,
        string timeZoneId,
        AmbiguousLocalTimeOccurrence occurrence)
        => ResolveLocal(localDate, localTime, ResolveTimeZone(timeZoneId), occurrence, InvalidLocalTimePolicy.Reject);

    public static TimeZoneInfo ResolveTimeZone(string timeZoneId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(timeZoneId);
        try { return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim()); }
        catch (TimeZoneNotFoundException ex) { throw new ArgumentException($"Unknown time zone '{timeZoneId}'.", nameof(timeZoneId), ex); }
        catch (InvalidTimeZoneException ex) { throw new ArgumentException($"Invalid time zone '{timeZoneId}'.", nameof(timeZoneId), ex); }
    }

    private static DateTimeOffset ResolveLocal(
        DateOnly localDate,
        TimeOnly localTime,
        TimeZoneInfo zone,
        AmbiguousLocalTimeOccurrence occurrence,
        InvalidLocalTimePolicy invalidPolicy)
    {
        // Rejects values cast to the enum that match no member, since anything other than Earlier
        // would otherwise silently mean the later occurrence.
        if (!Enum.IsDefined(occurrence)) throw new ArgumentOutOfRangeException(nameof(occurrence));
        var local = DateTime.SpecifyKind(localDate.ToDateTime(localTime), DateTimeKind.Unspecified);

        if (zone.IsInvalidTime(local))
        {
            if (invalidPolicy == InvalidLocalTimePolicy.Reject)
                throw new InvalidLocalScheduleTimeException(localDate, localTime, zone.Id);
            local = ShiftAcrossGap(local, zone);
        }

        TimeSpan offset;
        // In an overlap the larger offset gives the earlier instant: at 02:30 with offsets +02:00
        // and +01:00, +02:00 is 00:30 UTC and +01:00 is 01:30 UTC, so Earlier takes the maximum.
        if (zone.IsAmbiguousTime(local))
        {
            var offsets = zone.GetAmbiguousTimeOffsets(local);
            offset = occurrence == AmbiguousLocalTimeOccurrence.Earlier
                ? offsets.Max()
                : offsets.Min();
        }
        else offset = zone.GetUtcOffset(local);

        return new DateTimeOffset(local, offset);
    }

    /// <summary>
    /// Finds the nearest valid local minutes on each side of the gap, searching at most 360 minutes
    /// each way, and adds the difference of their UTC offsets: in a gap from 02:00 to 03:00 moving
    /// from +01:00 to +02:00, 02:30 becomes 03:30.
    /// </summary>
    private static DateTime ShiftAcrossGap(DateTime local, TimeZoneInfo zone)
    {
        var before = local.AddMinutes(-1);
        var after = local.AddMinutes(1);
        for (var i = 0; i < 360 && zone.IsInvalidTime(before); i++) before = before.AddMinutes(-1);
        for (var i = 0; i < 360 && zone.IsInvalidTime(after); i++) after = after.AddMinutes(1);
        if (zone.IsInvalidTime(before) || zone.IsInvalidTime(after))
            throw new InvalidTimeZoneException("Could not resolve the daylight-saving transition gap.");

        var jump = zone.GetUtcOffset(after) - zone.GetUtcOffset(before);
        // A gap must come from an increasing offset; anything else, or a result that is still
        // invalid, means the zone data cannot be used and an exception is thrown.
        if (jump <= TimeSpan.Zero) throw new InvalidTimeZoneException("An invalid local time did not have a positive transition gap.");
        var shifted = local + jump;
        if (zone.IsInvalidTime(shifted)) throw new InvalidTimeZoneException("The daylight-saving gap shift still produced an invalid time.");
        return shifted;
    }
}

public static class BroadcastDayPlan
{
    public const string SlateBeforeDecision = "day.slate.before_first_item";
    public const string SlateAfterDecision = "day.slate.after_last_item";
    public const string TrimmedAtDayEndDecision = "day.trimmed_at_end";
    public const string DroppedAfterDayEndDecision = "day.dropped_after_end";
    /// <summary>The next broadcast day is not published yet.</summary>
    public const string UnpublishedDayDecision = "schedule.next_day_missing";
    /// <summary>
    /// Slate action ids are this prefix followed by the start frame, so a leading and a trailing
    /// slate get different ids.
    /// </summary>
    public const string SlateActionPrefix = "day-slate:";

    /// <summary>
    /// Reads actions in list order, taking the first and last kept entries as earliest and latest;
    /// only gaps before the first and after the last action are filled.
    /// </summary>
    public static ExecutionPlan CoverBroadcastDay(
        ExecutionPlan plan,
        ResolvedScheduleSource slate,
        Rational frameRate)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(slate);
        var dayFrames = DayFrames(plan.BroadcastDay, frameRate);
        var actions = new List<ExecutionPlanAction>(plan.Actions.Count + 2);
        var decisions = new List<ExecutionPlanDecision>(plan.Decisions);
        // When nothing is dropped, trimmed or filled, the same plan instance is returned with its
        // original hash.
        var changed = false;

        foreach (var action in plan.Actions)
        {
            if (action.StartFrame >= dayFrames)
            {
                decisions.Add(new(DroppedAfterDayEndDecision, action.Id, action.StartFrame));
                changed = true;
                continue;
            }
            // The decision records the frames cut: with dayFrames 2,160,000 and an action ending
            // at 2,160,100 it stores "100", and EndsAt is set to the window end.
            if (action.EndFrameExclusive > dayFrames)
            {
                actions.Add(action with { EndFrameExclusive = dayFrames, EndsAt = plan.BroadcastDay.EndsAt });
                decisions.Add(new(
                    TrimmedAtDayEndDecision,
                    action.Id,
                    dayFrames,
                    (action.EndFrameExclusive - dayFrames).ToString()));
                changed = true;
                continue;
            }
            actions.Add(action);
        }

        // If every action was dropped, one slate covers the whole day from frame 0 to dayFrames.
        if (actions.Count == 0 || actions[0].StartFrame > 0)
        {
            var end = actions.Count == 0 ? dayFrames : actions[0].StartFrame;
            actions.Insert(0, SlateAction(plan.BroadcastDay, slate, 0, end, frameRate));
            decisions.Add(new(SlateBeforeDecision, plan.Id, 0, end.ToString()));
            changed = true;
        }
        if (actions[^1].EndFrameExclusive < dayFrames)
        {
            var start = actions[^1].EndFrameExclusive;
            actions.Add(SlateAction(plan.BroadcastDay, slate, start, dayFrames, frameRate));
            decisions.Add(new(SlateAfterDecision, plan.Id, start, (dayFrames - start).ToString()));
            changed = true;
        }

        if (!changed) return plan;
        // The hash is recomputed over the new actions and decisions; every other field is carried
        // over.
        return new ExecutionPlan(
            plan.Id,
            plan.ChannelId,
            plan.RundownVersionId,
            plan.RundownContentHash,
            plan.BroadcastDate,
            plan.BroadcastDay,
            plan.ChannelFormatHash,
            plan.MinimumProtocolVersion,
            actions,
            decisions,
            plan.RequiredOutputReservations,
            ExecutionPlanHash.Compute(
                plan.ChannelId,
                plan.RundownVersionId,
                plan.RundownContentHash,
                plan.BroadcastDate,
                plan.BroadcastDay,
                plan.ChannelFormatHash,
                plan.MinimumProtocolVersion,
                plan.RequiredOutputReservations,
                actions,
                decisions),
            plan.GraphicsLayers,
            plan.ArmedBreaks);
    }

    /// <summary>A complete slate-only full-day plan for a broadcast date with no published
    /// rundown.</summary>
    public static ExecutionPlan SlateDay(
        string channelId,
        BroadcastDayWindow day,
        string channelFormatHash,
        int minimumProtocolVersion,
        ResolvedScheduleSource slate,
        Rational frameRate,
        IReadOnlyList<string> requiredOutputReservations)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        ArgumentNullException.ThrowIfNull(day);
        ArgumentNullException.ThrowIfNull(slate);
        ArgumentNullException.ThrowIfNull(requiredOutputReservations);
        var dayFrames = DayFrames(day, frameRate);
        // The version hashes channel, date, window start and slate integrity hash, so the same
        // inputs give the same id and hash.
        var version = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(
                $"{channelId}|slate-day|{day.BroadcastDate:yyyy-MM-dd}|{day.StartsAt:O}|{slate.IntegrityHash}"))).ToLowerInvariant();
        return new ExecutionPlan(
            "slate-day-" + version[..32],
            channelId,
            "unpublished",
            version,
            day.BroadcastDate,
            day,
            channelFormatHash,
            minimumProtocolVersion,
            [SlateAction(day, slate, 0, dayFrames, frameRate)],
            [new(UnpublishedDayDecision, channelId, 0)],
            requiredOutputReservations,
            version);
    }

    /// <summary>True for the synthetic no-rundown fallback plans.</summary>
    public static bool IsUnpublishedDay(ExecutionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return plan.Id.StartsWith("slate-day-", StringComparison.Ordinal);
    }

    public static long DayFrames(BroadcastDayWindow day, Rational frameRate)
    {
        ArgumentNullException.ThrowIfNull(day);
        return FrameMath.FrameAtOrBefore(day.StartsAt, day.EndsAt, frameRate);
    }

    /// <summary>
    /// A slate ending at the day's last frame takes EndsAt from the window itself, matching trimmed
    /// actions, instead of a timestamp derived from the frame.
    /// </summary>
    private static ExecutionPlanAction SlateAction(
        BroadcastDayWindow day,
        ResolvedScheduleSource slate,
        long start,
        long end,
        Rational frameRate)
        => new(
            SlateActionPrefix + start,
            ExecutionActionKind.Slate,
            null,
            slate,
            start,
            end,
            FrameMath.TimestampAtFrame(day.StartsAt, start, frameRate),
            end == DayFrames(day, frameRate) ? day.EndsAt : FrameMath.TimestampAtFrame(day.StartsAt, end, frameRate),
            SourceOffsetFrames: 0,
            Transition: EventTransitionKind.Cut,
            OverrunPolicy: EventOverrunPolicy.Continue,
            MissingPolicy: MissingSourcePolicy.StopAndSlate,
            EndBehavior: ExecutionActionEndBehavior.Normal);
}
