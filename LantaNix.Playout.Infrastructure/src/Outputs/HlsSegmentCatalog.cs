/*
 * Keeps a JSON record inside a leased HLS folder that fixes a namespace for segment file names and
 * notes when each owned segment stopped being listed by the playlist, then deletes leftovers once
 * their grace time has passed. Open reuses or creates the record. Cleanup re-reads it, parses the
 * playlist, saves a refreshed record of unlisted segments, deletes the eligible ones and saves
 * again. Every read passes OpenBounded size and link checks plus ReadRecord validation, and every
 * write goes through Save's temporary-file-then-move.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using LantaNix.Playout.Domain.Outputs;
namespace LantaNix.Playout.Infrastructure.Outputs;
 
/// <summary>Exclusive leased view of a channel-private HLS public folder.</summary>
internal sealed class HlsSegmentCatalog
{
    internal const string FileName = ".lantanix-hls-segments.json";
    private const int MaximumRecordBytes = 4 * 1024 * 1024;
    private const int MaximumEntries = 16 * 1024;
    private const int MaximumPlaylistBytes = 256 * 1024;
    private readonly HlsFolderLease _lease;
    private readonly int _window;
    private readonly string _path;
    /// <summary>
    /// On Windows, names that differ only by letter case count as the same name.
    /// </summary>
    private static StringComparer Names => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    private HlsSegmentCatalog(HlsFolderLease lease, int window, string namespaceId) { _lease = lease; _window = window; _path = Path.Combine(lease.Folder, FileName); NamespaceId = namespaceId; }
    internal string NamespaceId { get; }

    /// <summary>
    /// Reuses the folder's recorded namespace, so leftovers of an earlier run stay recognisable;
    /// a folder without a record gets a new namespace, recorded before any segment is written.
    /// </summary>
    internal static HlsSegmentCatalog Open(HlsFolderLease lease, int window)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentOutOfRangeException.ThrowIfLessThan(window, 1);
        lease.AssertHeld();
        var path = Path.Combine(lease.Folder, FileName);
        // The stored namespace is reused as is; the window is not part of the record.
        if (File.Exists(path)) return new HlsSegmentCatalog(lease, window, ReadRecord(path).NamespaceId);
        var catalog = new HlsSegmentCatalog(lease, window, Guid.NewGuid().ToString("N"));
        // With overwrite false, File.Move throws if a record appeared after the File.Exists check,
        // so a concurrent creator's namespace is never replaced.
        catalog.Save(new Record(1, catalog.NamespaceId, new Dictionary<string, DateTimeOffset>(Names), new Dictionary<string, long>(Names)), overwrite: false);
        return catalog;
    }
    internal int Cleanup(DateTimeOffset now)
    {
        _lease.AssertNoLiveWriter();
        var record = ReadRecord(_path);
        // A namespace different from the one read at Open means the record file was replaced since
        // then, so nothing is touched.
        if (!Names.Equals(record.NamespaceId, NamespaceId)) throw new InvalidDataException("The HLS segment catalogue changed. Cleanup was refused.");
        var playlistPath = HlsSegments.PlaylistPath(_lease.Folder);
        // Without a playlist nothing is deleted and the record is not refreshed.
        if (!File.Exists(playlistPath)) return 0;
        var (playlist, maximumDuration) = ReadPlaylist(playlistPath, _window);
        var evidence = new List<(FileInfo File, long Sequence)>();
        // The "*.ts*" pattern also matches ".ts.tmp" files; IsOwnedName, the directory and link
        // test and the playlist lookup narrow it to unlisted owned files.
        foreach (var path in Directory.EnumerateFiles(_lease.Folder, $"segment-{NamespaceId}-*.ts*"))
        {
            var file = new FileInfo(path);
            if (IsOwnedName(file.Name, NamespaceId, out var sequence) && (file.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0 && !playlist.Contains(file.Name)) evidence.Add((file, sequence));
        }
        // Checked before saving because ReadRecord refuses records with more than MaximumEntries
        // entries.
        if (evidence.Count > MaximumEntries) throw new InvalidDataException("Too many HLS leftovers to verify safely in one cleanup.");
        var unlisted = new Dictionary<string, DateTimeOffset>(Names);
        var grace = new Dictionary<string, long>(Names);
        foreach (var candidate in evidence)
        {
            // Both dictionaries are rebuilt from current evidence only, so entries for files that
            // vanished or were listed again drop out, while surviving files keep their first-seen
            // time and age across runs.
            unlisted[candidate.File.Name] = record.UnlistedSince.TryGetValue(candidate.File.Name, out var firstSeen) ? firstSeen : now.ToUniversalTime();
            // Grace never shrinks: if a file was recorded with 40 s and the playlist now gives 36
            // s, it keeps 40 s.
            grace[candidate.File.Name] = Math.Max(maximumDuration.Ticks, record.GraceTicks?.GetValueOrDefault(candidate.File.Name) ?? 0);
        }
        // Saved before any delete so first-seen times persist even if a delete throws.
        Save(new Record(1, NamespaceId, unlisted, grace), overwrite: true);
        // The two unlisted files with the highest sequence numbers, ties broken by name, are
        // always kept.
        var recoveryHorizon = evidence.OrderByDescending(candidate => candidate.Sequence).ThenByDescending(candidate => candidate.File.Name, Names).Take(2).Select(candidate => candidate.File.Name).ToHashSet(Names);
        var deleted = 0;
        foreach (var leftover in evidence)
        {
            var firstSeen = unlisted[leftover.File.Name];
            // A first-seen time in the future is skipped. Example: grace 30 s, first seen
            // 10:00:00, now 10:00:20 gives 20 s, so the file stays.
            if (recoveryHorizon.Contains(leftover.File.Name) || now < firstSeen || (now - firstSeen).Ticks < grace[leftover.File.Name]) continue;
            // File state is re-read because it may have changed since enumeration.
            leftover.File.Refresh();
            if (!leftover.File.Exists || (leftover.File.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) continue;
            leftover.File.Delete();
            unlisted.Remove(leftover.File.Name);
            grace.Remove(leftover.File.Name);
            deleted++;
        }
        // A second save only happens when something was removed.
        if (deleted > 0) Save(new Record(1, NamespaceId, unlisted, grace), overwrite: true);
        return deleted;
    }
    private static (HashSet<string> Names, TimeSpan MaximumDuration) ReadPlaylist(string path, int window)
    {
        using var stream = OpenBounded(path, MaximumPlaylistBytes);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Lines are trimmed and blank ones dropped, so the first remaining line must be exactly
        // "#EXTM3U".
        if (lines.Length == 0 || lines[0] != "#EXTM3U") throw new InvalidDataException("The HLS playlist is not readable. No segments were removed.");
        var referenced = new HashSet<string>(Names);
        double maximumDuration = 0;
        // Published duration has a floor of 6 seconds.
        var publishedDuration = 6d;
        double? pendingDuration = null;
        foreach (var line in lines.Skip(1))
        {
            if (line.StartsWith("#EXTINF:", StringComparison.Ordinal))
            {
                // Each "#EXTINF" must be consumed by a segment line before the next one, with a
                // duration above 0 and at most 86400 parsed in invariant culture.
                if (pendingDuration is not null || !double.TryParse(line[8..].Split(',', StringSplitOptions.None)[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var duration) || !double.IsFinite(duration) || duration <= 0 || duration > 86400) throw new InvalidDataException("The HLS segment duration is invalid. No segments were removed.");
                pendingDuration = duration;
                continue;
            }
            if (line.StartsWith('#'))
            {
                // Tags carrying URI= or byte ranges would reference files this parser does not
                // track, so the whole cleanup is refused.
                if (line.Contains("URI=", StringComparison.OrdinalIgnoreCase) || line.StartsWith("#EXT-X-BYTERANGE", StringComparison.Ordinal)) throw new InvalidDataException("The HLS playlist has unsupported references. Cleanup was refused.");
                continue;
            }
            // A segment line must be a plain file name, unique under the name comparer, with at
            // most 60 per playlist.
            if (pendingDuration is null || line is "." or ".." || line.IndexOfAny(new[] { '/', '\\', ':', '?', '#', '%', '\0' }) >= 0 || !referenced.Add(line) || referenced.Count > 60) throw new InvalidDataException("The HLS playlist has unsafe or ambiguous references. Cleanup was refused.");
            maximumDuration += pendingDuration.Value; publishedDuration = Math.Max(publishedDuration, pendingDuration.Value); pendingDuration = null;
        }
        if (referenced.Count == 0 || pendingDuration is not null) throw new InvalidDataException("The HLS playlist is incomplete. No segments were removed.");
        // Example: window 5 and durations 4, 4, 6 give a sum of 14, raised to 5 × 6 = 30, plus the
        // longest 6, so 36 seconds of grace.
        return (referenced, TimeSpan.FromSeconds(Math.Max(maximumDuration, window * 6) + publishedDuration));
    }
    private static FileStream OpenBounded(string path, int maximumBytes)
    {
        // The link test runs before opening so a link is never followed.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("HLS cleanup metadata must not be a link.");
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files above the limit are both rejected, and the stream is disposed
        // before throwing.
        if (stream.Length is < 1 || stream.Length > maximumBytes) { stream.Dispose(); throw new InvalidDataException("HLS cleanup metadata is empty or too large to verify safely."); }
        return stream;
    }
    private static Record ReadRecord(string path)
    {
        Record? record; Dictionary<string, DateTimeOffset> unlisted;
        using (var stream = OpenBounded(path, MaximumRecordBytes))
        {
            try
            {
                using var document = JsonDocument.Parse(stream);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Top-level property names must be unique before deserializing.
                    var found = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var property in document.RootElement.EnumerateObject())
                        if (!found.Add(property.Name)) throw new InvalidDataException("The HLS segment catalogue has duplicate properties.");
                        else if (property.Name is nameof(Record.UnlistedSince) or nameof(Record.GraceTicks) && property.Value.ValueKind == JsonValueKind.Object)
                        {
                            var names = new HashSet<string>(Names);
                            // Segment keys that would collide under the name comparer, such as
                            // case variants on Windows, are rejected.
                            foreach (var child in property.Value.EnumerateObject()) if (!names.Add(child.Name)) throw new InvalidDataException("The HLS segment catalogue has ambiguous segment names.");
                        }
                }
                record = document.RootElement.Deserialize<Record>();
            }
            catch (JsonException exception) { throw new InvalidDataException("The HLS segment catalogue is unreadable.", exception); }
            // Requires version 1, a 32-hex-digit namespace, and for every entry an owned name and
            // a UTC time other than DateTimeOffset.MinValue.
            if (record is null || record.Version != 1 || !Guid.TryParseExact(record.NamespaceId, "N", out _) || record.UnlistedSince is null || record.UnlistedSince.Count > MaximumEntries || record.UnlistedSince.Any(entry => !IsOwnedName(entry.Key, record.NamespaceId, out _) || entry.Value.Offset != TimeSpan.Zero || entry.Value == DateTimeOffset.MinValue)) throw new InvalidDataException("The HLS segment catalogue is invalid. Cleanup was refused.");
            unlisted = new Dictionary<string, DateTimeOffset>(record.UnlistedSince, Names);
            // GraceTicks may be absent; when present, each key must also be in UnlistedSince and
            // each value must lie between zero and 61 days.
            if (record.GraceTicks is not null && (record.GraceTicks.Count > MaximumEntries || record.GraceTicks.Any(entry => !unlisted.ContainsKey(entry.Key) || entry.Value < 0 || entry.Value > TimeSpan.FromDays(61).Ticks))) throw new InvalidDataException("The HLS segment catalogue has invalid retention times. Cleanup was refused.");
            // Dictionaries are rebuilt with the name comparer because deserialized ones use the
            // default ordinal comparer.
            return record with { UnlistedSince = unlisted, GraceTicks = record.GraceTicks is null ? new Dictionary<string, long>(Names) : new Dictionary<string, long>(record.GraceTicks, Names) };
        }
    }
    private void Save(Record record, bool overwrite)
    {
        // The unique temporary name sits in the same folder as the record.
        var temporary = $"{_path}.{NamespaceId}.{Guid.NewGuid():N}.tmp";
        try
        {
            // Size is checked after serializing, and Flush(true) pushes the bytes to disk before
            // the move.
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(file, record); if (file.Length > MaximumRecordBytes) throw new InvalidDataException("The HLS segment catalogue exceeds its safe size limit."); file.Flush(true); }
            // The finally block deletes the temporary file when the move did not happen.
            File.Move(temporary, _path, overwrite);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private static bool IsOwnedName(string name, string namespaceId, out long sequence)
    {
        sequence = 0;
        var prefix = $"segment-{namespaceId}-";
        // The prefix follows the platform's case rule, while the extensions match only in exact
        // lowercase.
        if (!name.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return false;
        // A trailing ".tmp" is dropped so files still being written count. Example:
        // "segment-<id>-00042.ts.tmp" yields "00042" and sequence 42.
        var suffix = name[prefix.Length..]; if (suffix.EndsWith(".tmp", StringComparison.Ordinal)) suffix = suffix[..^4];
        if (!suffix.EndsWith(".ts", StringComparison.Ordinal)) return false;
        // From 5 to 19 digits are allowed; TryParse still rejects 19-digit values above
        // long.MaxValue.
        var value = suffix[..^3]; return value.Length is >= 5 and <= 19 && value.All(character => character is >= '0' and <= '9') && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out sequence);
    }
    /// <summary>
    /// GraceTicks is optional so records saved without it still deserialize.
    /// </summary>
    private sealed record Record(int Version, string NamespaceId, Dictionary<string, DateTimeOffset> UnlistedSince, Dictionary<string, long>? GraceTicks = null);
}
