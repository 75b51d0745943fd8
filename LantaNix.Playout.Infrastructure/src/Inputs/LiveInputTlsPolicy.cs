/*
 * Builds the TLS certificate callback for live inputs that carry their own certificate
 * authorities. A certificate the platform already accepts passes. Otherwise the only tolerated
 * failure is a chain that ends at an untrusted root or stops short. The server certificate is then
 * re-verified against the input's own authorities, with no system roots, no revocation checks and
 * no downloads, and must also pass an application-policy check and a validity-period check.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LantaNix.Playout.Domain.Inputs;

namespace LantaNix.Playout.Infrastructure.Inputs;

internal static class LiveInputTlsPolicy
{
    internal static RemoteCertificateValidationCallback CreateValidator(
        LiveInputCertificateAuthorities authorities)
    {
        ArgumentNullException.ThrowIfNull(authorities);
        return (_, certificate, chain, errors) => Validate(authorities, certificate, chain, errors);
    }

    internal static bool Validate(
        LiveInputCertificateAuthorities authorities,
        X509Certificate? certificate,
        X509Chain? peerChain,
        SslPolicyErrors errors)
    {
        if (certificate is null) return false;
        if (errors == SslPolicyErrors.None) return true;
        // Any error other than a pure chain error rejects at once. So does any chain status
        // besides UntrustedRoot or PartialChain, such as NotTimeValid, or a peer chain of more
        // than 32 elements.
        if (errors != SslPolicyErrors.RemoteCertificateChainErrors || peerChain is null ||
            peerChain.ChainElements.Count > 32 ||
            peerChain.ChainStatus.Any(static status => (status.Status & ~(X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain)) != 0)) return false;

        X509Certificate2Collection? loaded = null;
        var peerCertificates = new X509Certificate2Collection();
        try
        {
            loaded = authorities.LoadCertificates();
            using var target = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            using var chainPolicy = new X509Chain();
            // Only certificates placed in CustomTrustStore can anchor the chain; system roots are
            // not consulted.
            chainPolicy.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chainPolicy.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chainPolicy.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chainPolicy.ChainPolicy.DisableCertificateDownloads = true;
            chainPolicy.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
            foreach (var authority in loaded)
            {
                // Authorities that IsRoot accepts become anchors; the rest only help build paths.
                if (LiveInputCertificateAuthorities.IsRoot(authority)) chainPolicy.ChainPolicy.CustomTrustStore.Add(authority);
                else chainPolicy.ChainPolicy.ExtraStore.Add(authority);
            }
            // Certificates the peer sent are copied into ExtraStore as possible path members,
            // never as anchors.
            foreach (var element in peerChain.ChainElements)
            {
                var copy = X509CertificateLoader.LoadCertificate(element.Certificate.RawData);
                peerCertificates.Add(copy);
                chainPolicy.ChainPolicy.ExtraStore.Add(copy);
            }
            if (!chainPolicy.Build(target)) return false;
            var now = DateTime.UtcNow;
            // Every element of the built chain must be inside its validity period at the current
            // UTC time.
            return chainPolicy.ChainElements.Cast<X509ChainElement>().All(element =>
                element.Certificate.NotBefore.ToUniversalTime() <= now && element.Certificate.NotAfter.ToUniversalTime() >= now);
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            return false;
        }
        finally
        {
            // Disposes every authority and peer copy created here, on both success and failure.
            if (loaded is not null)
                foreach (var authority in loaded) authority.Dispose();
            foreach (var peerCertificate in peerCertificates) peerCertificate.Dispose();
        }
    }
}
