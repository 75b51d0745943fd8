using System.Globalization;

namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>
/// Brings an FDOnAir command file into the import as the scheduled events its play rows describe, giving the
/// first play row after a wait command the clock time that wait declares. Command codes and field layout are
/// FDOnAir's own, which is why this reads its own numbering rather than going through the delimited mapping.
/// </summary>
public static class FdOnAirScheduleReader
{
    /// <summary>Commands that put media on air; everything else carries no playlist event.</summary>
    private static readonly HashSet<int> PlayCommands = [1, 2, 3, 12, 13];

    /// <summary>Commands that hold the schedule until a clock time goes by.</summary>
    private static readonly HashSet<int> WaitCommands = [4, 5, 6, 20];

    /// <summary>Parses FDOnAir command-file text into an event for every play command.</summary>
    public static ImportedSheet Parse(string content, string name)
    {
        ArgumentNullException.ThrowIfNull(content);

        var rows = new List<IReadOnlyList<string>>();
        // A wait's clock applies to the next play row only; once that row uses it, it is cleared.
        var pendingStart = (string?)null;

        foreach (var raw in content.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Blank lines and lines starting with # or ; are comments and never change the pending
            // start.
            if (line.Trim().Length == 0 || line.StartsWith('#') || line.StartsWith(';')) { continue; }

            var fields = line.Split('\t');
            if (!int.TryParse(fields[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var command))
            {
                continue;
            }

            var args = fields.Skip(1).Select(field => field.Trim()).ToArray();

            if (WaitCommands.Contains(command))
            {
                // A wait with no clock-shaped field keeps the start from an earlier wait instead
                // of clearing it.
                pendingStart = args.FirstOrDefault(LooksLikeClock) ?? pendingStart;
                continue;
            }

            if (!PlayCommands.Contains(command))
            {
                continue;
            }

            // A play row carries the media file and its duration as written ("HH:MM:SS.FF"). Any other field
            // that is not a clock time is the operator's free-text label; failing that the entry is named after
            // the file it plays, which is what the playlist will call it.
            var file = args.FirstOrDefault(field => LooksLikeFile(field) && !LooksLikeClock(field)) ?? string.Empty;
            // A duration is a clock shape that has a fractional part, such as 00:30:00.00, which
            // sets it apart from a bare start time such as 20:00:00.
            var duration = args.FirstOrDefault(LooksLikeDuration) ?? string.Empty;
            // The first leftover non-clock field is the label; a row whose only fields are a file
            // and a duration is titled after the file, so clip.mxf becomes clip.
            var label = args.FirstOrDefault(field =>
                    field.Length > 0 && field != file && field != duration && !LooksLikeClock(field))
                ?? (file.Length > 0 ? Path.GetFileNameWithoutExtension(file) : string.Empty);

            // A row with neither a label nor a file is skipped, and the pending start waits for
            // the next play row.
            if (label.Length == 0 && file.Length == 0) { continue; }

            rows.Add([pendingStart ?? string.Empty, label, duration, file, string.Empty]);
            pendingStart = null;
        }

        return new ImportedSheet(name, ["Start", "Title", "Duration", "File", "Id"], rows, MatchMediaByTitle: false);
    }

    private static bool LooksLikeFile(string value)
    {
        // A file needs a path separator or an extension, and that extension must be 1 to 4
        // characters after the dot, so .mxf passes and .backup does not.
        return value.Length > 0 && (value.Contains('\\') || value.Contains('/') || Path.HasExtension(value))
            && Path.GetExtension(value).Length is > 1 and <= 5;
    }

    private static bool LooksLikeClock(string value)
    {
        var parts = value.Split(':');
        // Three or four colon parts with an hour under 24; anything after a dot in the later parts
        // is ignored, and the minutes and seconds are not range-checked.
        return parts.Length is >= 3 and <= 4
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var hour)
            && hour < 24
            && parts.Skip(1).All(part => int.TryParse(
                part.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out _));
    }

    private static bool LooksLikeDuration(string value) => value.Contains('.') && LooksLikeClock(value);
}
