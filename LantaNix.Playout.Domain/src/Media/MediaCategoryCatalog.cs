/*
 * Cleans free-text category names and builds ordered, de-duplicated lists from them. Normalise
 * collapses whitespace and rejects empty or over-long names, Merge runs each name from every
 * source through it, and Sorted orders Merge's result culture-aware. The file also declares the
 * record shape for a media storage location.
 */
using System.Collections.ObjectModel;

namespace LantaNix.Playout.Domain.Media;

public static class MediaCategoryCatalog
{
    public const int MaximumLength = 80;
    public const int MaximumRemembered = 200;

    public static string? Normalise(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Splitting with a null separator array breaks on any whitespace, so "  News \t  Sport "
        // becomes "News Sport"; a result longer than 80 characters gives null.
        var normalised = string.Join(
            ' ',
            value.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return normalised.Length > MaximumLength || normalised.Length == 0
            ? null
            : normalised;
    }

    public static IReadOnlyList<string> Merge(
        params IEnumerable<string>?[] sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // The first spelling seen wins, so "news" after "News" is dropped; sources keep their
        // given order, and null sources are skipped.
        var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var merged = new List<string>();
        foreach (var source in sources)
        {
            if (source is null)
            {
                continue;
            }
            foreach (var name in source)
            {
                var normalised = Normalise(name);
                if (normalised is not null && seen.Add(normalised))
                {
                    merged.Add(normalised);
                }
            }
        }
        return merged;
    }

    public static IReadOnlyList<string> Sorted(
        IEnumerable<string> categories)
    {
        var sorted = new List<string>();
        sorted.AddRange(Merge(categories)
            .OrderBy(name => name, StringComparer.CurrentCulture));
        return new ReadOnlyCollection<string>(sorted);
    }
}

public sealed record MediaStorageRecord(
    string Id,
    MediaStorageKind Kind,
    string CanonicalRoot,
    bool Enabled,
    long Revision);
