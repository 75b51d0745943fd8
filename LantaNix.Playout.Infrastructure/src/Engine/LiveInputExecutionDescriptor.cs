/*
 * Packs the execution settings of a live input into a self-contained string of the form
 * "lantanix-live:" plus base64url JSON, and reads such strings back. From copies a LiveInput's
 * fields into the record. ToResolvedUri and IntegrityHash both work from the same source-generated
 * JSON bytes, so the hash follows exactly what the string encodes. TryParse reverses the encoding
 * and rebuilds a LiveInput to check the decoded values. The four authentication and certificate
 * properties are left out of the JSON when they hold their defaults, so inputs without
 * authentication encode without them.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using LantaNix.Playout.Domain.Inputs;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>The complete native-worker execution subset stored in replaceable input ingress.</summary>
public sealed record LiveInputExecutionDescriptor(
    string InputId,
    string ChannelId,
    long Revision,
    LiveInputProtocol Protocol,
    string SourceUri,
    LiveInputAudioMode AudioMode,
    int ConnectTimeoutMilliseconds,
    int LossTimeoutMilliseconds,
    int PrerollMilliseconds,
    LiveInputReturnPolicy ReturnPolicy,
    LiveInputSrtMode? SrtMode,
    int? SrtLatencyMilliseconds,
    string? SrtStreamId,
    LiveInputRtspTransport? RtspTransport,
    string? PassphraseSecretReference = null,
    bool NormaliseLoudness = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    LiveInputAuthenticationMode AuthenticationMode = LiveInputAuthenticationMode.None,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    string? AuthenticationSecretReference = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    string? CertificateAuthorityReference = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    string? CertificateAuthorityFingerprint = null)
{
    /// <summary>
    /// Marks descriptor strings so TryParse can reject any other value before decoding it.
    /// </summary>
    private const string Prefix = "lantanix-live:";

    public static LiveInputExecutionDescriptor From(LiveInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return new LiveInputExecutionDescriptor(
            input.Id,
            input.ChannelId,
            input.Revision,
            input.Protocol,
            input.SourceUri,
            input.AudioMode,
            input.ConnectTimeoutMilliseconds,
            input.LossTimeoutMilliseconds,
            input.PrerollMilliseconds,
            input.ReturnPolicy,
            input.SrtMode,
            input.SrtLatencyMilliseconds,
            input.SrtStreamId,
            input.RtspTransport,
            input.PassphraseSecretReference,
            input.NormaliseLoudness,
            input.AuthenticationMode,
            input.AuthenticationSecretReference,
            input.CertificateAuthorityReference,
            input.CertificateAuthorityFingerprint);
    }

    /// <summary>
    /// Padding is trimmed and the characters are URL-safe, so the result can sit inside a URI.
    /// </summary>
    public string ToResolvedUri() => Prefix + Base64UrlEncode(Serialize());

    /// <summary>
    /// Produces 64 lowercase hex characters; equal descriptors give equal hashes because both calls
    /// use the same serializer.
    /// </summary>
    public string IntegrityHash() => Convert.ToHexStringLower(SHA256.HashData(Serialize()));

    public static bool TryParse(string? value, out LiveInputExecutionDescriptor descriptor)
    {
        // The out value is null on every false return, so callers must check the result first.
        descriptor = null!;
        if (string.IsNullOrWhiteSpace(value) || !value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var bytes = Base64UrlDecode(value[Prefix.Length..]);
            descriptor = System.Text.Json.JsonSerializer.Deserialize(
                             bytes,
                             LiveInputDescriptorJsonContext.Default.LiveInputExecutionDescriptor)
                         ?? throw new FormatException("Live input descriptor is empty.");

            // The instance is discarded; building it runs the LiveInput constructor's checks on
            // the decoded values. The name and enabled flag are fixed because the descriptor does
            // not carry them.
            _ = new LiveInput(
                descriptor.InputId,
                descriptor.ChannelId,
                "Published live input",
                enabled: true,
                descriptor.Protocol,
                descriptor.SourceUri,
                descriptor.AudioMode,
                descriptor.ConnectTimeoutMilliseconds,
                descriptor.LossTimeoutMilliseconds,
                descriptor.PrerollMilliseconds,
                descriptor.ReturnPolicy,
                descriptor.SrtMode,
                descriptor.SrtLatencyMilliseconds,
                descriptor.SrtStreamId,
                descriptor.PassphraseSecretReference,
                descriptor.RtspTransport,
                descriptor.Revision,
                descriptor.NormaliseLoudness,
                descriptor.AuthenticationMode,
                descriptor.AuthenticationSecretReference,
                descriptor.CertificateAuthorityReference,
                descriptor.CertificateAuthorityFingerprint);
            return true;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or ArgumentException)
        {
            // Cleared again because deserialization may have assigned a descriptor before
            // validation threw.
            descriptor = null!;
            return false;
        }
    }

    /// <summary>
    /// The generated JSON context fixes the property layout, which keeps the encoded string and the
    /// hash stable.
    /// </summary>
    private byte[] Serialize()
    {
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            this,
            LiveInputDescriptorJsonContext.Default.LiveInputExecutionDescriptor);
    }

    private static string Base64UrlEncode(ReadOnlySpan<byte> value)
    {
        return Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string value)
    {
        // Undoes the URL-safe character swap made by Base64UrlEncode.
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores the trimmed padding. For example, 22 characters gives (4 - 2) % 4 = 2, so "=="
        // is added; 24 characters gives (4 - 0) % 4 = 0, so nothing is added.
        padded += new string('=', (4 - (padded.Length % 4)) % 4);
        return Convert.FromBase64String(padded);
    }
}
