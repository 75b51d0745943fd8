/*
 * Lists the caption placeholder strings recognised for rendering, one of them drawn from a weather
 * feed.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>The caption placeholders the renderer resolves.</summary>
public static class PlayoutGraphicsFields
{
    /// <summary>
    /// This is the prefix shared by feed placeholders such as "{weather:temp}".
    /// </summary>
    public const string FeedPrefix = "{weather:";

    public static readonly IReadOnlyList<string> Known =
    [
        "{clock:HH:mm}",
        "{date}",
        "{now.title}",
        "{next.title}",
        "{next.start}",
        "{weather:temp}",
    ];
}
