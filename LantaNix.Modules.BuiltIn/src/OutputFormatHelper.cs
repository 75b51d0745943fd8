/*
 * Picks the ffmpeg output format option for a destination. Protocol prefixes are checked first,
 * then the extension of the path with any query or fragment removed. Blank input and anything
 * unrecognized fall back to MPEG-TS.
 */
using System;
using System.IO;

namespace LantaNix.Modules.BuiltIn;

internal static class OutputFormatHelper
{
    /// <summary>
    /// Determines the output container format from the URL/path.
    /// Returns a -f argument string for ffmpeg.
    /// </summary>
    public static string DetectFormat(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "-f mpegts";

        var lower = url.ToLowerInvariant().TrimStart('"');

        // Protocol-based detection
        if (lower.StartsWith("rtmp://") || lower.StartsWith("rtmps://"))
            return "-f flv";
        if (lower.StartsWith("srt://"))
            return "-f mpegts";
        if (lower.StartsWith("udp://") || lower.StartsWith("rtp://"))
            return "-f mpegts";
        // This is the only branch that also adds a -content_type option.
        if (lower.StartsWith("icecast://"))
            return "-content_type audio/aac -f adts";

        // File extension detection
        var ext = Path.GetExtension(lower.Split('?', '#')[0]);
        // The query and fragment were split off first, so "out.mp4?x=1" has extension ".mp4" and
        // gives "-f mp4".
        return ext switch
        {
            ".flv" => "-f flv",
            ".ts" => "-f mpegts",
            ".m2ts" => "-f mpegts",
            ".mp4" or ".m4v" or ".mov" => "-f mp4",
            ".mkv" => "-f matroska",
            ".webm" => "-f webm",
            ".m3u8" => "-f hls",
            ".mp3" => "-f mp3",
            ".aac" => "-f adts",
            ".ogg" or ".opus" => "-f ogg",
            _ => "-f mpegts"
        };
    }
}
