/*
 * Validates an HLS playlist fetched from elsewhere and rebuilds it so that every URI it references
 * points to a loopback address chosen by the caller's route callback. Rewrite decodes the bytes as
 * strict UTF-8 and walks the lines once. Each tag is checked against a fixed allow-list and then
 * copied, rebuilt, dropped or refused, and every URI goes through RouteUri. Attribute lists pass
 * through ParseAttributes and then ValidateAttributes before they are written back. Any failed
 * check throws the exception built by Refused; otherwise the rewritten bytes are returned together
 * with summary info.
 */
using System.Globalization;
using System.Text;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Inputs;

internal static class HlsRelayPlaylist
{
    /// <summary>
    /// Input cap of 1 MiB, checked before decoding.
    /// </summary>
    internal const int MaximumBytes = 1 * 1024 * 1024;
    internal const int MaximumLineCharacters = 16 * 1024;
    /// <summary>
    /// Cap on URIs routed per playlist, counting segment lines and URI attributes alike.
    /// </summary>
    internal const int MaximumReferences = 4096;
    /// <summary>
    /// Separate output cap, since routed absolute URIs can make the rewritten text longer than the
    /// input.
    /// </summary>
    private const int MaximumRewrittenBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Emits no byte-order mark, and invalid byte sequences throw DecoderFallbackException rather
    /// than becoming U+FFFD, which the decode step turns into a refusal.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal static byte[] Rewrite(
        ReadOnlySpan<byte> bytes,
        Uri effectiveUri,
        Func<Uri, HlsRelayResourceKind, Uri> route)
        => Rewrite(bytes, effectiveUri, route, out _);

    /// <summary>
    /// allowPinnedIgnoredTags relaxes several checks: tabs and non-normalized text pass, the
    /// version ceiling of 7 is lifted, and unknown #EXT tags and Date-Range tags are dropped
    /// instead of refused.
    /// </summary>
    internal static byte[] Rewrite(
        ReadOnlySpan<byte> bytes,
        Uri effectiveUri,
        Func<Uri, HlsRelayResourceKind, Uri> route,
        out HlsRelayPlaylistInfo info,
        bool allowPinnedIgnoredTags = false)
    {
        if (bytes.Length > MaximumBytes)
        {
            throw Refused();
        }

        string text;
        try
        {
            text = Utf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            throw Refused();
        }

        // Refuses control characters other than CR and LF (tab also passes in pinned mode) and any
        // U+FEFF, even mid-text; outside pinned mode the text must already be in normalization
        // form C.
        if (text.Any(character => char.IsControl(character) && character is not '\r' and not '\n'
                                  && (!allowPinnedIgnoredTags || character != '\t')
                                  || character == '\uFEFF')
            || !allowPinnedIgnoredTags && !text.IsNormalized())
        {
            throw Refused();
        }

        // CRLF becomes LF, so a CR still present afterwards is a lone CR line ending and is
        // refused.
        text = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (text.Contains('\r'))
        {
            throw Refused();
        }

        var lines = text.Split('\n');
        // The first line must be exactly #EXTM3U with nothing after it, and the output starts with
        // that same header.
        if (lines.Length > MaximumLineCharacters || lines[0] != "#EXTM3U")
        {
            throw Refused();
        }

        var output = new StringBuilder("#EXTM3U\n");
        var tags = new HashSet<string>(StringComparer.Ordinal);
        // Kind of URI the next non-tag line must be: Media after #EXTINF, Playlist after
        // #EXT-X-STREAM-INF, and null when no URI line is expected.
        HlsRelayResourceKind? pending = null;
        // containsSegment marks media-playlist tags, containsRepresentation a target duration and
        // containsPolicy master-playlist tags; the final check refuses a mix of the two kinds.
        var containsSegment = false;
        var containsRepresentation = false;
        var containsPolicy = false;
        // references counts RouteUri calls and segments counts media URI lines; total and longest
        // are #EXTINF durations in seconds.
        var references = 0;
        var segments = 0;
        decimal total = 0;
        decimal longest = 0;
        (ulong Length, ulong? Offset)? byteRange = null;
        // byteRange holds a #EXT-X-BYTERANGE until its segment line arrives; byteRangeUri and
        // nextOffset remember the previous segment and where its range ended, so that a range
        // without an offset can continue it.
        Uri? byteRangeUri = null;
        ulong? nextOffset = null;
        foreach (var line in lines.Skip(1))
        {
            if (line.Length > MaximumLineCharacters)
            {
                throw Refused();
            }

            if (line.Length == 0)
            {
                continue;
            }

            if (line[0] != '#')
            {
                // A URI line is legal only right after #EXTINF or #EXT-X-STREAM-INF.
                if (pending is not { } kind)
                {
                    throw Refused();
                }

                if (kind == HlsRelayResourceKind.Media)
                {
                    Uri resource;
                    try
                    {
                        // Resolved here only to compare with the previous segment's URI; RouteUri
                        // resolves the same text again for the output.
                        resource = new Uri(effectiveUri, line);
                    }
                    catch (UriFormatException)
                    {
                        throw Refused();
                    }

                    if (byteRange is { } range)
                    {
                        // An explicit @offset wins; without one, the range continues the previous
                        // sub-range only for the same resource. Example: 1000@0 on a.ts sets
                        // nextOffset to 1000, then BYTERANGE:500 on a.ts starts at 1000 and sets
                        // it to 1500, while the same line on b.ts is refused.
                        var actualOffset = range.Offset
                            ?? (resource == byteRangeUri ? nextOffset : null)
                            ?? throw Refused();
                        // Keeps the offset, and the offset plus the length, within long; for
                        // example, an offset of long.MaxValue with a length of 1 is refused.
                        if (actualOffset > (ulong)long.MaxValue
                            || range.Length > (ulong)long.MaxValue - actualOffset)
                        {
                            throw Refused();
                        }

                        nextOffset = actualOffset + range.Length;
                    }
                    else
                    {
                        // A segment without a range clears nextOffset, so an offsetless range
                        // right after it is refused.
                        nextOffset = null;
                    }

                    byteRangeUri = resource;
                    byteRange = null;
                    segments++;
                }

                // The original text is never copied; only the routed loopback URI is written.
                output.Append(RouteUri(line, kind)).Append('\n');
                pending = null;
                continue;
            }

            // Plain # comments are dropped from the output.
            if (!line.StartsWith("#EXT", StringComparison.Ordinal))
            {
                continue;
            }

            // Splits at the first colon; a tag without a colon gets an empty value, and the
            // no-value tags test separator to tell this apart from an empty value after a colon.
            var separator = line.IndexOf(':');
            var tag = separator < 0 ? line : line[..separator];
            var value = separator < 0 ? "" : line[(separator + 1)..];
            switch (tag)
            {
                case "#EXT-X-VERSION":
                    // The version must appear once, be a positive integer and, outside pinned
                    // mode, be at most 7.
                    if (!tags.Add(tag) || !Unsigned(value, true)
                        || !allowPinnedIgnoredTags && ulong.Parse(value, CultureInfo.InvariantCulture) > 7)
                    {
                        throw Refused();
                    }

                    break;
                case "#EXT-X-TARGETDURATION":
                    containsSegment = true;
                    containsRepresentation = true;
                    // Only this tag sets containsRepresentation, which the final check requires of
                    // any playlist without master tags.
                    if (!tags.Add(tag) || !Unsigned(value, true))
                    {
                        throw Refused();
                    }

                    break;
                case "#EXT-X-MEDIA-SEQUENCE":
                case "#EXT-X-DISCONTINUITY-SEQUENCE":
                    containsSegment = true;
                    if (!tags.Add(tag) || !Unsigned(value, false))
                    {
                        throw Refused();
                    }

                    break;
                case "#EXT-X-PLAYLIST-TYPE":
                    containsSegment = true;
                    if (!tags.Add(tag) || value is not ("EVENT" or "VOD"))
                    {
                        throw Refused();
                    }

                    break;
                case "#EXT-X-ENDLIST":
                case "#EXT-X-I-FRAMES-ONLY":
                    containsSegment = true;
                    // Each may appear once and must carry no colon at all.
                    if (!tags.Add(tag) || separator >= 0)
                    {
                        throw Refused();
                    }

                    break;
                case "#EXT-X-INDEPENDENT-SEGMENTS":
                    if (!tags.Add(tag) || separator >= 0)
                    {
                        throw Refused();
                    }

                    break;
                case "#EXT-X-DISCONTINUITY":
                    containsSegment = true;
                    // Not recorded in tags, so it may repeat.
                    if (separator >= 0)
                    {
                        throw Refused();
                    }

                    break;
                case "#EXTINF":
                    containsSegment = true;
                    var comma = value.IndexOf(',');
                    // pending must be empty, so two #EXTINF lines without a URI between them are
                    // refused; the duration before the first comma must be a non-negative decimal.
                    if (pending is not null || comma < 0 || !Decimal(value[..comma], false))
                    {
                        throw Refused();
                    }

                    // The summed durations are later converted to TimeSpan ticks,
                    // so totals that would overflow are refused here.
                    var duration = decimal.Parse(value[..comma], CultureInfo.InvariantCulture);
                    // The ceiling in seconds sits one second below TimeSpan's range, leaving room
                    // for the ticks to be rounded up at the end; comparing against the remaining
                    // room avoids adding first.
                    var maximumDurationTicks = (decimal)TimeSpan.MaxValue.Ticks / TimeSpan.TicksPerSecond
                        - decimal.One;
                    if (duration > maximumDurationTicks - total)
                    {
                        throw Refused();
                    }

                    total += duration;
                    longest = Math.Max(longest, duration);
                    pending = HlsRelayResourceKind.Media;
                    // Only the duration is written and the title after the comma is dropped;
                    // continue skips the verbatim copy below.
                    output.Append(tag).Append(':').Append(value[..comma]).Append(",\n");
                    continue;
                case "#EXT-X-BYTERANGE":
                    containsSegment = true;
                    // A second range before its segment line is refused.
                    if (!ByteRange(value) || byteRange is not null)
                    {
                        throw Refused();
                    }

                    var components = value.Split('@');
                    var length = ulong.Parse(components[0], CultureInfo.InvariantCulture);
                    var offset = components.Length == 2
                        ? ulong.Parse(components[1], CultureInfo.InvariantCulture)
                        : (ulong?)null;
                    byteRange = (length, offset);
                    break;
                case "#EXT-X-PROGRAM-DATE-TIME":
                    containsSegment = true;
                    if (!DateTimeOffset.TryParse(
                        value,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out _))
                    {
                        throw Refused();
                    }
                    break;
                case "#EXT-X-DATERANGE":
                case "#EXT-X-KEY":
                case "#EXT-X-MAP":
                case "#EXT-X-SESSION-KEY":
                case "#EXT-X-MEDIA":
                case "#EXT-X-START":
                case "#EXT-X-STREAM-INF":
                case "#EXT-X-I-FRAME-STREAM-INF":
                case "#EXT-X-SESSION-DATA":
                    // A pinned receiver drops Date-Range metadata from the
                    // rewritten playlist.
                    if (allowPinnedIgnoredTags && tag == "#EXT-X-DATERANGE")
                    {
                        continue;
                    }

                    // Attributes are parsed, checked against the tag's allow-list and written back
                    // rebuilt, so that URI values pass through RouteUri.
                    var attributes = ParseAttributes(value);
                    ValidateAttributes(tag, attributes);
                    if (tag is "#EXT-X-KEY" or "#EXT-X-MAP" or "#EXT-X-DATERANGE")
                    {
                        containsSegment = true;
                    }

                    // #EXT-X-START sets neither flag, so it may appear in either kind of playlist.
                    if (tag is "#EXT-X-MEDIA" or "#EXT-X-STREAM-INF" or "#EXT-X-I-FRAME-STREAM-INF"
                        or "#EXT-X-SESSION-DATA" or "#EXT-X-SESSION-KEY")
                    {
                        containsPolicy = true;
                    }

                    if (tag == "#EXT-X-STREAM-INF")
                    {
                        // Like #EXTINF, a stream entry cannot follow another entry that is still
                        // waiting for its URI line.
                        if (pending is not null)
                        {
                            throw Refused();
                        }

                        pending = HlsRelayResourceKind.Playlist;
                    }

                    output.Append(tag).Append(':');
                    output.AppendJoin(',', attributes.Select(attribute => RewriteAttribute(attribute, tag))).Append('\n');
                    continue;
                default:
                    if (allowPinnedIgnoredTags)
                    {
                        continue;
                    }

                    throw Refused();
            }

            // Tags that end with break are copied verbatim.
            output.Append(line).Append('\n');
        }

        // Refuses a trailing entry without its URI, a dangling byte range, master and media tags
        // together, a media playlist lacking a target duration or segments, and a playlist with no
        // URI. Example: #EXT-X-STREAM-INF plus #EXT-X-ENDLIST sets both flags and is refused.
        if (pending is not null || byteRange is not null
            || containsPolicy && containsSegment
            || !containsPolicy && (!containsRepresentation || segments == 0)
            || references == 0)
        {
            throw Refused();
        }

        var rewritten = Utf8.GetBytes(output.ToString());
        if (rewritten.Length > MaximumRewrittenBytes)
        {
            throw Refused();
        }

        // Passes whether #EXT-X-ENDLIST was seen or a line reads exactly #EXT-X-PLAYLIST-TYPE:VOD,
        // the master flag, and the total and longest durations rounded up to whole ticks; for
        // example, 2.00000005 s gives 20000000.5 and then 20000001 ticks.
        info = new HlsRelayPlaylistInfo(
            tags.Contains("#EXT-X-ENDLIST") || lines.Contains("#EXT-X-PLAYLIST-TYPE:VOD"),
            containsPolicy,
            TimeSpan.FromTicks((long)decimal.Ceiling(total * TimeSpan.TicksPerSecond)),
            TimeSpan.FromTicks((long)decimal.Ceiling(longest * TimeSpan.TicksPerSecond)));
        return rewritten;

        string RouteUri(string value, HlsRelayResourceKind kind)
        {
            Uri absolute;
            if (++references > MaximumReferences || value.Length == 0
                || value.Any(char.IsWhiteSpace) || value.Contains('\\')
                || value.Contains("{$", StringComparison.Ordinal))
            {
                throw Refused();
            }

            try
            {
                absolute = new Uri(effectiveUri, value);
            }
            catch (UriFormatException)
            {
                throw Refused();
            }

            var local = route(absolute, kind);
            if (!local.IsAbsoluteUri || local.Scheme != Uri.UriSchemeHttp
                || local.Host != "127.0.0.1" || local.UserInfo.Length != 0
                || local.Fragment.Length != 0 || local.Query.Length != 0)
            {
                throw Refused();
            }

            return local.AbsoluteUri;
        }

        // Rebuilds NAME=value with the original quoting; only URI values change, routed with a
        // kind taken from the tag, so #EXT-X-MEDIA and #EXT-X-I-FRAME-STREAM-INF URIs count as
        // playlists.
        string RewriteAttribute(Attribute attribute, string tag)
        {
            return attribute.Name + "=" + (attribute.Quoted ? "\"" : "")
                   + (attribute.Name == "URI"
                       ? RouteUri(attribute.Value, tag switch
                       {
                           "#EXT-X-KEY" or "#EXT-X-SESSION-KEY" => HlsRelayResourceKind.Key,
                           "#EXT-X-MAP" => HlsRelayResourceKind.Media,
                           "#EXT-X-SESSION-DATA" => HlsRelayResourceKind.Data,
                           _ => HlsRelayResourceKind.Playlist,
                       })
                       : attribute.Value)
                   + (attribute.Quoted ? "\"" : "");
        }
    }

    /// <summary>
    /// Parses a comma-separated NAME=value list from left to right into unique names made of A-Z,
    /// digits and hyphens. A quoted value runs to the next double quote with no escaping, so it may
    /// hold commas; an unquoted value must be non-empty, with no whitespace or quotes. Example:
    /// BANDWIDTH=800000,CODECS="a,b" gives two attributes. Empty input, a trailing comma or more
    /// than 64 attributes is refused.
    /// </summary>
    private static List<Attribute> ParseAttributes(string value)
    {
        var result = new List<Attribute>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        while (index < value.Length)
        {
            var equals = value.IndexOf('=', index);
            if (equals < 0)
            {
                throw Refused();
            }

            var name = value[index..equals];
            if (name.Length == 0
                || name.Any(character => character is not (>= 'A' and <= 'Z'
                                                           or >= '0' and <= '9' or '-'))
                || !names.Add(name))
            {
                throw Refused();
            }

            index = equals + 1;
            var quoted = index < value.Length && value[index] == '"';
            if (quoted)
            {
                index++;
            }

            var start = index;
            var end = quoted ? value.IndexOf('"', index) : value.IndexOf(',', index);
            if (end < 0)
            {
                if (quoted)
                {
                    throw Refused();
                }

                end = value.Length;
            }

            var text = value[start..end];
            if (!quoted && (text.Length == 0 || text.Any(char.IsWhiteSpace) || text.Contains('"')))
            {
                throw Refused();
            }

            result.Add(new Attribute(name, text, quoted));
            // Steps past the closing quote so that index lands on the comma or the end.
            index = end + (quoted ? 1 : 0);
            if (index == value.Length)
            {
                break;
            }

            if (value[index++] != ',' || index == value.Length)
            {
                throw Refused();
            }
        }

        if (result.Count == 0 || result.Count > 64)
        {
            throw Refused();
        }

        return result;
    }

    /// <summary>
    /// Refuses any attribute outside the tag's allow-list, then applies per-tag rules on required
    /// attributes, quoting and values; a missing required attribute throws through Required.
    /// </summary>
    private static void ValidateAttributes(string tag, List<Attribute> attributes)
    {
        var allowed = tag switch
        {
            "#EXT-X-KEY" or "#EXT-X-SESSION-KEY" => "METHOD URI IV KEYFORMAT KEYFORMATVERSIONS",
            "#EXT-X-MAP" => "URI BYTERANGE",
            "#EXT-X-MEDIA" => "TYPE URI GROUP-ID LANGUAGE ASSOC-LANGUAGE NAME DEFAULT AUTOSELECT FORCED INSTREAM-ID CHARACTERISTICS CHANNELS",
            "#EXT-X-STREAM-INF" => "BANDWIDTH AVERAGE-BANDWIDTH CODECS RESOLUTION FRAME-RATE HDCP-LEVEL AUDIO VIDEO SUBTITLES CLOSED-CAPTIONS",
            "#EXT-X-I-FRAME-STREAM-INF" => "BANDWIDTH AVERAGE-BANDWIDTH CODECS RESOLUTION HDCP-LEVEL VIDEO URI",
            "#EXT-X-SESSION-DATA" => "DATA-ID VALUE URI LANGUAGE",
            "#EXT-X-DATERANGE" => "ID CLASS START-DATE END-DATE DURATION PLANNED-DURATION SCTE35-CMD SCTE35-OUT SCTE35-IN END-ON-NEXT",
            "#EXT-X-START" => "TIME-OFFSET PRECISE",
            _ => throw Refused(),
        };

        var names = allowed.Split(' ').ToHashSet(StringComparer.Ordinal);
        foreach (var attribute in attributes)
        {
            if (!names.Contains(attribute.Name))
            {
                var site = attribute.Name.StartsWith("X-", StringComparison.Ordinal)
                           && !attribute.Name.Contains("URI", StringComparison.Ordinal);
                // Client-defined X- attributes are allowed on a Date-Range,
                // unless they carry a URI.
                if (!(tag == "#EXT-X-DATERANGE" && site))
                {
                    throw Refused();
                }
            }
        }

        // Wherever URI appears, it must be quoted.
        if (Attribute("URI") is { Quoted: false })
        {
            throw Refused();
        }

        if (tag is "#EXT-X-KEY" or "#EXT-X-SESSION-KEY")
        {
            var method = Required("METHOD").Value;
            // METHOD=NONE is accepted only on #EXT-X-KEY and only as its sole attribute; any other
            // method must be AES-128 or SAMPLE-AES with a non-empty URI, and KEYFORMAT, if
            // present, must be a quoted identity.
            if (method == "NONE")
            {
                if (tag == "#EXT-X-SESSION-KEY" || attributes.Count != 1)
                {
                    throw Refused();
                }
            }
            else
            {
                if (method is not ("AES-128" or "SAMPLE-AES") || Required("URI").Value.Length == 0)
                {
                    throw Refused();
                }

                if (Attribute("KEYFORMAT") is { } format && (!format.Quoted || format.Value != "identity"))
                {
                    throw Refused();
                }
            }
        }

        if (tag is "#EXT-X-MAP" or "#EXT-X-I-FRAME-STREAM-INF")
        {
            Required("URI");
        }

        // Uses the same length@offset rules as #EXT-X-BYTERANGE, but must be quoted.
        if (Attribute("BYTERANGE") is { } range && (!range.Quoted || !ByteRange(range.Value)))
        {
            throw Refused();
        }

        if (tag is "#EXT-X-STREAM-INF" or "#EXT-X-I-FRAME-STREAM-INF")
        {
            var bandwidth = Required("BANDWIDTH");
            if (bandwidth.Quoted || !Unsigned(bandwidth.Value, true))
            {
                throw Refused();
            }
        }

        if (tag == "#EXT-X-MEDIA")
        {
            var type = Required("TYPE").Value;
            if (type is not ("AUDIO" or "VIDEO" or "SUBTITLES" or "CLOSED-CAPTIONS")
                || !Required("GROUP-ID").Quoted || !Required("NAME").Quoted)
            {
                throw Refused();
            }

            // Closed captions may not carry a URI, and subtitles must.
            if (type == "CLOSED-CAPTIONS" && Attribute("URI") != null
                || type == "SUBTITLES" && Attribute("URI") == null)
            {
                throw Refused();
            }
        }

        if (tag == "#EXT-X-SESSION-DATA")
        {
            // Exactly one of VALUE and URI must be present.
            if (!Required("DATA-ID").Quoted || (Attribute("VALUE") == null) == (Attribute("URI") == null))
            {
                throw Refused();
            }
        }

        if (tag == "#EXT-X-DATERANGE")
        {
            // Only presence is checked; the values are not parsed.
            Required("ID");
            Required("START-DATE");
        }

        if (tag == "#EXT-X-START" && !Decimal(Required("TIME-OFFSET").Value, true))
        {
            throw Refused();
        }

        Attribute? Attribute(string name) => attributes.Find(attribute => attribute.Name == name);
        Attribute Required(string name) => Attribute(name) ?? throw Refused();
    }

    /// <summary>
    /// Accepts 1 to 20 ASCII digits that fit in a ulong; 18446744073709551616 has 20 digits but
    /// overflows and is refused. positive also refuses zero.
    /// </summary>
    private static bool Unsigned(string value, bool positive = false)
        => value.Length is > 0 and <= 20 && value.All(character => character is >= '0' and <= '9')
           && ulong.TryParse(value, out var parsed)
           && (!positive || parsed > 0);

    /// <summary>
    /// Accepts up to 40 characters of digits and dots, plus minus signs when signed; exponents such
    /// as 1e3 are refused, and unsigned values must be non-negative.
    /// </summary>
    private static bool Decimal(string value, bool signed)
        => value.Length is > 0 and <= 40
           && value.All(character => character is >= '0' and <= '9' or '.' || signed && character == '-')
           && decimal.TryParse(
               value,
               NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
               CultureInfo.InvariantCulture,
               out var parsed)
           && (signed || parsed >= 0);

    /// <summary>
    /// Accepts length or length@offset: 1000@0 passes, 0@5 fails the positive-length rule and 1@2@3
    /// has too many parts.
    /// </summary>
    private static bool ByteRange(string value)
    {
        var parts = value.Split('@');
        var count = parts.Length;
        return count is > 0 and <= 2 && Unsigned(parts[0], true)
               && (parts.Length == 1 || Unsigned(parts[1], false));
    }

    /// <summary>
    /// Every refusal uses this one code and message, so the specific cause is not reported.
    /// </summary>
    private static PreparedMediaSourceException Refused()
        => new(
            "engine.live.authentication.playlist_refused",
            "The protected HLS playlist is invalid or uses an unsupported feature.",
            null);

    /// <summary>
    /// Quoted records whether the value had double quotes, so the rewrite reproduces them.
    /// </summary>
    private sealed record Attribute(string Name, string Value, bool Quoted);
}
