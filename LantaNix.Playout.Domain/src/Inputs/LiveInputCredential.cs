/*
 * Validates and holds two kinds of live-input security material: authentication credentials for a
 * source, and a bundle of public CA certificates. Credentials are checked per mode in the
 * constructor and can be checked again against a specific LiveInput. They round-trip through a
 * versioned JSON payload whose parser reruns the constructor, so a payload is accepted only if
 * construction would accept it. The CA bundle turns PEM text into DER certificates, rejects
 * anything that is not a CA, and sorts them by SHA-256 hash. From that order it derives a
 * canonical PEM and fingerprint.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaNix.Playout.Domain.Inputs;

public sealed class LiveInputAuthenticationCredentials
{
    /// <summary>
    /// No BOM, and throws on invalid UTF-16 such as a lone surrogate; CheckText relies on that
    /// throw to reject such text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    public LiveInputAuthenticationCredentials(LiveInputAuthenticationMode mode, string value, string? username = null, string? parameterName = null, string? cookiePath = null)
    {
        // IsDefined rejects integers cast to the enum that have no named member; None is also
        // refused.
        if (!Enum.IsDefined(mode) || mode == LiveInputAuthenticationMode.None) throw Invalid();
        // The value may be at most 2048 characters and 4096 UTF-8 bytes, and it may be empty only
        // for a password or a cookie value.
        CheckText(value, 2048, 4096, mode is LiveInputAuthenticationMode.UsernamePassword or LiveInputAuthenticationMode.Cookie);
        switch (mode)
        {
            case LiveInputAuthenticationMode.UsernamePassword:
                CheckText(username, 256, 512);
                // A colon is refused because user:password text splits at the first colon.
                if (username!.Contains(':') || parameterName is not null || cookiePath is not null) throw Invalid();
                break;
            case LiveInputAuthenticationMode.BearerToken:
                // Only trailing '=' padding is stripped, so "abc==" passes while "==" leaves an
                // empty body and an inner '=' still fails.
                var tokenBody = value.TrimEnd('=');
                if (tokenBody.Length == 0 || tokenBody.Any(c => !char.IsAsciiLetterOrDigit(c) && !"-._~+/".Contains(c)) || username is not null || parameterName is not null || cookiePath is not null) throw Invalid();
                break;
            case LiveInputAuthenticationMode.Cookie:
                CheckText(parameterName, 64, 64);
                // The cookie name must be visible ASCII without separators. The value ranges
                // exclude space, '"', ',', ';', '\\', controls and non-ASCII.
                if (parameterName!.Any(c => c < '!' || c > '~' || "()<>@,;:\\\"/[]?={} ".Contains(c))
                    || value.Any(c => c is not '!' and not (>= '#' and <= '+') and not (>= '-' and <= ':') and not (>= '<' and <= '[') and not (>= ']' and <= '~'))
                    || username is not null) throw Invalid();
                // A Cookie credential always ends up with a path, so after a round trip "/" is
                // stored explicitly.
                cookiePath ??= "/";
                CheckText(cookiePath, 256, 256);
                if (!cookiePath.StartsWith('/') || cookiePath.Any(c => c < '!' || c > '~' || ";\\?#".Contains(c))) throw Invalid();
                break;
            case LiveInputAuthenticationMode.QueryParameter:
                CheckText(parameterName, 64, 64);
                if (parameterName!.Any(c => !char.IsAsciiLetterOrDigit(c) && !"_.-".Contains(c)) || username is not null || cookiePath is not null) throw Invalid();
                break;
        }
        // Properties are assigned only after every check passes, so a failed call leaves no partly
        // valid instance.
        Mode = mode; Value = value; Username = username; ParameterName = parameterName; CookiePath = cookiePath;
    }
    public LiveInputAuthenticationMode Mode { get; }
    /// <summary>
    /// JsonIgnore keeps the secret and its companions out of default serialization, leaving only
    /// Mode; ToString redacts them as well.
    /// </summary>
    [JsonIgnore] public string Value { get; }
    [JsonIgnore] public string? Username { get; }
    [JsonIgnore] public string? ParameterName { get; }
    [JsonIgnore] public string? CookiePath { get; }
    public override string ToString() => $"LiveInputAuthenticationCredentials ({Mode}, [redacted])";
    public void ValidateForSource(LiveInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!LiveInput.SupportsAuthentication(input.Protocol, Mode)) throw Invalid();
        // For RTMP with a null Username, CheckText throws here, so RTMP passes only with a
        // username set.
        if (input.Protocol == LiveInputProtocol.Rtmp) ValidateRtmpFields(Username, Value);
        // Rejects a name the source URI already uses, compared case-insensitively after turning
        // '+' into a space and percent-decoding. For example, "token" against "?Token=x" throws.
        if (Mode == LiveInputAuthenticationMode.QueryParameter)
            foreach (var pair in new Uri(input.SourceUri).Query.TrimStart('?').Split(['&', ';']))
                if (string.Equals(Uri.UnescapeDataString(pair.Split('=', 2)[0].Replace('+', ' ')), ParameterName, StringComparison.OrdinalIgnoreCase)) throw Invalid();
    }
    /// <summary>
    /// The RTMP limit is 49 characters and 49 UTF-8 bytes per field. The password may not hold '/',
    /// '?' or '#', the URI path, query and fragment delimiters.
    /// </summary>
    public static void ValidateRtmpFields(string? username, string? password)
    {
        CheckText(username, 49, 49);
        CheckText(password, 49, 49);
        if (username!.Any(c => !char.IsAsciiLetterOrDigit(c) && !"-._~".Contains(c)) || password!.IndexOfAny(['/', '?', '#']) >= 0) throw Invalid();
    }
    public string ToProtectedPayload()
    {
        // All six fields are always written, with absent ones as JSON null. The parser requires
        // exactly this shape.
        using var stream = new MemoryStream();
        try
        {
            // The writer is disposed before the buffer is read so that its pending bytes are
            // flushed into the stream.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteNumber("version", 1);
                writer.WriteString("mode", Mode.ToString());
                writer.WriteString("username", Username);
                writer.WriteString("value", Value);
                writer.WriteString("parameterName", ParameterName);
                writer.WriteString("cookiePath", CookiePath);
                writer.WriteEndObject();
            }
            // GetBuffer can be longer than the written data, so only Length bytes are decoded.
            return StrictUtf8.GetString(stream.GetBuffer(), 0, checked((int)stream.Length));
        }
        finally { CryptographicOperations.ZeroMemory(stream.GetBuffer()); }
    }
    public static LiveInputAuthenticationCredentials ParseProtectedPayload(string payload)
    {
        try
        {
            // Size is capped before parsing.
            if (payload is null || payload.Length > 20_000) throw Invalid();
            using var document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 2 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Invalid();
            var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // Duplicate property names are rejected rather than letting the last one win.
            foreach (var property in document.RootElement.EnumerateObject()) if (!fields.TryAdd(property.Name, property.Value)) throw Invalid();
            // Six properties including version 1, plus the five required names, leave no room for
            // unknown fields.
            if (fields.Count != 6 || !fields.TryGetValue("version", out var version) || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var schemaVersion) || schemaVersion != 1) throw Invalid();
            string? Field(string name)
            {
                if (!fields.TryGetValue(name, out var value) || value.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)) throw Invalid();
                return value.GetString();
            }
            var modeText = Field("mode")!;
            // Case-sensitive parsing plus the round-trip comparison rejects numeric strings and
            // differently cased names.
            if (!Enum.TryParse<LiveInputAuthenticationMode>(modeText, false, out var mode) || mode.ToString() != modeText)
                throw Invalid();
            // The constructor repeats every check, and a null value fails in CheckText.
            return new LiveInputAuthenticationCredentials(mode, Field("value")!, Field("username"), Field("parameterName"), Field("cookiePath"));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException) { throw Invalid(); }
    }
    /// <summary>
    /// Caps both character count and UTF-8 bytes. For example, 2048 three-byte characters make 6144
    /// bytes, which exceeds 4096.
    /// </summary>
    private static void CheckText(string? value, int characters, int bytes, bool allowEmpty = false)
    {
        if (value is null || (!allowEmpty && value.Length == 0) || value.Length > characters || value.Any(char.IsControl)) throw Invalid();
        try { if (StrictUtf8.GetByteCount(value) > bytes) throw Invalid(); }
        catch (EncoderFallbackException) { throw Invalid(); }
    }
    private static ArgumentException Invalid() => new("Invalid live-input authentication fields.");
}

public sealed class LiveInputCertificateAuthorities
{
    public const int MaximumPemBytes = 131_072;
    public const int MaximumCertificates = 16;
    private const int MaximumCertificateBytes = 16 * 1024;
    /// <summary>
    /// Holds the DER encodings in ascending SHA-256 hex order.
    /// </summary>
    private readonly byte[][] _certificates;
    public LiveInputCertificateAuthorities(string pem)
    {
        ArgumentNullException.ThrowIfNull(pem);
        if (Encoding.UTF8.GetByteCount(pem) > MaximumPemBytes) throw Invalid("The certificate authority bundle is too large.");
        var certificates = new List<byte[]>();
        var fingerprints = new HashSet<string>(StringComparer.Ordinal);
        var hasRoot = false;
        try
        {
            var rest = pem.AsSpan();
            // Consumes one PEM block per pass. Only whitespace may appear before, between or after
            // the blocks.
            while (!rest.IsWhiteSpace())
            {
                // The count check runs before a block is added, so a 17th certificate is rejected.
                if (!PemEncoding.TryFind(rest, out var field) || rest[..field.Location.Start].IsWhiteSpace() is not true
                    || !rest[field.Label.Start..field.Label.End].SequenceEqual("CERTIFICATE".AsSpan())
                    || field.DecodedDataLength > MaximumCertificateBytes || certificates.Count >= MaximumCertificates)
                    throw Invalid("Select a PEM bundle containing only public CA certificates.");
                var base64 = rest[field.Base64Data.Start..field.Base64Data.End];
                var der = Convert.FromBase64String(base64.ToString());
                using var certificate = X509CertificateLoader.LoadCertificate(der);
                var basicConstraints = certificate.Extensions.OfType<X509BasicConstraintsExtension>().SingleOrDefault();
                var keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().SingleOrDefault();
                // RawData must equal the decoded bytes. The CA flag is required, and a key usage
                // extension, if present, must allow certificate signing.
                if (certificate.HasPrivateKey || !certificate.RawData.AsSpan().SequenceEqual(der)
                    || basicConstraints?.CertificateAuthority != true || keyUsage is not null && (keyUsage.KeyUsages & X509KeyUsageFlags.KeyCertSign) == 0)
                    throw Invalid("The bundle must contain certificate authorities, not server certificates or private keys.");
                // Identical DER encodings are detected by hash.
                if (!fingerprints.Add(Convert.ToHexString(SHA256.HashData(der)))) throw Invalid("The certificate authority bundle contains a duplicate certificate.");
                hasRoot |= IsRoot(certificate);
                certificates.Add(der);
                rest = rest[field.Location.End..];
            }
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or InvalidOperationException)
        {
            throw Invalid("The certificate authority bundle cannot be read.");
        }
        if (certificates.Count == 0 || !hasRoot) throw Invalid("The bundle must include at least one root certificate authority.");
        // Sorting makes the same set in any input order yield identical PublicPem and Fingerprint.
        _certificates = [.. certificates.OrderBy(der => Convert.ToHexString(SHA256.HashData(der)), StringComparer.Ordinal)];
        PublicPem = string.Join('\n', _certificates.Select(der => PemEncoding.WriteString("CERTIFICATE".AsSpan(), der))) + '\n';
        // The fingerprint covers the canonical PEM text, not the individual certificates.
        Fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(PublicPem)));
    }
    [JsonIgnore] public string PublicPem { get; }
    public string Fingerprint { get; }
    public int CertificateCount => _certificates.Length;
    /// <summary>
    /// Creates new instances on each call, and the caller owns and disposes them. If loading fails,
    /// the ones already loaded are disposed before rethrowing.
    /// </summary>
    public X509Certificate2Collection LoadCertificates()
    {
        var collection = new X509Certificate2Collection();
        try
        {
            foreach (var certificate in _certificates) collection.Add(X509CertificateLoader.LoadCertificate(certificate));
            return collection;
        }
        catch
        {
            foreach (var certificate in collection) certificate.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Treats a certificate as a root when its subject and issuer name bytes are equal; the
    /// signature is not checked.
    /// </summary>
    public static bool IsRoot(X509Certificate2 certificate) => certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData);
    public override string ToString() => $"LiveInputCertificateAuthorities ({CertificateCount} public CA certificates)";
    private static ArgumentException Invalid(string message) => new(message, "pem");
}
