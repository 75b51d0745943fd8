namespace LantaNix.Playout.Domain.Schedule;

using System;

/// <summary>Canonical day-schedule block categories.</summary>
public static class BlockCategories
{
    /// <summary>The canonical advertising category.</summary>
    public const string Advertising = "Реклама";

    /// <summary>
    /// Matching is by prefix, so "spot" also accepts "spotlight" and "ads" accepts any word
    /// starting with it.
    /// </summary>
    private static readonly string[] Prefixes =
        ["реклама", "рекламн", "advert", "ad break", "ads", "commercial", "spot"];
    /// <summary>True when the category starts with one of the known advertising prefixes.</summary>
    public static bool IsAdvertising(string? category)
    {
        // Null, empty or whitespace-only categories are never advertising.
        if (string.IsNullOrWhiteSpace(category)) return false;
        var value = category.Trim();
        foreach (var prefix in Prefixes)
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
