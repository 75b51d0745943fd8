namespace LantaNix.Playout.Infrastructure.Reporting;

using System.IO.Compression;
using System.Text;
using System.Text.Json;

/// <summary>
/// Writes a support bundle: a caller-chosen selection of texts and diagnostic files
/// combined into one zip for a support ticket. Redaction is
/// applied first, so the bundle is safe to attach.
/// </summary>
public static class SupportBundle
{
    /// <summary>Per-file cap: only the tail of an oversized file is included.</summary>
    public const long MaximumFileBytes = 8L * 1024 * 1024;

    /// <summary>Overall cap on the archive's source size — entries that would exceed it are skipped.</summary>
    public const long MaximumTotalBytes = 48L * 1024 * 1024;

    /// <summary>The manifest entry name — always present.</summary>
    public const string ManifestName = "bundle-manifest.json";

    /// <summary>
    /// Zips <paramref name="texts"/> (redacted before writing) and
    /// <paramref name="files"/> (path-addressed, redacted as they're read) to
    /// <paramref name="destinationPath"/>. A file that can't be read is recorded in the
    /// manifest rather than aborting the bundle.
    /// </summary>
    public static SupportBundleResult Write(
        string destinationPath,
        IReadOnlyList<SupportBundleText> texts,
        IReadOnlyList<SupportBundleFile> files)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(texts);
        ArgumentNullException.ThrowIfNull(files);

        var target = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var included = new List<string>();
        var skipped = new List<string>();
        var budget = MaximumTotalBytes;

        using (var stream = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var entry in texts)
            {
                var content = OperationsExport.Redact(entry.Content) ?? string.Empty;
                var bytes = Encoding.UTF8.GetBytes(content);
                // The budget counts uncompressed bytes after redaction, so the archive on disk is
                // normally smaller than MaximumTotalBytes.
                if (bytes.Length > budget)
                {
                    skipped.Add($"{entry.Name}: would exceed the bundle size limit");
                    continue;
                }

                budget -= bytes.Length;
                WriteEntry(archive, entry.Name, bytes);
                included.Add(entry.Name);
            }

            foreach (var entry in files)
            {
                if (string.IsNullOrWhiteSpace(entry.SourcePath) || !File.Exists(entry.SourcePath))
                {
                    skipped.Add($"{entry.Name}: not found");
                    continue;
                }

                byte[] bytes;
                try
                {
                    bytes = ReadRedactedTail(entry.SourcePath, MaximumFileBytes, out var truncated);
                    // A truncated file is still included; it is listed under skipped only to
                    // record that its head was dropped.
                    if (truncated)
                    {
                        skipped.Add($"{entry.Name}: only the last {MaximumFileBytes / 1024 / 1024} MB were taken");
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A read failure goes into the manifest instead of aborting, so one locked or
                    // forbidden file never costs the whole bundle.
                    skipped.Add($"{entry.Name}: {ex.Message}");
                    continue;
                }

                // An entry that does not fit is skipped rather than cut, so a later, smaller file
                // can still use the remaining budget.
                if (bytes.Length > budget)
                {
                    skipped.Add($"{entry.Name}: would exceed the bundle size limit");
                    continue;
                }

                budget -= bytes.Length;
                WriteEntry(archive, entry.Name, bytes);
                included.Add(entry.Name);
            }

            // The manifest is written last so it can list every decision made above; it is outside
            // the budget, so it is always present.
            WriteEntry(archive, ManifestName, Encoding.UTF8.GetBytes(BuildManifest(included, skipped)));
        }

        // Added after BuildManifest, so the manifest never lists itself but the returned result
        // does.
        included.Add(ManifestName);
        // The length is read only after the using blocks close, so the zip central directory has
        // been flushed and the size is final.
        return new SupportBundleResult(target, new FileInfo(target).Length, included, skipped);
    }

    private static string BuildManifest(IReadOnlyList<string> entries, IReadOnlyList<string> skipped)
    {
        var builder = new StringBuilder();
        builder.Append("{\n  \"createdAtUtc\": \"")
            .Append(DateTimeOffset.UtcNow.ToString("O"))
            .Append("\",\n  \"entries\": [");
        for (var index = 0; index < entries.Count; index++)
        {
            // Each name goes through JsonSerializer so quotes, backslashes and control characters
            // in names or exception messages stay valid JSON.
            builder.Append(index == 0 ? "\n    " : ",\n    ").Append(Quote(entries[index]));
        }

        // An empty list is written as "[]" with no inner line break.
        builder.Append(entries.Count == 0 ? "" : "\n  ")
            .Append("],\n  \"skipped\": [");
        for (var index = 0; index < skipped.Count; index++)
        {
            builder.Append(index == 0 ? "\n    " : ",\n    ").Append(Quote(skipped[index]));
        }

        builder.Append(skipped.Count == 0 ? "" : "\n  ")
            .Append("]\n}\n");
        return builder.ToString();
    }

    private static string Quote(string value)
    {
        return JsonSerializer.Serialize(value);
    }

    private static void WriteEntry(ZipArchive archive, string name, byte[] bytes)
    {
        using var entryStream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        entryStream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Reads the final <paramref name="maximumBytes"/> of the file, redacted — and drops the
    /// first, potentially partial, line of a tail that isn't the whole file.
    /// </summary>
    private static byte[] ReadRedactedTail(string path, long maximumBytes, out bool truncated)
    {
        // FileShare.ReadWrite | FileShare.Delete lets a log that the playout process is still
        // writing or rotating be opened; a stricter share mode would fail with an IOException and
        // the file would only be listed as skipped.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        truncated = file.Length > maximumBytes;
        if (truncated)
        {
            file.Seek(-maximumBytes, SeekOrigin.End);
        }

        // A seek into the middle of the file lands past any byte order mark, so BOM detection is
        // only enabled when reading from the start.
        using var reader = new StreamReader(file, Encoding.UTF8, detectEncodingFromByteOrderMarks: !truncated);
        if (truncated)
        {
            // The seek can land mid-line or mid-character, so the first partial line is discarded;
            // the tail is therefore usually slightly shorter than maximumBytes.
            reader.ReadLine();
        }

        var content = OperationsExport.Redact(reader.ReadToEnd()) ?? string.Empty;
        if (!truncated)
        {
            return Encoding.UTF8.GetBytes(content);
        }

        // State the cut in the output, so the ticket isn't misread as the whole log.
        var header = $"[... earlier lines omitted: only the last {maximumBytes / 1024 / 1024} MB of this file are included ...]" + Environment.NewLine;
        // The returned bytes can exceed maximumBytes by the header and by any growth from
        // redaction, so the per-file cap is approximate, not exact.
        return Encoding.UTF8.GetBytes(header + content);
    }
}

public sealed record XmltvChannel(string Id, string DisplayName);

/// <summary>
/// One EPG entry.
/// </summary>
public sealed record XmltvProgramme(
    string ChannelId,
    DateTimeOffset Start,
    DateTimeOffset Stop,
    string Title,
    string? Description = null,
    string? Category = null);
