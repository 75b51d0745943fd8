/*
 * Loads the certificate authorities chosen for a live input and checks that they match the
 * published descriptor. ResolveAsync rebuilds the input, returns null when no authority reference
 * is set, checks that the reference belongs to this input, and queries the store with the input
 * id, reference and fingerprint. A store result of Invalid becomes tls_trust_invalid; any other
 * failure, a null set or a non-cancellation exception becomes tls_trust_missing. Validate then
 * runs the transport and fingerprint checks.
 */
using System.Security.Cryptography.X509Certificates;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Inputs;

/// <summary>Loads and validates one selected private trust set inside the worker process.</summary>
public static class LiveInputCertificateTrustRuntime
{
    public static async Task<LiveInputCertificateAuthorities?> ResolveAsync(
        LiveInputExecutionDescriptor descriptor,
        ILiveInputCertificateAuthorityStore store,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        cancellationToken.ThrowIfCancellationRequested();
        var input = ValidatedInput(descriptor);
        if (input.CertificateAuthorityReference is null) return null;
        // Checked before the store call, so a reference not derived from this input's id never
        // reaches the store.
        if (!LiveInputCertificateAuthorityIdentity.OwnsReference(input.Id, input.CertificateAuthorityReference))
            throw Invalid();
        LiveInputCertificateAuthorities? authorities;
        LiveInputCertificateAuthorityFailure failure;
        try
        {
            (authorities, failure) = await store.ResolveCertificateAuthoritiesAsync(
                input.Id,
                input.CertificateAuthorityReference,
                input.CertificateAuthorityFingerprint,
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { throw Missing(); }
        if (failure == LiveInputCertificateAuthorityFailure.Invalid) throw Invalid();
        if (failure != LiveInputCertificateAuthorityFailure.None || authorities is null) throw Missing();
        Validate(descriptor, authorities);
        return authorities;
    }

    public static void Validate(
        LiveInputExecutionDescriptor descriptor,
        LiveInputCertificateAuthorities? authorities)
    {
        var input = ValidatedInput(descriptor);
        // Authorities supplied for a transport or source that cannot use them are refused first,
        // whether or not a reference is set.
        if (authorities is not null && !LiveInput.SupportsCertificateAuthorities(input.Protocol, input.SourceUri))
            throw new PreparedMediaSourceException(
                "engine.live.tls_trust_unavailable",
                "Additional certificate authorities are not supported by this transport.");
        // With no selected reference there is nothing to match, so a null set passes.
        if (input.CertificateAuthorityReference is null)
            return;
        if (!LiveInputCertificateAuthorityIdentity.OwnsReference(input.Id, input.CertificateAuthorityReference))
            throw Invalid();
        // A reference without loaded authorities counts as missing. Loaded authorities whose
        // fingerprint differs from the published one count as invalid.
        if (authorities is null) throw Missing();
        if (authorities.Fingerprint != input.CertificateAuthorityFingerprint) throw Invalid();
    }

    /// <summary>
    /// Same rebuild as the authentication runtime, except that constructor ArgumentExceptions map
    /// to tls_trust_invalid.
    /// </summary>
    private static LiveInput ValidatedInput(LiveInputExecutionDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        try
        {
            return new LiveInput(
                descriptor.InputId,
                descriptor.ChannelId,
                "Published live input",
                true,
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
        }
        catch (ArgumentException) { throw Invalid(); }
    }

    private static PreparedMediaSourceException Missing() => new(
        "engine.live.tls_trust_missing",
        "Selected certificate authorities are unavailable. Select the certificate file again and republish the schedule.");

    private static PreparedMediaSourceException Invalid() => new(
        "engine.live.tls_trust_invalid",
        "Selected certificate authorities do not match this input or published version. Select the certificate file again and republish the schedule.");
}
