using System.Globalization;

namespace LantaNix.Playout.Domain.Schedule;

/// <summary>
/// One rule's pool of items: either an explicit list of revisions, or a
/// category or tag to draw from.
/// </summary>
public sealed record ScheduleRuleSource(
    IReadOnlyList<string> RevisionIds,
    string? Category = null,
    string? Tag = null)
{
    /// <summary>
    /// An explicit list takes precedence in meaning, but a category or tag alone also makes the
    /// source usable.
    /// </summary>
    public bool IsExplicitList => RevisionIds.Count > 0;

    /// <summary>
    /// Whether the source names anything at all to draw from.
    /// </summary>
    public bool IsUsable => IsExplicitList
        || !string.IsNullOrWhiteSpace(Category)
        || !string.IsNullOrWhiteSpace(Tag);
}

/// <summary>
/// A recurring band of the day and what goes in it: which kind of block it
/// is, what it draws from, when it airs, how long to leave between items,
/// and where it last got to.
/// </summary>
public sealed class ScheduleRule
{
    /// <summary>
    /// The absolute ceiling on how many media items a single gap may carry.
    /// </summary>
    public const int ItemsPerGapCeiling = 12;

    public ScheduleRule(
        string id,
        string channelId,
        string name,
        ScheduleRuleKind kind,
        ScheduleRuleSource source,
        bool enabled = true,
        IReadOnlyList<DayOfWeek>? weekdays = null,
        TimeOnly? startTime = null,
        bool startTimeIsPromise = true,
        int cursor = 0,
        bool restartAtEnd = true,
        long minimumGapFrames = 0,
        int maximumItemsPerGap = 4,
        int sortOrder = 0,
        long revision = 0)
    {
        // Ids and channel ids allow up to 128 characters, while names allow only 80.
        Id = Required(id, nameof(id));
        ChannelId = Required(channelId, nameof(channelId));
        Name = Required(name, nameof(name), 80);
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        ArgumentNullException.ThrowIfNull(source);
        if (!source.IsUsable)
        {
            throw new ArgumentException("A rule needs something to draw items from.", nameof(source));
        }
        // Only Slot rules require weekdays and a start time; other kinds may omit both, and
        // AppliesTo then ignores the weekday.
        if (kind is ScheduleRuleKind.Slot)
        {
            if (weekdays is not { Count: > 0 })
            {
                throw new ArgumentException("A slot rule needs at least one weekday.", nameof(weekdays));
            }
            if (startTime is null)
            {
                throw new ArgumentException("A slot rule needs a start time.", nameof(startTime));
            }
        }
        if (cursor < 0) throw new ArgumentOutOfRangeException(nameof(cursor));
        if (minimumGapFrames < 0) throw new ArgumentOutOfRangeException(nameof(minimumGapFrames));
        // The allowed range is 1 to 12, from a minimum of one item up to ItemsPerGapCeiling.
        if (maximumItemsPerGap is < 1 or > ItemsPerGapCeiling)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumItemsPerGap));
        }
        if (revision < 0) throw new ArgumentOutOfRangeException(nameof(revision));

        Kind = kind;
        Source = source;
        Enabled = enabled;
        // Duplicate weekdays are dropped and the rest sorted with Sunday first, so rules with the
        // same days in any input order store equal lists.
        Weekdays = weekdays?.Distinct().OrderBy(day => (int)day).ToArray() ?? [];
        StartTime = startTime;
        StartTimeIsPromise = startTimeIsPromise;
        Cursor = cursor;
        RestartAtEnd = restartAtEnd;
        MinimumGapFrames = minimumGapFrames;
        MaximumItemsPerGap = maximumItemsPerGap;
        SortOrder = sortOrder;
        Revision = revision;
    }

    public string Id { get; }
    public string ChannelId { get; }
    public string Name { get; }
    public ScheduleRuleKind Kind { get; }
    public ScheduleRuleSource Source { get; }
    public bool Enabled { get; }
    public IReadOnlyList<DayOfWeek> Weekdays { get; }
    public TimeOnly? StartTime { get; }

    /// <summary>
    /// Whether StartTime is a promise rather than a deadline.
    /// </summary>
    public bool StartTimeIsPromise { get; }
    public int Cursor { get; }
    public bool RestartAtEnd { get; }
    public long MinimumGapFrames { get; }
    public int MaximumItemsPerGap { get; }
    public int SortOrder { get; }
    public long Revision { get; }

    /// <summary>
    /// Every field is validated again, so a negative cursor throws here just as it would in the
    /// constructor. The caller supplies the new revision; it is not incremented automatically.
    /// </summary>
    public ScheduleRule WithCursor(int cursor, long revision) => new(
        Id, ChannelId, Name, Kind, Source, Enabled, Weekdays,
        StartTime, StartTimeIsPromise, cursor, RestartAtEnd, MinimumGapFrames,
        MaximumItemsPerGap, SortOrder, revision);

    /// <summary>
    /// Whether this rule concerns the given date at all, before any
    /// time-of-day question arises.
    /// </summary>
    public bool AppliesTo(DateOnly date) =>
        Enabled && (Kind is not ScheduleRuleKind.Slot || Weekdays.Contains(date.DayOfWeek));

    private static string Required(string value, string parameter, int maximumLength = 128)
    {
        // Null or whitespace throws ArgumentException (ArgumentNullException for null), not
        // null-to-optional as in PlayoutBlock.
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameter);
        var trimmed = value.Trim();
        if (trimmed.Length > maximumLength)
        {
            throw new ArgumentOutOfRangeException(parameter);
        }
        return trimmed;
    }

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Kind} rule '{Name}' ({Id})");
}

/// <summary>
/// One media item a rule's pool can draw from.
/// </summary>
public sealed record ScheduleRuleMediaItem(
    string RevisionId,
    string Title,
    long DurationFrames,
    string? Category = null,
    IReadOnlyList<string>? Tags = null);
