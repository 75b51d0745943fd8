namespace LantaNix.Playout.Domain.Schedule;

/// <summary>The dynamic feed behind a ticker: fetched on a fixed cadence during playout so the scroll tracks live state without operator keystrokes. The bytes behind <see cref="Location"/> are fetched once per <see cref="EffectiveRefreshSeconds"/> during playout.</summary>
public sealed record CrawlTextSource(
    CrawlTextSourceKind Kind = CrawlTextSourceKind.Static,
    string? Location = null,
    int RefreshSeconds = 300,
    int HeadlineCount = 10,
    string Separator = "   •   ")
{
    /// <summary>Floor on the cadence: a feed must never be hammered at short intervals by a misconfigured event.</summary>
    public const int MinimumRefreshSeconds = 30;

    /// <summary>The interval the playout engines actually use, applying the floor.</summary>
    public int EffectiveRefreshSeconds => System.Math.Max(MinimumRefreshSeconds, RefreshSeconds);
}
