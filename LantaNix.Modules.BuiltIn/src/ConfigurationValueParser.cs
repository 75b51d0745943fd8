/*
 * Checks raw configuration strings before they are used. The numeric helpers parse with the
 * invariant culture and succeed only when the value lies within inclusive bounds. The string
 * helpers treat null as empty, trim the input, and return either the accepted value or a fallback
 * or empty string, so callers never receive an unchecked value. Bitrates and frame rates must be
 * positive, and frame rates are capped at 240.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace LantaNix.Modules.BuiltIn;

internal static partial class ConfigurationValueParser
{
    /// <summary>
    /// On a parse failure value is 0. On a range failure value still holds the parsed number even
    /// though false is returned.
    /// </summary>
    public static bool TryInt(string raw, int min, int max, out int value) =>
        int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= min && value <= max;

    public static bool TryLong(string raw, long min, long max, out long value) =>
        long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= min && value <= max;

    /// <summary>
    /// NaN and infinite inputs are rejected whatever bounds are passed.
    /// </summary>
    public static bool TryFiniteDouble(string raw, double min, double max, out double value) =>
        double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value)
        && value >= min
        && value <= max;

    /// <summary>
    /// Accepts a positive decimal with an optional single k, M or G suffix in either case, such as
    /// "2500k" or "0.5M". Zero, "0.0", signs, spaces inside the value and leading zeros such as
    /// "05k" all return the fallback.
    /// </summary>
    public static string BitrateOrDefault(string raw, string fallback)
    {
        var value = (raw ?? "").Trim();
        return BitrateRegex().IsMatch(value) ? value : fallback;
    }

    public static string FrameRateOrDefault(string raw, string fallback = "source")
    {
        var value = (raw ?? "").Trim();
        if (value.Equals("source", StringComparison.OrdinalIgnoreCase)
            || value.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            // Keywords come back lowercased, so "AUTO" becomes "auto".
            return value.ToLowerInvariant();
        }

        // A ratio needs exactly one slash, not at the start, with positive finite parts.
        // "30000/1001" is about 29.97 and is returned unchanged, while "1/0" and "60/" fail.
        var slash = value.IndexOf('/');
        if (slash > 0
            && slash == value.LastIndexOf('/')
            && TryPositiveDouble(value[..slash], out var numerator)
            && TryPositiveDouble(value[(slash + 1)..], out var denominator)
            && numerator / denominator <= 240)
        {
            return value;
        }

        // A plain number must be positive and at most 240, so "60" passes and "0" or "300" give
        // the fallback.
        return TryPositiveDouble(value, out var fps) && fps <= 240 ? value : fallback;
    }

    public static string IpAddressOrEmpty(string raw)
    {
        var value = (raw ?? "").Trim();
        return IPAddress.TryParse(value, out _) ? value : "";
    }

    /// <summary>
    /// An accepted address contains no whitespace, control characters or double quotes. Anything
    /// else, including empty input, yields an empty string.
    /// </summary>
    public static string SafeStreamAddressOrEmpty(string raw)
    {
        var value = (raw ?? "").Trim();
        return value.Length > 0
               && !value.Any(char.IsControl)
               && !value.Any(char.IsWhiteSpace)
               && !value.Contains('"')
            ? value
            : "";
    }

    public static string AudioCodecOrDefault(string raw, string fallback = "aac")
    {
        var value = (raw ?? "").Trim().ToLowerInvariant();
        // Matching ignores case because the value is lowercased first. Unknown names return the
        // fallback exactly as passed.
        return value is "copy" or "aac" or "libmp3lame" or "libopus" ? value : fallback;
    }

    private static bool TryPositiveDouble(string raw, out double value) =>
        double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value)
        && value > 0;

    [GeneratedRegex(@"^(?:[1-9]\d*(?:\.\d+)?|0\.\d*[1-9]\d*)[kKmMgG]?$", RegexOptions.CultureInvariant)]
    private static partial Regex BitrateRegex();
}
