using System.Globalization;

namespace LantaNix.Modules.BuiltIn;

/// <summary>
/// Pure helpers for building normalized <c>udp://</c> / <c>srt://</c> URLs.
/// Kept framework-free so the logic can be unit tested without FFmpeg.
/// </summary>
internal static class StreamUrlBuilder
{
    /// <summary>Ensure <paramref name="url"/> carries <paramref name="scheme"/> (case-insensitive).</summary>
    public static string EnsureScheme(string url, string scheme)
    {
        // Null or blank input is returned unchanged rather than becoming a bare scheme.
        if (string.IsNullOrWhiteSpace(url)) return url;
        return url.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) ? url : scheme + url;
    }

    /// <summary>
    /// Append <paramref name="parameters"/> ("key=value" items) to <paramref name="url"/>, using
    /// '&amp;' when a query string already exists, otherwise '?'. Returns <paramref name="url"/>
    /// unchanged when there are no parameters.
    /// </summary>
    public static string AppendQuery(string url, IReadOnlyList<string> parameters)
    {
        // Blank URLs are returned as is, so no lone "?" is ever added.
        if (string.IsNullOrWhiteSpace(url) || parameters.Count == 0) return url;
        var sep = url.Contains('?') ? '&' : '?';
        return url + sep + string.Join("&", parameters);
    }

    /// <summary>Invariant-culture number formatting for query params.</summary>
    public static string Num(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>True when <paramref name="url"/> starts with <paramref name="scheme"/> (case-insensitive).</summary>
    public static bool HasScheme(string url, string scheme) =>
        !string.IsNullOrWhiteSpace(url) && url.StartsWith(scheme, StringComparison.OrdinalIgnoreCase);

    /// <summary>Input flags placed before the input for RTSP transports; empty otherwise.</summary>
    public static string BuildInputFlags(string streamType) => streamType switch
    {
        "RTSP over UDP" => "-rtsp_transport udp ",
        "RTSP over TCP" => "-rtsp_transport tcp ",
        _ => ""
    };

    /// <summary>
    /// Normalize a UDP or SRT input URL and append buffering, local address and latency
    /// parameters. Other inputs are returned trimmed and unchanged.
    /// </summary>
    public static string BuildStreamInput(string url, string streamType, string localAddress, double latencyMs)
    {
        var input = (url ?? "").Trim();
        // Empty input yields "" and never a bare scheme with parameters.
        if (string.IsNullOrWhiteSpace(input)) return "";

        var type = (streamType ?? "").Trim();
        var isAuto = type is "Auto" or "";
        // When the type is "Auto" or blank, only the URL scheme decides UDP; an explicit "mpegts
        // udp" adds the scheme even if it is missing.
        var isUdp = type == "mpegts udp" || (isAuto && HasScheme(input, "udp://"));
        var isSrt = type == "mpegts srt" || (isAuto && HasScheme(input, "srt://"));
        // Inputs that are neither UDP nor SRT get no query parameters, so RTSP and file paths come
        // back only trimmed.
        if (!isUdp && !isSrt) return input;

        input = isUdp ? EnsureScheme(input, "udp://") : EnsureScheme(input, "srt://");

        var parameters = new List<string>();
        if (isUdp)
        {
            parameters.Add("fifo_size=1000000");
            parameters.Add("overrun_nonfatal=1");
            parameters.Add("buffer_size=2097152");
        }
        // A local address goes to UDP and SRT alike; a blank one adds nothing.
        if (!string.IsNullOrWhiteSpace(localAddress))
            parameters.Add("localaddr=" + localAddress);
        // Latency is sent only for SRT and only when positive; zero or negative leaves the
        // default.
        if (isSrt && latencyMs > 0)
            parameters.Add("latency=" + FfmpegSrtLatencyUs(latencyMs));

        return AppendQuery(input, parameters);
    }

    /// <summary>SRT latency for FFmpeg, which expects microseconds.</summary>
    public static string FfmpegSrtLatencyUs(double latencyMs) => Num(latencyMs * 1000);
}
