/*
 * Builds the paths of an HLS playlist and its numbered transport-stream segments inside one output
 * folder, with segment names carrying a printf-style five-digit counter such as segment-00042.ts.
 */
namespace LantaNix.Playout.Domain.Outputs;

public static class HlsSegments
{
    public const int SegmentSeconds = 6;
    public const int MinimumPlaylistSegments = 3;
    public const int MaximumPlaylistSegments = 60;
    public const int DefaultPlaylistSegments = 10;
    public const string PlaylistFileName = "index.m3u8";
    public const string SegmentPattern = "segment-%05d.ts";
    public const string SegmentSearchPattern = "segment-*.ts";

    public static string PlaylistPath(string folder) => Path.Combine(folder, PlaylistFileName);

    public static string SegmentPath(string folder, string? namespaceId = null)
    {
        if (namespaceId is null) return Path.Combine(folder, SegmentPattern);
        // A namespace must be 32 hex digits without hyphens, which gives names like
        // segment-<id>-00001.ts that SegmentSearchPattern still matches.
        if (!Guid.TryParseExact(namespaceId, "N", out _))
        {
            throw new ArgumentException(
                "An HLS segment namespace must be a 32-digit identifier.",
                nameof(namespaceId));
        }

        return Path.Combine(folder, $"segment-{namespaceId}-%05d.ts");
    }
}
