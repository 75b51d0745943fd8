/*
 * Builds an XMLTV guide document as a string from channel and programme lists. Build writes the
 * header with the generation time in UTC, then one channel element per distinct id, then the
 * programme elements. Every text value passes through Escape, and programme times go through
 * Instant. Both lists are sorted ordinally, so the same input always yields the same text.
 */
using System.Globalization;
using System.Text;

namespace LantaNix.Playout.Infrastructure.Reporting;

public static class XmltvExport
{
    /// <summary>
    /// Fourteen-digit timestamp without zone; the offset is appended separately.
    /// </summary>
    private const string TimeFormat = "yyyyMMddHHmmss";

    public static string Build(
        IReadOnlyList<XmltvChannel> channels,
        IReadOnlyList<XmltvProgramme> programmes,
        DateTimeOffset generatedAt)
    {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(programmes);

        var output = new StringBuilder();
        output.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        output.Append("<!DOCTYPE tv SYSTEM \"xmltv.dtd\">\n");
        // The generation time is converted to UTC first so the fixed +0000 suffix holds; 10:00 at
        // +02:00 is written with hour 08.
        output.Append("<tv generator-info-name=\"LantaNix Playout\" date=\"")
            .Append(generatedAt.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture))
            .Append(" +0000\">\n");

        // For duplicate channel ids only the first entry in input order is kept, and channels are
        // then sorted by id with ordinal comparison.
        foreach (var channel in channels
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            output.Append("  <channel id=\"").Append(Escape(channel.Id)).Append("\">\n");
            output.Append("    <display-name>").Append(Escape(channel.DisplayName)).Append("</display-name>\n");
            output.Append("  </channel>\n");
        }

        // Programmes sort by channel, then start instant, then title; exact ties keep their input
        // order because the sort is stable.
        foreach (var programme in programmes
            .OrderBy(item => item.ChannelId, StringComparer.Ordinal)
            .ThenBy(item => item.Start)
            .ThenBy(item => item.Title, StringComparer.Ordinal))
        {
            output.Append("  <programme start=\"").Append(Instant(programme.Start))
                .Append("\" stop=\"").Append(Instant(programme.Stop))
                .Append("\" channel=\"").Append(Escape(programme.ChannelId))
                .Append("\">\n");
            output.Append("    <title>").Append(Escape(programme.Title)).Append("</title>\n");
            // Blank descriptions and categories are omitted instead of being written as empty
            // elements.
            if (!string.IsNullOrWhiteSpace(programme.Description))
            {
                output.Append("    <desc>").Append(Escape(programme.Description)).Append("</desc>\n");
            }
            if (!string.IsNullOrWhiteSpace(programme.Category))
            {
                output.Append("    <category>").Append(Escape(programme.Category)).Append("</category>\n");
            }
            output.Append("  </programme>\n");
        }

        output.Append("</tv>\n");
        return output.ToString();
    }

    /// <summary>
    /// Keeps the value's own offset rather than converting to UTC; 21:30 at -05:30 ends in 213000
    /// -0530, using the absolute hours and minutes of the offset.
    /// </summary>
    private static string Instant(DateTimeOffset value)
    {
        var offset = value.Offset;
        var sign = offset < TimeSpan.Zero ? '-' : '+';
        var magnitude = offset.Duration();
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{value.ToString(TimeFormat, CultureInfo.InvariantCulture)} {sign}{magnitude.Hours:D2}{magnitude.Minutes:D2}");
    }

    /// <summary>
    /// Escapes the five XML special characters, turns newlines into spaces and drops carriage
    /// returns, so CRLF becomes a single space.
    /// </summary>
    private static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var output = new StringBuilder(value.Length + 16);
        foreach (var character in value)
        {
            switch (character)
            {
                case '\r':
                    break;
                case '&':
                    output.Append("&amp;");
                    break;
                case '<':
                    output.Append("&lt;");
                    break;
                case '>':
                    output.Append("&gt;");
                    break;
                case '"':
                    output.Append("&quot;");
                    break;
                case '\'':
                    output.Append("&apos;");
                    break;
                case '\n':
                    output.Append(' ');
                    break;
                default:
                    // Other control characters are dropped; tab is the only one kept.
                    if (!char.IsControl(character) || character == '\t')
                    {
                        output.Append(character);
                    }
                    break;
            }
        }
        return output.ToString();
    }
}
