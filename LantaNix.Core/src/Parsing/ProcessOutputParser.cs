using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LantaNix.Core.Parsing
{
    public static partial class ProcessOutputParser
    {
        [GeneratedRegex(@"\s+", RegexOptions.Compiled)]
        private static partial Regex CreateWhitespaceRegex();

        private static readonly Regex WhitespaceRegex = CreateWhitespaceRegex();

        /// <summary>
        /// Parses FPS from an FFmpeg stderr line.
        /// Extracts the value after "fps=" and rounds it to the nearest integer.
        /// Uses CultureInfo.InvariantCulture for parsing.
        /// </summary>
        public static int ParseFps(string line)
        {
            try
            {
                var parts = line.Split("fps=", StringSplitOptions.None);
                if (parts.Length > 1)
                {
                    var fpsPart = parts[1].Trim().Split(' ')[0];
                    if (double.TryParse(fpsPart, NumberStyles.Any, CultureInfo.InvariantCulture, out var fps))
                    {
                        return (int)Math.Round(fps);
                    }
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Parses bitrate from an FFmpeg stderr line.
        /// Extracts the value after "bitrate=" and returns it as-is (e.g. "2500.0kbits/s").
        /// Returns "0k" if absent, negative or "N/A".
        /// </summary>
        public static string ParseBitrate(string line)
        {
            try
            {
                var parts = line.Split("bitrate=", StringSplitOptions.None);
                if (parts.Length < 2) return "0k";

                var bitratePart = parts[1].Trim().Split(' ')[0];

                if (bitratePart.StartsWith('-') || bitratePart.StartsWith('N') || bitratePart == "N/A")
                    return "0k";

                return bitratePart;
            }
            catch
            {
                return "0k";
            }
        }

        /// <summary>
        /// Parses frame drop count from an FFmpeg stderr line.
        /// Extracts the <see langword="int" /> value after "drop=".
        /// Returns 0 if absent or unparseable.
        /// </summary>
        public static int ParseDrop(string line)
        {
            try
            {
                var parts = line.Split("drop=", StringSplitOptions.None);
                if (parts.Length > 1)
                {
                    var dropPart = parts[1].Trim().Split(' ')[0];
                    return Convert.ToInt32(dropPart, CultureInfo.InvariantCulture);
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Parses output speed multiplier from an FFmpeg stderr line.
        /// Extracts the value after "speed=" and strips the trailing 'x' (e.g. "1.02x" → 1.02).
        /// Returns 0 if absent or unparseable.
        /// </summary>
        public static double ParseSpeed(string line)
        {
            try
            {
                var parts = line.Split("speed=", StringSplitOptions.None);
                if (parts.Length > 1)
                {
                    var speedStr = parts[1].Trim().Split(' ')[0].TrimEnd('x');
                    if (double.TryParse(speedStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var speed))
                        return speed;
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Formats a <see cref="TimeSpan"/> as a human-readable uptime string.
        /// When the total duration exceeds one day, includes a day prefix: "DD.HH:mm:ss".
        /// Otherwise returns "HH:mm:ss".
        /// </summary>
        public static string FormatUptime(TimeSpan ts)
        {
            if (ts.Ticks < 0)
                return "00:00:00";

            if (ts.TotalDays >= 1)
            {
                int d = (int)ts.TotalDays;
                return $"{d:D2}.{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
            return $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
        }

        /// <summary>
        /// Parses process uptime from an FFmpeg stderr line.
        /// Finds the "time=" field and parses the elapsed time before converting to a human-readable string.
        /// Returns "00:00:00" if absent or unparseable.
        /// </summary>
        public static string ParseUptime(string line)
        {
            try
            {
                var parts = line.Split("time=", StringSplitOptions.None);
                if (parts.Length < 2) return "00:00:00";

                var timePart = parts[1].Trim().Split(' ')[0];

                var ts = ParseCustomTimeSpan(timePart);
                if (ts.Ticks < 0) return "00:00:00";

                return FormatUptime(ts);
            }
            catch
            {
                return "00:00:00";
            }
        }

        /// <summary>
        /// Calculates drop-rate (drops per second) from the current drop count.
        /// Compares the new drop count against <paramref name="lastDropCount"/> and the elapsed time since <paramref name="lastDropCheckTime"/>.
        /// When enough time has elapsed (≥0.5 s) updates <paramref name="lastDropCount"/> and <paramref name="lastDropCheckTime"/>.
        /// Returns 0 when insufficient time has passed or there are no new drops.
        /// </summary>
        public static int CalculateDropRate(int currentDrop, ref int lastDropCount, ref DateTime lastDropCheckTime)
        {
            try
            {
                var now = DateTime.UtcNow;
                var elapsedSec = (now - lastDropCheckTime).TotalSeconds;
                if (elapsedSec < 0.5) return 0;

                var newDrops = currentDrop - lastDropCount;
                lastDropCount = currentDrop;
                lastDropCheckTime = now;

                return newDrops > 0 ? (int)Math.Round(newDrops / elapsedSec) : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Replaces any run of whitespace in <paramref name="line"/> with a single space
        /// and trims leading/trailing whitespace.
        /// </summary>
        public static string NormalizeLine(string line)
        {
            return WhitespaceRegex.Replace(line, " ").Trim();
        }

        // ---------------------------------------------------------------
        // Custom time-span parser (handles day prefixes and hours ≥ 24)
        // ---------------------------------------------------------------

        /// <summary>
        /// Parses a custom time-span string such as "1:00:01:23.456" or "1.00:01:23.456"
        /// into a <see cref="TimeSpan"/>.  Falls back to <see cref="TimeSpan.Zero"/> on any error.
        /// </summary>
        public static TimeSpan ParseCustomTimeSpan(string timeString)
        {
            try
            {
                var trimmed = (timeString ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(trimmed)) return TimeSpan.Zero;

                int extraDays = 0;

                // Handle "1.HH:mm:ss" style (days-dot-time)
                var firstColon = trimmed.IndexOf(':');
                if (firstColon > 0)
                {
                    var firstDot = trimmed.IndexOf('.');
                    if (firstDot >= 0 && firstDot < firstColon)
                    {
                        if (int.TryParse(trimmed[..firstDot], out var d)) extraDays = d;
                        trimmed = trimmed[(firstDot + 1)..];
                    }
                    else
                    {
                        // Handle "1:00:01:23.456" style (days:time)
                        var parts4 = trimmed.Split(':');
                        if (parts4.Length == 4)
                        {
                            int.TryParse(parts4[0], out extraDays);
                            trimmed = string.Join(":", parts4[1..4]);
                        }
                    }
                }

                var parts = trimmed.Split(':');
                if (parts.Length != 3)
                    return new TimeSpan(extraDays, 0, 0, 0);

                int hours = int.Parse(parts[0]);
                int minutes = int.Parse(parts[1]);

                string secPart = parts[2];
                int secs;
                int ms = 0;
                int secDot = secPart.IndexOf('.');
                if (secDot >= 0)
                {
                    secs = int.Parse(secPart[..secDot]);
                    var frac = secPart[(secDot + 1)..];
                    if (frac.Length > 3) frac = frac[..3];
                    ms = int.Parse(frac.PadRight(3, '0'));
                }
                else
                {
                    secs = int.Parse(secPart);
                }

                if (hours >= 24)
                {
                    extraDays += hours / 24;
                    hours %= 24;
                }

                return new TimeSpan(extraDays, hours, minutes, secs, ms);
            }
            catch
            {
                return TimeSpan.Zero;
            }
        }
    }
}
