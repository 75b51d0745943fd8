namespace LantaNix.Modules.BuiltIn.Relay;

/// <summary>
/// One destination the Relay module can fan a video interface out to.
/// </summary>
public sealed record RelayPlatform(string Label, string UrlTemplate, string Format);

/// <summary>
/// The fixed catalogue of relay destinations.
/// </summary>
public static class RelayPlatforms
{
    /// <summary>Marker present in a template until the author replaces it with a stream key.</summary>
    public const string KeyPlaceholder = "<KEY>";

    /// <summary>
    /// True only while the placeholder marker remains, matched case-insensitively; null counts as
    /// finished, so an empty URL is not flagged here.
    /// </summary>
    public static bool IsUnfinished(string? url)
    {
        return url != null && url.Contains(KeyPlaceholder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every template ends with the key placeholder, so each entry reads as unfinished until a
    /// stream key replaces it.
    /// </summary>
    public static IReadOnlyList<RelayPlatform> All { get; } =
    [
        new("YouTube",
            "rtmp://a.rtmp.youtube.com/live2/<KEY>",
            "flv"),
        new("Facebook",
            "rtmps://live-api-s.facebook.com:443/rtmp/<KEY>",
            "flv"),
        new("Telegram",
            "rtmps://dc4-1.rtmp.t.me/s/<KEY>",
            "flv"),
        new("Twitch",
            "rtmp://live.twitch.tv/app/<KEY>",
            "flv"),
        new("VK Video",
            "rtmp://vsu.mycdn.me/input/<KEY>",
            "flv"),
    ];
}
