using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Host;

/// <summary>
/// The controllable sub-range of the broadcast day's programme that an operator may
/// replace without leaving the channel dark: the action whose span contains the
/// receipt's position, the action broadcasting now, and every action that has not
/// yet ENDED — the ending one included, because its event is still on air until
/// that stamp. Ordering is the plan's by contract (media-producer-controls-requirement.md
/// §3.4).
/// </summary>
public sealed record ProtectedScheduleZone(
    bool IsActive,
    IReadOnlyList<string> EventIds)
{
    /// <summary>
    /// The authenticated receipt's position on the plan's own stream timeline (not wall
    /// time): the frame the programme has reached, and the actions the operator's
    /// program-status surface identified as current and next.
    /// </summary>
    public readonly record struct ProgramPosition(
        long PlanFrame, string? CurrentActionId, string? NextActionId);

    public static readonly ProtectedScheduleZone None = new(false, []);

    /// <summary>
    /// The position delegate is invoked only for the active broadcast day. A request for the next
    /// day never reads the live position.
    /// </summary>
    public static ProtectedScheduleZone Resolve(
        DateOnly requestedDate,
        DateOnly activeBroadcastDate,
        ExecutionPlan currentPlan,
        ExecutionPlan? nextDayPlan,
        DateTimeOffset horizon,
        Func<ProgramPosition> position)
    {
        ArgumentNullException.ThrowIfNull(currentPlan);
        ArgumentNullException.ThrowIfNull(position);

        // Only the DAY the NEXT programme change can address has a controllable
        // zone. A different retained ready day is neither this boundary's target
        // nor the correct owner: returning "changing" would otherwise trap the
        // operator until the clock reaches that unrelated preparation day, while
        // treating current-day actions as protected would be a false claim (the
        // ready test-before-eleven fixture; follow-on-media-requirement.md §7.4).
        if (activeBroadcastDate != requestedDate)
        {
            // Tomorrow's ready plan, when it IS the addressed day: its hour
            // window 00:00..horizon.
            if (nextDayPlan is null || nextDayPlan.BroadcastDate != requestedDate)
                return None;
            // Next-day zone: every event whose action starts at or before the horizon. Actions are
            // assumed to be in plan order, so the first one past the horizon ends the scan.
            var ids = new List<string>();
            foreach (var action in nextDayPlan.Actions)
            {
                if (action.StartsAt > horizon) break;
                // Events are collected once each, in first-seen order. A List with Contains is
                // linear per lookup, which suits short plans.
                if (action.EventId is { } eventId && !ids.Contains(eventId))
                    ids.Add(eventId);
            }
            return new ProtectedScheduleZone(true, ids);
        }

        // The position is read once, so every action is judged against the same frame.
        var observed = position();
        var active = new List<string>();
        foreach (var action in currentPlan.Actions)
        {
            // The position's two named references are carried explicitly: an action
            // that has already ended is no longer current merely because it opens the
            // plan, a speculative next action must still be showable, and neither one
            // can be lost when the bounded timestamp window moves past its origin.
            var isCurrent = string.Equals(action.Id, observed.CurrentActionId, StringComparison.Ordinal);
            var isNext = string.Equals(action.Id, observed.NextActionId, StringComparison.Ordinal);
            // `EndFrameExclusive > PlanFrame`, not a timestamp comparison: the
            // interlude's rational boundaries are not integer nanoseconds, so a
            // wall-clock test would protect a finished action for one clock period
            // around its boundary (requirement §3.4).
            var inZone = action.EndFrameExclusive > observed.PlanFrame && action.StartsAt <= horizon;
            if (isCurrent || isNext || inZone)
            {
                // An action, not its asset: the same pool item can run more than
                // once per day (operator-filter-group-setting-requirement.md §8).
                if (action.EventId is { } actionEventId && !active.Contains(actionEventId))
                    active.Add(actionEventId);
            }
        }
        // The zone is active even when no event id qualifies. A returned empty list means nothing
        // is protected, which is different from None.
        return new ProtectedScheduleZone(true, active);
    }
}

/// <summary>
/// An operator change whose target falls inside the protected zone: a single-event
/// operation that would cut an on-air item, or a schedule-level request that touches
/// one. Carries the affected event ids.
/// </summary>
public sealed class ProtectedScheduleZoneException : InvalidOperationException
{
    public ProtectedScheduleZoneException(string eventIds) : base(eventIds) => EventIds = eventIds;

    public string EventIds { get; }
}
