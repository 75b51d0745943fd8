/*
 * Holds one validated, immutable schedule event. The constructor trims ids, title and external id,
 * and caps their lengths. It rejects an invalid order key, an undeclared kind or trigger, and a
 * duration, repeat count or revision below its floor. Blank notes and external ids become null,
 * and missing tags become an empty list. CopyForBlock builds a new event through the same
 * constructor, so the new block id goes through the same checks.
 */
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Schedule;

/// <summary>
/// One item of a block: what plays (its source), for how many channel frames, and how it starts,
/// overruns and reacts to a missing source. Instances are immutable; an edit replaces the event.
/// </summary>
public sealed class PlayoutEvent
{
    public PlayoutEvent(
        string id,
        string blockId,
        ScheduleOrderKey orderKey,
        PlayoutEventKind kind,
        string title,
        ScheduleSourceReference source,
        EventTriggerType triggerType,
        long plannedDurationFrames,
        ScheduledLocalTime? plannedStart = null,
        MediaTrim? trim = null,
        EventOverrunPolicy overrunPolicy = EventOverrunPolicy.Continue,
        MissingSourcePolicy missingPolicy = MissingSourcePolicy.StopAndSlate,
        EventTransitionKind transition = EventTransitionKind.Cut,
        ManualWaitPolicy? manualWaitPolicy = null,
        ScheduledLocalTime? manualDeadline = null,
        HardTimeUnderrunPolicy? hardTimeUnderrunPolicy = null,
        HardTimeOverrunPolicy? hardTimeOverrunPolicy = null,
        JoinInProgressPolicy? joinPolicy = null,
        string? notes = null,
        IReadOnlyList<string>? tags = null,
        string? externalId = null,
        int repeatCount = 1,
        long revision = 0)
    {
        // Ids and external id are capped at 128 trimmed characters and the title at 160, all
        // through Required.
        Id = Required(id, nameof(id), 128);
        BlockId = Required(blockId, nameof(blockId), 128);
        // An invalid key is refused so that every event stored in a block can be ordered.
        if (!orderKey.IsValid) throw new ArgumentException("A valid event order key is required.", nameof(orderKey));
        if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        Title = Required(title, nameof(title), 160);
        Source = source ?? throw new ArgumentNullException(nameof(source));
        if (!Enum.IsDefined(triggerType)) throw new ArgumentOutOfRangeException(nameof(triggerType));
        // A zero-length event is refused: every event must cover at least one channel frame.
        if (plannedDurationFrames <= 0) throw new ArgumentOutOfRangeException(nameof(plannedDurationFrames));
        // One means the event plays once; a count below one is refused.
        if (repeatCount < 1) throw new ArgumentOutOfRangeException(nameof(repeatCount));
        if (revision < 0) throw new ArgumentOutOfRangeException(nameof(revision));
        OrderKey = orderKey;
        Kind = kind;
        TriggerType = triggerType;
        PlannedDurationFrames = plannedDurationFrames;
        PlannedStart = plannedStart;
        Trim = trim;
        OverrunPolicy = overrunPolicy;
        MissingPolicy = missingPolicy;
        Transition = transition;
        ManualWaitPolicy = manualWaitPolicy;
        ManualDeadline = manualDeadline;
        HardTimeUnderrunPolicy = hardTimeUnderrunPolicy;
        HardTimeOverrunPolicy = hardTimeOverrunPolicy;
        JoinPolicy = joinPolicy;
        // Notes are trimmed but have no length limit.
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        // The given list is kept as passed; only a null list is replaced.
        Tags = tags ?? Array.Empty<string>();
        // A blank external id becomes null instead of throwing, and any other value must fit 128
        // trimmed characters.
        ExternalId = string.IsNullOrWhiteSpace(externalId) ? null : Required(externalId, nameof(externalId), 128);
        RepeatCount = repeatCount;
        Revision = revision;
    }

    public string Id { get; }
    public string BlockId { get; }
    public ScheduleOrderKey OrderKey { get; }
    public PlayoutEventKind Kind { get; }
    public string Title { get; }
    public ScheduleSourceReference Source { get; }
    public EventTriggerType TriggerType { get; }
    public long PlannedDurationFrames { get; }
    public ScheduledLocalTime? PlannedStart { get; }
    public MediaTrim? Trim { get; }
    public EventOverrunPolicy OverrunPolicy { get; }
    public MissingSourcePolicy MissingPolicy { get; }
    public EventTransitionKind Transition { get; }
    public ManualWaitPolicy? ManualWaitPolicy { get; }
    public ScheduledLocalTime? ManualDeadline { get; }
    public HardTimeUnderrunPolicy? HardTimeUnderrunPolicy { get; }
    public HardTimeOverrunPolicy? HardTimeOverrunPolicy { get; }
    public JoinInProgressPolicy? JoinPolicy { get; }
    public string? Notes { get; }
    public IReadOnlyList<string> Tags { get; }
    public string? ExternalId { get; }
    public int RepeatCount { get; }
    public long Revision { get; }

    /// <summary>Frames of all repeats together; throws OverflowException past Int64.</summary>
    public long TotalDurationFrames => checked(PlannedDurationFrames * RepeatCount);

    /// <summary>The same event moved under another block id; everything else, revision included, is kept.</summary>
    public PlayoutEvent CopyForBlock(string blockId) => new(
        Id, blockId, OrderKey, Kind, Title, Source, TriggerType, PlannedDurationFrames, PlannedStart, Trim,
        OverrunPolicy, MissingPolicy, Transition, ManualWaitPolicy, ManualDeadline, HardTimeUnderrunPolicy,
        HardTimeOverrunPolicy, JoinPolicy, Notes, Tags, ExternalId, RepeatCount, Revision);

    /// <summary>
    /// Throws on null or blank input, trims the value and checks the trimmed length against the
    /// given maximum.
    /// </summary>
    private static string Required(string value, string parameter, int maximum)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameter);
        var trimmed = value.Trim();
        if (trimmed.Length > maximum) throw new ArgumentOutOfRangeException(parameter);
        return trimmed;
    }
}
