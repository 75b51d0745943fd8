using Avalonia.Controls;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// Maps the active playout text density onto the font size resources.
/// </summary>
public static class PlayoutDensityScale
{
    public const string ExtraSmallKey = "PlayoutFontXS";
    public const string SmallKey = "PlayoutFontS";
    public const string MediumKey = "PlayoutFontM";

    /// <summary>Pure size mapping for the three density steps (XS, S, M).</summary>
    public static (double ExtraSmall, double Small, double Medium) Sizes(PlayoutTextDensity density) => density switch
    {
        PlayoutTextDensity.Compact => (10, 11, 12),
        PlayoutTextDensity.Large => (13, 14, 16),
        _ => (11, 12, 13),
    };

    /// <summary>
    /// Overwrites the three font keys in place so bound resources update live.
    /// </summary>
    public static void Apply(IResourceDictionary resources, PlayoutTextDensity density)
    {
        ArgumentNullException.ThrowIfNull(resources);
        var (extraSmall, small, medium) = Sizes(density);
        resources[ExtraSmallKey] = extraSmall;
        resources[SmallKey] = small;
        resources[MediumKey] = medium;
    }

    /// <summary>Parses the stored density string. Case-insensitive; unknown values fall back to <c>Normal</c>.</summary>
    public static PlayoutTextDensity Parse(string? value)
        => Enum.TryParse<PlayoutTextDensity>(value, ignoreCase: true, out var density)
            ? density
            : PlayoutTextDensity.Normal;
}
