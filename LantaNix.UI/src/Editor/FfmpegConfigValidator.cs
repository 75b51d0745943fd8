/*
 * Runs a fixed series of checks over an FFmpeg command line and collects every issue found, each
 * with a localisation key, an English fallback and a severity. The checks are substring and regex
 * scans of the raw text, not a parse of the arguments. Only an empty config ends the run early;
 * every other check runs regardless of earlier findings. The result is valid when no issue is an
 * Error, so warnings alone keep it valid.
 */
using System.Text.RegularExpressions;

namespace LantaNix.UI.Editor;

/// <summary>
/// Validates FFmpeg config text for common syntax errors.
/// </summary>
public static class FfmpegConfigValidator
{
    public sealed record ValidationResult(bool IsValid, List<Issue> Issues)
    {
        public bool HasErrors => Issues.Any(i => i.Severity == Severity.Error);
        public bool HasWarnings => Issues.Any(i => i.Severity == Severity.Warning);
    }

    /// <summary>
    /// Validate emits only Error and Warning; Info is never produced here.
    /// </summary>
    public enum Severity { Error, Warning, Info }

    public sealed record Issue(string MessageKey, string Fallback, Severity Severity);

    public static ValidationResult Validate(string config)
    {
        var issues = new List<Issue>();

        if (string.IsNullOrWhiteSpace(config))
        {
            issues.Add(new Issue("configValidEmpty", "Configuration is empty", Severity.Error));
            return new ValidationResult(false, issues);
        }

        // This is a parity check only: an even count passes even if the quotes are misplaced, and
        // escaped quotes are counted too.
        var doubleQuotes = config.Count(c => c == '"');
        if (doubleQuotes % 2 != 0)
            issues.Add(new Issue("configValidUnpairedQuotes", "Unpaired double quotes", Severity.Error));

        var singleQuotes = config.Count(c => c == '\'');
        if (singleQuotes % 2 != 0)
            issues.Add(new Issue("configValidUnpairedSingleQuotes", "Unpaired single quotes", Severity.Warning));

        // An input is recognised as "-i" followed by a space, or as one of the listed capture or
        // generator formats after "-f". A bare "-i" at the very end of the text is not counted.
        if (!config.Contains("-i ") && !config.Contains("-f lavfi")
                                    && !config.Contains("-f gdigrab") && !config.Contains("-f dshow")
                                    && !config.Contains("-f avfoundation") && !config.Contains("-f pulse")
                                    && !config.Contains("-f alsa"))
            issues.Add(new Issue("configValidNoInput", "No input source (-i) found", Severity.Warning));

        // Output counts as present on a network scheme, a listed muxer after -f, or one of the
        // file extensions appearing anywhere in the text.
        if (!Regex.IsMatch(config, @"(rtmp|srt|udp|rtp|http|tcp)://")
            && !Regex.IsMatch(config, @"-f\s+(null|flv|mpegts|hls|dash|segment)")
            && !config.Contains(".m3u8") && !config.Contains(".ts") && !config.Contains(".mp4") && !config.Contains(".flv"))
            issues.Add(new Issue("configValidNoOutput", "No output URL or format detected", Severity.Warning));

        if (config.Contains("-c copy") || config.Contains("-c:v copy"))
        {
            if (config.Contains("-vf ") || config.Contains("-filter_complex"))
                issues.Add(new Issue("configValidCopyFilterConflict", "Cannot use video filters with -c copy (requires re-encoding)", Severity.Error));
        }
        if (config.Contains("-c copy") || config.Contains("-c:a copy"))
        {
            if (config.Contains("-af "))
                issues.Add(new Issue("configValidCopyAudioFilterConflict", "Cannot use audio filters with -c:a copy (requires re-encoding)", Severity.Warning));
        }

        // This catches "-i" whose next token is itself a flag, for example "-i -c:v libx264".
        if (Regex.IsMatch(config, @"-i\s+-[a-zA-Z]"))
            issues.Add(new Issue("configValidMissingInputUrl", "Input flag -i has no URL/path after it", Severity.Error));

        if (config.Contains("{input}") || config.Contains("{output}"))
            issues.Add(new Issue("configValidPlaceholder", "Template placeholders {input}/{output} not replaced", Severity.Error));

        // Non-ASCII text: users with RU/JP keyboard layouts accidentally type
        // Cyrillic/Kana instead of Latin flags.
        var hasNonAscii = false;
        string? nonAsciiSample = null;
        foreach (var tok in config.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Quotes are stripped before testing. Tokens containing "://" are skipped, so URLs
            // with non-ASCII paths don't count. Only the first offending token is reported.
            var clean = tok.Trim('"', '\'');
            if (clean.Contains("://")) continue;
            if (clean.Any(c => c > 0x7F))
            {
                hasNonAscii = true;
                nonAsciiSample = clean;
                break;
            }
        }
        if (hasNonAscii)
            issues.Add(new Issue("configValidNonAscii", $"Non-ASCII text detected: \"{nonAsciiSample}\" — wrong keyboard layout?", Severity.Error));

        // Unknown flag check against the known FFmpeg flag set.
        var knownStems = new HashSet<string>(
            FfmpegDatabase.Flags.Select(f => f.Name),
            StringComparer.OrdinalIgnoreCase);
        // Common flags accepted in addition to the database entries.
        knownStems.UnionWith(new[] {
            "-i","-y","-n","-c","-f","-t","-ss","-to","-re",
            "-vf","-af","-vn","-an","-sn","-map","-filter_complex",
            "-c:v","-c:a","-c:s","-b:v","-b:a","-r","-s","-aspect",
            "-pix_fmt","-preset","-crf","-tune","-profile:v","-level","-g","-keyint_min","-sc_threshold","-bf","-refs","-maxrate","-bufsize","-minrate",
            "-ar","-ac","-vol",
            "-threads","-loglevel","-hide_banner","-stats","-nostdin","-nostats",
            "-progress","-timeout","-rw_timeout",
            "-reconnect","-reconnect_streamed","-reconnect_delay_max","-reconnect_at_eof",
            "-hls_time","-hls_list_size","-hls_flags","-hls_segment_filename","-hls_playlist_type","-master_pl_name","-hls_segment_type",
            "-stream_loop","-framerate","-video_size","-rtsp_transport",
            "-analyzeduration","-probesize","-fflags","-flags","-movflags",
            "-shortest","-async"});

        // A flag is a dash plus a letter, at the start of the text or after whitespace. So "-1"
        // and hyphens inside words don't match, while "-c:v" matches whole. Lookup ignores case.
        var flagMatches = Regex.Matches(config, @"(?<=\s|^)-[a-zA-Z][a-zA-Z0-9:_]*");
        var unknownFlags = new List<string>();
        foreach (Match m in flagMatches)
        {
            if (!knownStems.Contains(m.Value))
                unknownFlags.Add(m.Value);
        }
        if (unknownFlags.Count > 0)
            issues.Add(new Issue("configValidUnknownFlag", $"Unknown flag(s): {string.Join(", ", unknownFlags.Take(3))}", Severity.Warning));

        // This counts standalone "-i" tokens. Two or more, with no "-map " anywhere in the text,
        // trigger the warning.
        if (Regex.Matches(config, @"(?<=\s|^)-i\s").Count > 1 && !config.Contains("-map "))
            issues.Add(new Issue("configValidMultiInputNoMap", "Multiple inputs without -map — only first input will be used", Severity.Warning));

        // A config with both "-c:v copy" and "-vf " also meets the copy/filter check above, so it
        // reports two errors.
        if (config.Contains("-c:v copy") && config.Contains("-vf "))
            issues.Add(new Issue("configValidCopyVfConflict", "-c:v copy with -vf: cannot apply video filter without re-encoding", Severity.Error));

        return new ValidationResult(!issues.Any(i => i.Severity == Severity.Error), issues);
    }
}
