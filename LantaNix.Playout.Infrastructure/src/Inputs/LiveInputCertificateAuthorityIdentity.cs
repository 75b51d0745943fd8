/*
 * Builds the certificate-authority reference prefix for an input (live-input-ca:, the lowercase
 * SHA-256 hex of its UTF-8 id, then a colon) and accepts only references that continue with
 * exactly 32 lowercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace LantaNix.Playout.Infrastructure.Inputs;

internal static class LiveInputCertificateAuthorityIdentity
{
    internal static string ReferencePrefix(string inputId) =>
        "live-input-ca:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(inputId))) + ":";

    internal static bool OwnsReference(string inputId, string reference)
    {
        var prefix = ReferencePrefix(inputId);
        return reference.Length == prefix.Length + 32 &&
            reference.StartsWith(prefix, StringComparison.Ordinal) &&
            reference.AsSpan(prefix.Length).IndexOfAnyExcept("0123456789abcdef") < 0;
    }
}
