using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LantaNix.Playout.Host;

/// <summary>
/// Owns the self-signed certificate for the Host's redundancy listener.
/// </summary>
/// <remarks>
/// The secure redundancy session only checks that both peers present a
/// private certificate whose SHA-256 matches an authorised peer. The
/// certificate is therefore self-signed (there is no issuing authority on
/// the isolated network) and there is deliberately no server-name check:
/// binding peers by fingerprint rather than by name matches the control
/// channel's pinned trust and means the advertised endpoint name never has
/// to equal the certificate subject.
/// <para>
/// The certificate lives in the data directory so a Host restart keeps its
/// identity. Which peers it may authenticate is governed by their configured
/// fingerprints, not by this file: deleting it merely forces the operator to
/// re-configure the peer that refuses the new fingerprint.
/// </para>
/// </remarks>
internal static class HostTlsCertificate
{
    private const string FileName = "redundancy-listener.pfx";
    private const string SubjectName = "CN=LantaNix Playout redundancy";

    /// <summary>A decade. The session proves possession of this key, so a
    /// short lifetime would only force re-pinning peers for no security gain.</summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(3653);

    /// <summary>The path the certificate occupies inside <paramref name="dataDirectory"/>.</summary>
    public static string PathFor(string dataDirectory) => Path.Combine(dataDirectory, FileName);

    /// <summary>
    /// Loads the persisted certificate, creating it on first use. The private
    /// key is persisted as PKCS#12; it never leaves this machine.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        Directory.CreateDirectory(dataDirectory);
        var path = PathFor(dataDirectory);

        if (File.Exists(path))
        {
            try
            {
                return Load(File.ReadAllBytes(path));
            }
            catch (CryptographicException)
            {
                // A torn or foreign file must not wedge the Host in a crash
                // loop: identity is rebuilt, and the operator re-pins the peer.
                File.Delete(path);
            }
        }

        var pkcs12 = Create();
        File.WriteAllBytes(path, pkcs12);
        return Load(pkcs12);
    }

    private static byte[] Create()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(
            SubjectName, ecdsa, HashAlgorithmName.SHA256)
        {
            CertificateExtensions =
            {
                new X509BasicConstraintsExtension(false, false, 0, false),
                new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature
                    | X509KeyUsageFlags.KeyAgreement, critical: false),
            },
        };

        // Server authentication only. Advertising client authentication as well
        // would invite the mutual-trust mistake this channel exists to avoid.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, critical: false));

        var now = DateTimeOffset.UtcNow;
        // Start a day early so small clock skew between hosts cannot make a
        // freshly minted certificate look not-yet-valid.
        using var certificate = request.CreateSelfSigned(now.AddDays(-1), now.Add(Lifetime));
        return certificate.Export(X509ContentType.Pfx);
    }

    private static X509Certificate2 Load(byte[] pkcs12) =>
        X509CertificateLoader.LoadPkcs12(
            pkcs12,
            password: null,
            keyStorageFlags: X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
}
