namespace LantaNix.Playout.Domain.Schedule;

/// <summary>The standard clock layer, written as real time at the point of broadcast.</summary>
public sealed record ClockLayerData(
    string Format = "HH:mm:ss",
    SecondaryAnchor Anchor = SecondaryAnchor.TopLeft,
    int MarginX = 48,
    int MarginY = 48,
    int FontSizePercent = 5,
    string ForegroundColour = "#FFFFFF",
    string BackgroundColour = "#80000000",
    string? TimeZoneId = null,
    string? FontFamily = null) : SecondaryEventData
{
    /// <summary>
    /// The kind is fixed by the record type, so a clock layer can never report itself as another
    /// kind.
    /// </summary>
    public override SecondaryEventKind Kind => SecondaryEventKind.Clock;
}
