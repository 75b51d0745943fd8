/*
 * Turns the first worksheet of an .xlsx package into an ImportedSheet of trimmed string rows. Read
 * opens the ZIP and resolves the first sheet's part through workbook.xml and its relationships. It
 * then loads the shared-string table and streams the sheet's rows, placing each cell at the column
 * named by its reference. The first row becomes the header only when it has text and none of its
 * cells parses as a time of day or a duration; blank rows are dropped after that. Cell values
 * other than shared strings are kept as stored, so numeric and date cells come back as raw number
 * text.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>
/// Reads the first sheet of an .xlsx workbook with the platform's own XML
/// reader - sharedStrings.xml intern each distinct string once, so a
/// day-long EPG never costs more memory than its text. Formulas, charts,
/// styles and every other sheet are skipped without being parsed.
/// </summary>
public static class XlsxScheduleReader
{
    private const String SpreadsheetNamespace =
        "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const String RelationshipNamespace =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    // A day-long playout schedule is ~3000 rows; the cap keeps a misnamed or
    // hostile file from exhausting memory instead of failing with a message.
    private const Int32 MaximumRows = 20000;

    /// <summary>
    /// This judges by extension only and never opens the file.
    /// </summary>
    public static Boolean LooksLikeWorkbook(String path)
        => Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase);

    public static ImportedSheet Read(String path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        // The file stream is disposed when this returns. The stream overload itself leaves a
        // caller-supplied stream open.
        return Read(stream, Path.GetFileName(path));
    }

    public static ImportedSheet Read(Stream stream, String name)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        var sheetPath = FindFirstSheetPath(archive)
            ?? throw new InvalidDataException("The workbook has no readable sheet.");
        var sharedStrings = ReadSharedStrings(archive);
        var allRows = ReadSheet(archive, sheetPath, sharedStrings);

        if (allRows.Count == 0) return new ImportedSheet(name, Array.Empty<String>(),
            Array.Empty<IReadOnlyList<String>>(), MatchMediaByTitle: false);

        var first = allRows[0];
        // For a first row "Start","Title", neither cell parses, so it is a header. For
        // "06:00","News", the row is data if "06:00" parses as a time of day.
        var hasHeader = first.Any(cell => cell.Trim().Length > 0)
            && first.All(cell => !LooksLikeData(cell));

        // Rows are not padded to the header's length; each row ends at its last stored cell.
        return new ImportedSheet(
            name,
            hasHeader ? first.Select(cell => cell.Trim()).ToArray() : Array.Empty<String>(),
            allRows.Skip(hasHeader ? 1 : 0)
                   .Where(row => row.Any(cell => cell.Trim().Length > 0))
                   .Select(row => (IReadOnlyList<String>)row.Select(cell => cell.Trim()).ToArray())
                   .ToArray(),
            MatchMediaByTitle: false);
    }

    private static String? FindFirstSheetPath(ZipArchive archive)
    {
        var workbook = archive.GetEntry("xl/workbook.xml");
        if (workbook is null) return null;

        String? relationId = null;
        using (var stream = workbook.Open())
        using (var reader = Reader(stream))
        {
            while (reader.Read())
            {
                if (reader is not
                    { NodeType: XmlNodeType.Element, LocalName: "sheet", NamespaceURI: SpreadsheetNamespace })
                    continue;

                // Only the first <sheet> in workbook order is used. Its id, in the relationships
                // namespace, is looked up in workbook.xml.rels.
                relationId = reader.GetAttribute("id", RelationshipNamespace);
                break;
            }
        }

        // Without a relationship id, this falls back to the first xl/worksheets/ entry in ZIP
        // entry order.
        if (relationId is null)
            return archive.Entries
                .FirstOrDefault(entry => entry.FullName.StartsWith("xl/worksheets/", StringComparison.Ordinal))
                ?.FullName;

        var relationships = archive.GetEntry("xl/_rels/workbook.xml.rels");
        if (relationships is null) return null;

        using var relationshipStream = relationships.Open();
        using var relationshipReader = Reader(relationshipStream);
        while (relationshipReader.Read())
        {
            if (relationshipReader is not
                { NodeType: XmlNodeType.Element, LocalName: "Relationship" }
                || relationshipReader.GetAttribute("Id") != relationId)
                continue;

            var target = relationshipReader.GetAttribute("Target");
            if (String.IsNullOrWhiteSpace(target)) return null;
            // Targets are normally relative to xl/, so "worksheets/sheet1.xml" becomes
            // "xl/worksheets/sheet1.xml". An absolute "/xl/worksheets/sheet1.xml" just loses its
            // leading slash.
            target = target.TrimStart('/');
            return target.StartsWith("xl/", StringComparison.Ordinal) ? target : "xl/" + target;
        }

        // When no relationship matches, the null result makes Read throw InvalidDataException.
        return null;
    }

    private static IReadOnlyList<String> ReadSharedStrings(ZipArchive archive)
    {
        var part = archive.GetEntry("xl/sharedStrings.xml");
        // Without this part, every shared-string cell resolves to an empty string.
        if (part is null) return Array.Empty<String>();

        // A string's position in this list is the index that t="s" cells refer to, so the list
        // follows the order of the <si> elements.
        var strings = new List<String>();
        using var stream = part.Open();
        using var reader = Reader(stream);
        while (reader.Read())
        {
            if (reader is not { NodeType: XmlNodeType.Element, LocalName: "si" }) continue;

            // One <si> is one shared string. Rich-text runs concatenate into one
            // value.
            strings.Add(ReadTextOf(reader.ReadSubtree()));
        }
        return strings;
    }

    private static List<List<String>> ReadSheet(
        ZipArchive archive, String sheetPath, IReadOnlyList<String> sharedStrings)
    {
        var rows = new List<List<String>>();
        var part = archive.GetEntry(sheetPath)
            ?? throw new InvalidDataException($"The workbook does not contain '{sheetPath}'.");

        using var stream = part.Open();
        using var reader = Reader(stream);
        List<String>? current = null;

        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element) continue;

            switch (reader.LocalName)
            {
                case "row":
                    // A new <row> closes the previous one, and the last row is added after the
                    // loop.
                    if (current is not null) rows.Add(current);
                    current = new List<String>();
                    // When row 20001 starts, the 20000 stored rows are returned and the rest of
                    // the sheet is not read.
                    if (rows.Count >= MaximumRows) return rows;
                    break;

                // Cells that appear before any <row> are ignored.
                case "c" when current is not null:
                    ReadCell(reader, sharedStrings, current);
                    break;
            }
        }
        if (current is not null) rows.Add(current);
        return rows;
    }

    private static void ReadCell(XmlReader reader, IReadOnlyList<String> sharedStrings, List<String> row)
    {
        var reference = reader.GetAttribute("r");
        var type = reader.GetAttribute("t");
        // This pads the row with empty strings up to the referenced column. For example, "D3"
        // after one stored cell adds two blanks, then the value lands at index 3. With no
        // reference, the cell goes at the next position. A reference to a column already filled
        // appends rather than overwrites.
        var column = ColumnOf(reference, row.Count);
        while (row.Count < column) row.Add(String.Empty);

        var value = String.Empty;
        if (!reader.IsEmptyElement)
        {
            using var cell = reader.ReadSubtree();
            // The first Read places the subtree on the <c> element itself, so the loop sees its
            // children: <v> holds the raw value and <is> an inline string.
            cell.Read();
            while (cell.Read())
            {
                if (cell.NodeType != XmlNodeType.Element) continue;
                switch (cell.LocalName)
                {
                    case "v":
                        value = cell.ReadElementContentAsString();
                        break;
                    case "is":
                        value = ReadTextOf(cell.ReadSubtree());
                        break;
                }
            }
        }

        // With t="s", the value is an index into the shared strings. NumberStyles.None accepts
        // digits only, an out-of-range index gives an empty string, and text that fails to parse
        // is kept as is.
        if (type == "s" && Int32.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var idx))
            value = idx >= 0 && idx < sharedStrings.Count ? sharedStrings[idx] : String.Empty;

        row.Add(value);
    }

    /// <summary>Concatenates every &lt;t&gt; text node inside a subtree element.</summary>
    private static String ReadTextOf(XmlReader subtree)
    {
        var text = new StringBuilder();
        using (subtree)
        {
            while (subtree.Read())
            {
                if (subtree is not { NodeType: XmlNodeType.Element, LocalName: "t" }) continue;
                text.Append(subtree.ReadElementContentAsString());
            }
        }
        return text.ToString();
    }

    /// <summary>"B7" → 1, "AA1" → 26; unparsable → <paramref name="fallback"/>.</summary>
    internal static Int32 ColumnOf(String? reference, Int32 fallback)
    {
        if (String.IsNullOrEmpty(reference)) return fallback;
        var column = 0;
        foreach (var ch in reference)
        {
            // This reads the letter prefix in base 26 with A=1. "AA" gives 1*26+1 = 27, and
            // subtracting one gives index 26. A reference that starts with a digit leaves 0, so
            // the fallback is returned.
            if (!Char.IsAsciiLetter(ch)) break;
            column = column * 26 + (Char.ToUpperInvariant(ch) - 'A' + 1);
        }
        return column > 0 ? column - 1 : fallback;
    }

    /// <summary>
    /// CloseInput is false, so each ZIP entry stream is closed by its own using block. With DTDs
    /// prohibited, a DTD in any part makes reading throw.
    /// </summary>
    private static XmlReader Reader(Stream stream) => XmlReader.Create(stream, new XmlReaderSettings
    {
        DtdProcessing = DtdProcessing.Prohibit, // <!ENTITY> expansion is an (billion laughs) attack vector
        XmlResolver = null,
        IgnoreComments = true,
        CloseInput = false
    });

    private static Boolean LooksLikeData(String cell)
        => ScheduleImportValues.TryParseTimeOfDay(cell, out _)
           || ScheduleImportValues.TryParseSeconds(cell, out _, 25);
}
