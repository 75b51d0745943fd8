namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>Ein Eintrag der Sendeordnung.</summary>
public sealed record GraphicsProgrammeItem(
    long StartFrame,
    long EndFrameExclusive,
    string Title,
    DateTimeOffset StartsAt);

/// <summary>
/// Die Sendeordnung, auf die die Textfelder zugreifen. Sie kennt Uhrzeiten in Frames; zur
/// Wanduhr rechnet `GraphicsTextFields.Expand` am Rand, mit Zeitzone.
///</summary>
public sealed record GraphicsProgrammeSchedule(IReadOnlyList<GraphicsProgrammeItem> Items, string TimeZoneId = null)
{
    /// <summary>
    /// Shared instance used when no schedule is passed, so lookups find nothing and programme
    /// fields expand to empty text.
    /// </summary>
    public static readonly GraphicsProgrammeSchedule Empty = new(Array.Empty<GraphicsProgrammeItem>());

    /// <summary>Die Sendung, die bei `planFrame` gerade läuft.</summary>
    public GraphicsProgrammeItem At(long planFrame) => Items.FirstOrDefault(item => planFrame >= item.StartFrame && planFrame < item.EndFrameExclusive);

    /// <summary>Die nächste Sendung mit Titel danach — Anschluss zählt nur, was mit Inhalt belegt ist.</summary>
    public GraphicsProgrammeItem After(long planFrame) => Items.FirstOrDefault(item => item.StartFrame > planFrame && !string.IsNullOrWhiteSpace(item.Title));
}
