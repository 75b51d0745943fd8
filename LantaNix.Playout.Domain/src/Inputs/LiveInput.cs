/*
 * Defines an immutable live-source configuration for a channel whose constructor validates every
 * argument and throws on the first failure, so any instance that exists has passed all checks.
 * Text fields are trimmed and length-limited through Required and Optional. The source URI must be
 * absolute, use a scheme that matches the protocol, include a host, and carry no inline
 * credentials or token-like query names. Protocol-specific fields (SRT mode and latency, RTSP
 * transport, authentication, extra certificates) are accepted only with the protocols that use
 * them. The two public Supports helpers give other code the same protocol answers the constructor
 * uses.
 */
using LantaNix.Playout.Domain.Srt;

namespace LantaNix.Playout.Domain.Inputs;

public sealed record LiveInput
{
    /// <summary>
    /// Checks run in a fixed order: protocol is validated before the URI because ValidateSourceUri
    /// picks allowed schemes by protocol, and SourceUri is assigned before the certificate check
    /// reads it.
    /// </summary>
    public LiveInput(
        string id,
        string channelId,
        string name,
        bool enabled,
        LiveInputProtocol protocol,
        string sourceUri,
        LiveInputAudioMode audioMode,
        int connectTimeoutMilliseconds,
        int lossTimeoutMilliseconds,
        int prerollMilliseconds,
        LiveInputReturnPolicy returnPolicy,
        LiveInputSrtMode? srtMode = null,
        int? srtLatencyMilliseconds = null,
        string? srtStreamId = null,
        string? passphraseSecretReference = null,
        LiveInputRtspTransport? rtspTransport = null,
        long revision = 0,
        bool normaliseLoudness = false,
        LiveInputAuthenticationMode authenticationMode = LiveInputAuthenticationMode.None,
        string? authenticationSecretReference = null,
        string? certificateAuthorityReference = null,
        string? certificateAuthorityFingerprint = null)
    {
        // Id, ChannelId and Name keep their trimmed form; for example "  News  " is stored as
        // "News", and a name longer than 80 characters after trimming is rejected.
        Id = Required(id, 128, nameof(id));
        ChannelId = Required(channelId, 128, nameof(channelId));
        Name = Required(name, 80, nameof(name));
        if (!Enum.IsDefined(protocol)) throw new ArgumentOutOfRangeException(nameof(protocol));
        SourceUri = ValidateSourceUri(sourceUri, protocol);
        if (!Enum.IsDefined(audioMode)) throw new ArgumentOutOfRangeException(nameof(audioMode));
        // Both timeouts share the inclusive range 250 to 60,000 ms, while preroll may be zero.
        if (connectTimeoutMilliseconds is < 250 or > 60_000) throw new ArgumentOutOfRangeException(nameof(connectTimeoutMilliseconds));
        if (lossTimeoutMilliseconds is < 250 or > 60_000) throw new ArgumentOutOfRangeException(nameof(lossTimeoutMilliseconds));
        if (prerollMilliseconds is < 0 or > 10_000) throw new ArgumentOutOfRangeException(nameof(prerollMilliseconds));
        if (!Enum.IsDefined(returnPolicy)) throw new ArgumentOutOfRangeException(nameof(returnPolicy));
        if (protocol == LiveInputProtocol.Srt)
        {
            if (srtMode is null || !Enum.IsDefined(srtMode.Value))
            {
                throw new ArgumentException("SRT connection mode is required.", nameof(srtMode));
            }
            // A null latency matches neither relational pattern, so SRT inputs may omit it; only a
            // supplied value outside 20..8,000 fails.
            if (srtLatencyMilliseconds is < 20 or > 8_000)
            {
                throw new ArgumentOutOfRangeException(nameof(srtLatencyMilliseconds));
            }
        }
        else if (srtMode is not null || srtLatencyMilliseconds is not null || !string.IsNullOrWhiteSpace(srtStreamId) || !string.IsNullOrWhiteSpace(passphraseSecretReference))
        {
            // Reached for any non-SRT protocol that carries an SRT mode, a latency, or a non-blank
            // stream id or passphrase reference; blank strings are tolerated because Optional
            // later stores them as null.
            throw new ArgumentException("SRT-only fields cannot be used by another protocol.", nameof(srtMode));
        }
        if (protocol == LiveInputProtocol.Rtsp)
        {
            if (rtspTransport is null || !Enum.IsDefined(rtspTransport.Value))
            {
                throw new ArgumentException("RTSP transport is required.", nameof(rtspTransport));
            }
        }
        else if (rtspTransport is not null)
        {
            throw new ArgumentException("RTSP transport is only valid for RTSP inputs.", nameof(rtspTransport));
        }
        if (revision < 0) throw new ArgumentOutOfRangeException(nameof(revision));
        if (!Enum.IsDefined(authenticationMode)) throw new ArgumentOutOfRangeException(nameof(authenticationMode));
        // Blank references collapse to null here, so the pairing check below treats them as
        // absent.
        var authenticationReference = Optional(authenticationSecretReference, 128, nameof(authenticationSecretReference));
        // The two sides must agree: None needs no reference, and any other mode needs one. For
        // example UsernamePassword with a whitespace-only reference gives null, the comparison
        // becomes false != true, and the constructor throws.
        if ((authenticationMode == LiveInputAuthenticationMode.None) != (authenticationReference is null))
        {
            throw new ArgumentException("Authentication mode and its protected secret reference must be set together.", nameof(authenticationSecretReference));
        }
        if (!SupportsAuthentication(protocol, authenticationMode))
        {
            throw new ArgumentException("The authentication mode is not supported by this input protocol.", nameof(authenticationMode));
        }
        // Reference and fingerprint form a pair; supplying one without the other is rejected.
        if ((certificateAuthorityReference is null) != (certificateAuthorityFingerprint is null))
        {
            throw new ArgumentException("Certificate trust reference and fingerprint must be set together.");
        }
        if (certificateAuthorityReference is not null)
        {
            if (!SupportsCertificateAuthorities(protocol, SourceUri!))
            {
                throw new ArgumentException("Extra certificates require HLS, RTSPS or RTMPS.");
            }
            // Comparing against the Required result rejects a reference with leading or trailing
            // whitespace, since trimming would change it. The fingerprint must be exactly 64
            // uppercase hexadecimal characters; any lowercase letter fails the IndexOfAnyExcept
            // test.
            if (certificateAuthorityReference != Required(certificateAuthorityReference, 128, nameof(certificateAuthorityReference)) ||
                certificateAuthorityFingerprint!.Length != 64 ||
                certificateAuthorityFingerprint.AsSpan().IndexOfAnyExcept("0123456789ABCDEF") >= 0)
            {
                throw new ArgumentException("Certificate trust reference or fingerprint is invalid.");
            }
        }
        Enabled = enabled;
        Protocol = protocol;
        AudioMode = audioMode;
        ConnectTimeoutMilliseconds = connectTimeoutMilliseconds;
        LossTimeoutMilliseconds = lossTimeoutMilliseconds;
        PrerollMilliseconds = prerollMilliseconds;
        ReturnPolicy = returnPolicy;
        SrtMode = srtMode;
        SrtLatencyMilliseconds = srtLatencyMilliseconds;
        NormaliseLoudness = normaliseLoudness;
        // Stream id and passphrase reference are normalised only here, after the cross-protocol
        // check above has already run on the raw values.
        SrtStreamId = Optional(srtStreamId, 512, nameof(srtStreamId));
        PassphraseSecretReference = Optional(passphraseSecretReference, 128, nameof(passphraseSecretReference));
        RtspTransport = rtspTransport;
        Revision = revision;
        AuthenticationMode = authenticationMode;
        AuthenticationSecretReference = authenticationReference;
        CertificateAuthorityReference = certificateAuthorityReference;
        CertificateAuthorityFingerprint = certificateAuthorityFingerprint;
    }

    public string Id { get; }
    public string ChannelId { get; }
    public string Name { get; }
    public bool Enabled { get; }
    public bool NormaliseLoudness { get; }
    public LiveInputProtocol Protocol { get; }
    public string SourceUri { get; }
    public LiveInputAudioMode AudioMode { get; }
    public int ConnectTimeoutMilliseconds { get; }
    public int LossTimeoutMilliseconds { get; }
    public int PrerollMilliseconds { get; }
    public LiveInputReturnPolicy ReturnPolicy { get; }
    public LiveInputSrtMode? SrtMode { get; }
    public int? SrtLatencyMilliseconds { get; }
    public string? SrtStreamId { get; }
    public string? PassphraseSecretReference { get; }
    public LiveInputRtspTransport? RtspTransport { get; }
    public long Revision { get; }
    public LiveInputAuthenticationMode AuthenticationMode { get; }
    public string? AuthenticationSecretReference { get; }
    public string? CertificateAuthorityReference { get; }
    public string? CertificateAuthorityFingerprint { get; }

    public static bool SupportsCertificateAuthorities(LiveInputProtocol protocol, string sourceUri)
    {
        return protocol == LiveInputProtocol.Hls ||
            (Uri.TryCreate(sourceUri, UriKind.Absolute, out var source) &&
                ((protocol == LiveInputProtocol.Rtsp && source.Scheme == "rtsps") ||
                (protocol == LiveInputProtocol.Rtmp && source.Scheme == "rtmps")));
    }

    /// <summary>
    /// An undefined protocol always returns false. None fits every defined protocol,
    /// UsernamePassword fits RTSP, RTMP and HLS, the bearer, cookie and query-parameter modes fit
    /// HLS only, and any other mode is refused.
    /// </summary>
    public static bool SupportsAuthentication(LiveInputProtocol protocol, LiveInputAuthenticationMode mode)
    {
        return Enum.IsDefined(protocol) && mode switch
        {
            LiveInputAuthenticationMode.None => true,
            LiveInputAuthenticationMode.UsernamePassword => protocol is LiveInputProtocol.Rtsp or LiveInputProtocol.Rtmp or LiveInputProtocol.Hls,
            LiveInputAuthenticationMode.BearerToken or LiveInputAuthenticationMode.Cookie or LiveInputAuthenticationMode.QueryParameter => protocol == LiveInputProtocol.Hls,
            _ => false
        };
    }

    /// <summary>
    /// Returns the trimmed text rather than a reformatted URI, so the stored value keeps the
    /// caller's spelling.
    /// </summary>
    private static string ValidateSourceUri(string value, LiveInputProtocol protocol)
    {
        var text = Required(value, 2048, nameof(value));
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            throw new ArgumentException("Live source must be an absolute URI.", nameof(value));
        }
        // An unlisted protocol gets an empty scheme list, which makes the check below fail for any
        // URI.
        var expected = protocol switch
        {
            LiveInputProtocol.Srt => new[] { "srt" },
            LiveInputProtocol.Rtsp => new[] { "rtsp", "rtsps" },
            LiveInputProtocol.Rtmp => new[] { "rtmp", "rtmps" },
            LiveInputProtocol.Udp => new[] { "udp" },
            LiveInputProtocol.Hls => new[] { "http", "https" },
            _ => Array.Empty<string>()
        };
        if (!expected.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"Source URI scheme does not match {protocol}.", nameof(value));
        }
        // Any user info, such as user:pw@ before the host, is refused so that credentials live
        // only in secret references.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new ArgumentException("Credentials must use a secret reference, not URI user info.", nameof(value));
        }
        if (ContainsSensitiveQueryParameter(uri.Query))
        {
            throw new ArgumentException("Credentials and tokens must use a secret reference, not URI query parameters.", nameof(value));
        }
        if (string.IsNullOrWhiteSpace(uri.Host)) throw new ArgumentException("Live source URI must include a host.", nameof(value));
        if ((protocol == LiveInputProtocol.Srt || protocol == LiveInputProtocol.Udp) && uri.Port is < 1 or > 65_535)
        {
            throw new ArgumentException("SRT and UDP sources must include a valid port.", nameof(value));
        }
        return text;
    }

    /// <summary>
    /// Only parameter names are examined; values are never inspected.
    /// </summary>
    private static bool ContainsSensitiveQueryParameter(string query)
    {
        if (string.IsNullOrEmpty(query))
        {
            return false;
        }

        string[] sensitive = { "passphrase", "password", "passwd", "token", "access_token", "api_key", "apikey", "secret", "key" };
        // Empty segments from "&&" or a trailing "&" are dropped before names are checked.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = pair.Split('=', 2)[0];
            string decoded;
            try
            {
                // Plus signs become spaces before percent-decoding, so %74oken decodes to token
                // and is caught, while api+key becomes "api key" and does not match.
                decoded = Uri.UnescapeDataString(name.Replace('+', ' '));
            }
            catch (UriFormatException)
            {
                return true; // A malformed query parameter name is rejected conservatively.
            }
            // A name must equal a list entry exactly, ignoring case: Token matches, but my_token
            // does not.
            if (sensitive.Contains(decoded, StringComparer.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Throws ArgumentException for null, empty or whitespace input, then
    /// ArgumentOutOfRangeException if the trimmed text exceeds the limit or contains any control
    /// character such as a tab or newline.
    /// </summary>
    private static string Required(string value, int maximumLength, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        var trimmed = value.Trim();
        if (trimmed.Length > maximumLength || trimmed.Any(char.IsControl))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
        return trimmed;
    }

    /// <summary>
    /// Null and whitespace-only input map to null instead of throwing; anything else must pass
    /// Required.
    /// </summary>
    private static string? Optional(string? value, int maximumLength, string parameterName)
        => string.IsNullOrWhiteSpace(value) ? null : Required(value, maximumLength, parameterName);
}
