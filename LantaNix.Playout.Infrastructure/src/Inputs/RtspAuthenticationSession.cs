/*
 * Builds RTSP Authorization header values for Basic and Digest authentication against one fixed
 * rtsp or rtsps origin, and keeps the state that Digest needs between requests. AcceptChallenge
 * parses a server challenge into a Challenge record. CreateAuthorization turns that challenge into
 * a header and records a Pending proof. ValidateResponse then checks the server's
 * Authentication-Info against that proof and may switch to a new nonce. All mutable fields are
 * read and written under one lock, and rejected input surfaces as an ArgumentException with a
 * fixed message.
 */
using System.Security.Cryptography;
using System.Text;
using LantaNix.Playout.Domain.Inputs;

namespace LantaNix.Playout.Infrastructure.Inputs;

internal sealed class RtspAuthenticationSession
{
    /// <summary>
    /// The encoder writes no BOM and throws on invalid surrogates, so Parse can both measure UTF-8
    /// length and reject malformed strings.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private readonly Uri _origin;
    private readonly LiveInputAuthenticationCredentials _credentials;
    /// <summary>
    /// The default factory produces 16 random bytes as 32 lowercase hex characters, and NewCnonce
    /// checks whatever the factory returns.
    /// </summary>
    private readonly Func<string> _newCnonce;
    private readonly object _gate = new();
    private Challenge? _challenge;
    private string? _cnonce;
    /// <summary>
    /// Counts the Digest headers issued under the current nonce and is sent as the nc value.
    /// </summary>
    private uint _nonceCount;
    /// <summary>
    /// The last issued Digest proof awaiting ValidateResponse; a Basic header clears it because
    /// Basic has no response proof to check.
    /// </summary>
    private Pending? _pending;

    internal RtspAuthenticationSession(
        Uri origin,
        LiveInputAuthenticationCredentials credentials,
        Func<string>? newCnonce = null)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(credentials);
        ValidateUri(origin);
        // Only credentials in HTTP mode are accepted, since Basic and Digest both need a username
        // and a secret value.
        if (credentials.Mode != LiveInputAuthenticationMode.Http) throw Invalid();
        _origin = origin;
        _credentials = credentials;
        _newCnonce = newCnonce ?? (static () => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)));
    }

    /// <summary>
    /// Keeps the origin and credentials out of any log that formats this object.
    /// </summary>
    public override string ToString() => "RtspAuthenticationSession ([redacted])";

    internal void AcceptChallenge(Uri responseOrigin, string value)
    {
        lock (_gate)
        {
            // The state is cleared before validation, so a rejected challenge leaves no usable
            // challenge or pending proof behind.
            var previous = _challenge;
            _challenge = null;
            _pending = null;
            RequireOrigin(responseOrigin);
            var challenge = Parse(value);
            // The count and cnonce reset only when the nonce, realm or scheme changes; re-sending
            // an identical challenge keeps counting, so nc continues from the last value.
            if (previous is null || challenge.Nonce != previous.Nonce || challenge.Realm != previous.Realm || challenge.Basic != previous.Basic)
            {
                _nonceCount = 0;
                _cnonce = null;
            }
            _challenge = challenge;
        }
    }

    internal string CreateAuthorization(string method, string requestTarget, ReadOnlySpan<byte> body = default)
    {
        // The method must be a token of at most 64 characters, and the target must be an absolute
        // URI of printable ASCII without backslashes, at most 4096 characters long.
        if (string.IsNullOrEmpty(method) || method.Length > 64 || method.Any(c => !Token(c)) ||
            string.IsNullOrEmpty(requestTarget) || requestTarget.Length > 4096 ||
            requestTarget.Any(c => c <= 32 || c >= 127 || c == '\\') ||
            !Uri.TryCreate(requestTarget, UriKind.Absolute, out var target))
            throw Invalid();
        RequireOrigin(target);
        lock (_gate)
        {
            var challenge = _challenge ?? throw Invalid();
            // Credentials are normalized to NFC only when the challenge advertised charset=UTF-8.
            var username = Text(_credentials.Username, challenge.Utf8);
            var password = Text(_credentials.Value, challenge.Utf8);
            if (challenge.Basic)
            {
                // Basic always encodes as UTF-8, and the raw credential buffer is zeroed once it
                // has been Base64-encoded.
                var raw = Encoding.UTF8.GetBytes(username + ":" + password);
                try { _pending = null; return "Basic " + Convert.ToBase64String(raw); }
                finally { CryptographicOperations.ZeroMemory(raw); }
            }
            // Without a charset, any non-ASCII character in the username, password or realm is
            // rejected.
            if (!challenge.Utf8 && (username.Any(c => c > 127) || password.Any(c => c > 127) || challenge.Realm.Any(c => c > 127)))
                throw Invalid();
            // This guard runs before the checked increments, so exhaustion surfaces as Invalid
            // rather than OverflowException.
            if (_nonceCount == uint.MaxValue) throw Invalid();
            var cnonce = _cnonce ?? NewCnonce();
            // For a fresh nonce, _nonceCount is 0 and nc is "00000001"; after 255 headers the next
            // nc is "00000100".
            var nc = checked(_nonceCount + 1).ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
            var response = DigestResponse(challenge.Algorithm, username, password, challenge.Realm, challenge.Nonce,
                method, requestTarget, challenge.Qop, nc, cnonce, body);
            // With userhash the username is the hash of "username:realm"; otherwise a non-ASCII
            // name uses the percent-encoded username* form and an ASCII name is quoted.
            var user = challenge.Userhash ? "username=" + Quote(Hash(challenge.Algorithm, username + ":" + challenge.Realm))
                : username.Any(c => c > 127) ? "username*=UTF-8''" + Uri.EscapeDataString(username) : "username=" + Quote(username);
            var value = new StringBuilder("Digest ").Append(user).Append(", realm=").Append(Quote(challenge.Realm))
                .Append(", nonce=").Append(Quote(challenge.Nonce)).Append(", uri=").Append(Quote(requestTarget))
                .Append(", response=").Append(Quote(response)).Append(", algorithm=").Append(challenge.Algorithm);
            if (challenge.Qop is not null) value.Append(", qop=").Append(challenge.Qop).Append(", nc=").Append(nc)
                .Append(", cnonce=").Append(Quote(cnonce));
            else if (challenge.Algorithm.EndsWith("-sess", StringComparison.Ordinal)) value.Append(", cnonce=").Append(Quote(cnonce));
            if (challenge.Opaque is not null) value.Append(", opaque=").Append(Quote(challenge.Opaque));
            if (challenge.Userhash) value.Append(", userhash=true");
            // The size limit is checked before any state changes, so a rejected header does not
            // use up a nonce count.
            if (value.Length > 16 * 1024) throw Invalid();
            _nonceCount = checked(_nonceCount + 1);
            _cnonce = cnonce;
            _pending = new Pending(challenge, requestTarget, nc, cnonce);
            return value.ToString();
        }
    }

    /// <summary>
    /// Each call consumes the pending proof; a null header only clears it and keeps the current
    /// challenge.
    /// </summary>
    internal void ValidateResponse(string? authenticationInfo, ReadOnlySpan<byte> body = default)
    {
        lock (_gate)
        {
            var pending = _pending;
            _pending = null;
            if (authenticationInfo is null) return;
            _challenge = null; // RFC 7616: a challenge is consumed only with Authentication-Info.
            if (pending is null || authenticationInfo.Length > 8 * 1024 || authenticationInfo.Any(char.IsControl)) throw Invalid();
            var parameters = Parameters(authenticationInfo);
            var challenge = pending.Challenge;
            // A valid Authentication-Info must carry rspauth, nextnonce or both.
            if (!parameters.ContainsKey("rspauth") && !parameters.ContainsKey("nextnonce")) throw Invalid();
            if (parameters.TryGetValue("rspauth", out var rspauth))
            {
                // With qop, the echoed qop, nc and cnonce must match exactly what was sent in the
                // pending request.
                if (challenge.Qop is not null && (parameters.GetValueOrDefault("qop") != challenge.Qop ||
                    parameters.GetValueOrDefault("nc") != pending.Nc || parameters.GetValueOrDefault("cnonce") != pending.Cnonce)) throw Invalid();
                // The expected rspauth is computed the same way as the request response, but with
                // an empty method.
                var expected = DigestResponse(challenge.Algorithm, Text(_credentials.Username, challenge.Utf8),
                    Text(_credentials.Value, challenge.Utf8), challenge.Realm, challenge.Nonce, "", pending.Target,
                    challenge.Qop, pending.Nc!, pending.Cnonce!, body);
                // Length and hex checks come first, so FromHexString cannot throw; the decoded
                // bytes are then compared in fixed time.
                if (rspauth.Length != expected.Length || !rspauth.All(char.IsAsciiHexDigit) ||
                    !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(rspauth), Convert.FromHexString(expected))) throw Invalid();
            }
            if (parameters.TryGetValue("nextnonce", out var nextNonce))
            {
                if (nextNonce is not { Length: > 0 and <= 1024 }) throw Invalid();
                // A different nextnonce restarts nc at 00000001 with a fresh cnonce; a repeated
                // nonce keeps the count running.
                if (nextNonce != challenge.Nonce) { _nonceCount = 0; _cnonce = null; }
                _challenge = challenge with { Nonce = nextNonce };
            }
            else _challenge = challenge;
        }
    }

    /// <summary>
    /// Ranks a challenge as -1 if unparsable, 1 for Basic, 2 for MD5 variants and 3 for SHA-256
    /// variants, so competing challenges can be compared.
    /// </summary>
    internal static int ChallengeStrength(string value)
    {
        try
        {
            var challenge = Parse(value);
            return challenge.Basic ? 1 :
                challenge.Algorithm.StartsWith("SHA-256", StringComparison.Ordinal) ? 3 : 2;
        }
        catch (ArgumentException) { return -1; }
    }

    /// <summary>
    /// A1 is H(user:realm:pass), rehashed with nonce and cnonce for -sess; A2 is H(method:target),
    /// plus H(body) only for auth-int. The result is H(A1:nonce:nc:cnonce:qop:A2) with qop, or
    /// H(A1:nonce:A2) without.
    /// </summary>
    internal static string DigestResponse(string algorithm, string username, string password, string realm, string nonce,
        string method, string target, string? qop, string nc, string cnonce, ReadOnlySpan<byte> body = default)
    {
        var a1 = Hash(algorithm, username + ":" + realm + ":" + password);
        if (algorithm.EndsWith("-sess", StringComparison.Ordinal)) a1 = Hash(algorithm, a1 + ":" + nonce + ":" + cnonce);
        var a2 = Hash(algorithm, method + ":" + target + (qop == "auth-int" ? ":" + Hash(algorithm, body) : ""));
        var final = a1 + ":" + nonce + ":" + (qop is null ? "" : nc + ":" + cnonce + ":" + qop + ":") + a2;
        return Hash(algorithm, final);
    }

    /// <summary>
    /// The intermediate UTF-8 buffer holds credential material and is zeroed after hashing.
    /// </summary>
    private static string Hash(string algorithm, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        try { return Hash(algorithm, bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Only the four canonical spellings that Parse produces are accepted; anything else throws.
    /// </summary>
    private static string Hash(string algorithm, ReadOnlySpan<byte> bytes) => (algorithm switch
    {
        "MD5" or "MD5-sess" => Convert.ToHexStringLower(MD5.HashData(bytes)),
        "SHA-256" or "SHA-256-sess" => Convert.ToHexStringLower(SHA256.HashData(bytes)),
        _ => throw Invalid(),
    });

    private string NewCnonce()
    {
        var value = _newCnonce();
        // The cnonce must be 1 to 256 printable, non-space ASCII characters, because it is sent
        // quoted in the header.
        if (string.IsNullOrEmpty(value) || value.Length > 256 || value.Any(c => c < 33 || c > 126)) throw Invalid();
        return value;
    }

    private static string Text(string value, bool utf8) =>
        utf8 ? value.Normalize(NormalizationForm.FormC) : value;

    /// <summary>
    /// Backslashes are escaped before quotes so the added escapes are not doubled; for example a"b
    /// becomes "a\"b".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private void RequireOrigin(Uri candidate)
    {
        ValidateUri(candidate);
        if (!_origin.Scheme.Equals(candidate.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !_origin.IdnHost.Equals(candidate.IdnHost, StringComparison.OrdinalIgnoreCase) ||
            Port(_origin) != Port(candidate)) throw Invalid();
    }

    private static int Port(Uri uri) => uri.Port >= 0 ? uri.Port : uri.Scheme == "rtsps" ? 322 : 554;

    private static void ValidateUri(Uri? uri)
    {
        // Rejects user info, fragments, and control characters or backslashes anywhere in the
        // original text.
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme is not ("rtsp" or "rtsps") ||
            string.IsNullOrWhiteSpace(uri.Host) || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 ||
            uri.OriginalString.Any(c => char.IsControl(c) || c == '\\'))
            throw Invalid();
    }

    private static Challenge Parse(string value)
    {
        // Both the character length and the UTF-8 byte length are capped at 8 KiB, and the strict
        // encoder turns lone surrogates into Invalid.
        if (value is null || value.Length > 8 * 1024 || value.Any(char.IsControl)) throw Invalid();
        try { if (StrictUtf8.GetByteCount(value) > 8 * 1024) throw Invalid(); }
        catch (EncoderFallbackException) { throw Invalid(); }
        // The scheme is the text before the first space, so a bare scheme with no parameters
        // fails.
        var separator = value.IndexOf(' ');
        if (separator <= 0) throw Invalid();
        var scheme = value[..separator];
        var basic = scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase);
        if (!basic && !scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase)) throw Invalid();
        var parameters = Parameters(value[(separator + 1)..]);
        if (!parameters.TryGetValue("realm", out var realm) || realm.Length > 1024) throw Invalid();
        // A charset parameter switches on UTF-8 handling, and UTF-8 is the only charset allowed.
        var utf8 = parameters.TryGetValue("charset", out var charset);
        if (utf8 && !charset!.Equals("UTF-8", StringComparison.OrdinalIgnoreCase)) throw Invalid();
        // A Basic challenge returns early with an empty nonce and algorithm, ignoring any
        // Digest-only parameters.
        if (basic) return new Challenge(true, realm, "", "", null, null, utf8, false);
        if (!parameters.TryGetValue("nonce", out var nonce) || nonce is { Length: 0 } || nonce.Length > 1024) throw Invalid();
        // The algorithm defaults to MD5, is matched case-insensitively and is stored in the
        // canonical spelling that Hash expects.
        var algorithm = (parameters.GetValueOrDefault("algorithm") ?? "MD5").ToUpperInvariant() switch
        {
            "MD5" => "MD5", "MD5-SESS" => "MD5-sess", "SHA-256" => "SHA-256", "SHA-256-SESS" => "SHA-256-sess",
            _ => throw Invalid(),
        };
        string? qop = null;
        if (parameters.TryGetValue("qop", out var qops))
        {
            var tokens = qops.Split(',').Select(x => x.Trim()).ToArray();
            // auth is preferred over auth-int, so "auth-int, auth" selects auth.
            qop = tokens.Contains("auth", StringComparer.OrdinalIgnoreCase) ? "auth" :
                tokens.Contains("auth-int", StringComparer.OrdinalIgnoreCase) ? "auth-int" : throw Invalid();
        }
        var userhash = false;
        if (parameters.TryGetValue("userhash", out var userhashText))
        {
            if (!userhashText.Equals("true", StringComparison.OrdinalIgnoreCase) && !userhashText.Equals("false", StringComparison.OrdinalIgnoreCase)) throw Invalid();
            userhash = userhashText.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        if (parameters.TryGetValue("stale", out var stale) && !stale.Equals("true", StringComparison.OrdinalIgnoreCase) && !stale.Equals("false", StringComparison.OrdinalIgnoreCase)) throw Invalid();
        string? opaque = parameters.GetValueOrDefault("opaque");
        if (opaque?.Length > 1024) throw Invalid();
        return new Challenge(false, realm, nonce, algorithm, qop, opaque, utf8, userhash);
    }

    /// <summary>
    /// Parses comma-separated name=value pairs whose values are tokens or quoted strings; spaces
    /// are the only whitespace skipped, names are case-insensitive, and at most 16 pairs are
    /// allowed.
    /// </summary>
    private static Dictionary<string, string> Parameters(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && text[i] == ' ') i++;
            var start = i;
            while (i < text.Length && Token(text[i])) i++;
            if (i == start) throw Invalid();
            var name = text[start..i];
            while (i < text.Length && text[i] == ' ') i++;
            if (i >= text.Length || text[i++] != '=') throw Invalid();
            while (i < text.Length && text[i] == ' ') i++;
            string parameterValue;
            if (i < text.Length && text[i] == '"')
            {
                i++;
                var sb = new StringBuilder();
                var closed = false;
                while (i < text.Length)
                {
                    var c = text[i++];
                    if (c == '"') { closed = true; break; }
                    // A backslash takes the next character literally, and a backslash at the very
                    // end is rejected.
                    if (c == '\\')
                    {
                        if (i >= text.Length) throw Invalid();
                        c = text[i++];
                    }
                    sb.Append(c);
                }
                if (!closed) throw Invalid();
                parameterValue = sb.ToString();
            }
            else
            {
                start = i;
                while (i < text.Length && Token(text[i])) i++;
                if (i == start) throw Invalid();
                parameterValue = text[start..i];
            }
            // A duplicate name fails, so realm="a", realm="b" throws instead of keeping either
            // value.
            if (result.Count >= 16 || !result.TryAdd(name, parameterValue)) throw Invalid();
            while (i < text.Length && text[i] == ' ') i++;
            if (i == text.Length) return result;
            // After each value, only a comma followed by more text may continue, which also
            // rejects a trailing comma.
            if (text[i++] != ',' || i == text.Length) throw Invalid();
        }
        return result;
    }

    /// <summary>
    /// Accepts the HTTP token characters: ASCII letters, digits and the listed symbols.
    /// </summary>
    private static bool Token(char c) => char.IsAsciiLetterOrDigit(c) || "!#$%&'*+-.^_`|~".Contains(c);
    private static ArgumentException Invalid() => new("The RTSP authentication exchange is invalid or unsupported.");

    /// <summary>
    /// For Basic, Nonce and Algorithm are empty and Qop, Opaque and Userhash are unset.
    /// </summary>
    private sealed record Challenge(bool Basic, string Realm, string Nonce, string Algorithm, string? Qop, string? Opaque, bool Utf8, bool Userhash)
    {
        public override string ToString() => "RTSP challenge ([redacted])";
    }

    /// <summary>
    /// Snapshots the challenge, target, nc and cnonce of one issued Digest header, so rspauth can
    /// still be checked after the current challenge has been replaced.
    /// </summary>
    private sealed record Pending(Challenge Challenge, string Target, string? Nc, string? Cnonce)
    {
        public override string ToString() => "RTSP response proof ([redacted])";
    }
}
