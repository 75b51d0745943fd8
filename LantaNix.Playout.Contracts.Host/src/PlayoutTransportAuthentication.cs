/*
 * Builds and checks HMAC-SHA256 proofs for the redundancy control channel in two forms: a
 * label-based proof over one nonce and the certificate thumbprint, and a version 2 transcript that
 * also binds direction, protocol version and both host identities. Keys are UTF-8 encoded and
 * zeroed once the MAC is computed. CreateNonce supplies 32-byte nonces as hex, and ProofMatches
 * compares a computed proof against a presented one in fixed time.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>Domain-separated HMAC proofs for the redundancy control channel.
/// Distinct labels give the client and server different proofs, so neither proof
/// is valid in the other direction.</summary>
public static class PlayoutTransportAuthentication
{
    /// <summary>The version of the identity-bound transcript.</summary>
    public const int IdentityBoundVersion = 2;

    /// <summary>
    /// 32 bytes render as 64 hex characters, the exact length ComputeIdentityBound demands of each
    /// nonce.
    /// </summary>
    public const int NonceBytes = 32;
    private static readonly byte[] ClientLabel = Encoding.UTF8.GetBytes("lantanix-playout-standby-v1");
    private static readonly byte[] ServerLabel = Encoding.UTF8.GetBytes("lantanix-playout-primary-v1");

    /// <summary>
    /// Only the lowercase hyphenated form survives the round-trip comparison, so an uppercase or
    /// braced GUID, the all-zero GUID and null all fail.
    /// </summary>
    public static bool IsHostId(string? id) =>
        Guid.TryParseExact(id, "D", out var parsed) && parsed != Guid.Empty && parsed.ToString("D") == id;

    public static string ProveIdentityBoundClient(string key, string serverNonce, string clientNonce,
        string thumbprint, int protocolVersion, string serverHostId, string clientHostId) =>
        ComputeIdentityBound("client", key, serverNonce, clientNonce, thumbprint, protocolVersion,
            serverHostId, clientHostId);

    public static string ProveIdentityBoundServer(string key, string serverNonce, string clientNonce,
        string thumbprint, int protocolVersion, string serverHostId, string clientHostId) =>
        ComputeIdentityBound("server", key, serverNonce, clientNonce, thumbprint, protocolVersion,
            serverHostId, clientHostId);

    private static string ComputeIdentityBound(string direction, string key, string serverNonce,
        string clientNonce, string thumbprint, int protocolVersion, string serverHostId,
        string clientHostId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (!IsHostId(serverHostId) || !IsHostId(clientHostId) || serverHostId == clientHostId)
            throw new ArgumentException("The transport requires two different canonical host identities.");
        // Thumbprints must be exactly 40 hex digits; nonces and thumbprint are uppercased below,
        // so their letter case does not change the proof, while host identities are already
        // canonical lowercase.
        if (!IsHex(serverNonce, NonceBytes * 2) || !IsHex(clientNonce, NonceBytes * 2) ||
            !IsHex(thumbprint, 40) || protocolVersion <= 0)
            throw new ArgumentException("The transport transcript contains an invalid nonce, certificate or version.");
        var keyBytes = Encoding.UTF8.GetBytes(key);
        try
        {
            // The transcript binds direction, version, both host identities, both
            // nonces and the certificate thumbprint.
            var transcript = string.Join('\0', "lantanix-playout-identity-v2", direction,
                protocolVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
                serverHostId, clientHostId, serverNonce.ToUpperInvariant(),
                clientNonce.ToUpperInvariant(), thumbprint.ToUpperInvariant());
            // The 32-byte MAC becomes 64 uppercase hex characters.
            return Convert.ToHexString(HMACSHA256.HashData(keyBytes, Encoding.ASCII.GetBytes(transcript)));
        }
        finally { CryptographicOperations.ZeroMemory(keyBytes); }
    }

    private static bool IsHex(string? value, int length) =>
        value?.Length == length && value.All(char.IsAsciiHexDigit);

    public static string CreateNonce()
    {
        Span<byte> nonce = stackalloc byte[NonceBytes];
        RandomNumberGenerator.Fill(nonce);
        return Convert.ToHexString(nonce);
    }

    /// <summary>
    /// The client proves over the server's nonce and the server over the client's; the two labels
    /// keep the proofs different even for equal inputs.
    /// </summary>
    public static string ProveClient(string preSharedKey, string serverNonce, string certificateThumbprint) =>
        Compute(ClientLabel, preSharedKey, serverNonce, certificateThumbprint);

    public static string ProveServer(string preSharedKey, string clientNonce, string certificateThumbprint) =>
        Compute(ServerLabel, preSharedKey, clientNonce, certificateThumbprint);

    public static bool ProofMatches(string expected, string? presented)
    {
        // Convert.ToHexString yields uppercase, so a lowercase presentation of the same proof
        // fails; the length check comes first because FixedTimeEquals returns false on unequal
        // lengths anyway.
        if (expected is null || presented is null || expected.Length != presented.Length) return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(presented));
    }

    private static string Compute(byte[] label, string preSharedKey, string nonce, string certificateThumbprint)
    {
        // Unlike the identity-bound form, only blankness is checked here, not hex format or
        // length.
        ArgumentException.ThrowIfNullOrWhiteSpace(preSharedKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(nonce);
        ArgumentException.ThrowIfNullOrWhiteSpace(certificateThumbprint);
        var keyBytes = Encoding.UTF8.GetBytes(preSharedKey);
        try
        {
            var transcript = Encoding.UTF8.GetBytes($"{Encoding.ASCII.GetString(label)}\0{nonce.ToUpperInvariant()}\0{certificateThumbprint.ToUpperInvariant()}");
            return Convert.ToHexString(HMACSHA256.HashData(keyBytes, transcript));
        }
        finally { CryptographicOperations.ZeroMemory(keyBytes); }
    }
}
