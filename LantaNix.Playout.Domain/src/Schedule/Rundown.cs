/*
 * Models a rundown for one channel and broadcast date, along with its numbered versions. A Rundown
 * holds only a pointer to its published version. A RundownVersion holds blocks and secondary
 * events, which can be edited only while it is a draft; Publish computes a content hash and ends
 * editing, and CreateNextDraft starts a new draft from a published version. Every mutation takes
 * the revision the caller last saw, throws ScheduleConcurrencyException on a mismatch and
 * increments the revision on success. Block and secondary-event edits run their checks on a
 * candidate copy before touching the stored lists.
 */
namespace LantaNix.Playout.Domain.Schedule;

public sealed class Rundown
{
    public Rundown(
        string id,
        string channelId,
        DateOnly broadcastDate,
        string? publishedVersionId = null,
        long revision = 0)
    {
        // Ids are trimmed and capped at 128 characters, and blank ids are rejected; a blank
        // publishedVersionId simply becomes null.
        Id = Required(id, nameof(id));
        ChannelId = Required(channelId, nameof(channelId));
        PublishedVersionId = Optional(publishedVersionId, nameof(publishedVersionId));
        if (revision < 0)
            throw new ArgumentOutOfRangeException(nameof(revision));

        BroadcastDate = broadcastDate;
        Revision = revision;
    }

    public string Id { get; }
    public string ChannelId { get; }
    public DateOnly BroadcastDate { get; }
    public string? PublishedVersionId { get; private set; }
    public long Revision { get; private set; }

    /// <summary>
    /// The revision is checked before the null check, so a stale caller gets the concurrency
    /// exception even when version is null; only a Published version of this same rundown is
    /// accepted.
    /// </summary>
    public void PointToPublishedVersion(RundownVersion version, long expectedRevision)
    {
        EnsureRevision(expectedRevision);
        ArgumentNullException.ThrowIfNull(version);

        if (version.RundownId != Id || version.State != RundownVersionState.Published)
            throw new ArgumentException(
                "The published pointer requires a published version of this rundown.",
                nameof(version));

        PublishedVersionId = version.Id;
        Revision++;
    }

    private void EnsureRevision(long expected)
    {
        if (Revision != expected)
            throw new ScheduleConcurrencyException(Id, expected, Revision);
    }

    /// <summary>
    /// Optional maps null and whitespace to null, which Required turns into ArgumentException;
    /// values that are too long already fail inside Optional with ArgumentOutOfRangeException.
    /// </summary>
    private static string Required(string value, string parameter) =>
        Optional(value, parameter) ?? throw new ArgumentException("A value is required.", parameter);

    private static string? Optional(string? value, string parameter)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var trimmed = value.Trim();
        if (trimmed.Length > 128)
            throw new ArgumentOutOfRangeException(parameter);
        return trimmed;
    }
}

public sealed class RundownVersion
{
    /// <summary>
    /// Both lists keep insertion order; callers see only the sorted arrays built by Blocks and
    /// SecondaryEvents.
    /// </summary>
    private readonly List<SecondaryEvent> _secondaryEvents;
    private readonly List<PlayoutBlock> _blocks;

    public RundownVersion(
        string id,
        string rundownId,
        int versionNumber,
        string createdBy,
        DateTimeOffset createdAt,
        string? basedOnVersionId = null,
        RundownVersionState state = RundownVersionState.Draft,
        string? publishedBy = null,
        DateTimeOffset? publishedAt = null,
        string? validationSummaryJson = null,
        string? contentHash = null,
        long revision = 0,
        IEnumerable<PlayoutBlock>? blocks = null,
        IEnumerable<SecondaryEvent>? secondaryEvents = null,
        int contentHashVersion = 2)
    {
        // After trimming, ids are capped at 128 characters and people at 160.
        Id = Required(id, nameof(id), 128);
        if (!RundownContentHasher.IsSupportedVersion(contentHashVersion))
            throw new ArgumentOutOfRangeException(nameof(contentHashVersion));
        RundownId = Required(rundownId, nameof(rundownId), 128);
        if (versionNumber < 1)
            throw new ArgumentOutOfRangeException(nameof(versionNumber));

        CreatedBy = Required(createdBy, nameof(createdBy), 160);
        BasedOnVersionId = Optional(basedOnVersionId, nameof(basedOnVersionId), 128);
        if (!Enum.IsDefined(state))
            throw new ArgumentOutOfRangeException(nameof(state));
        if (revision < 0)
            throw new ArgumentOutOfRangeException(nameof(revision));

        // A Published version must arrive with all four publication fields, whereas a Draft may
        // carry a validation summary but none of the other three.
        if (state == RundownVersionState.Published)
        {
            if (string.IsNullOrWhiteSpace(publishedBy) || publishedAt is null
                || string.IsNullOrWhiteSpace(contentHash)
                || string.IsNullOrWhiteSpace(validationSummaryJson))
            {
                throw new ArgumentException(
                    "A published version requires publisher, time, validation summary and content hash.");
            }
        }

        if (state == RundownVersionState.Draft
            && (publishedBy is not null || publishedAt is not null || contentHash is not null))
        {
            throw new ArgumentException("A draft cannot carry publication metadata.");
        }

        VersionNumber = versionNumber;
        CreatedAt = createdAt;
        State = state;
        PublishedBy = Optional(publishedBy, nameof(publishedBy), 160);
        PublishedAt = publishedAt;
        ValidationSummaryJson = validationSummaryJson;
        ContentHash = contentHash;
        ContentHashVersion = contentHashVersion;
        Revision = revision;

        // Blocks pass through DeepCopy first. Block and event ids are checked next, and secondary
        // events are validated last, because their parent lookups need the final set of events.
        _blocks = blocks?.Select(block => block.DeepCopy()).ToList() ?? [];
        EnsureUniqueBlockAndEventIds(_blocks);
        // The list is new, but unlike blocks, the SecondaryEvent instances are the ones passed in.
        _secondaryEvents = (secondaryEvents ?? []).ToList();
        EnsureSecondaryEventsAreValid(_secondaryEvents, _blocks);
    }

    public string Id { get; }
    public string RundownId { get; }
    public int VersionNumber { get; }
    public string? BasedOnVersionId { get; }
    public RundownVersionState State { get; private set; }
    public string CreatedBy { get; }
    public DateTimeOffset CreatedAt { get; }
    public string? PublishedBy { get; private set; }
    public DateTimeOffset? PublishedAt { get; private set; }
    public string? ValidationSummaryJson { get; private set; }
    public string? ContentHash { get; private set; }
    public int ContentHashVersion { get; }
    public long Revision { get; private set; }

    /// <summary>
    /// Sorted by OrderKey with ties broken by ordinal Id, and each block passes through DeepCopy
    /// again, so every read builds a new array.
    /// </summary>
    public IReadOnlyList<PlayoutBlock> Blocks =>
        _blocks.OrderBy(block => block.OrderKey)
            .ThenBy(block => block.Id, StringComparer.Ordinal)
            .Select(block => block.DeepCopy())
            .ToArray();

    public IReadOnlyList<SecondaryEvent> SecondaryEvents =>
        _secondaryEvents
            .OrderBy(item => item.Layer)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .ToArray();

    public void AddSecondaryEvent(SecondaryEvent layer, long expectedRevision)
    {
        EnsureEditable(expectedRevision);
        ArgumentNullException.ThrowIfNull(layer);
        if (_secondaryEvents.Any(existing => existing.Id == layer.Id))
            throw new InvalidOperationException($"Decoration layer '{layer.Id}' already exists.");
        // The list with the new layer added is validated first, so a rejected layer is never
        // stored.
        EnsureSecondaryEventsAreValid([.._secondaryEvents, layer], _blocks);
        _secondaryEvents.Add(layer);
        Revision++;
    }

    /// <summary>
    /// The incoming layer must already carry the next revision: if the stored layer is at 3,
    /// expectedLayerRevision must be 3 and layer.Revision must be 4; anything else throws,
    /// reporting the stored revision.
    /// </summary>
    public void ReplaceSecondaryEvent(SecondaryEvent layer, long expectedLayerRevision, long expectedRevision)
    {
        EnsureEditable(expectedRevision);
        ArgumentNullException.ThrowIfNull(layer);
        var index = _secondaryEvents.FindIndex(existing => existing.Id == layer.Id);
        if (index < 0)
            throw new KeyNotFoundException($"Decoration layer '{layer.Id}' was not found.");
        if (_secondaryEvents[index].Revision != expectedLayerRevision
            || layer.Revision != expectedLayerRevision + 1)
        {
            throw new ScheduleConcurrencyException(
                layer.Id,
                expectedLayerRevision,
                _secondaryEvents[index].Revision);
        }
        // The index initializer swaps one entry in a copy, so the whole set is validated before
        // the stored list changes.
        var replacement = new List<SecondaryEvent>(_secondaryEvents) { [index] = layer };
        EnsureSecondaryEventsAreValid(replacement, _blocks);
        _secondaryEvents[index] = layer;
        Revision++;
    }

    public void RemoveSecondaryEvent(string layerId, long expectedRevision)
    {
        EnsureEditable(expectedRevision);
        var index = _secondaryEvents.FindIndex(existing => existing.Id == layerId);
        if (index < 0)
            throw new KeyNotFoundException($"Decoration layer '{layerId}' was not found.");
        // No validation is needed, since removing a layer cannot create a duplicate id, a dangling
        // parent or a layer clash.
        _secondaryEvents.RemoveAt(index);
        Revision++;
    }

    /// <summary>
    /// Checks that layer ids are unique, that each non-null ParentEventId names an event in the
    /// given blocks, and that among enabled layers each target claims a layer number at most once,
    /// where the target is the parent event or the channel when there is no parent. For example,
    /// two enabled layers on event e1 at Layer 5 share the key "e1|5" and are rejected, while a
    /// disabled duplicate is ignored.
    /// </summary>
    private static void EnsureSecondaryEventsAreValid(
        IReadOnlyList<SecondaryEvent> layers,
        IReadOnlyList<PlayoutBlock> blocks)
    {
        var layerIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var layer in layers)
        {
            if (!layerIds.Add(layer.Id))
                throw new InvalidOperationException($"Decoration layer '{layer.Id}' is declared twice.");
        }
        var eventIds = blocks.SelectMany(block => block.Events).Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var layer in layers)
        {
            if (layer.ParentEventId is not null && !eventIds.Contains(layer.ParentEventId))
                throw new InvalidOperationException($"Decoration layer '{layer.Id}' points at unknown event '{layer.ParentEventId}'.");
        }
        foreach (var group in layers.Where(item => item.Enabled)
            .GroupBy(item => $"{item.ParentEventId ?? "channel"}|{item.Layer}", StringComparer.Ordinal))
        {
            if (group.Count() > 1)
                throw new InvalidOperationException($"Layer {group.First().Layer} is claimed by more than one decoration on the same target.");
        }
    }

    public void AddBlock(PlayoutBlock block, long expectedRevision)
    {
        EnsureEditable(expectedRevision);
        ArgumentNullException.ThrowIfNull(block);

        // Adding a block cannot break a layer's parent reference, so only ids are checked: the
        // block id against existing blocks, and its event ids against events already in the
        // version.
        if (_blocks.Any(existing => existing.Id == block.Id))
            throw new InvalidOperationException($"Block '{block.Id}' already exists.");

        var existingIds = _blocks
            .SelectMany(item => item.Events)
            .Select(item => item.Id)
            .ToHashSet(StringComparer.Ordinal);
        if (block.Events.Any(item => existingIds.Contains(item.Id)))
            throw new InvalidOperationException("Event identifiers must be unique in a rundown version.");

        _blocks.Add(block.DeepCopy());
        Revision++;
    }

    public void ReplaceBlock(PlayoutBlock block, long expectedBlockRevision, long expectedRevision)
    {
        EnsureEditable(expectedRevision);
        ArgumentNullException.ThrowIfNull(block);

        var index = _blocks.FindIndex(existing => existing.Id == block.Id);
        if (index < 0)
            throw new KeyNotFoundException($"Block '{block.Id}' was not found.");
        // Uses the same handshake as for layers: the stored block must be at expectedBlockRevision
        // and the incoming block exactly one above it.
        if (_blocks[index].Revision != expectedBlockRevision
            || block.Revision != expectedBlockRevision + 1)
        {
            throw new ScheduleConcurrencyException(
                block.Id,
                expectedBlockRevision,
                _blocks[index].Revision);
        }

        // The copy is checked for unique ids and valid layer parents, so a replacement that drops
        // an event a layer still references fails; the validated copy is the one stored.
        var replacement = new List<PlayoutBlock>(_blocks) { [index] = block.DeepCopy() };
        EnsureUniqueBlockAndEventIds(replacement);
        EnsureSecondaryEventsAreValid(_secondaryEvents, replacement);
        _blocks[index] = replacement[index];
        Revision++;
    }

    /// <summary>
    /// Layers whose parent event lived in the removed block cause the removal to be rejected.
    /// </summary>
    public void RemoveBlock(string blockId, long expectedBlockRevision, long expectedRevision)
    {
        EnsureEditable(expectedRevision);
        var index = _blocks.FindIndex(existing => existing.Id == blockId);
        if (index < 0)
            throw new KeyNotFoundException($"Block '{blockId}' was not found.");
        // With no incoming block to compare, only equality with the stored block revision is
        // required.
        if (_blocks[index].Revision != expectedBlockRevision)
            throw new ScheduleConcurrencyException(blockId, expectedBlockRevision, _blocks[index].Revision);

        var remaining = new List<PlayoutBlock>(_blocks);
        remaining.RemoveAt(index);
        EnsureSecondaryEventsAreValid(_secondaryEvents, remaining);
        _blocks.RemoveAt(index);
        Revision++;
    }

    /// <summary>
    /// The new draft starts at revision 0 with BasedOnVersionId set to this version, and its
    /// version number must be strictly greater. Its ContentHashVersion is the constructor default
    /// rather than this version's value.
    /// </summary>
    public RundownVersion CreateNextDraft(
        string id,
        int versionNumber,
        string actor,
        DateTimeOffset createdAt)
    {
        if (State != RundownVersionState.Published)
            throw new InvalidOperationException("Only a published version can be used as the base of the next draft.");
        if (versionNumber <= VersionNumber)
            throw new ArgumentOutOfRangeException(nameof(versionNumber));

        return new RundownVersion(
            id,
            RundownId,
            versionNumber,
            actor,
            createdAt,
            basedOnVersionId: Id,
            blocks: _blocks,
            secondaryEvents: _secondaryEvents);
    }

    public void Publish(
        ScheduleValidationReport validation,
        string actor,
        DateTimeOffset publishedAt,
        long expectedRevision)
    {
        EnsureEditable(expectedRevision);
        ArgumentNullException.ThrowIfNull(validation);
        // The report's canonical JSON becomes the stored validation summary, but only when it has
        // no blocking issues.
        if (validation.HasBlockingIssues)
            throw new InvalidOperationException("A rundown with blocking validation issues cannot be published.");

        // The hash is computed from the draft's current content before the state changes.
        var contentHash = RundownContentHasher.Compute(this);
        State = RundownVersionState.Published;
        PublishedBy = Required(actor, nameof(actor), 160);
        PublishedAt = publishedAt;
        ValidationSummaryJson = validation.ToCanonicalJson();
        ContentHash = contentHash;
        Revision++;
    }

    /// <summary>
    /// The revision is checked before the state, so a stale caller on a published version gets the
    /// concurrency exception, and a current caller gets InvalidOperationException.
    /// </summary>
    private void EnsureEditable(long expectedRevision)
    {
        if (Revision != expectedRevision)
            throw new ScheduleConcurrencyException(Id, expectedRevision, Revision);
        if (State != RundownVersionState.Draft)
            throw new InvalidOperationException("A published rundown version is immutable.");
    }

    /// <summary>
    /// Event ids must be unique across the whole version, not only within one block; duplicates
    /// show up as a distinct count smaller than the total count.
    /// </summary>
    private static void EnsureUniqueBlockAndEventIds(IReadOnlyList<PlayoutBlock> blocks)
    {
        if (blocks.Select(block => block.Id).Distinct(StringComparer.Ordinal).Count() != blocks.Count)
            throw new ArgumentException("Block identifiers must be unique.", nameof(blocks));

        var events = blocks.SelectMany(block => block.Events).ToArray();
        if (events.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != events.Length)
            throw new ArgumentException("Event identifiers must be unique in a rundown version.", nameof(blocks));
    }

    /// <summary>
    /// Works like Rundown's helpers, but the maximum length after trimming is chosen by the caller.
    /// </summary>
    private static string Required(string value, string parameter, int maximum)
    {
        return Optional(value, parameter, maximum)
            ?? throw new ArgumentException("A value is required.", parameter);
    }

    private static string? Optional(string? value, string parameter, int maximum)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var trimmed = value.Trim();
        if (trimmed.Length > maximum)
            throw new ArgumentOutOfRangeException(parameter);
        return trimmed;
    }
}
