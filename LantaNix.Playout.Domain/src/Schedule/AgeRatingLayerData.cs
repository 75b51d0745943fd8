using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Schedule;

/// <summary>
/// Shows an age rating, automatically everywhere and overridably per event.
/// </summary>
/// <remarks>
/// <c>Override</c> replaces the rating the asset declares whenever it is stated.
/// </remarks>
public sealed record AgeRatingLayerData(
    SecondaryAnchor Anchor = SecondaryAnchor.TopRight,
    int MarginX = 48,
    int MarginY = 48,
    int HeightPercent = 6,
    string ForegroundColour = "#FFFFFF",
    string BackgroundColour = "#A0000000",
    int VisibleSeconds = 10,
    string? FontFamily = null,
    MediaAgeRating Override = MediaAgeRating.Unrated,
    MediaAgeRating Rating = MediaAgeRating.Unrated) : SecondaryEventData
{
    /// <summary>Configuration outside this range is clamped rather than refused.</summary>
    public const int MinimumHeightPercent = 4;

    /// <summary>Outside the window it governs, configuration is clamped rather than refused.</summary>
    public const int MinimumVisibleSeconds = 1;

    /// <summary>Outside the window it governs, configuration is clamped rather than refused.</summary>
    public const int MaximumVisibleSeconds = 120;

    /// <summary>
    /// The raw HeightPercent and VisibleSeconds stay as configured, and only the Effective
    /// properties are clamped.
    /// </summary>
    public override SecondaryEventKind Kind => SecondaryEventKind.AgeRating;

    /// <summary>
    /// The ceiling of 40 is fixed here rather than exposed as a constant, so a HeightPercent of 2
    /// renders at 4 and 60 at 40.
    /// </summary>
    public int EffectiveHeightPercent => Math.Clamp(HeightPercent, MinimumHeightPercent, 40);

    /// <summary>
    /// A VisibleSeconds of 0 shows the badge for 1 second, and 300 is held to 120.
    /// </summary>
    public int EffectiveVisibleSeconds => Math.Clamp(VisibleSeconds, MinimumVisibleSeconds, MaximumVisibleSeconds);

    /// <summary>What actually renders — the override wins when the author set one.</summary>
    public MediaAgeRating Effective => MediaAgeRatings.IsStated(Override) ? Override : Rating;
}
