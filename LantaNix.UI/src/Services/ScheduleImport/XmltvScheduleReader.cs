using System.Globalization;
using System.Xml.Linq;

namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>
/// Brings an XMLTV programme listing into the import as one scheduled event per programme, so a playlist can
/// be lined up against someone else's guide without retyping it.
/// </summary>
/// <remarks>
/// XMLTV is the de-facto interchange format of EPG listings: a <c>&lt;tv&gt;</c> root holding
/// <c>&lt;programme&gt;</c> elements that carry a <c>start</c> and <c>stop</c> instant and a <c>title</c>.
/// There is no column vocabulary to learn, so unlike the delimited reader this maps every programme and
/// leaves naming them to the operator: a programme's title is rarely the media file's name, so the file
/// column is left empty.
///
/// Only the <c>&lt;programme&gt;</c> elements are imported; their other children such as <c>sub-title</c>
/// are ignored. No external DTD or entity is resolved, so a hostile file never makes the reader fetch anything.
/// </remarks>
public static class XmltvScheduleReader
{
    /// <summary>
    /// Parses XMLTV text. The start written for each programme is the wall-clock time in the offset the
    /// listing gives for it, so each start keeps the clock it was listed at.
    /// </summary>
    public static ImportedSheet Parse(string content, string name)
    {
        ArgumentNullException.ThrowIfNull(content);

        XDocument document;
        try
        {
            // The parse reads only the given string and fetches nothing from outside it; malformed
            // markup turns into InvalidDataException so callers deal with one error type.
            document = XDocument.Parse(content, LoadOptions.None);
        }
        catch (System.Xml.XmlException ex)
        {
            throw new InvalidDataException($"This is not a readable XMLTV file: {ex.Message}", ex);
        }

        var rows = new List<IReadOnlyList<string>>();
        // Matches unqualified programme elements at any depth, not only those directly under tv.
        foreach (var programme in document.Descendants("programme"))
        {
            var start = ParseInstant((string?)programme.Attribute("start"));
            var stop = ParseInstant((string?)programme.Attribute("stop"));
            var title = programme.Elements("title").FirstOrDefault()?.Value.Trim() ?? string.Empty;

            // A programme with a start but no title is kept, and so is one with a title but no
            // start.
            if (title.Length == 0 && start is null)
            {
                // Nothing a playlist entry could be built from; leave it out rather than import a blank row.
                continue;
            }

            // The duration is left empty unless both instants exist and stop is after start. Spans
            // of a day or more lose the whole days: 25 hours prints as 01:00:00.
            var duration = start is { } on && stop is { } off && off > on
                ? (off - on).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
                : string.Empty;

            rows.Add(
            [
                start is { } at ? at.ToString("HH:mm:ss", CultureInfo.InvariantCulture) : string.Empty,
                title,
                duration,
                string.Empty,
                (string?)programme.Attribute("channel") ?? string.Empty,
            ]);
        }

        return new ImportedSheet(name, ["Start", "Title", "Duration", "File", "Channel"], rows, MatchMediaByTitle: true);
    }

    /// <summary>
    /// Parses an XMLTV date/time token — <c>YYYYMMDDhhmmss</c> and an optional <c>&lt;sp&gt; +hhmm</c> offset.
    /// Null when there is no instant to read, which a programme without a valid <c>start</c> is.
    /// </summary>
    internal static DateTimeOffset? ParseInstant(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        // Shorter than the 14 date digits means there is no instant to read.
        if (text.Length < LocalDigits) { return null; }

        if (!DateTime.TryParseExact(
            text[..LocalDigits], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
        {
            return null;
        }

        var zone = text[LocalDigits..].Trim();
        // The offset digits must be unsigned; if they are malformed the token is read as UTF, the
        // same as when no offset is given.
        if (zone.Length >= OffsetLength
            && zone[0] is '+' or '-'
            && int.TryParse(zone.Substring(1, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var hours)
            && int.TryParse(zone.Substring(3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var minutes))
        {
            // An hour value over 23 builds a span past a day, which DateTimeOffset rejects by
            // throwing.
            var offset = new TimeSpan(hours, minutes, 0);
            return new DateTimeOffset(local, zone[0] == '-' ? -offset : offset);
        }

        // A missing offset means the listing is in UTC.
        return new DateTimeOffset(local, TimeSpan.Zero);
    }

    /// <summary><c>YYYYMMDDhhmmss</c>.</summary>
    private const int LocalDigits = 14;

    /// <summary><c>&lt;sp&gt;hhmm</c>, where <c>&lt;sp&gt;</c> is <c>+</c> or <c>-</c>.</summary>
    private const int OffsetLength = 5;
}
