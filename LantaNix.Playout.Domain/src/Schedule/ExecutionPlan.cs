/*
 * Builds an immutable, validated playout plan, so every instance that exists already meets the
 * rules checked here. Identifiers pass through Required, which trims them and limits them to 256
 * characters. Hash uses Required, lowercases the result and demands exactly 64 hex digits.
 * ValidateActions is run on the main action list and, separately, on each armed break's own action
 * list. Omitted graphics layers and armed breaks become empty arrays rather than null.
 */
namespace LantaNix.Playout.Domain.Schedule;

/// <summary>Validated timeline output of schedule compilation and the sole input accepted by LantaNix.Playout.</summary>
public sealed class ExecutionPlan
{
    public ExecutionPlan(
        string id,
        string channelId,
        string rundownVersionId,
        string rundownContentHash,
        DateOnly broadcastDate,
        BroadcastDayWindow broadcastDay,
        string channelFormatHash,
        int minimumProtocolVersion,
        IReadOnlyList<ExecutionPlanAction> actions,
        IReadOnlyList<ExecutionPlanDecision> decisions,
        IReadOnlyList<string> requiredOutputReservations,
        string integrityHash,
        IReadOnlyList<ExecutionPlanGraphicsLayer>? graphicsLayers = null,
        IReadOnlyList<ExecutionPlanArmedBreak>? armedBreaks = null)
    {
        Id = Required(id, nameof(id));
        ChannelId = Required(channelId, nameof(channelId));
        RundownVersionId = Required(rundownVersionId, nameof(rundownVersionId));
        RundownContentHash = Hash(rundownContentHash, nameof(rundownContentHash));
        BroadcastDate = broadcastDate;
        BroadcastDay = broadcastDay ?? throw new ArgumentNullException(nameof(broadcastDay));
        ChannelFormatHash = Hash(channelFormatHash, nameof(channelFormatHash));
        // Zero and negative protocol versions are rejected, so the smallest allowed value is 1.
        if (minimumProtocolVersion < 1) throw new ArgumentOutOfRangeException(nameof(minimumProtocolVersion));
        MinimumProtocolVersion = minimumProtocolVersion;
        Actions = actions ?? throw new ArgumentNullException(nameof(actions));
        Decisions = decisions ?? throw new ArgumentNullException(nameof(decisions));
        RequiredOutputReservations = requiredOutputReservations ?? throw new ArgumentNullException(nameof(requiredOutputReservations));
        IntegrityHash = Hash(integrityHash, nameof(integrityHash));
        GraphicsLayers = graphicsLayers ?? Array.Empty<ExecutionPlanGraphicsLayer>();
        ArmedBreaks = armedBreaks ?? Array.Empty<ExecutionPlanArmedBreak>();
        // Each list is checked on its own, so an armed break's actions are never compared against
        // the main timeline, and action ids only need to be unique within a single list.
        ValidateActions(Actions);
        foreach (var breakDefinition in ArmedBreaks) ValidateActions(breakDefinition.Actions);
    }

    public string Id { get; }
    public string ChannelId { get; }
    public string RundownVersionId { get; }
    public string RundownContentHash { get; }
    public DateOnly BroadcastDate { get; }
    public BroadcastDayWindow BroadcastDay { get; }
    public string ChannelFormatHash { get; }
    public int MinimumProtocolVersion { get; }
    public IReadOnlyList<ExecutionPlanGraphicsLayer> GraphicsLayers { get; }
    public IReadOnlyList<ExecutionPlanArmedBreak> ArmedBreaks { get; }
    public IReadOnlyList<ExecutionPlanAction> Actions { get; }
    public IReadOnlyList<ExecutionPlanDecision> Decisions { get; }
    public IReadOnlyList<string> RequiredOutputReservations { get; }
    public string IntegrityHash { get; }

    private static void ValidateActions(IReadOnlyList<ExecutionPlanAction> actions)
    {
        // Null until the first action has been seen, so the first action gets no overlap check.
        long? previousEnd = null;
        var actionIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var action in actions)
        {
            // Ids are compared ordinally, so "A1" and "a1" count as different ids.
            if (!actionIds.Add(action.Id)) throw new ArgumentException($"Duplicate execution action id '{action.Id}'.", nameof(actions));
            // The end is exclusive and must lie after the start, so an action with start 10 and
            // end 10 has zero length and is rejected.
            if (action.StartFrame < 0 || action.EndFrameExclusive <= action.StartFrame)
                throw new ArgumentException($"Execution action '{action.Id}' has an invalid frame interval.", nameof(actions));
            // When a playback end is set, it must fall in the range (start, end]. For example,
            // with start 100 and end 250, any value from 101 to 250 is accepted.
            if (action.PlaybackEndFrameExclusive is { } playbackEnd &&
                (playbackEnd <= action.StartFrame || playbackEnd > action.EndFrameExclusive))
                throw new ArgumentException($"Execution action '{action.Id}' has an invalid playback boundary.", nameof(actions));
            // Only the immediately preceding action is checked, so the list must be in ascending
            // start order. Gaps are allowed, and start equal to the previous end counts as
            // touching rather than overlapping.
            if (previousEnd is { } end && action.StartFrame < end)
                throw new ArgumentException($"Execution action '{action.Id}' overlaps the previous action.", nameof(actions));
            // Because every accepted start is at least the previous end, ends only increase, and
            // this value is always the largest end seen so far.
            previousEnd = action.EndFrameExclusive;
        }
    }

    private static string Required(string value, string parameter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameter);
        var trimmed = value.Trim();
        // The 256-character limit is checked after trimming, so surrounding whitespace does not
        // count toward it.
        if (trimmed.Length > 256) throw new ArgumentOutOfRangeException(parameter);
        return trimmed;
    }

    private static string Hash(string value, string parameter)
    {
        // Lowercasing lets hashes supplied in mixed case compare equal with ordinal comparison
        // later.
        var normalized = Required(value, parameter).ToLowerInvariant();
        if (normalized.Length != 64 || normalized.Any(character => !Uri.IsHexDigit(character)))
            throw new ArgumentException("A SHA-256 hexadecimal value is required.", parameter);
        return normalized;
    }
}
