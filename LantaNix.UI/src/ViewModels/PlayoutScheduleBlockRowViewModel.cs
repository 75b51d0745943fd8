/*
 * Exposes a schedule block as a lane row whose display properties forward to the wrapped block
 * item. It also maps a category name to a stable palette color, returned as "#RRGGBB" text.
 */
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LantaNix.UI.ViewModels;

/// <summary>A block lane row.</summary>
public sealed record PlayoutScheduleBlockRowViewModel : PlayoutScheduleRowViewModel
{
    /// <summary>
    /// The row Id is taken from the block's source Id, so row identity follows the underlying
    /// block.
    /// </summary>
    public PlayoutScheduleBlockRowViewModel(PlayoutScheduleBlockItemViewModel block)
        : base(block.Source.Id)
        => Block=block;

    public PlayoutScheduleBlockItemViewModel Block { get; init; }

    public string Name => Block.Name;

    public string Category => Block.Category;

    public string StartText => Block.StartText;

    public string DurationText => Block.DurationText;

    public bool WaitsForMark => Block.WaitsForMark;

    public string TriggerText => Block.TriggerText;

    /// <summary>
    /// Fills a localized pattern with the event count using the current culture, falling back to
    /// "{0} items".
    /// </summary>
    public string EventCountText => string.Format(
        CultureInfo.CurrentCulture,
        Localization.Get("playoutScheduleItemCount", "{0} items"),
        Block.Events.Count);

    public string CategoryColorHex => PlayoutScheduleCategoryColors.HexFor(Block.Category);
}

public static class PlayoutScheduleCategoryColors
{
    public const string DefaultHex = "#558FB4";

    public static string HexFor(string category)
    {
        // Null or blank categories skip hashing and get the fixed default color.
        if(string.IsNullOrWhiteSpace(category))
            return DefaultHex;

        IReadOnlyList<Color> palette = LantaNix.UI.Controls.PlayoutGroupPalette.NamedColors;
        // Each character of the trimmed, upper-cased name is xored into the hash and then
        // multiplied with wraparound, so "news " and "News" always pick the same color.
        uint hash = 2166136261u;
        string normalized = category.Trim().ToUpperInvariant();
        foreach(var character in normalized)
            hash=unchecked((hash^character)*16777619u);

        // The hash modulo the palette size picks the entry, and the alpha channel is left out of
        // the text.
        Color color = palette[(int)(hash%(uint)palette.Count)];
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }
}
