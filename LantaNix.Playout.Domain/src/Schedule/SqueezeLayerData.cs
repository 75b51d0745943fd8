namespace LantaNix.Playout.Domain.Schedule;

/// <summary>
/// Shrinks the parent event into a corner, so something can run beside what is being watched.
/// Sizes outside the supported range are clamped.
/// </summary>
public sealed record SqueezeLayerData(
    int SizePercent = 75,
    SecondaryAnchor Anchor = SecondaryAnchor.TopLeft,
    int MarginX = 0,
    int MarginY = 0,
    string BackgroundColour = "#101010",
    string? BackgroundImageRevisionId = null) : SecondaryEventData
{
    /// <summary>
    /// Raw SizePercent is kept as given, so read EffectiveSizePercent when rendering.
    /// </summary>
    public const int MinimumSizePercent = 25;

    public override SecondaryEventKind Kind => SecondaryEventKind.Squeeze;

    /// <summary>
    /// Values below 25 become 25 and values above 100 become 100, so a SizePercent of 10 renders at
    /// 25 and 150 renders at full size.
    /// </summary>
    public int EffectiveSizePercent => Math.Clamp(SizePercent, MinimumSizePercent, 100);
}
