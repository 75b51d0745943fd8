using System.Globalization;

namespace LantaNix.Playout.Domain.Schedule;

/// <summary>What one copy-a-day operation may carry.</summary>
/// <param name="Blocks">Carry schedule blocks and their events, shifted to the target day.</param>
/// <param name="Events">When blocks are carried, carry the events inside them.</param>
/// <param name="Decoration">Carry secondary decoration layers.</param>
public sealed record ScheduleDayCopyOptions(
    bool Blocks = true,
    bool Events = true,
    bool Decoration = true);

/// <summary>A change the operator should see after a copy: loss or shift, with enough context to act.</summary>
/// <param name="Code">A stable identifier; see <see cref="ScheduleDayCopy"/> for the emitted codes.</param>
/// <param name="TargetKind">block, event, or layer.</param>
/// <param name="TargetId">The new container's identity.</param>
/// <param name="Detail">A short, operator-readable explanation.</param>
public sealed record ScheduleDayCopyNote(string Code, string TargetKind, string TargetId, string Detail);

/// <summary>An immutable candidate day plus the account of what moved and what did not.</summary>
public sealed record ScheduleDayCopyResult(
    IReadOnlyList<PlayoutBlock> Blocks,
    IReadOnlyList<SecondaryEvent> Decoration,
    int CopiedBlockCount,
    int CopiedEventCount,
    int CopiedDecorationCount,
    IReadOnlyList<ScheduleDayCopyNote> Notes)
{
    /// <summary>Events whose durable source identity did not resolve under the configured checker.</summary>
    public int UnresolvedCount => Notes.Count(note => note.Code == ScheduleDayCopy.SourceMissingCode);
}

/// <summary>
/// Copies a schedule day by shifting its civil wall-clock facts and preserving identities semantically.
/// The result is a candidate; validation and generation of the target date are separate steps.
/// </summary>
public static class ScheduleDayCopy
{
    /// <summary>The prefix under which an unresolved durable source identity may be carried for inspection.</summary>
    public const string UnresolvedSourcePrefix = "unresolved:";

    /// <summary>Code: the event's source identity is not known; the operator should rebind it.</summary>
    public const string SourceMissingCode = "copy.source.missing";

    /// <summary>Code: a wall time that does not occur under the target zone's rules was shifted forward.</summary>
    public const string TimeShiftedCode = "copy.time.shifted";

    /// <summary>Code: a wall time occurred twice under the target zone's rules; both instants were offered.</summary>
    public const string TimeAmbiguousCode = "copy.time.ambiguous";

    /// <summary>
    /// Shifts a source day's schedule onto a target date under a zone's civil rules. Source identities are
    /// optionally verified through <paramref name="sourceExists"/> when it is supplied; a missing source
    /// is carried as an unresolved, inspectable reference rather than being invented or silently dropped.
    /// </summary>
    /// <param name="source">A calendared version whose component dates are, by construction, one day.</param>
    /// <param name="sourceDate">The day being copied. Every component date must agree with it.</param>
    /// <param name="targetDate">The day to materialize.</param>
    /// <param name="timeZoneId">The zone whose rules govern the shifted wall clock.</param>
    /// <param name="options">What to carry.</param>
    /// <param name="newId">A generator for fresh container identities (deterministic in a seeded harness).</param>
    /// <param name="sourceExists">
    /// An optional verifier. Its owner supplies the semantics: publisher, player, primitive, or media.
    /// A sibling must not invent them here.
    /// </param>
    /// <exception cref="ArgumentNullException">Any required argument is null.</exception>
    public static ScheduleDayCopyResult Rebase(
        RundownVersion source,
        DateOnly sourceDate,
        DateOnly targetDate,
        string timeZoneId,
        ScheduleDayCopyOptions options,
        Func<string, string> newId,
        Func<ScheduleSourceReference, bool> sourceExists = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(newId);

        var zone = BroadcastClock.ResolveTimeZone(timeZoneId);
        // The shift is a whole number of civil days: 2024-03-09 to 2024-03-11 gives 2. Times move
        // by calendar date, not by elapsed hours, so wall-clock times are kept across a DST
        // change.
        var dayShift = targetDate.DayNumber - sourceDate.DayNumber;
        var notes = new List<ScheduleDayCopyNote>();
        // Maps old event ids to new ones so decoration layers can be re-pointed. It is filled only
        // when events are carried.
        var eventIdentities = new Dictionary<string, string>(StringComparer.Ordinal);
        var blocks = new List<PlayoutBlock>();
        var events = 0;

        if (options.Blocks)
        {
            foreach (var block in source.Blocks)
            {
                // Every block gets a fresh id, even when events are not carried, so the candidate
                // never reuses source identities.
                var newBlockId = newId("block");
                var newEvents = new List<PlayoutEvent>();
                if (options.Events)
                {
                    foreach (var evt in block.Events)
                    {
                        var newEventId = newId("event");
                        eventIdentities[evt.Id] = newEventId;
                        newEvents.Add(CopyEvent(evt, newEventId, newBlockId, zone, dayShift, sourceExists, notes));
                        events++;
                    }
                }
                // The zero argument resets the block's revision for the new container, matching
                // the zero given to copied events and layers.
                blocks.Add(new PlayoutBlock(
                    newBlockId, block.Name, block.OrderKey, block.Category,
                    Shift(block.TargetStart, zone, dayShift, notes, "block", newBlockId),
                    block.TargetDurationFrames, block.HardEndPolicy, block.FillerPolicyOverride, 0,
                    newEvents, block.StartTrigger, block.TriggerName));
            }
        }

        var decoration = new List<SecondaryEvent>();
        if (options.Decoration)
        {
            foreach (var layer in source.SecondaryEvents)
            {
                // An attachment to an event that is not carried is dropped rather than pointing at
                // an identity no longer present in the candidate.
                if (layer.ParentEventId is not null && !eventIdentities.TryGetValue(layer.ParentEventId, out _))
                {
                    continue;
                }
                decoration.Add(new SecondaryEvent(
                    newId("layer"),
                    layer.ParentEventId is null ? null : eventIdentities[layer.ParentEventId],
                    layer.Data,
                    layer.OffsetFromStartFrames,
                    layer.DurationFrames,
                    layer.Layer,
                    layer.FailurePolicy,
                    layer.Enabled,
                    0,
                    layer.FadeInFrames,
                    layer.FadeOutFrames));
            }
        }

        // CopiedEventCount counts events actually created, which is zero when Events is off even
        // if Blocks is on.
        return new ScheduleDayCopyResult(blocks, decoration, blocks.Count, events, decoration.Count, notes);
    }

    private static PlayoutEvent CopyEvent(
        PlayoutEvent item, string eventId, string blockId,
        TimeZoneInfo zone, int dayShift,
        Func<ScheduleSourceReference, bool> sourceExists, List<ScheduleDayCopyNote> notes)
    {
        var source = item.Source;
        // A reference already carrying the prefix is not checked again. Without that guard,
        // repeated copies would stack prefixes such as "unresolved:unresolved:…".
        if (sourceExists is not null
            && !source.ReferenceId.StartsWith(UnresolvedSourcePrefix, StringComparison.Ordinal)
            && !sourceExists(source))
        {
            notes.Add(new ScheduleDayCopyNote(
                SourceMissingCode, "event", eventId,
                item.Title + ": " + source.ReferenceId));
            // The missing reference is kept behind the prefix rather than dropped, so the operator
            // can see and rebind it. The event itself is still copied.
            source = new ScheduleSourceReference(source.Kind, UnresolvedSourcePrefix + source.ReferenceId);
        }
        return new PlayoutEvent(
            eventId, blockId, item.OrderKey, item.Kind, item.Title, source, item.TriggerType,
            item.PlannedDurationFrames,
            Shift(item.PlannedStart, zone, dayShift, notes, "event", eventId),
            item.Trim, item.OverrunPolicy, item.MissingPolicy, item.Transition,
            item.ManualWaitPolicy,
            Shift(item.ManualDeadline, zone, dayShift, notes, "event", eventId),
            item.HardTimeUnderrunPolicy, item.HardTimeOverrunPolicy, item.JoinPolicy,
            item.Notes, item.Tags, externalId: null, item.RepeatCount, 0);
    }

    private static ScheduledLocalTime Shift(
        ScheduledLocalTime time, TimeZoneInfo zone, int dayShift,
        List<ScheduleDayCopyNote> notes, string targetKind, string targetId)
    {
        if (time is null)
        {
            return null;
        }
        var date = time.Date.AddDays(dayShift);
        // The kind is Unspecified so TimeZoneInfo treats the value as a wall time in the given
        // zone, not as UTC or machine-local time.
        var wall = DateTime.SpecifyKind(date.ToDateTime(time.Time), DateTimeKind.Unspecified);
        // The gap is checked against the target date's rules. A time that was valid on the source
        // day can fall into a gap on the target day.
        if (zone.IsInvalidTime(wall))
        {
            // A wall time inside a spring-forward gap does not occur here at all. It is moved forward
            // by the gap and reported rather than silently changing the meaning of an "exact clock time" fact.
            var gap = TransitionGap(wall, zone);
            // With a one-hour gap, 02:30 becomes 03:30. The original time-of-day and the shifted
            // one are both reported in the note.
            var shifted = wall + gap;
            notes.Add(new ScheduleDayCopyNote(
                TimeShiftedCode, targetKind, targetId,
                string.Format(CultureInfo.InvariantCulture, "{0:HH\\:mm\\:ss} → {1:HH\\:mm\\:ss}",
                    time.Time, TimeOnly.FromDateTime(shifted))));
            return new ScheduledLocalTime(DateOnly.FromDateTime(shifted), TimeOnly.FromDateTime(shifted), time.AmbiguousOccurrence);
        }
        // Ambiguous times are reported but not moved. The stored occurrence decides which of the
        // two instants is used.
        if (zone.IsAmbiguousTime(wall))
        {
            notes.Add(new ScheduleDayCopyNote(
                TimeAmbiguousCode, targetKind, targetId,
                time.Time.ToString("HH\\:mm\\:ss", CultureInfo.InvariantCulture)));
        }
        // Occurrence is preserved: it is a fact about which spelled instant the scheduler meant, and
        // resolution against the *target* day's rules settles which instant that denotes.
        return new ScheduledLocalTime(date, time.Time, time.AmbiguousOccurrence);
    }

    private static TimeSpan TransitionGap(DateTime local, TimeZoneInfo zone)
    {
        // A spring-forward gap is contiguous in broadcast practice (typically one hour). Walking outward
        // a minute at a time finds both ends without embedding a DST transition table.
        var backward = local.AddMinutes(-1);
        var forward = local.AddMinutes(1);
        // Each walk is capped at 360 one-minute steps, six hours, so a malformed zone rule cannot
        // loop forever.
        for (var steps = 0; steps < 360 && zone.IsInvalidTime(backward); steps++)
        {
            backward = backward.AddMinutes(-1);
        }
        for (var steps = 0; steps < 360 && zone.IsInvalidTime(forward); steps++)
        {
            forward = forward.AddMinutes(1);
        }
        // The gap is the offset difference between the valid minutes on either side, for example
        // +02:00 minus +01:00 gives one hour.
        var gap = zone.GetUtcOffset(forward) - zone.GetUtcOffset(backward);
        // Falls back to one hour when the walk finds no positive offset change.
        return gap > TimeSpan.Zero ? gap : TimeSpan.FromHours(1);
    }
}
