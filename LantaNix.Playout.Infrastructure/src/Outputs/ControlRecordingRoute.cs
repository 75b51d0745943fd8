using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// Builds the low-resolution record-only route carried beside a channel's
/// normal output.
/// </summary>
public static class ControlRecordingRoute
{
    /// <summary>
    /// Identifier prefix of the record route's variant and endpoint.
    /// </summary>
    public const string IdPrefix = "control-recording";
    /// <summary>
    /// Fixed record-route width.
    /// </summary>
    public const int Width = 480;
    /// <summary>
    /// Fixed record-route height.
    /// </summary>
    public const int Height = 270;
    /// <summary>
    /// Record-route video bit rate.
    /// </summary>
    public const int VideoBitRateKbps = 400;
    /// <summary>
    /// Record-route AAC audio bit rate.
    /// </summary>
    public const int AudioBitRateKbps = 64;
    /// <summary>
    /// Approximate output size per hour of recording.
    /// </summary>
    public const int ApproximateMegabytesPerHour = 210;
    /// <summary>
    /// True when the identifier starts with the record-route prefix.
    /// </summary>
    /// <param name="id">Output variant or segment identifier.</param>
    public static bool IsControlRecording(string id) =>
        id.StartsWith(IdPrefix, StringComparison.Ordinal);
    /// <summary>
    /// Segment file prefix defined by the domain recording policy.
    /// </summary>
    public static string SegmentPrefix() => ControlRecordingPolicy.SegmentPrefix();
    /// <summary>
    /// Creates the route, or null when the channel has no control recording configured.
    /// </summary>
    /// <param name="channel">Authoritative complete channel.</param>
    /// <param name="fontFile">Resolved burn-in font file.</param>
    public static OutputVariantRoute? Create(PlayoutChannel channel, string fontFile)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // A channel without a control-recording policy gets no record route; callers must handle
        // the null.
        if (channel.Configuration.ControlRecording is not { } policy)
        {
            return null;
        }
        var format = channel.Configuration.Format;
        var variant = new OutputVariant(
            $"{IdPrefix}-variant-{channel.Id}",
            channel.Id,
            "Control recording",
            true,
            Width,
            Height,
            format.FrameRate,
            VideoScanMode.Progressive,
            OutputVideoCodec.H264,
            OutputEncoder.Software,
            OutputRateControl.ConstantBitrate,
            VideoBitRateKbps,
            VideoBitRateKbps,
            (int)Math.Max(1, Math.Round(
                format.FrameRate.Numerator / (double)format.FrameRate.Denominator)),
            OutputAudioCodec.Aac,
            AudioBitRateKbps,
            format.AudioSampleRate,
            "stereo");
        var endpoint = new OutputEndpoint(
            $"{IdPrefix}-endpoint-{channel.Id}",
            variant.Id,
            "Control recording",
            true,
            false,
            OutputProtocol.File,
            new Uri(policy.Folder).AbsoluteUri,
            500,
            10000,
            OutputFailurePolicy.RecordAndContinue,
            null,
            null,
            null,
            null,
            null,
            channel.Configuration.Name,
            "LantaNix",
            1,
            null,
            policy.RetentionDays);
        // The burn-in draws the configured channel name with the resolved font, so the font path
        // must be usable by FFmpeg.
        return new OutputVariantRoute(
            variant, [endpoint], null, new FfmpegBurnIn(channel.Configuration.Name, fontFile));
    }
    /// <summary>
    /// Resolves a sans-serif font file for the burn-in, or null when none is found.
    /// </summary>
    /// <param name="fonts">Optional injected catalogue for testing.</param>
    public static string? ResolveFont(SystemFontCatalog? fonts = null)
    {
        var registry = fonts ?? new SystemFontCatalog();
        // Named families come first, in this order of preference; a catalogue entry counts only
        // when its file still exists.
        foreach (var family in new[] { "Arial", "Segoe UI", "DejaVu Sans", "Liberation Sans" })
        {
            var path = registry.Resolve(family);
            if (path is { Length: > 0 } && File.Exists(path))
            {
                return path;
            }
        }
        // Fixed paths cover common Windows, Linux and macOS installs when the catalogue resolves
        // none of the families.
        foreach (var candidate in new[] {
            "C:/Windows/Fonts/arial.ttf", "C:/Windows/Fonts/segoeui.ttf",
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
            "/Library/Fonts/Arial.ttf",
            "/System/Library/Fonts/Supplemental/Arial.ttf",
        })
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        // As a last resort any catalogued font is used, which may not be sans-serif; null means no
        // font was found at all.
        return registry.List().FirstOrDefault()?.FilePath;
    }
}
