/*
 * Converts between "hh:mm:ss:ff" timecode text and absolute frame counts at a given frame rate.
 * Both parsers accept exactly four colon-separated digit groups, with minutes and seconds below 60
 * and frames below the rate. Durations must also be positive, while positions may be zero.
 * FormatDuration writes a frame count back out in the same shape.
 */
using System;
using System.Globalization;

namespace LantaNix.UI.ViewModels;

internal static class PlayoutScheduleTimecode
{
    public static bool TryParseDuration(string value, int framesPerSecond, out long frames)
    {
        frames = 0;
        // A non-positive rate or blank text fails with frames left at 0.
        if(framesPerSecond <= 0 || string.IsNullOrWhiteSpace(value))
            return false;

        string[] parts = value.Trim().Split(':');
        // NumberStyles.None admits digits only, with no sign or spaces, and hours have no upper
        // limit short of overflow.
        if(parts.Length != 4
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int hours)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minutes)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int seconds)
            || !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out int frame)
            || hours<0
            || minutes<0||minutes>59
            || seconds<0||seconds>59
            || frame<0||frame>=framesPerSecond)
        {
            return false;
        }

        try
        {
            // At 25 fps, "01:02:03:04" gives ((1*60+2)*60+3)*25+4 = 93079.
            frames=checked((((hours*60L)+minutes)*60L+seconds)*framesPerSecond+frame);
            // A zero-length duration such as "00:00:00:00" parses but is still rejected.
            return frames>0;
        }
        catch(OverflowException)
        {
            // Hour counts large enough to overflow long fail instead of wrapping.
            return false;
        }
    }

    public static bool TryParsePosition(string value, int framesPerSecond, out long frames)
    {
        frames=0;
        if(framesPerSecond<=0||string.IsNullOrWhiteSpace(value))
            return false;

        string[] parts=value.Trim().Split(':');
        if(parts.Length!=4
            ||!int.TryParse(parts[0],NumberStyles.None,CultureInfo.InvariantCulture,out int hours)
            ||!int.TryParse(parts[1],NumberStyles.None,CultureInfo.InvariantCulture,out int minutes)
            ||!int.TryParse(parts[2],NumberStyles.None,CultureInfo.InvariantCulture,out int seconds)
            ||!int.TryParse(parts[3],NumberStyles.None,CultureInfo.InvariantCulture,out int frame)
            ||hours<0
            ||minutes<0||minutes>59
            ||seconds<0||seconds>59
            ||frame<0||frame>=framesPerSecond)
        {
            return false;
        }

        try
        {
            frames=checked((((hours*60L)+minutes)*60L+seconds)*framesPerSecond+frame);
            // Unlike a duration, a position of frame zero is valid.
            return true;
        }
        catch(OverflowException)
        {
            return false;
        }
    }

    public static string FormatDuration(long frames, int framesPerSecond)
    {
        // Negative frames or a non-positive rate produce a dash instead of a timecode.
        if(frames<0||framesPerSecond<=0)
            return "—";

        long seconds = frames / framesPerSecond;
        long frame = frames % framesPerSecond;
        // Hours are not wrapped at 24 and may run past two digits, while 93079 at 25 fps formats
        // back to "01:02:03:04".
        long hours = seconds / 3600;
        long minutes = seconds / 60 % 60;
        long second = seconds % 60;
        return $"{hours:D2}:{minutes:D2}:{second:D2}:{frame:D2}";
    }
}
