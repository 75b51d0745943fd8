namespace LantaNix.Playout.Domain.Schedule;

/// <summary>SubPanel 2.0 – renders static <see cref="Text"/> in the chosen corner/edge of the picture for the duration of the event. Pure overlay: no timeline duration of its own, picture never re-timed.</summary>
public sealed record TextLayerData(
    string Text,
    SecondaryAnchor Anchor = SecondaryAnchor.BottomLeft,
    int MarginX = 64,
    int MarginY = 64,
    int FontSizePercent = 5,
    string ForegroundColour = "#FFFFFF",
    string BackgroundColour = "#80000000",
    GraphicsFieldFeed? Feed = null,
    string? FontFamily = null) : SecondaryEventData
{
    /// <summary>
    /// The discriminator tells a caption apart from other secondary events; it is fixed by the
    /// type, not stored as data.
    /// </summary>
    public override SecondaryEventKind Kind => SecondaryEventKind.Text;
}
