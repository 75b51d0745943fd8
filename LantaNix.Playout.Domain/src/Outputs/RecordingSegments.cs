namespace LantaNix.Playout.Domain.Outputs;

/// <summary>
/// What a recording is named.
///
/// <para>
/// ffmpeg's segment muxer stamps the wall clock into the name when it rolls
/// to a new file, so each segment is dated the moment it starts. The pattern
/// sorts lexicographically in chronological order, so no catalogue of the
/// written names has to be kept on the side.
/// </para>
/// </summary>
public static class RecordingSegments
{
    /// <summary>What the timestamp of a segment is made of: local time, to the second.</summary>
    public const string TimestampFormat = "yyyyMMdd-HHmmss";

    /// <summary>The same format in the strftime-style pattern ffmpeg expands.</summary>
    public const string FfmpegTimestampPattern = "%Y%m%d-%H%M%S";

    /// <summary>
    /// The same extension is used when the name is parsed back, matched without regard to case.
    /// </summary>
    public const string Extension = ".ts";

    /// <summary>
    /// The longest a prefix is. The rest of the name is the timestamp and it
    /// cannot be trimmed.
    /// </summary>
    private const int MaximumPrefixLength = 40;

    /// <summary>
    /// Used when the name is blank or has no ASCII letter or digit, e.g. a name written wholly in
    /// another script.
    /// </summary>
    private const string FallbackPrefix = "recording";

    /// <summary>
    /// The lower-cased ASCII letters and digits of the endpoint name, with one
    /// underscore where anything else stood between them.
    /// </summary>
    public static string Prefix(string endpointName)
    {
        if (string.IsNullOrWhiteSpace(endpointName))
        {
            return FallbackPrefix;
        }

        var prefix = new System.Text.StringBuilder(MaximumPrefixLength);
        bool separate = false;
        string name = endpointName.Trim();
        for (int index = 0; index < name.Length; index++)
        {
            char character = name[index];
            // The cap is checked before each character, so a prefix never exceeds 40 characters; a
            // trailing separator is never appended.
            if (prefix.Length >= MaximumPrefixLength)
            {
                break;
            }

            if (char.IsAsciiLetterOrDigit(character))
            {
                // One underscore however many separators sat between the two
                // words, and none at either end.
                if (separate && prefix.Length > 0)
                {
                    prefix.Append('_');
                }

                separate = false;
                prefix.Append(char.ToLowerInvariant(character));
            }
            else
            {
                separate = true;
            }
        }

        return prefix.Length > 0 ? prefix.ToString() : FallbackPrefix;
    }

    /// <summary>
    /// The name a muxer is given.
    /// </summary>
    public static string FfmpegPathPattern(string folder, string prefix) =>
        Path.Combine(folder, prefix + "-%Y%m%d-%H%M%S.ts");

    /// <summary>The files one endpoint wrote, whatever the clock said they were.</summary>
    public static string SearchPattern(string prefix) =>
        prefix + "-" + new string('?', 8) + "-" + new string('?', 6) + Extension;

    /// <summary>
    /// Returns false for a file of another prefix or a malformed timestamp; a prefix that itself
    /// begins another prefix plus "-" can still match if the rest parses.
    /// </summary>
    public static bool TryParseStartedAt(string fileName, string prefix, out DateTime startedAt)
    {
        startedAt = default;
        string name = Path.GetFileName(fileName);
        string start = prefix + "-";
        if (!name.StartsWith(start, StringComparison.Ordinal) ||
            !name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // For "news-20240101-120000.ts" with prefix "news", this is 23 - 5 - 3 = 15 characters,
        // the length of TimestampFormat.
        int timestampLength = name.Length - start.Length - Extension.Length;
        if (!DateTime.TryParseExact(
            name.Substring(start.Length, timestampLength),
            TimestampFormat,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out DateTime parsed))
        {
            return false;
        }

        // Kind is Unspecified out of the parser: it was the instant ffmpeg
        // rolled over, in the clock the machine kept.
        startedAt = DateTime.SpecifyKind(parsed, DateTimeKind.Local);
        return true;
    }

    /// <summary>
    /// The segments due to go, in ordinal order of their paths. The newest one
    /// is never among them even when its clock says it is old: it is the one
    /// still being written.
    /// </summary>
    public static IReadOnlyList<string> Expired(
        IEnumerable<string> files,
        string prefix,
        int retentionDays,
        DateTime nowLocal)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Zero or negative retention would make every segment but the newest expire at once, so it
        // is refused.
        if (retentionDays < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(retentionDays));
        }

        // The cutoff is in the same local clock the segment names were stamped in.
        var cutoff = nowLocal.AddDays(-retentionDays);
        var stamped = new List<(string File, DateTime StartedAt)>();
        foreach (string file in files)
        {
            // Files that are not this endpoint's segments are ignored, never deleted.
            if (TryParseStartedAt(file, prefix, out DateTime startedAt))
            {
                stamped.Add((file, startedAt));
            }
        }

        if (stamped.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Compared by timestamp, so two files with the same newest stamp are both kept.
        var newest = stamped.Max(item => item.StartedAt);
        return stamped
            .Where(item => item.StartedAt < cutoff && item.StartedAt != newest)
            .Select(item => item.File)
            .OrderBy(static path => path, StringComparer.Ordinal)
            .ToArray();
    }
}
