/*
 * Holds a fixed table of video formats with lookups by id or by exact geometry and rate. Lookups
 * return null, throw, or yield a custom name when nothing matches.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>The fixed video formats the encoder may be scheduled for.</summary>
public static class PlayoutFormatPresets
{
    public static IReadOnlyList<Preset> All { get; } =
    [
        new("1080p25", 1920, 1080, 25, 1, false),
        new("1080p50", 1920, 1080, 50, 1, false),
        new("1080i25", 1920, 1080, 25, 1, true),
        new("720p50", 1280, 720, 50, 1, false),
        new("1080p29.97", 1920, 1080, 30000, 1001, false),
        new("1080p59.94", 1920, 1080, 60000, 1001, false),
        new("720p59.94", 1280, 720, 60000, 1001, false),
        new("2160p25", 3840, 2160, 25, 1, false),
        new("2160p50", 3840, 2160, 50, 1, false),
    ];

    /// <summary>
    /// Matching is ordinal and case-sensitive, and a null id returns null.
    /// </summary>
    public static Preset? Find(string? id) => id is null ? null : All.FirstOrDefault(preset => string.Equals(preset.Id, id, StringComparison.Ordinal));

    public static Preset Require(string id) => Find(id) ?? throw new ArgumentException($"Unsupported format preset '{id}'.", nameof(id));

    public static string NameOf(int width, int height, long frameRateNumerator, long frameRateDenominator, bool interlaced)
    {
        Preset? preset = All.FirstOrDefault(item =>
            item.Width == width && item.Height == height && item.FrameRateNumerator == frameRateNumerator
            && item.FrameRateDenominator == frameRateDenominator && item.Interlaced == interlaced);
        // Unmatched parameters produce a descriptive name, e.g. 1280, 720, 25, 1, progressive
        // gives "custom:1280x720:25/1:p".
        return preset?.Id ?? $"custom:{width}x{height}:{frameRateNumerator}/{frameRateDenominator}:{(interlaced ? "i" : "p")}";
    }

    public sealed record Preset(string Id, int Width, int Height, int FrameRateNumerator, int FrameRateDenominator, bool Interlaced)
    {
        public double FrameRate => FrameRateNumerator / (double)FrameRateDenominator;

        /// <summary>Pixels per second relative to 1080p25.</summary>
        public double CompositorLoad => Width * (double)Height * FrameRate / 51_840_000;

        /// <summary>
        /// Among the listed presets, only the 2160 formats are true.
        /// </summary>
        public bool IsBeyondMeasuredBudget => Width >= 3840;
    }
}
