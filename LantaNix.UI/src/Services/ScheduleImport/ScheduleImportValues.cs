using System.Globalization;

namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>
/// Culture-invariant reading of schedule source values. A spreadsheet writes
/// dates as dates, a tool types times as numbers, and every language renders
/// the same seconds count with a different decimal comma — the import must
/// not depend on the operator's locale to mean what a file means.
/// </summary>
public static class ScheduleImportValues
{
    /// <summary>
    /// A clock time. Accepts @c HH:mm, @c HH:mm:ss, a padded @c HH:MM:SS:FF
    /// (the frame component contributes no time of day), the current
    /// culture's form, and finally a bare day fraction such as what a
    /// spreadsheet yields for a cell formatted as @c hh:mm:ss.
    /// </summary>
    public static bool TryParseTimeOfDay(string? value, out TimeOnly time)
    {
        time = default;
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return false;
        }

        var parts = text.Split(':');
        // The hour part must be plain digits. With it, "HH:mm:ss:ff" is cut to three parts,
        // dropping the frames, while "HH:mm:ss" is unchanged.
        if (parts.Length is >= 3 and <= 4 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out _))
        {
            text = string.Join(':', parts.Take(3));
        }

        // The invariant culture is tried first, so locale-specific forms win only when it fails.
        if (TimeOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
            || TimeOnly.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out time))
        {
            return true;
        }

        // A spreadsheet time cell arrives as a day fraction. The whole-day part is dropped, so 1.5
        // reads as 12:00, and rounding is clamped to stay below midnight.
        if (TryParseNumber(text, out var fraction) && fraction is >= 0 and < 100000)
        {
            var ticks = Math.Clamp((long)Math.Round((fraction - Math.Floor(fraction)) * TimeSpan.TicksPerDay), 0L, TimeSpan.TicksPerDay - 1);
            time = new TimeOnly(ticks);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Seconds of duration. Accepts @c MM:SS, @c H:MM:SS and @c H:MM:SS:FF
    /// (with frames, every component must be a whole number), and a number
    /// with any decimal separator; a number below one is read as a fraction
    /// of a day, as a spreadsheet writes a time cell.
    /// </summary>
    public static bool TryParseSeconds(string? value, out double seconds, int sourceFramesPerSecond = 25)
    {
        seconds = 0;
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return false;
        }

        var parts = text.Split(':');
        if (parts.Length is 2 or 3 or 4)
        {
            var components = new double[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!TryParseNumber(parts[i], out components[i]) || !double.IsFinite(components[i]) || components[i] < 0)
                {
                    return false;
                }
            }

            if (parts.Length == 4)
            {
                // Frames must stay below the source rate. At 25 fps, "00:00:10:24" is valid and
                // "00:00:10:25" is not, and fractional parts are refused here.
                if (sourceFramesPerSecond <= 0 || components.Any(number => number != Math.Truncate(number)) || components[1] >= 60 || components[2] >= 60 || components[3] >= sourceFramesPerSecond)
                {
                    return false;
                }
            }

            seconds = parts.Length switch
            {
                2 => components[0] * 60 + components[1],
                3 => components[0] * 3600 + components[1] * 60 + components[2],
                _ => components[0] * 3600 + components[1] * 60 + components[2] + components[3] / sourceFramesPerSecond,
            };
            // A zero duration counts as a parse failure, so the caller falls back to other
            // durations.
            return double.IsFinite(seconds) && seconds > 0;
        }

        if (!TryParseNumber(text, out var number) || !double.IsFinite(number) || number <= 0)
        {
            return false;
        }

        // A value below 1 is a day fraction, so 0.5 reads as 43200 seconds. A value of 1 or more
        // is read as seconds.
        seconds = number < 1 ? number * 86400 : number;
        return true;
    }

    public static long ToFrames(double seconds, int framesPerSecond)
        => framesPerSecond <= 0 || seconds <= 0 ? 0 : Math.Max(1, (long)Math.Round(seconds * framesPerSecond));

    private static bool TryParseNumber(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
