using System.Globalization;
using System.Text;

namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>How a file chosen for schedule import uses its bytes.</summary>
public static class ScheduleFileFormats
{
    /// <summary>
    /// Decides the format of <paramref name="path"/> from its content (and extension, where the content does
    /// not tell) rather than trusting the extension alone — an FDOnAir export often arrives under a generic
    /// <c>.txt</c> name. XMLTV is recognised by its <c>&lt;tv</c> and <c>&lt;programme</c> tags.
    /// </summary>
    public static ScheduleFileFormat Detect(string path, string? firstBytes = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Workbooks are checked before any text is sniffed, because decoding a binary container as
        // UTF-8 text says nothing useful about its format.
        if (XlsxScheduleReader.LooksLikeWorkbook(path)) { return ScheduleFileFormat.Workbook; }

        // A caller that already holds the opening text can pass it in, which spares a second open
        // of the file.
        var head = firstBytes ?? ReadHead(path);

        // XMLTV is tested before FDOnAir, so a listing whose text happens to contain the word
        // FDOnAir still reads as XMLTV.
        if (LooksLikeXmltv(head)) { return ScheduleFileFormat.Xmltv; }

        // FDOnAir carries its own signature and normally travels as a named .air/.airx export; the body test
        // is the fallback for renamed copies, and it only trusts tab-shaped rows so a delimited CSV is never
        // mistaken for it.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is ".air" or ".airx" || LooksLikeFdOnAir(head))
        {
            return ScheduleFileFormat.FdOnAir;
        }

        // Anything not recognised otherwise, including an empty head from an unreadable file,
        // falls through to the delimited reader.
        return ScheduleFileFormat.Delimited;
    }

    /// <summary>Reads any supported schedule file into the common view, whatever its shape.</summary>
    public static ImportedSheet Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        return Detect(path) switch
        {
            ScheduleFileFormat.Workbook => XlsxScheduleReader.Read(path),
            ScheduleFileFormat.Xmltv => XmltvScheduleReader.Parse(File.ReadAllText(path), Path.GetFileName(path)),
            ScheduleFileFormat.FdOnAir => FdOnAirScheduleReader.Parse(ReadText(path), Path.GetFileName(path)),
            _ => DelimitedScheduleReader.Read(path),
        };
    }

    internal static bool LooksLikeXmltv(string head)
    {
        return head.Contains("<tv", StringComparison.OrdinalIgnoreCase)
            && head.Contains("<programme", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool LooksLikeFdOnAir(string head)
    {
        if (head.Contains("FDOnAir", StringComparison.OrdinalIgnoreCase)) { return true; }

        // Two or more leading rows whose first field is a small command number: FDOnAir's signature, used
        // when the exporter did not declare itself but the lines plainly are its command file.
        var commandRows = 0;
        // Only the first SniffLines non-empty lines count, and a line cut short at the end of the
        // head can still be one of them.
        foreach (var line in head.Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(SniffLines))
        {
            var fields = line.TrimEnd('\r').Split('\t');
            // A row needs a tab and a first field of plain digits from 0 to 99; a sign, a space
            // inside the digits or a comma-separated row fails the test.
            if (fields.Length >= 2
                && int.TryParse(fields[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var command)
                && command is >= 0 and <= 99)
            {
                commandRows++;
            }
        }

        return commandRows >= 2;
    }

    private static string ReadHead(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var buffer = new byte[HeadBytes];
            var read = stream.Read(buffer, 0, buffer.Length);
            // A multi-byte character split at the 4096-byte limit decodes to a replacement
            // character, which the tag and digit tests can tolerate.
            return Encoding.UTF8.GetString(buffer, 0, read);
        }
        catch (IOException)
        {
            // A file that cannot be opened yields an empty head, so detection still returns a
            // format rather than throwing here.
            return string.Empty;
        }
    }

    private static string ReadText(string path)
    {
        using var stream = File.OpenRead(path);
        // A byte order mark overrides UTF-8, so UTF-16 command files read correctly; files without
        // one are taken as UTF-8.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>Enough bytes to spot an XMLTV header and an FDOnAir signature or first rows.</summary>
    private const int HeadBytes = 4096;

    private const int SniffLines = 12;
}
