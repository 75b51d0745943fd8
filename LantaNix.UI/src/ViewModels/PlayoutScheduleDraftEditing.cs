/*
 * Applies editing operations to a draft playout rundown without mutating it. Each editing method
 * checks that the draft is in the Draft state, builds a new version through `with` copies and
 * returns it, throwing for unknown or duplicate ids. A successful edit raises the Revision of the
 * draft, and of each block it changes, by one; created blocks and events start at 0. Blocks and
 * events are ordered by "numerator/denominator" OrderKey strings, parsed into BigInteger
 * fractions, so a new key can be appended as the largest plus one or placed between two neighbours
 * as their mediant without renumbering siblings. Duplicating and moving events chain the simpler
 * operations and then collapse their revision bumps into a single edit.
 */
using System.Globalization;
using System.Numerics;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

internal static class PlayoutScheduleDraftEditing
{
    /// <summary>
    /// Orders two keys by the fraction value they encode, so "1/2" and "2/4" compare equal; a null
    /// or malformed key throws FormatException.
    /// </summary>
    public static int CompareOrderKeys(string left, string right) =>
        OrderKeyComparer.Instance.Compare(left, right);

    /// <summary>
    /// Appends a block after all existing ones: its OrderKey becomes the largest block key plus one
    /// (0/1 for the first block) and its Revision is reset to 0, while the events it carries are
    /// kept as given.
    /// </summary>
    public static PlayoutRundownVersionDto AddBlock(PlayoutRundownVersionDto draft, PlayoutScheduleBlockDto block)
    {
        RequireDraft(draft);
        if (draft.Blocks.Any(item => item.Id == block.Id)) throw new InvalidOperationException($"Block '{block.Id}' already exists.");
        var b = block with { OrderKey = NextOrderKey(draft.Blocks.Select(item => item.OrderKey)), Revision = 0 };
        return draft with { Revision = checked(draft.Revision + 1), Blocks = [.. draft.Blocks, b] };
    }

    /// <summary>
    /// Only the replacement's other fields take effect: Id, OrderKey and Events are copied from the
    /// stored block, so this cannot reorder the block or change its events, and its Revision
    /// becomes the stored one plus one.
    /// </summary>
    public static PlayoutRundownVersionDto UpdateBlock(PlayoutRundownVersionDto draft, PlayoutScheduleBlockDto replacement)
    {
        RequireDraft(draft);
        var index = Array.FindIndex(draft.Blocks, item => item.Id == replacement.Id);
        if (index < 0) throw new KeyNotFoundException($"Block '{replacement.Id}' was not found.");
        var current = draft.Blocks[index];
        var blocks = draft.Blocks.ToArray();
        blocks[index] = replacement with { Id = current.Id, OrderKey = current.OrderKey, Revision = checked(current.Revision + 1), Events = current.Events };
        return draft with { Revision = checked(draft.Revision + 1), Blocks = blocks };
    }

    public static PlayoutRundownVersionDto DeleteBlock(PlayoutRundownVersionDto draft, string blockId)
    {
        RequireDraft(draft);
        if (!draft.Blocks.Any(item => item.Id == blockId)) throw new KeyNotFoundException($"Block '{blockId}' was not found.");
        // Collects the removed block's event ids first so that secondary layers parented to any of
        // those events are dropped along with the block.
        var eventIds = draft.Blocks.Single(item => item.Id == blockId).Events.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        return draft with { Revision = checked(draft.Revision + 1), Blocks = draft.Blocks.Where(item => item.Id != blockId).ToArray(), SecondaryEvents = WithoutEventLayers(draft, eventIds) };
    }

    public static PlayoutRundownVersionDto AddEvent(PlayoutRundownVersionDto draft, string blockId, PlayoutScheduleEventDto item)
    {
        RequireDraft(draft);
        // Event ids are checked across every block, not only the target one, because
        // DuplicateEvents, MoveEventTo and DeleteEvents locate events by id alone.
        if (draft.Blocks.SelectMany(block => block.Events).Any(existing => existing.Id == item.Id)) throw new InvalidOperationException($"Event '{item.Id}' already exists.");
        var index = Array.FindIndex(draft.Blocks, block => block.Id == blockId);
        if (index < 0) throw new KeyNotFoundException($"Block '{blockId}' was not found.");
        var block = draft.Blocks[index];
        // The event is forced into the target block after its last event; with existing keys 0/1
        // and 3/2 the new key is 5/2.
        var created = item with { BlockId = block.Id, OrderKey = NextOrderKey(block.Events.Select(existing => existing.OrderKey)), Revision = 0 };
        var blocks = draft.Blocks.ToArray();
        blocks[index] = block with { Revision = checked(block.Revision + 1), Events = [.. block.Events, created] };
        return draft with { Revision = checked(draft.Revision + 1), Blocks = blocks };
    }

    public static PlayoutRundownVersionDto UpdateEvent(PlayoutRundownVersionDto draft, PlayoutScheduleEventDto replacement)
    {
        RequireDraft(draft);
        // The block is found through replacement.BlockId, and Id, BlockId and OrderKey come from
        // the stored event, so an update can neither move nor reorder an event; other fields,
        // ExternalId included, come from the replacement.
        var blockIndex = Array.FindIndex(draft.Blocks, block => block.Id == replacement.BlockId);
        if (blockIndex < 0) throw new KeyNotFoundException($"Block '{replacement.BlockId}' was not found.");
        var block = draft.Blocks[blockIndex];
        var eventIndex = Array.FindIndex(block.Events, item => item.Id == replacement.Id);
        if (eventIndex < 0) throw new KeyNotFoundException($"Event '{replacement.Id}' was not found.");
        var current = block.Events[eventIndex];
        var events = block.Events.ToArray();
        events[eventIndex] = replacement with { Id = current.Id, BlockId = current.BlockId, OrderKey = current.OrderKey, Revision = checked(current.Revision + 1) };
        var blocks = draft.Blocks.ToArray();
        blocks[blockIndex] = block with { Revision = checked(block.Revision + 1), Events = events };
        return draft with { Revision = checked(draft.Revision + 1), Blocks = blocks };
    }

    public static PlayoutRundownVersionDto DeleteEvent(PlayoutRundownVersionDto draft, string blockId, string eventId)
    {
        RequireDraft(draft);
        var index = Array.FindIndex(draft.Blocks, block => block.Id == blockId);
        if (index < 0) throw new KeyNotFoundException($"Block '{blockId}' was not found.");
        var block = draft.Blocks[index];
        // A missing event throws here, unlike DeleteEvents, which ignores unknown ids.
        if (!block.Events.Any(item => item.Id == eventId)) throw new KeyNotFoundException($"Event '{eventId}' was not found.");
        var blocks = draft.Blocks.ToArray();
        blocks[index] = block with { Revision = checked(block.Revision + 1), Events = block.Events.Where(item => item.Id != eventId).ToArray() };
        // Secondary layers whose ParentEventId is the removed event are dropped with it.
        return draft with { Revision = checked(draft.Revision + 1), Blocks = blocks, SecondaryEvents = WithoutEventLayers(draft, new HashSet<string>(StringComparer.Ordinal) { eventId }) };
    }

    /// <summary>
    /// Inserts copies of items after afterEventId in the block's key order; atStart puts them
    /// first, and a null or unknown afterEventId appends them at the end. Each copy gets an id from
    /// idFactory, this block's id, a cleared ExternalId and Revision 0, and the block's Events
    /// array comes back sorted by key.
    /// </summary>
    public static PlayoutRundownVersionDto InsertEvents(PlayoutRundownVersionDto draft, string blockId, string? afterEventId,
        IReadOnlyList<PlayoutScheduleEventDto> items, Func<string> idFactory, bool atStart = false)
    {
        RequireDraft(draft);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(idFactory);
        // An empty list returns the same draft without looking up the block or bumping any
        // revision.
        if (items.Count == 0) return draft;
        var blockIndex = Array.FindIndex(draft.Blocks, block => block.Id == blockId);
        if (blockIndex < 0) throw new KeyNotFoundException($"Block '{blockId}' was not found.");
        var block = draft.Blocks[blockIndex];
        var ordered = block.Events.ToArray();
        // Sorting makes array positions match key order, so the entries around the insertion point
        // give the keys to fit between.
        Array.Sort(ordered, (left, right) => CompareOrderKeys(left.OrderKey, right.OrderKey));
        // atStart wins over afterEventId; an unknown afterEventId yields -1, which the next line
        // turns into an append.
        var insertAfter = atStart ? -1 : afterEventId is null ? ordered.Length - 1 : Array.FindIndex(ordered, item => item.Id == afterEventId);
        if (insertAfter < 0 && !atStart) insertAfter = ordered.Length - 1;
        var events = new List<PlayoutScheduleEventDto>(ordered);
        // previousKey is the key just before the insertion point and nextKey the one after it, or
        // null when inserting at the end.
        var previousKey = insertAfter >= 0 ? ordered[insertAfter].OrderKey : "0/1";
        var nextKey = insertAfter + 1 < ordered.Length ? ordered[insertAfter + 1].OrderKey : null;
        // Before the first event a predecessor one whole unit lower is made up: a first key of 0/1
        // gives -1/1, so the first inserted key is the mediant -1/2. An empty block with atStart
        // keeps 0/1 and gets 1/1.
        if (insertAfter < 0 && nextKey is not null)
        {
            var target = Fraction.Parse(nextKey);
            previousKey = new Fraction(target.Numerator - target.Denominator, target.Denominator).ToString();
        }
        var position = insertAfter + 1;
        foreach (var item in items)
        {
            // At the end each item adds one to the previous key; otherwise each key is the mediant
            // of previousKey and nextKey, and carrying previousKey forward keeps the batch in
            // order: between 1/1 and 2/1 two items get 3/2 then 5/3.
            var key = nextKey is null ? NextOrderKey([previousKey]) : BetweenOrderKeys(previousKey, nextKey);
            events.Insert(position, item with { Id = idFactory(), BlockId = block.Id, OrderKey = key, ExternalId = null, Revision = 0 });
            previousKey = key;
            position++;
        }
        var blocks = draft.Blocks.ToArray();
        blocks[blockIndex] = block with { Revision = checked(block.Revision + 1), Events = [.. events] };
        return draft with { Revision = checked(draft.Revision + 1), Blocks = blocks };
    }

    public static PlayoutRundownVersionDto DuplicateEvents(PlayoutRundownVersionDto draft, IReadOnlyCollection<string> eventIds,
        Func<string> idFactory)
    {
        RequireDraft(draft);
        ArgumentNullException.ThrowIfNull(eventIds);
        var next = draft;
        // Repeated ids are dropped, and each lookup runs against the draft built so far; ids not
        // found are skipped silently. Each copy lands directly after its source in the source's
        // block.
        foreach (var eventId in eventIds.Distinct(StringComparer.Ordinal))
        {
            var source = next.Blocks.SelectMany(block => block.Events).FirstOrDefault(candidate => candidate.Id == eventId);
            if (source is not null) next = InsertEvents(next, source.BlockId, source.Id, [source], idFactory);
        }
        // Every InsertEvents call bumped revisions on its own; AsSingleMutation collapses them so
        // the whole duplication counts as one edit.
        return next != draft ? AsSingleMutation(draft, next) : draft;
    }

    public static PlayoutRundownVersionDto MoveEventTo(PlayoutRundownVersionDto draft, string eventId, string targetBlockId,
        string? afterEventId, bool atStart = false)
    {
        RequireDraft(draft);
        // Moving an event after itself changes nothing and returns the same draft.
        if (eventId == afterEventId) return draft;
        var moving = draft.Blocks.SelectMany(block => block.Events).FirstOrDefault(item => item.Id == eventId)
            ?? throw new KeyNotFoundException($"Event '{eventId}' was not found.");
        if (Array.FindIndex(draft.Blocks, block => block.Id == targetBlockId) < 0)
            throw new KeyNotFoundException($"Block '{targetBlockId}' was not found.");
        // The move is a delete followed by an insert whose idFactory returns the original id, so
        // the event keeps its identity and its old copy is out of the key order the insert
        // computes.
        var pruned = DeleteEvents(draft, [eventId]);
        var inserted = InsertEvents(pruned, targetBlockId, afterEventId, [moving], () => eventId, atStart);
        // InsertEvents cleared ExternalId and reset Revision to 0, so the original external id is
        // put back here and the revision is set to the original plus one below.
        inserted = RestoreExternalId(inserted, eventId, moving.ExternalId);
        // DeleteEvents dropped the secondary layers parented to this event; restoring the original
        // list keeps them attached because the id is unchanged.
        var restored = inserted with
        {
            SecondaryEvents = draft.SecondaryEvents,
            Blocks = [.. inserted.Blocks.Select(block => block with
            {
                Events = [.. block.Events.Select(item => item.Id == eventId ? item with { Revision = checked(moving.Revision + 1) } : item)]
            })]
        };
        // Delete and insert each bumped the draft and the blocks they touched, which is two bumps
        // for a move within one block; this collapses them to one.
        return AsSingleMutation(draft, restored);
    }

    /// <summary>
    /// Sets the draft Revision to the original plus one, and sets each block whose Revision differs
    /// from the original block with the same id to that original plus one: a block at 4 raised to 6
    /// by two inserts ends at 5. Each result block must exist once in original, or Single throws.
    /// </summary>
    private static PlayoutRundownVersionDto AsSingleMutation(PlayoutRundownVersionDto original, PlayoutRundownVersionDto result) =>
        result with
        {
            Revision = checked(original.Revision + 1),
            Blocks = [.. result.Blocks.Select(block => block with
            {
                Revision = block.Revision == original.Blocks.Single(item => item.Id == block.Id).Revision
                    ? block.Revision : checked(original.Blocks.Single(item => item.Id == block.Id).Revision + 1)
            })]
        };

    /// <summary>
    /// Writes externalId onto the first event with eventId and stops searching; a null externalId
    /// returns the draft untouched. No revision changes here.
    /// </summary>
    private static PlayoutRundownVersionDto RestoreExternalId(PlayoutRundownVersionDto draft, string eventId, string? externalId)
    {
        if (externalId is null) return draft;
        var blocks = draft.Blocks.ToArray();
        for (var blockIndex = 0; blockIndex < blocks.Length; blockIndex++)
        {
            var eventIndex = Array.FindIndex(blocks[blockIndex].Events, item => item.Id == eventId);
            if (eventIndex < 0) continue;
            var events = blocks[blockIndex].Events.ToArray();
            events[eventIndex] = events[eventIndex] with { ExternalId = externalId };
            blocks[blockIndex] = blocks[blockIndex] with { Events = events };
            break;
        }
        return draft with { Blocks = blocks };
    }

    /// <summary>
    /// Removes each listed event from whatever block holds it, raising only the Revision of blocks
    /// that lost an event.
    /// </summary>
    public static PlayoutRundownVersionDto DeleteEvents(PlayoutRundownVersionDto draft, IReadOnlyCollection<string> eventIds)
    {
        RequireDraft(draft);
        ArgumentNullException.ThrowIfNull(eventIds);
        if (eventIds.Count == 0) return draft;
        var removing = new HashSet<string>(eventIds, StringComparer.Ordinal);
        var blocks = draft.Blocks.ToArray();
        var changed = false;
        for (var blockIndex = 0; blockIndex < blocks.Length; blockIndex++)
        {
            var events = blocks[blockIndex].Events.Where(item => !removing.Contains(item.Id)).ToArray();
            if (events.Length == blocks[blockIndex].Events.Length) continue;
            blocks[blockIndex] = blocks[blockIndex] with { Revision = checked(blocks[blockIndex].Revision + 1), Events = events };
            changed = true;
        }
        // When no listed id matched, the same draft is returned with no revision bump.
        if (!changed) return draft;
        return draft with { Revision = checked(draft.Revision + 1), Blocks = blocks, SecondaryEvents = WithoutEventLayers(draft, removing) };
    }

    /// <summary>
    /// A null SecondaryEvents stays null; layers without a ParentEventId are kept.
    /// </summary>
    private static PlayoutSecondaryEventDto[]? WithoutEventLayers(PlayoutRundownVersionDto draft, IReadOnlySet<string> eventIds) =>
        draft.SecondaryEvents?.Where(layer => layer.ParentEventId is null || !eventIds.Contains(layer.ParentEventId)).ToArray();

    /// <summary>
    /// Swaps the block's OrderKey with its neighbour's in key order, raising the Revision of both
    /// blocks and the draft; at either end the same draft is returned.
    /// </summary>
    public static PlayoutRundownVersionDto MoveBlock(PlayoutRundownVersionDto draft, string blockId, bool earlier) =>
        Move(draft, draft.Blocks, blockId, earlier, item => item.Id, item => item.OrderKey, (item, order) => item with { OrderKey = order, Revision = checked(item.Revision + 1) },
            blocks => draft with { Revision = checked(draft.Revision + 1), Blocks = blocks });

    public static PlayoutRundownVersionDto MoveEvent(PlayoutRundownVersionDto draft, string blockId, string eventId, bool earlier)
    {
        RequireDraft(draft);
        var blockIndex = Array.FindIndex(draft.Blocks, block => block.Id == blockId);
        if (blockIndex < 0) throw new KeyNotFoundException($"Block '{blockId}' was not found.");
        var block = draft.Blocks[blockIndex];
        var events = MoveItems(block.Events, eventId, earlier, item => item.Id, item => item.OrderKey, (item, order) => item with { OrderKey = order, Revision = checked(item.Revision + 1) });
        // MoveItems returns its input array when the event is already first or last, so reference
        // equality detects that nothing moved.
        if (events == block.Events) return draft;
        var blocks = draft.Blocks.ToArray();
        blocks[blockIndex] = block with { Revision = checked(block.Revision + 1), Events = events };
        return draft with { Revision = checked(draft.Revision + 1), Blocks = blocks };
    }

    private static PlayoutRundownVersionDto Move<T>(PlayoutRundownVersionDto draft, T[] source, string id, bool earlier,
        Func<T, string> idSelector, Func<T, string> orderSelector, Func<T, string, T> withOrder, Func<T[], PlayoutRundownVersionDto> update)
    {
        RequireDraft(draft);
        var moved = MoveItems(source, id, earlier, idSelector, orderSelector, withOrder);
        return moved == source ? draft : update(moved);
    }

    /// <summary>
    /// Sorting only decides who the neighbour is: the result keeps the source array order and swaps
    /// the two keys, so with A at 0/1 and B at 1/1, moving B earlier gives B 0/1 and A 1/1. Both
    /// swapped items pass through withOrder, which raises their Revision.
    /// </summary>
    private static T[] MoveItems<T>(T[] source, string id, bool earlier, Func<T, string> idSelector, Func<T, string> orderSelector,
        Func<T, string, T> withOrder)
    {
        var ordered = source.OrderBy(orderSelector, OrderKeyComparer.Instance).ToArray();
        var position = Array.FindIndex(ordered, item => idSelector(item) == id);
        if (position < 0) throw new KeyNotFoundException($"Schedule item '{id}' was not found.");
        var neighbor = position + (earlier ? -1 : 1);
        // With no neighbour the source instance itself is returned, which callers test by
        // reference.
        if (neighbor < 0 || neighbor >= ordered.Length) return source;
        var itemOrder = orderSelector(ordered[position]);
        var neighborOrder = orderSelector(ordered[neighbor]);
        var result = source.ToArray();
        var itemIndex = Array.FindIndex(result, item => idSelector(item) == id);
        var neighborIndex = Array.FindIndex(result, item => idSelector(item) == idSelector(ordered[neighbor]));
        result[itemIndex] = withOrder(result[itemIndex], neighborOrder);
        result[neighborIndex] = withOrder(result[neighborIndex], itemOrder);
        return result;
    }

    /// <summary>
    /// Returns the largest key plus one whole unit over its denominator: a maximum of 3/2 gives
    /// 5/2, and no keys gives 0/1. A malformed key throws FormatException.
    /// </summary>
    private static string NextOrderKey(IEnumerable<string> keys)
    {
        var parsed = keys.Select(Fraction.Parse).ToArray();
        if (parsed.Length == 0) return "0/1";
        var max = parsed.MaxBy(item => item, FractionComparer.Instance)!;
        return new Fraction(max.Numerator + max.Denominator, max.Denominator).ToString();
    }

    /// <summary>
    /// Returns the mediant, which lies strictly between two fractions with positive denominators
    /// when left is smaller: 1/2 and 1/1 give 2/3. Denominators grow with each nested insert, and
    /// BigInteger keeps them from overflowing.
    /// </summary>
    private static string BetweenOrderKeys(string left, string right)
    {
        var l = Fraction.Parse(left);
        var r = Fraction.Parse(right);
        return new Fraction(l.Numerator + r.Numerator, l.Denominator + r.Denominator).ToString();
    }

    /// <summary>
    /// Every edit requires a non-null draft whose State equals "Draft" exactly, case included.
    /// </summary>
    private static void RequireDraft(PlayoutRundownVersionDto draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (draft.State != "Draft") throw new InvalidOperationException("Only a draft schedule can be edited.");
    }

    // OrderKey "{numerator}/{denominator}" preserves drag ordering without renumbering every row.
    private readonly record struct Fraction(BigInteger Numerator, BigInteger Denominator)
    {
        /// <summary>
        /// Accepts exactly one slash with an integer on each side, trimmed and optionally signed; a
        /// denominator of zero or less throws, so cross-multiplied comparison keeps its direction.
        /// Fractions are not reduced, so 2/4 stays 2/4.
        /// </summary>
        public static Fraction Parse(string value)
        {
            var parts = value.Split('/', StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || !BigInteger.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ||
                !BigInteger.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) || d <= 0)
                throw new FormatException($"Invalid schedule order key '{value}'.");
            return new Fraction(n, d);
        }

        /// <summary>
        /// Invariant-culture digits keep the string round-tripping through Parse whatever the
        /// current culture.
        /// </summary>
        public override string ToString() => Numerator.ToString(CultureInfo.InvariantCulture) + "/" + Denominator.ToString(CultureInfo.InvariantCulture);
    }

    private sealed class FractionComparer : IComparer<Fraction>
    {
        public static readonly FractionComparer Instance = new();
        /// <summary>
        /// Compares a/b with c/d as a*d against c*b, which holds because Parse guarantees positive
        /// denominators: 1/2 against 2/3 compares 3 with 4.
        /// </summary>
        public int Compare(Fraction left, Fraction right) => (left.Numerator * right.Denominator).CompareTo(right.Numerator * left.Denominator);
    }

    private sealed class OrderKeyComparer : IComparer<string>
    {
        public static readonly OrderKeyComparer Instance = new();
        /// <summary>
        /// A null key is mapped to a string Parse rejects, so it throws FormatException instead of
        /// sorting anywhere.
        /// </summary>
        public int Compare(string? left, string? right) => FractionComparer.Instance.Compare(Fraction.Parse(left ?? "invalid"), Fraction.Parse(right ?? "invalid"));
    }
}
