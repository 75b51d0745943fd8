namespace LantaNix.Playout.Domain.Schedule;

/// <summary>SubPanel 2.0 – animates text horizontally across a thin horizontal band for the event's scheduled duration. Pure overlay: never affects the timeline, picture, or schedule duration arithmetic. With external <see cref="TextSource"/>, <see cref="Text"/> becomes the static fallback rendered only until the first successful fetch.</summary>
public sealed record CrawlLayerData(
    string Text,
    int SpeedPixelsPerSecond = 120,
    int HeightPercent = 8,
    int FontSizePercent = 4,
    string ForegroundColour = "#FFFFFF",
    string BackgroundColour = "#B0000000",
    bool AtBottom = true,
    int Repeats = 0,
    CrawlTextSource? TextSource = null,
    GraphicsFieldFeed? Feed = null,
    string? FontFamily = null) : SecondaryEventData
{
    /// <summary>
    /// Fixed discriminator for the ticker layer, set by the type rather than stored with the
    /// record.
    /// </summary>
    public override SecondaryEventKind Kind => SecondaryEventKind.Crawl;

    /// <summary>True when the message is fetched from an external feed rather than static.</summary>
    public bool HasExternalSource => TextSource is { Kind: not CrawlTextSourceKind.Static };
}
