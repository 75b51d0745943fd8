/*
 * Keeps a public HLS playlist in a leased folder in step with a working playlist that a separate
 * HLS writer updates, publishing only media it can check. The constructor either seeds its state
 * from an existing public playlist and copies it to the working path, or removes a leftover
 * working file. TryPublish parses the working playlist and checks it against the seed and the last
 * publication. It renames nothing, recomputes discontinuity data for each segment, verifies the
 * segment files and atomically replaces the public playlist. _published and _publishedText carry
 * the accepted state from one TryPublish call to the next.
 */
using LantaNix.Playout.Domain.Outputs;
using System.Text;

namespace LantaNix.Playout.Infrastructure.Outputs;

sealed internal class HlsManifestPublication
{
    /// <summary>
    /// Size cap of 256 KiB that Read applies to both playlists; it also keeps the later cast of the
    /// stream length to int in range.
    /// </summary>
    private const int MaximumBytes = 262144;
    /// <summary>
    /// No byte-order mark is emitted, and invalid UTF-8 throws during decoding instead of being
    /// replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly HlsFolderLease _lease;
    private readonly string _namespaceId;
    private readonly string _publicPath;
    /// <summary>
    /// Public playlist found at construction, or null on a fresh start; it supplies discontinuity
    /// data for older segments and a floor for the media sequence.
    /// </summary>
    private readonly Manifest? _seed;
    /// <summary>
    /// First sequence number that counts as new media, and 0 without a seed; a seed with media
    /// sequence 100 and 6 segments gives 106.
    /// </summary>
    private readonly long _nextSequence;
    /// <summary>
    /// Discontinuity number given to every new segment: the last seeded segment's number plus 1, or
    /// 0 without a seed.
    /// </summary>
    private readonly long _nextDiscontinuity;
    /// <summary>
    /// Last accepted manifest and its exact rendered text, used to reject regressions and to skip
    /// rewriting identical output.
    /// </summary>
    private Manifest? _published;
    private string? _publishedText;

    private HlsManifestPublication(HlsFolderLease lease, string namespaceId)
    {
        _lease = lease;
        _namespaceId = namespaceId;
        _publicPath = HlsSegments.PlaylistPath(lease.Folder);
        WorkingPath = Path.Combine(lease.Folder, ".lantanix-hls-" + namespaceId + ".work.m3u8");

        if (File.Exists(_publicPath))
        {
            string text = Read(_publicPath);
            _seed = Parse(text);
            VerifyFiles(_seed);
            _published = _seed;
            _publishedText = text;
            // checked makes an overflowing sequence throw instead of wrapping.
            _nextSequence = checked(_seed.Sequence + _seed.Segments.Count);
            _nextDiscontinuity = checked(_seed.Segments[^1].DiscontinuityNumber + 1);

            // The copy keeps every seeded segment but drops the discontinuity-sequence header;
            // TryPublish takes these segments' discontinuity data from _seed instead of from the
            // copy.
            string working = string.Join('\n',
                text.Split('\n').Where(line => !line.StartsWith(
                    "#EXT-X-DISCONTINUITY-SEQUENCE:", StringComparison.Ordinal)));
            AtomicWrite(WorkingPath, working);
        }
        else if (File.Exists(WorkingPath))
        {
            // A directory or reparse point at the working path throws here rather than being
            // deleted.
            RejectLink(WorkingPath);
            File.Delete(WorkingPath);
        }
    }

    internal string WorkingPath { get; }

    internal static HlsManifestPublication Open(HlsFolderLease lease, string namespaceId)
    {
        ArgumentNullException.ThrowIfNull(lease);
        // The "N" format accepts only 32 hex digits, so the namespace is safe to embed in the
        // working and segment file names.
        if (!Guid.TryParseExact(namespaceId, "N", out _))
            throw new ArgumentException("Invalid HLS namespace.", nameof(namespaceId));
        lease.AssertNoLiveWriter();
        return new(lease, namespaceId);
    }

    /// <summary>
    /// Returns true only when the public playlist was rewritten. With allowEndList false this is an
    /// interim publish that returns false for no working file, an ended playlist or no new media;
    /// with it true, the final publish, those cases throw.
    /// </summary>
    internal bool TryPublish(bool allowEndList)
    {
        _lease.AssertHeld();
        if (!File.Exists(WorkingPath))
        {
            if (allowEndList)
                throw new InvalidDataException("The HLS writer did not produce a final playlist.");
            return false;
        }

        Manifest candidate = Parse(Read(WorkingPath));
        if (candidate.EndList && !allowEndList)
            return false;
        if (allowEndList && !candidate.EndList)
            throw new InvalidDataException("The HLS writer did not finalize its playlist.");
        // Nothing new yet: the candidate's newest segment is still one that the seed already
        // covered.
        if (candidate.Segments[^1].Sequence < _nextSequence)
        {
            if (allowEndList)
                throw new InvalidDataException("The HLS writer did not publish new media.");
            return false;
        }
        if (candidate.Sequence < (_seed?.Sequence ?? 0))
            throw new InvalidDataException("HLS media sequence moved backwards.");

        List<Segment> segments = [];
        foreach (Segment segment in candidate.Segments)
        {
            // Segments carried over from the seed must match it by sequence, URI and duration, and
            // they keep the seed's discontinuity flag and number.
            if (segment.Sequence < _nextSequence)
            {
                Segment? previous = _seed?.Segments.FirstOrDefault(s => s.Sequence == segment.Sequence);
                if (previous is null || previous.Uri != segment.Uri || previous.Duration != segment.Duration)
                    throw new InvalidDataException("The HLS writer changed a published segment.");
                segments.Add(segment with
                {
                    Discontinuity = previous.Discontinuity,
                    DiscontinuityNumber = previous.DiscontinuityNumber
                });
                continue;
            }

            // Expected name for new media; for sequence 7 it is segment-<namespace>-00007.ts,
            // since D5 pads to at least five digits.
            string expected = $"segment-{_namespaceId}-{segment.Sequence.ToString("D5", System.Globalization.CultureInfo.InvariantCulture)}.ts";
            if (segment.Uri != expected)
                throw new InvalidDataException("The HLS writer reused or changed a segment name.");
            segments.Add(segment with
            {
                Discontinuity = _seed is not null && segment.Sequence == _nextSequence,
                DiscontinuityNumber = _nextDiscontinuity
            });
        }

        // Target duration is fixed by the first publication; durations round half away from zero,
        // so 6.5 fails against a target of 6 while 6.4 passes.
        int target = _published?.TargetDuration ?? candidate.TargetDuration;
        if (segments.Any(segment =>
                decimal.Round(segment.Duration, 0, MidpointRounding.AwayFromZero) > target))
            throw new InvalidDataException("The HLS target duration cannot change during publication.");

        Manifest next = candidate with { Segments = segments, TargetDuration = target };
        // Against the last publication, neither the media sequence nor the newest segment may go
        // back, and any segment still listed must keep its URI, duration and discontinuity number.
        if (_published is not null)
        {
            if (next.Sequence < _published.Sequence ||
                next.Segments[^1].Sequence < _published.Segments[^1].Sequence)
            {
                throw new InvalidDataException("HLS publication moved backwards.");
            }

            foreach (Segment previous in _published.Segments)
            {
                Segment? retained = segments.FirstOrDefault(segment => segment.Sequence == previous.Sequence);
                if (retained is not null && (retained.Uri != previous.Uri ||
                    retained.Duration != previous.Duration ||
                    retained.DiscontinuityNumber != previous.DiscontinuityNumber))
                {
                    throw new InvalidDataException("HLS publication changed the identity of a segment.");
                }
            }
        }

        // Every listed segment is rechecked on each publish, not just the new ones.
        VerifyFiles(next);
        string text = Render(next);
        if (text == _publishedText)
            return false;
        // The in-memory state changes only after the write succeeds, so a failed write leaves the
        // next attempt comparing against the old publication.
        AtomicWrite(_publicPath, text);
        _published = next;
        _publishedText = text;
        return true;
    }

    /// <summary>
    /// Each segment must be an existing, non-empty regular file in the lease folder;
    /// File.GetAttributes throws when it is missing.
    /// </summary>
    private void VerifyFiles(Manifest manifest)
    {
        foreach (Segment segment in manifest.Segments)
        {
            string path = Path.Combine(_lease.Folder, segment.Uri);
            RejectLink(path);
            if (new FileInfo(path).Length == 0)
                throw new InvalidDataException("An HLS segment is empty.");
        }
    }

    private static string Read(string path)
    {
        RejectLink(path);
        using FileStream stream = new(
            path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // An empty file or one over MaximumBytes is rejected before any bytes are read.
        if (stream.Length is < 1 or > MaximumBytes)
            throw new InvalidDataException("HLS publication metadata is empty or too large.");
        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return Utf8.GetString(bytes);
    }

    private static void RejectLink(string path)
    {
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidDataException("HLS publication paths must be regular files.");
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, flushes it through to disk,
    /// then moves it over the target; finally deletes the temporary file if the move did not
    /// happen.
    /// </summary>
    private static void AtomicWrite(string path, string content)
    {
        if (File.Exists(path))
            RejectLink(path);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream stream = new(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Utf8.GetBytes(content));
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// Parses a strict subset of HLS: known headers come before any segment, each segment's tags
    /// come before its URI, and unknown #EXT tags are rejected.
    /// </summary>
    private static Manifest Parse(string text)
    {
        string[] lines = text.Split(
            '\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0 || lines[0] != "#EXTM3U")
            throw new InvalidDataException("Invalid HLS publication header.");

        long sequence = 0;
        long discontinuitySequence = 0;
        int target = 0;
        HashSet<string> seenHeaders = new(StringComparer.Ordinal);
        // On Windows, names that differ only by case count as duplicates, which matches
        // case-insensitive file lookups there.
        HashSet<string> seenUris = new(
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        List<Segment> segments = [];
        decimal? pendingDuration = null;
        bool pendingDiscontinuity = false;
        bool endList = false;
        string? pendingProgramTime = null;

        foreach (string line in lines.Skip(1))
        {
            string name = line.Split(':', 2)[0];
            if (name is "#EXT-X-TARGETDURATION" or "#EXT-X-MEDIA-SEQUENCE" or
                "#EXT-X-DISCONTINUITY-SEQUENCE" or "#EXT-X-VERSION")
            {
                // Each header may appear once, only before the first segment, and must have a
                // colon.
                if (!seenHeaders.Add(name) || segments.Count != 0 || !line.Contains(':'))
                    throw new InvalidDataException("Ambiguous HLS publication header.");
                string value = line[(line.IndexOf(':') + 1)..];
                long parsed = Number(value);
                if (name == "#EXT-X-TARGETDURATION")
                {
                    if (parsed is < 1 or > 86400)
                        throw new InvalidDataException("Invalid HLS target duration.");
                    target = checked((int)parsed);
                }
                else if (name == "#EXT-X-MEDIA-SEQUENCE")
                    sequence = parsed;
                else if (name == "#EXT-X-DISCONTINUITY-SEQUENCE")
                    discontinuitySequence = parsed;
                else if (parsed is < 1 or > 3)
                    throw new InvalidDataException("Unsupported HLS publication version.");
                continue;
            }

            // The duration is the text before the first comma; only digits and a decimal point are
            // allowed, so "6.006,title" gives 6.006.
            if (line.StartsWith("#EXTINF:", StringComparison.Ordinal))
            {
                if (endList || pendingDuration is not null)
                    throw new InvalidDataException("Invalid HLS publication duration.");
                string value = line[8..].Split(',')[0];
                if (!decimal.TryParse(value,
                        System.Globalization.NumberStyles.AllowDecimalPoint,
                        System.Globalization.CultureInfo.InvariantCulture, out decimal duration) ||
                    duration <= 0 || duration > 86400)
                {
                    throw new InvalidDataException("Invalid HLS publication duration.");
                }
                pendingDuration = duration;
                continue;
            }

            if (line == "#EXT-X-DISCONTINUITY")
            {
                if (endList || pendingDiscontinuity)
                    throw new InvalidDataException("Ambiguous HLS discontinuity.");
                // Each marker raises the running number, so with a header of 5 the segment after
                // the first marker gets 6.
                checked { discontinuitySequence++; }
                pendingDiscontinuity = true;
                continue;
            }

            if (line.StartsWith("#EXT-X-PROGRAM-DATE-TIME:", StringComparison.Ordinal))
            {
                string value = line[25..];
                if (endList || pendingProgramTime is not null || !DateTimeOffset.TryParse(value,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out _))
                {
                    throw new InvalidDataException("Invalid HLS programme time.");
                }
                // The timestamp is kept as its original text and written back unchanged by Render.
                pendingProgramTime = value;
                continue;
            }

            if (line == "#EXT-X-ENDLIST")
            {
                // The end marker may not leave a tag without its segment, and it may appear only
                // once.
                if (pendingProgramTime is not null || pendingDuration is not null || pendingDiscontinuity || endList)
                    throw new InvalidDataException("Invalid HLS end marker.");
                endList = true;
                continue;
            }
            // Plain # comments are skipped.
            if (line.StartsWith('#'))
            {
                if (line.StartsWith("#EXT", StringComparison.Ordinal))
                    throw new InvalidDataException("Unsupported HLS publication tag.");
                continue;
            }

            // A URI needs a pending duration, the segment- prefix and .ts suffix, only ASCII
            // letters, digits, hyphens and dots, no "..", no repeat, and at most 60 segments.
            if (endList || pendingDuration is null ||
                !line.StartsWith("segment-", StringComparison.Ordinal) ||
                !line.EndsWith(".ts", StringComparison.Ordinal) ||
                line.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.')) ||
                line.Contains("..", StringComparison.Ordinal) ||
                !seenUris.Add(line) || segments.Count >= 60)
            {
                throw new InvalidDataException("Unsafe or incomplete HLS publication reference.");
            }
            // A segment's sequence is the media sequence plus its position, so media sequence 10
            // makes the third segment 12.
            segments.Add(new(checked(sequence + segments.Count), line,
                pendingDuration.Value, pendingProgramTime, pendingDiscontinuity,
                discontinuitySequence));
            pendingDuration = null;
            pendingProgramTime = null;
            pendingDiscontinuity = false;
        }

        // A playlist needs a target duration, at least one segment, and no tags left without a
        // segment.
        if (target == 0 || segments.Count == 0 ||
            pendingDuration is not null || pendingDiscontinuity || pendingProgramTime is not null)
        {
            throw new InvalidDataException("Incomplete HLS publication.");
        }
        return new(sequence, target, segments, endList);
    }

    private static long Number(string value)
    {
        // NumberStyles.None rejects signs, spaces and separators, so only plain digits parse.
        if (!long.TryParse(value,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out long parsed) ||
            parsed < 0)
        {
            throw new InvalidDataException("Invalid HLS publication sequence.");
        }
        return parsed;
    }

    private static string Render(Manifest manifest)
    {
        Segment first = manifest.Segments[0];
        // The header holds the number in force before the first segment; a first segment numbered
        // 4 with a marker gives 3, and the marker raises it back to 4 when parsed.
        long firstDiscontinuity = first.DiscontinuityNumber - (first.Discontinuity ? 1 : 0);
        StringBuilder builder = new("#EXTM3U\n#EXT-X-VERSION:3\n");
        builder.Append("#EXT-X-TARGETDURATION:")
            .Append(manifest.TargetDuration.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append('\n');
        builder.Append("#EXT-X-MEDIA-SEQUENCE:")
            .Append(manifest.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append('\n');
        builder.Append("#EXT-X-DISCONTINUITY-SEQUENCE:")
            .Append(firstDiscontinuity.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append('\n');
        foreach (Segment segment in manifest.Segments)
        {
            if (segment.Discontinuity)
                builder.Append("#EXT-X-DISCONTINUITY\n");
            builder.Append("#EXTINF:")
                .Append(segment.Duration.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(",\n");
            if (segment.ProgramDateTime is not null)
                builder.Append("#EXT-X-PROGRAM-DATE-TIME:").Append(segment.ProgramDateTime).Append('\n');
            builder.Append(segment.Uri).Append('\n');
        }
        if (manifest.EndList)
            builder.Append("#EXT-X-ENDLIST\n");
        return builder.ToString();
    }

    /// <summary>
    /// DiscontinuityNumber is the discontinuity sequence in force for this segment, counting a
    /// marker placed before it.
    /// </summary>
    private sealed record Segment(long Sequence, string Uri, decimal Duration,
        string? ProgramDateTime, bool Discontinuity, long DiscontinuityNumber);

    private sealed record Manifest(long Sequence, int TargetDuration,
        List<Segment> Segments, bool EndList);
}
