/*
 * Expands brace-delimited fields in a text from a wall-clock instant and a frame-based programme
 * schedule. Expand walks the text left to right. It copies everything outside braces unchanged and
 * hands each inner token to Resolve. A token for which Resolve returns null stays in the output
 * literally. Times are shown in the schedule's time zone, else the channel's, else the machine's
 * local zone. From builds the schedule Expand reads, ordered by start frame so that At and After
 * return the earliest matching item.
 */
using System.Globalization;
using System.Text;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>
/// Die **rollen- und zeitgebundenen** Felder, die ein als `text` gebautes grafisches Layer trägt.
/// </summary>
public static class GraphicsTextFields
{
    /// <summary>Die Felder, aus denen die Standardvorlagen leben.</summary>
    public static readonly IReadOnlyList<string> Known =
    [
        "{clock:HH:mm}", // Wanduhr
        "{date}",
        "{now.title}",
        "{next.title}",
        "{next.start}",
        "{weather:temp}",
    ];

    /// <summary>Enthält `text` etwas zu ersetzen? Billiger Vortest.</summary>
    public static bool HasFields(string text) => text is not null && text.IndexOf('{') >= 0 && text.IndexOf('}') > text.IndexOf('{');

    /// <summary>
    /// Ersetzt die Felder in `text` gegen den Stand von `now`.
    /// </summary>
    public static string Expand(string text, DateTimeOffset now, long planFrame, GraphicsProgrammeSchedule schedule = null, string channelTimeZoneId = null, Func<string, string> feed = null)
    {
        // Null and texts without a later closing brace come back as they are, without allocating a
        // builder.
        if (!HasFields(text))
        {
            return text;
        }

        var order = schedule ?? GraphicsProgrammeSchedule.Empty;
        // A time zone id set on the schedule overrides the channel id; an unknown id falls back to
        // the local zone.
        var zone = ResolveZone(order.TimeZoneId ?? channelTimeZoneId);
        // Converting once means clock and date in one text show the same instant.
        var local = TimeZoneInfo.ConvertTime(now, zone);

        var result = new StringBuilder(text.Length + 32);
        var cursor = 0;
        while (cursor < text.Length)
        {
            var open = text.IndexOf('{', cursor);
            if (open < 0)
            {
                result.Append(text, cursor, text.Length - cursor);
                break;
            }
            var close = text.IndexOf('}', open + 1);
            // An unmatched opening brace ends parsing, and the rest is copied verbatim.
            if (close < 0)
            {
                result.Append(text, cursor, text.Length - cursor);
                break;
            }

            result.Append(text, cursor, open - cursor);
            var token = text[(open + 1)..close];
            // When Resolve returns null, the original token is kept, braces included, so "{foo}"
            // stays "{foo}".
            result.Append(Resolve(token, local, planFrame, order, zone, feed) ?? text[open..(close + 1)]);
            cursor = close + 1;
        }
        return result.ToString();
    }

    private static string Resolve(string token, DateTimeOffset local, long planFrame, GraphicsProgrammeSchedule order, TimeZoneInfo zone, Func<string, string> feed)
    {
        var colon = token.IndexOf(':');
        // The split happens at the first colon, so "Clock:HH:mm:ss" gives the name "clock" and the
        // format "HH:mm:ss"; the name is case-insensitive.
        var name = (colon < 0 ? token : token[..colon]).Trim().ToLowerInvariant();
        var format = colon < 0 ? null : token[(colon + 1)..];

        switch (name)
        {
            case "clock":
                return Format(local, format, "HH:mm");
            case "date":
                return Format(local, format, "dd.MM.yyyy");
            case "now.title":
                // With no item running, the field becomes empty instead of staying literal.
                return order.At(planFrame)?.Title ?? string.Empty;
            case "next.title":
                return order.After(planFrame)?.Title ?? string.Empty;
            case "next.start":
                {
                    var next = order.After(planFrame);
                    // The next start is converted into the same zone as the clock field.
                    return next is null ? string.Empty : Format(TimeZoneInfo.ConvertTime(next.StartsAt, zone), format, "HH:mm");
                }
            case "weather":
                // Without a format or a feed, a weather token stays literal; otherwise the trimmed
                // format is passed as the feed key.
                return format is null || feed is null ? null : feed(format.Trim());
            default:
                return null; // unbekanntes Feld: der Token bleibt buchstäblich stehen
        }
    }

    private static string Format(DateTimeOffset value, string format, string fallback)
    {
        // An empty or whitespace format uses the field's default pattern.
        var pattern = string.IsNullOrWhiteSpace(format) ? fallback : format;
        try
        {
            return value.ToString(pattern, CultureInfo.CurrentCulture);
        }
        catch (FormatException)
        {
            // Ein kaputtes Muster soll kein Band niederlegen.
            return value.ToString(fallback, CultureInfo.CurrentCulture);
        }
    }

    private static TimeZoneInfo ResolveZone(string timeZoneId)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId))
        {
            return TimeZoneInfo.Local;
        }
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return TimeZoneInfo.Local;
        }
    }

    /// <summary>
    /// Die Sendeordnung aus der Startliste: jede Aktion ist eine Sendung — mit dem Titel, den der
    /// Redakteur dem Event angelegt hat.
    /// </summary>
    public static GraphicsProgrammeSchedule From(IEnumerable<(long Frame, long EndFrame, string EventId, DateTimeOffset At)> actions, IReadOnlyDictionary<string, string> eventTitles, string timeZoneId)
    {
        var items = new List<GraphicsProgrammeItem>();
        // Sorting by frame makes At and After find the earliest item when several match.
        foreach (var action in actions.OrderBy(item => item.Frame))
        {
            var (frame, end, eventId, at) = action;
            // Actions without an event id or a known title get a null title, which After skips.
            var title = eventId is not null && eventTitles.TryGetValue(eventId, out var named) ? named : null;
            items.Add(new GraphicsProgrammeItem(frame, end, title, at));
        }
        return new GraphicsProgrammeSchedule(items, timeZoneId);
    }
}
