/*
 * Turns a delimited schedule file into an ImportedSheet of trimmed cell text. The bytes are
 * sampled first to choose UTF-8 or the nested single-byte Cp1251 encoding. The decoded text is
 * then scanned once to find its delimiter, and a quote-aware state machine splits it into rows.
 * Parse treats the first row as headers only when it has text and none of its cells parse as a
 * time or duration. It drops rows whose cells are all blank.
 */
using System.Text;

namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>
/// Reads delimited text (CSV, semicolon-separated, TSV, pipe-separated) into an
/// <see cref="ImportedSheet"/> with no spreadsheet library. The delimiter is detected per file
/// rather than assumed, and the encoding is either UTF-8 or CP1251 for Cyrillic schedules.
/// </summary>
public static class DelimitedScheduleReader
{
    /// <summary>
    /// Order matters because DetectDelimiter keeps the earlier candidate on equal counts, so a line
    /// with two commas and two semicolons splits on commas.
    /// </summary>
    private static readonly char[] Candidates = [',', ';', '\t', '|'];

    public static ImportedSheet Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        return Read(stream, Path.GetFileName(path));
    }

    /// <summary>
    /// Reads a delimited stream. An explicit UTF-8 BOM wins; otherwise a payload that validates
    /// as UTF-8 is read as UTF-8 and anything else as CP1251.
    /// </summary>
    public static ImportedSheet Read(Stream stream, string name)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Byte-order-mark detection stays on, so a BOM in a stream that could not be sampled still
        // overrides the UTF-8 default.
        using var reader = new StreamReader(stream, DetectEncoding(stream), detectEncodingFromByteOrderMarks: true);
        return Parse(reader.ReadToEnd(), name);
    }

    /// <summary>Parses already-decoded delimited text.</summary>
    public static ImportedSheet Parse(string content, string name)
    {
        ArgumentNullException.ThrowIfNull(content);
        var delimiter = DetectDelimiter(content);
        var rows = Split(content, delimiter);
        if (rows.Count == 0)
        {
            // Split returns no rows only for text with no field characters and no newline, such as
            // an empty string or only carriage returns.
            return new ImportedSheet(name, [], [], MatchMediaByTitle: false);
        }

        var first = rows[0];
        // For example, in a first row "Start;Title" neither cell is a time, so it becomes headers;
        // a row whose cell parses as a time of day stays data.
        var hasHeader = first.Any(cell => cell.Trim().Length > 0) && first.All(cell => !LooksLikeData(cell));
        var headers = hasHeader ? first.Select(cell => cell.Trim()).ToArray() : Array.Empty<string>();
        // Rows are not padded to the header width, so a short row relies on ImportedSheet.Cell
        // returning an empty string for indexes past its end.
        var data = rows
            .Skip(hasHeader ? 1 : 0)
            .Where(row => row.Any(cell => cell.Trim().Length > 0))
            .Select(row => (IReadOnlyList<string>)row.Select(cell => cell.Trim()).ToArray())
            .ToArray();
        return new ImportedSheet(name, headers, data, MatchMediaByTitle: false);
    }

    /// <summary>
    /// The first non-blank line decides: the candidate with the most unquoted occurrences wins,
    /// the earlier candidate on a tie; a line with none of them falls back to the comma.
    /// </summary>
    internal static char DetectDelimiter(string content)
    {
        // Splitting on both line-break characters with RemoveEmptyEntries skips empty lines, and
        // the method returns inside the loop, so only the first non-blank line is counted.
        foreach (var raw in content.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw.Trim().Length == 0)
            {
                continue;
            }

            var best = ',';
            var bestCount = 0;
            foreach (var candidate in Candidates)
            {
                var count = 0;
                var quoted = false;
                foreach (var ch in raw)
                {
                    // Each double quote flips the state, so an escaped pair flips twice and leaves
                    // it unchanged.
                    if (ch == '"')
                    {
                        quoted = !quoted;
                    }
                    else if (!quoted && ch == candidate)
                    {
                        count++;
                    }
                }

                if (count > bestCount)
                {
                    best = candidate;
                    bestCount = count;
                }
            }

            return best;
        }

        return ',';
    }

    /// <summary>
    /// Splits text into rows of untrimmed fields, with the quoted flag as the only state. Inside
    /// quotes every character is kept, including delimiters and line breaks, and a doubled quote
    /// becomes one literal quote. Outside quotes, a carriage return is dropped and a newline ends
    /// the row.
    /// </summary>
    private static List<List<string>> Split(string content, char delimiter)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;

        for (var i = 0; i < content.Length; i++)
        {
            var ch = content[i];
            if (quoted)
            {
                if (ch != '"')
                {
                    field.Append(ch);
                    continue;
                }

                if (i + 1 < content.Length && content[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else
                {
                    quoted = false;
                }

                continue;
            }

            switch (ch)
            {
                case '\r':
                    continue;
                case '\n':
                    row.Add(field.ToString());
                    field.Clear();
                    rows.Add(row);
                    row = [];
                    continue;
                // A quote opens a quoted field only as the field's first character; later in an
                // unquoted field it is kept as text, as in 5" monitor.
                case '"' when field.Length == 0:
                    quoted = true;
                    continue;
                default:
                    if (ch == delimiter)
                    {
                        row.Add(field.ToString());
                        field.Clear();
                    }
                    else
                    {
                        field.Append(ch);
                    }

                    continue;
            }
        }

        // Flushes the last row when the text does not end with a newline. After a trailing newline
        // both the field and the row are empty, so no blank row is added.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Blank cells never count as data, so an empty header cell cannot demote the first row to
    /// data.
    /// </summary>
    private static bool LooksLikeData(string cell)
    {
        var value = cell.Trim();
        return value.Length > 0
               && (ScheduleImportValues.TryParseTimeOfDay(value, out _)
                   || ScheduleImportValues.TryParseSeconds(value, out _, 25));
    }

    /// <summary>
    /// Peeks at up to 64 KiB and restores the position before returning, so the reader decodes from
    /// where the stream started.
    /// </summary>
    private static Encoding DetectEncoding(Stream stream)
    {
        if (!stream.CanSeek)
        {
            return Encoding.UTF8;
        }

        var start = stream.Position;
        // For an empty stream the sample has zero length, strict decoding succeeds, and UTF-8 is
        // chosen.
        var sample = new byte[Math.Min(64 * 1024, stream.Length - start)];
        var read = stream.Read(sample, 0, sample.Length);
        stream.Position = start;
        if (read >= 3 && sample[0] == 0xEF && sample[1] == 0xBB && sample[2] == 0xBF)
        {
            return Encoding.UTF8;
        }

        try
        {
            // Flushes only when the sample reaches the end of the stream. Otherwise a multi-byte
            // character cut at the 64 KiB boundary stays pending instead of raising an error.
            new UTF8Encoding(false, throwOnInvalidBytes: true).GetDecoder()
                .GetCharCount(sample, 0, read, flush: start + read >= stream.Length);
            return new UTF8Encoding(false);
        }
        catch (DecoderFallbackException)
        {
            // Any invalid UTF-8 sequence in the sample selects the single-byte fallback.
            return Cp1251.Instance;
        }
    }

    /// <summary>Windows-1251: ASCII identity plus the Cyrillic upper half.</summary>
    private sealed class Cp1251 : Encoding
    {
        /// <summary>
        /// Byte 0x80 + i maps to HighRange[i], while bytes below 0x80 map to the same code unit.
        /// </summary>
        private const string HighRange = "ЂЃ‚ѓ„…†‡€‰Љ‹ЊЌЋЏђ‘’“”•–—�™љ›њќћџ\u00A0ЎўЈ¤Ґ¦§Ё©Є«¬\u00AD®Ї°±Ііґµ¶·ё№є»јЅѕїАБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдежзийклмнопрстуфхцчшщъыьэюя";

        public static readonly Cp1251 Instance = new();

        /// <summary>
        /// One byte per char in both directions, so every count equals the input length.
        /// </summary>
        public override int GetByteCount(char[] chars, int index, int count) => count;

        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            for (var i = 0; i < charCount; i++)
            {
                var ch = chars[charIndex + i];
                var idx = HighRange.IndexOf(ch);
                // Characters that are neither ASCII nor in HighRange encode as '?'.
                bytes[byteIndex + i] = ch < 0x80 ? (byte)ch : idx >= 0 ? (byte)(0x80 + idx) : (byte)'?';
            }

            return charCount;
        }

        public override int GetCharCount(byte[] bytes, int index, int count) => count;

        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            for (var i = 0; i < byteCount; i++)
            {
                var b = bytes[byteIndex + i];
                chars[charIndex + i] = b >= 0x80 ? HighRange[b - 0x80] : (char)b;
            }

            return byteCount;
        }

        public override int GetMaxByteCount(int charCount) => charCount;

        public override int GetMaxCharCount(int byteCount) => byteCount;
    }
}
