using LantaNix.Playout.Domain.Inputs;

namespace LantaNix.Playout.Abstractions.Security;

/// <summary>Non-secret failure reasons for a configured live-input TLS authority set.</summary>
public enum LiveInputCertificateAuthorityFailure
{
    /// <summary>
    /// Failure is None only when Authorities is set; any other value comes with null Authorities,
    /// so callers can branch on Failure alone.
    /// </summary>
    None,
    /// <summary>
    /// Invalid covers material that resolves but fails the fingerprint check or cannot be read as
    /// certificates.
    /// </summary>
    NotFound,
    Invalid,
}

/// <summary>
/// Resolves a versioned TLS authority set for one preflight or runtime session only.
/// </summary>
public interface ILiveInputCertificateAuthorityStore
{
    /// <summary>
    /// Resolves an opaque encrypted authority reference and requires the configured SHA-256 fingerprint.
    /// Returned certificate material must be disposed by the caller at session teardown.
    /// </summary>
    Task<(LiveInputCertificateAuthorities? Authorities, LiveInputCertificateAuthorityFailure Failure)>
        ResolveCertificateAuthoritiesAsync(
            string inputId,
            string reference,
            string expectedFingerprint,
            CancellationToken cancellationToken = default);
}
