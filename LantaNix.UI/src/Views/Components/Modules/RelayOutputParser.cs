using System;
using System.Collections.Generic;
using System.Linq;

namespace LantaNix.UI.Views.Components.Modules;

/// <summary>One relay destination parsed from the importer box.</summary>
public sealed record ParsedOutput(string Url, string Format);

/// <summary>
/// Turns a blob of advertised stream URLs into relay destinations, so "paste
/// what the producer gave you" is a one-step job.
///
/// The box mixes OSC messages with the RTMP URLs (the SRS ones come with a
/// <c>key=</c> token attached). Only URL-shaped lines are imported; everything
/// else is ignored rather than treated as an error.
/// </summary>
public static class RelayOutputParser
{
    /// <param name="text">Raw clipboard contents.</param>
    /// <param name="existing">URLs already in the list, so re-importing is harmless.</param>
    public static IReadOnlyList<ParsedOutput> Parse(string? text, IEnumerable<string>? existing = null)
    {
        var result = new List<ParsedOutput>();

        if (string.IsNullOrWhiteSpace(text))
            return result;

        var seen = new HashSet<string>(
            existing?.Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim())
            ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);

        foreach (var raw in text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;

            var url = ExtractUrl(line);
            if (url.Length == 0 || !url.Contains("://", StringComparison.Ordinal))
                continue;

            // Add returns false for a URL already seen, which drops both duplicates within the
            // paste and ones already in the list.
            if (!seen.Add(url))
                continue;

            result.Add(new ParsedOutput(url, FormatFor(url)));
        }

        return result;
    }

    /// <summary>Picks the URL out of a line, dropping whatever precedes it, such as an OSC address.</summary>
    private static string ExtractUrl(string line)
    {
        var schemeAt = line.IndexOf("://", StringComparison.Ordinal);
        // A line beginning with "://" or lacking it is returned whole; the caller then discards
        // lines without a scheme.
        if (schemeAt <= 0)
            return line;

        var start = line.LastIndexOfAny(new[] { ' ', '\t' }, schemeAt);
        return start < 0 ? line : line[(start + 1)..].Trim();
    }

    /// <summary>
    /// The container each protocol wants. Getting this wrong is a classic failure:
    /// RTMP rejects anything but FLV, and HLS wants the segmenter.
    /// </summary>
    public static string FormatFor(string url)
    {
        var u = url.Trim().ToLowerInvariant();

        if (u.StartsWith("rtmp://") || u.StartsWith("rtmps://"))
            return "flv";
        // Checked before the srt/udp/rtp prefixes, so any URL containing .m3u8 maps to hls
        // whatever its scheme.
        if (u.Contains(".m3u8"))
            return "hls";
        if (u.StartsWith("srt://") || u.StartsWith("udp://") || u.StartsWith("rtp://"))
            return "mpegts";
        if (u.EndsWith(".ts"))
            return "mpegts";
        if (u.EndsWith(".mp4") || u.EndsWith(".mkv") || u.EndsWith(".flv"))
            return "auto";

        return "auto";
    }
}
