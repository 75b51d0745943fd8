/*
 * Describes a fixed demo broadcast: clip specs with colours, tone and length, logo specs, and day
 * blocks that refer to clips by slug. A static catalog exposes these lists, slug constants that
 * name particular entries, a lookup from slug to clip, totals over the lists, and a conversion
 * from an offset inside the broadcast day to a calendar date and wall-clock time. Block ClipSlugs,
 * SlateClipSlug and FillerClipSlug are resolved against Clips through Clip, which throws on any
 * slug not found there.
 */
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Demo;

/// <summary>
/// Клип демонстрационного эфира: однотонный кадр с фоновым и акцентным цветом, тоном и длительностью,
/// с осмысленным названием и категорией.
/// </summary>
public sealed record DemoClipSpec(
    string Slug,
    string Title,
    string Category,
    int Seconds,
    string Background,
    string Accent,
    int ToneHz,
    MediaAgeRating AgeRating);

/// <summary>
/// Plate holds a colour in the same 0x-prefixed form as the clip colours, or null as for
/// logo-clear.
/// </summary>
public sealed record DemoLogoSpec(string Slug, string Title, string? Plate);

/// <summary>
/// ClipSlugs lists clips from Clips by Slug in play order, and a slug may appear in several blocks.
/// StartsAfter is optional, and only the news and evening blocks in Day set it.
/// </summary>
public sealed record DemoBlockSpec(
    string Slug,
    string Name,
    string Category,
    TimeSpan? StartsAfter,
    IReadOnlyList<string> ClipSlugs);

/// <summary>Каталог демо-пакета: клипы, логотипы, блоки дня и строки бегущей строки.</summary>
public static class DemoContentCatalog
{
    /// <summary>Клипы, логотипы и блоки демо-пакета создаются с этим префиксом имени.</summary>
    public const string Prefix = "demo";

    /// <summary>Заставка канала.</summary>
    public const string SlateClipSlug = "ident";

    /// <summary>Клип дозаливки.</summary>
    public const string FillerClipSlug = "music-clip";

    /// <summary>Блок демо-сетки, на который ставится тестовый триггер.</summary>
    public const string ArmedBlockSlug = "advertising";

    /// <summary>Блок дневного эфира.</summary>
    public const string LiveBlockSlug = "daytime";

    /// <summary>Название тестового триггера демо-пакета.</summary>
    public const string ArmedTriggerName = "demo";

    /// <summary>Клип по слагу; неизвестный слаг — ошибка, которая лучше всего укажет на опечатку в каталоге.</summary>
    public static DemoClipSpec Clip(string slug) =>
        Clips.FirstOrDefault(clip => clip.Slug == slug)
        ?? throw new KeyNotFoundException($"There is no demo clip '{slug}'.");

    /// <summary>
    /// Each clip is counted once, however many blocks reuse it. For the shown list this is 665
    /// seconds.
    /// </summary>
    public static int TotalClipSeconds => Clips.Sum(clip => clip.Seconds);

    /// <summary>
    /// With 15 clips and 3 logos, this gives 18.
    /// </summary>
    public static int MediaCount => Clips.Count + Logos.Count;

    /// <summary>
    /// Смещение внутреннего времени демо-сетки в дату и часы эфира. Внутреннее время идёт от полуночи, а
    /// сутки канала — от <paramref name="broadcastDayStart"/>: за его пределами начало дня — уже завтрашнего.
    /// </summary>
    public static (DateOnly Date, TimeOnly Time) StartOf(
        TimeSpan offsetIntoDay, TimeOnly broadcastDayStart, DateOnly broadcastDate)
    {
        // The offset must lie in [0, 24h); 24:00 itself is rejected.
        if (offsetIntoDay < TimeSpan.Zero || offsetIntoDay >= TimeSpan.FromDays(1))
        {
            throw new ArgumentOutOfRangeException(nameof(offsetIntoDay));
        }

        // For example, with a day start of 06:00, an offset of 03:00 gives 09:00 on broadcastDate,
        // while an offset of 20:00 gives 26:00, which wraps to 02:00 on the following date.
        var wallClock = broadcastDayStart.ToTimeSpan() + offsetIntoDay;
        var pastMidnight = wallClock >= TimeSpan.FromDays(1);
        if (pastMidnight)
        {
            // One subtraction is enough because both parts are under a day, so their sum stays
            // below 48 hours.
            wallClock -= TimeSpan.FromDays(1);
        }

        return (pastMidnight ? broadcastDate.AddDays(1) : broadcastDate, TimeOnly.FromTimeSpan(wallClock));
    }

    /// <summary>
    /// Clip returns the first entry with a matching slug, so slugs here must stay unique. The
    /// "ident" and "music-clip" entries are the ones named by SlateClipSlug and FillerClipSlug.
    /// </summary>
    public static IReadOnlyList<DemoClipSpec> Clips { get; } =
    [
        new("news-bulletin", "Новости. Выпуск дня", "Новости", 45, "0x14263B", "0xE4572E", 262, MediaAgeRating.Twelve),
        new("news-short", "Новости. Короткий выпуск", "Новости", 20, "0x14263B", "0xE4572E", 294, MediaAgeRating.Twelve),
        new("weather", "Погода на завтра", "Погода", 25, "0x1D5B79", "0xF7C325", 330, MediaAgeRating.Zero),
        new("spot-tea", "Ролик. Чайная марка", "Реклама", 15, "0x5B2333", "0xF2A65A", 349, MediaAgeRating.Zero),
        new("spot-bank", "Ролик. Городской банк", "Реклама", 30, "0x2F3E46", "0x8CD790", 392, MediaAgeRating.Zero),
        new("sport-highlight", "Спорт. Обзор тура", "Спорт", 60, "0x123C2B", "0xF2E863", 440, MediaAgeRating.Six),
        new("film-trailer", "Трейлер. Ночной рейс", "Анонс", 40, "0x2B1B3D", "0xC77DFF", 494, MediaAgeRating.Sixteen),
        new("music-clip", "Клип. Летняя песня", "Музыка", 50, "0x3D2C2E", "0xFFB4A2", 523, MediaAgeRating.Twelve),
        new("ident", "Заставка канала", "Заставка", 10, "0x101820", "0x4FB0C6", 587, MediaAgeRating.Zero),
        new("promo-evening", "Анонс вечернего эфира", "Анонс", 20, "0x1B2A41", "0xEFA00B", 659, MediaAgeRating.Twelve),
        new("children-short", "Детский короткометражный", "Детское", 35, "0x244B5A", "0xFFD166", 698, MediaAgeRating.Zero),
        new("programme-morning", "Утренняя программа", "Программа", 75, "0x1F3A5F", "0xF5A623", 220, MediaAgeRating.Six),
        new("programme-talk", "Разговор в студии", "Программа", 90, "0x25313C", "0x9BC1BC", 247, MediaAgeRating.Twelve),
        new("series-episode", "Сериал. Серия 1", "Сериал", 80, "0x3A2618", "0xD9A05B", 784, MediaAgeRating.Sixteen),
        new("film-evening", "Фильм. Вечерний показ", "Фильм", 70, "0x1A1A2E", "0xE94560", 880, MediaAgeRating.Sixteen),
    ];

    /// <summary>
    /// Only logo-clear has no plate colour.
    /// </summary>
    public static IReadOnlyList<DemoLogoSpec> Logos { get; } =
    [
        new("logo-blue", "Логотип. Синяя плашка", "0x2E6DA4"),
        new("logo-dark", "Логотип. Тёмная плашка", "0x1B2430"),
        new("logo-clear", "Логотип. Без плашки", null),
    ];

    /// <summary>
    /// Every slug listed here exists in Clips, and ident appears in three blocks. The "advertising"
    /// and "daytime" entries are the blocks named by ArmedBlockSlug and LiveBlockSlug.
    /// </summary>
    public static IReadOnlyList<DemoBlockSpec> Day { get; } =
    [
        new("morning", "Утро", "Программа", null,
        [
            "ident", "programme-morning", "weather", "promo-evening",
        ]),
        new("news", "Новости", "Новости", TimeSpan.FromHours(3),
        [
            "news-bulletin", "weather", "ident",
        ]),
        new("daytime", "Дневной блок", "Программа", null,
        [
            "programme-talk", "children-short", "music-clip", "news-short",
        ]),
        new("advertising", "Реклама", "Реклама", null,
        [
            "spot-tea", "spot-bank",
        ]),
        new("evening", "Вечер", "Фильм", TimeSpan.FromHours(14),
        [
            "film-trailer", "film-evening", "series-episode", "sport-highlight", "ident",
        ]),
    ];

    /// <summary>
    /// These are the fixed strings for the demo crawl.
    /// </summary>
    public static IReadOnlyList<string> CrawlLines { get; } =
    [
        "Демонстрационный эфир LantaNix — материал сгенерирован автоматически",
        "Бегущая строка, часы и логотип настраиваются в разделе «Оформление»",
    ];
}
