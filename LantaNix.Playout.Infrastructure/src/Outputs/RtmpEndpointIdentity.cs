/*
 * Parses an RTMP or RTMPS address into the application, playpath and tcUrl used for the
 * connection, plus a key that identifies the connection for duplicate detection. Parse rejects bad
 * input by throwing an ArgumentException. It checks the length, control characters, user info, a
 * zero port and the UTF-8 size of each part. Hosts and paths are taken from the raw string by a
 * regex, so the user's spelling is kept. The port comes from System.Uri.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LantaNix.Playout.Infrastructure.Outputs;

internal sealed record RtmpEndpointIdentity(
    string Application,
    string Playpath,
    string TcUrl,
    string DestinationKey)
{
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static RtmpEndpointIdentity Parse(string original)
    {
        if (string.IsNullOrWhiteSpace(original)
            || original.Length > 2048
            || original.Any(char.IsControl)
            || !Uri.TryCreate(original, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("rtmp" or "rtmps")
            || uri.UserInfo.Length > 0
            || uri.Port == 0)
            throw Invalid();

        var match = Regex.Match(
            original,
            @"\A(?<scheme>rtmps?)://(?<authority>[^/?#]+)(?<path>.*)\z",
            RegexOptions.CultureInvariant);
        if (!match.Success)
            throw Invalid();

        var path = match.Groups["path"].Value;
        var authority = match.Groups["authority"].Value;
        string displayedHost;
        // Bracketed IPv6 hosts keep their brackets. Other hosts drop everything after the last
        // colon, so "host:1935" becomes "host".
        if (authority.StartsWith('['))
        {
            var close = authority.IndexOf(']');
            if (close < 0)
                throw Invalid();
            displayedHost = authority[..(close + 1)];
        }
        else
        {
            var hostSeparator = authority.LastIndexOf(':');
            displayedHost = hostSeparator < 0 ? authority : authority[..hostSeparator];
        }
        if (path.Contains(' ') || original.Contains(' ')
            || !FitsNativeBuffer(path, 1024)
            || string.IsNullOrEmpty(displayedHost)
            || !FitsNativeBuffer(displayedHost.Trim('[', ']'), 256))
            throw Invalid();

        var queryStart = path.IndexOf('?');
        // With an slist query, the application is the whole path after the leading slash, query
        // included, and the playpath is the slist value up to the next '&'. For
        // "/live?slist=abc&x=1", that gives "live?slist=abc&x=1" and "abc".
        var hasSlist = queryStart >= 0
            && path.IndexOf("slist=", queryStart, StringComparison.Ordinal) >= 0;
        string? playpath;
        string application;
        if (hasSlist)
        {
            application = path.Length == 0 ? string.Empty : path[1..];
            playpath = path[(path.IndexOf("slist=", StringComparison.Ordinal) + 6)..];
            var end = playpath.IndexOf('&');
            if (end >= 0)
                playpath = playpath[..end];
        }
        else if (path.StartsWith("/ondemand/", StringComparison.Ordinal))
        {
            application = "ondemand";
            playpath = path[10..];
        }
        else
        {
            var remainder = path.Length == 0 ? string.Empty : path[1..];
            var firstSlash = remainder.IndexOf('/');
            if (firstSlash < 0)
            {
                application = remainder;
                playpath = null;
            }
            else
            {
                var secondSlash = remainder.IndexOf('/', firstSlash + 1);
                var firstColon = remainder.IndexOf(':', firstSlash + 1);
                // The application ends at the second slash, unless there is none or a colon comes
                // before it. "/app/inst/key" gives "app/inst" and "key". "/app/mp4:dir/f" gives
                // "app" and "mp4:dir/f".
                var separator = secondSlash < 0 || (firstColon >= 0 && firstColon < secondSlash)
                    ? firstSlash
                    : secondSlash;
                application = remainder[..separator];
                playpath = remainder[(separator + 1)..];
            }
        }
        if (playpath is not null)
        {
            // Playpaths ending in ".mp4" or ".f4v" without a colon get an "mp4:" prefix. A ".flv"
            // suffix is removed, so "clip.flv" becomes "clip".
            if (!playpath.Contains(':')
                    && (playpath.EndsWith(".mp4", StringComparison.Ordinal)
                        || playpath.EndsWith(".f4v", StringComparison.Ordinal)))
                playpath = "mp4:" + playpath;
            if (playpath.EndsWith(".flv", StringComparison.Ordinal))
                playpath = playpath[..^4];
        }

        playpath ??= string.Empty;
        // A Uri with no port, as with these schemes, reports a non-positive Port. The default is
        // then 443 for rtmps and 1935 for rtmp.
        var port = uri.Port > 0 ? uri.Port : uri.Scheme == "rtmps" ? 443 : 1935;
        var tcUrl = string.Create(
            CultureInfo.InvariantCulture,
            $"{uri.Scheme}://{displayedHost}:{port}/{application}");
        if (!FitsNativeBuffer(application, 1024) || !FitsNativeBuffer(tcUrl, 1024))
            throw Invalid();

        // FFmpeg resolves a port-less URL through an unspecified getservbyname
        // lookup. Use the scheme's native port consistently in the connection
        // identity and libavformat/URLContext while retaining the user's URL.
        var destinationKey = string.Create(
            CultureInfo.InvariantCulture,
            $"{uri.Scheme}|{uri.IdnHost.ToLowerInvariant()}|{port}|{application.Length}:{application}|{playpath.Length}:{playpath}");
        return new RtmpEndpointIdentity(application, playpath, tcUrl, destinationKey);
    }

    private static bool FitsNativeBuffer(string value, int nativeBufferBytes)
    {
        try
        {
            // The byte count must stay strictly below the buffer size, so a value of exactly 1024
            // UTF-8 bytes is rejected.
            return StrictUtf8.GetByteCount(value) < nativeBufferBytes;
        }
        catch (EncoderFallbackException)
        {
            // A malformed value is rejected by the same contract as the native
            // UTF-16-to-UTF-8 conversion rather than being normalised here.
            return false;
        }
    }

    /// <summary>
    /// Replaces the record's generated text, which would otherwise print the playpath and URL.
    /// </summary>
    public override string ToString() => "RTMP destination ([redacted])";

    /// <summary>
    /// The message matches the validator's own block text for a bad RTMP address.
    /// </summary>
    private static ArgumentException Invalid() => new("Check the RTMP address length and unsupported characters.");
}
