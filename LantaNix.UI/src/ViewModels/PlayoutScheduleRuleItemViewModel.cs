/*
 * Converts schedule rules between the host's wire DTO and an immutable UI record, and derives the
 * row's summary, state label and tone for display. Start times travel as "HH:mm:ss" strings in the
 * DTO and as a nullable TimeSpan in the record. ToDto raises the revision by one. Two small
 * records carry preview rows and trim requests.
 */
using System.Globalization;
using LantaNix.Playout.Contracts.Host;
namespace LantaNix.UI.ViewModels;
public sealed record PlayoutScheduleRuleItemViewModel(
    string Id,
    string Name,
    string Kind,
    bool Enabled,
    string[] RevisionIds,
    string? Category,
    string? Tag,
    int[] Weekdays,
    TimeSpan? StartTime,
    bool StartTimeIsPromise,
    int Cursor,
    bool RestartAtEnd,
    long MinimumGapFrames,
    int MaximumItemsPerGap,
    int SortOrder,
    long Revision)
{
    /// <summary>
    /// A blank start time becomes null; any other text must match "HH:mm:ss" exactly or ParseExact
    /// throws, so "07:30:00" gives 07:30 but "7:30" fails.
    /// </summary>
    public static PlayoutScheduleRuleItemViewModel FromDto(PlayoutScheduleRuleDto rule) => new(
        rule.Id,
        rule.Name,
        rule.Kind,
        rule.Enabled,
        rule.RevisionIds,
        rule.Category,
        rule.Tag,
        rule.Weekdays,
        string.IsNullOrWhiteSpace(rule.StartTime)
            ? null
            : TimeOnly.ParseExact(rule.StartTime, "HH:mm:ss", CultureInfo.InvariantCulture).ToTimeSpan(),
        rule.StartTimeIsPromise,
        rule.Cursor,
        rule.RestartAtEnd,
        rule.MinimumGapFrames,
        rule.MaximumItemsPerGap,
        rule.SortOrder,
        rule.Revision);

    /// <summary>
    /// The record holds no channel, so the caller supplies it. The revision goes out one higher,
    /// e.g. 4 becomes 5. TimeOnly.FromTimeSpan throws for negative times or times of 24 hours or
    /// more.
    /// </summary>
    public PlayoutScheduleRuleDto ToDto(string channelId) => new(
        Id,
        channelId,
        Name,
        Kind,
        Enabled,
        RevisionIds,
        Category,
        Tag,
        Weekdays,
        StartTime is null
            ? null
            : TimeOnly.FromTimeSpan(StartTime.Value)
                .ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        StartTimeIsPromise,
        Cursor,
        RestartAtEnd,
        MinimumGapFrames,
        MaximumItemsPerGap,
        SortOrder,
        Revision + 1);

    public bool CanMoveEarlier { get; init; } = true;
    public bool CanMoveLater { get; init; } = true;

    /// <summary>
    /// Any kind other than "Slot" gets the gap summary. The zero-based cursor is shown one-based,
    /// so Cursor 0 reads "next item 1". Gap rules name Category, else Tag, else a dash.
    /// </summary>
    public string SummaryText => Kind == "Slot"
        ? string.Format(
            CultureInfo.CurrentCulture,
            Localization.Get("playoutRuleSummarySlot", "{0} at {1} · next item {2}"),
            WeekdaysText,
            StartTime is null ? "—" : StartTime.Value.ToString("hh\\:mm", CultureInfo.CurrentCulture),
            Cursor + 1)
        : string.Format(
            CultureInfo.CurrentCulture,
            Localization.Get("playoutRuleSummaryFill", "Gaps from “{0}”"),
            Category ?? Tag ?? "—");

    public string StateText => Enabled
        ? Localization.Get("playoutRuleEnabled", "On")
        : Localization.Get("playoutRuleDisabled", "Off");

    public string StateTone => Enabled ? "Info" : "Muted";

    private string WeekdaysText
    {
        get
        {
            if (Weekdays.Length == 0) return "—";
            // Weekdays index this Sunday-first array of seven names, so values outside 0–6 throw.
            // Days are sorted first, so [3, 1] reads "Mon, Wed" in English, and duplicates are
            // listed twice.
            var names = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
            return string.Join(
                ", ",
                Weekdays.Order().Select(day => names[day]));
        }
    }
}

public sealed record PlayoutScheduleRulePreviewItemViewModel(
    string StartText,
    string Title,
    string DurationText,
    string StatusText,
    string StatusTone);

public sealed record ScheduleTrimRequestModel(string EventId, bool FromStart, double DeltaFraction);
