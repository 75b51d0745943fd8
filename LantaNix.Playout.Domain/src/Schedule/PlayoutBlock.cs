/*
 * Holds one schedule block: its validated settings plus its own list of PlayoutEvent items,
 * guarded by optimistic revision checks. Each mutator first compares the caller's expected block
 * revision through EnsureRevision, then validates, and only then changes state and raises Revision
 * by one, so a caller holding a stale revision gets a ScheduleConcurrencyException instead of
 * overwriting a newer change. Replacing or removing an event also checks that event's own
 * revision. Events are stored in insertion order and sorted only when read, and all text inputs go
 * through the shared Required and Optional trimming helpers.
 */
namespace LantaNix.Playout.Domain.Schedule;

/// <summary>
/// A window in the day containing an ordered collection of events.
/// </summary>
public sealed class PlayoutBlock
{
    /// <summary>
    /// Kept in insertion order; ordering by OrderKey happens only in the Events getter.
    /// </summary>
    private readonly List<PlayoutEvent> _events;

    public PlayoutBlock(
        string id,
        string name,
        ScheduleOrderKey orderKey,
        string? category = null,
        ScheduledLocalTime? targetStart = null,
        long? targetDurationFrames = null,
        BlockHardEndPolicy hardEndPolicy = BlockHardEndPolicy.None,
        string? fillerPolicyOverride = null,
        long revision = 0,
        IEnumerable<PlayoutEvent>? events = null,
        BlockStartTrigger startTrigger = BlockStartTrigger.Scheduled,
        string? triggerName = null)
    {
        // The trigger is checked before any other argument, so an undefined trigger is reported
        // ahead of a bad id or name.
        if (!Enum.IsDefined(startTrigger))
        {
            throw new ArgumentOutOfRangeException(nameof(startTrigger));
        }
        // Id must be assigned before the event lambda below runs, because that lambda compares
        // each event's BlockId against it.
        Id = Required(id, nameof(id), 128);
        Name = Required(name, nameof(name), 160);
        if (!orderKey.IsValid)
        {
            throw new ArgumentException("A valid block order key is required.", nameof(orderKey));
        }
        if (targetDurationFrames is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetDurationFrames));
        }
        if (!Enum.IsDefined(hardEndPolicy))
        {
            throw new ArgumentOutOfRangeException(nameof(hardEndPolicy));
        }
        if (revision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(revision));
        }
        Category = Optional(category, nameof(category), 80);
        OrderKey = orderKey;
        TargetStart = targetStart;
        TargetDurationFrames = targetDurationFrames;
        HardEndPolicy = hardEndPolicy;
        FillerPolicyOverride = Optional(fillerPolicyOverride, nameof(fillerPolicyOverride), 128);
        StartTrigger = startTrigger;
        // A trigger name is kept only for ExternalMark blocks; for any other trigger a supplied
        // name is dropped to null rather than rejected.
        TriggerName = startTrigger == BlockStartTrigger.ExternalMark
            ? Optional(triggerName, nameof(triggerName), 64)
            : null;
        Revision = revision;
        // ToList forces the lazy Select at once, so an event whose BlockId differs by ordinal
        // comparison aborts construction here.
        _events = (events ?? []).Select(item =>
        {
            if (!string.Equals(item.BlockId, Id, StringComparison.Ordinal))
            {
                throw new ArgumentException("Every event must belong to this block.", nameof(events));
            }
            return item;
        }).ToList();
        // Duplicate ids are refused only after every event is confirmed to belong to this block.
        EnsureUniqueEventIds(_events);
    }

    public string Id { get; }
    public string Name { get; private set; }
    public string? Category { get; private set; }
    public ScheduleOrderKey OrderKey { get; private set; }
    public ScheduledLocalTime? TargetStart { get; private set; }
    public long? TargetDurationFrames { get; private set; }
    public BlockHardEndPolicy HardEndPolicy { get; private set; }
    public string? FillerPolicyOverride { get; private set; }
    public BlockStartTrigger StartTrigger { get; private set; }
    public string? TriggerName { get; private set; }
    public bool IsArmed => StartTrigger == BlockStartTrigger.ExternalMark;
    public long Revision { get; private set; }
    /// <summary>
    /// Builds a new sorted array on each read, with ties in OrderKey broken by ordinal id, so
    /// callers cannot change the internal list and the result does not depend on insertion order.
    /// </summary>
    public IReadOnlyList<PlayoutEvent> Events => [.. _events.OrderBy(item => item.OrderKey).ThenBy(item => item.Id, StringComparer.Ordinal)];

    public void AddEvent(PlayoutEvent item, long expectedRevision)
    {
        // Example: a block at revision 5 accepts a call passing 5 and moves to 6; a second caller
        // still passing 5 then fails here.
        EnsureRevision(expectedRevision);
        ArgumentNullException.ThrowIfNull(item);
        if (item.BlockId != Id)
        {
            throw new ArgumentException("The event belongs to another block.", nameof(item));
        }
        // Unlike the constructor, this uses ==, which is also an ordinal string comparison.
        if (_events.Any(existing => existing.Id == item.Id))
        {
            throw new InvalidOperationException($"Event '{item.Id}' already exists in block '{Id}'.");
        }
        _events.Add(item);
        Revision++;
    }

    public void ReplaceEvent(PlayoutEvent item, long expectedEventRevision, long expectedRevision)
    {
        EnsureRevision(expectedRevision);
        ArgumentNullException.ThrowIfNull(item);
        var index = _events.FindIndex(existing => existing.Id == item.Id);
        if (index < 0)
        {
            throw new KeyNotFoundException($"Event '{item.Id}' was not found in block '{Id}'.");
        }
        // The new event must be exactly one revision ahead: with a stored event at revision 3, the
        // call needs expectedEventRevision 3 and an item at revision 4, otherwise it is refused.
        if (_events[index].Revision != expectedEventRevision || item.Revision != expectedEventRevision + 1)
        {
            throw new ScheduleConcurrencyException(item.Id, expectedEventRevision, _events[index].Revision);
        }
        // An item whose BlockId differs is stored as the result of CopyForBlock(Id) rather than as
        // given, so a replacement is never refused for naming another block.
        _events[index] = item.BlockId == Id ? item : item.CopyForBlock(Id);
        Revision++;
    }

    public void RemoveEvent(string eventId, long expectedEventRevision, long expectedRevision)
    {
        EnsureRevision(expectedRevision);
        var index = _events.FindIndex(existing => existing.Id == eventId);
        if (index < 0)
        {
            throw new KeyNotFoundException($"Event '{eventId}' was not found in block '{Id}'.");
        }
        // Removal checks only the event revision; no new event is involved.
        if (_events[index].Revision != expectedEventRevision)
        {
            throw new ScheduleConcurrencyException(eventId, expectedEventRevision, _events[index].Revision);
        }
        _events.RemoveAt(index);
        Revision++;
    }

    public void Update(
        string name,
        string? category,
        ScheduleOrderKey orderKey,
        ScheduledLocalTime? targetStart,
        long? targetDurationFrames,
        BlockHardEndPolicy hardEndPolicy,
        string? fillerPolicyOverride,
        long expectedRevision,
        BlockStartTrigger startTrigger = BlockStartTrigger.Scheduled,
        string? triggerName = null)
    {
        // Nothing is assigned until the revision, all enum and range checks and every text value
        // pass, so a refused update leaves the block unchanged.
        EnsureRevision(expectedRevision);
        if (!orderKey.IsValid)
        {
            throw new ArgumentException("A valid block order key is required.", nameof(orderKey));
        }
        if (targetDurationFrames is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetDurationFrames));
        }
        if (!Enum.IsDefined(hardEndPolicy))
        {
            throw new ArgumentOutOfRangeException(nameof(hardEndPolicy));
        }
        if (!Enum.IsDefined(startTrigger))
        {
            throw new ArgumentOutOfRangeException(nameof(startTrigger));
        }
        var validName = Required(name, nameof(name), 160);
        var validCategory = Optional(category, nameof(category), 80);
        var validFiller = Optional(fillerPolicyOverride, nameof(fillerPolicyOverride), 128);
        var validTriggerName = startTrigger == BlockStartTrigger.ExternalMark
            ? Optional(triggerName, nameof(triggerName), 64)
            : null;
        Name = validName;
        Category = validCategory;
        OrderKey = orderKey;
        TargetStart = targetStart;
        TargetDurationFrames = targetDurationFrames;
        HardEndPolicy = hardEndPolicy;
        FillerPolicyOverride = validFiller;
        StartTrigger = startTrigger;
        TriggerName = validTriggerName;
        Revision++;
    }

    /// <summary>
    /// Passes the current events into the constructor, which builds a fresh list and reruns every
    /// validation; already-trimmed names come back unchanged and the revision is kept.
    /// </summary>
    internal PlayoutBlock DeepCopy() => new(
        Id,
        Name,
        OrderKey,
        Category,
        TargetStart,
        TargetDurationFrames,
        HardEndPolicy,
        FillerPolicyOverride,
        Revision,
        _events,
        StartTrigger,
        TriggerName);

    /// <summary>
    /// The exception carries the block id with the expected and current revisions.
    /// </summary>
    private void EnsureRevision(long expected)
    {
        if (Revision != expected)
        {
            throw new ScheduleConcurrencyException(Id, expected, Revision);
        }
    }

    /// <summary>
    /// Groups ids ordinally and reports only the first duplicate found.
    /// </summary>
    private static void EnsureUniqueEventIds(IEnumerable<PlayoutEvent> events)
    {
        var duplicate = events.GroupBy(item => item.Id, StringComparer.Ordinal).FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicate is not null)
        {
            throw new ArgumentException($"Duplicate event id '{duplicate}'.", nameof(events));
        }
    }

    /// <summary>
    /// Blank or whitespace-only input makes Optional return null, which this turns into an
    /// ArgumentException.
    /// </summary>
    private static string Required(string value, string parameter, int maximum) =>
        Optional(value, parameter, maximum) ?? throw new ArgumentException("A value is required.", parameter);

    /// <summary>
    /// Example: "  News  " trims to "News" (length 4) and passes an 80 limit; "   " returns null; a
    /// trimmed value longer than maximum throws.
    /// </summary>
    private static string? Optional(string? value, string parameter, int maximum)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var trimmed = value.Trim();
        if (trimmed.Length > maximum)
        {
            throw new ArgumentOutOfRangeException(parameter);
        }
        return trimmed;
    }
}

/// <summary>
/// AggregateId is the block id for block revision checks and the event id for event revision
/// checks.
/// </summary>
public sealed class ScheduleConcurrencyException(string aggregateId, long expectedRevision, long actualRevision)
    : InvalidOperationException($"Aggregate '{aggregateId}' changed from revision {expectedRevision} to {actualRevision}.")
{
    public string AggregateId { get; } = aggregateId;
    public long ExpectedRevision { get; } = expectedRevision;
    public long ActualRevision { get; } = actualRevision;
}
