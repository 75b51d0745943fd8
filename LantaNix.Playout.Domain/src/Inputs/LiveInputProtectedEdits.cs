/*
 * Carries requested changes to a live input's protected access data (authentication credentials,
 * SRT passphrase and extra certificate authorities), each either as a replacement value or as a
 * clear flag. The constructor forbids asking for both on the same item and validates a new
 * passphrase straight away. ValidateForSource then checks the replacements against a specific
 * LiveInput. Secret-bearing values are excluded from JSON output and from ToString, so only the
 * clear flags show up in serialised or logged output.
 */
namespace LantaNix.Playout.Domain.Inputs;

public sealed class LiveInputProtectedEdits
{
    public LiveInputProtectedEdits(
        LiveInputAuthenticationCredentials? authentication = null,
        bool clearAuthentication = false,
        string? srtPassphrase = null,
        bool clearSrtPassphrase = false,
        LiveInputCertificateAuthorities? certificateAuthorities = null,
        bool clearCertificateAuthorities = false)
    {
        // Each pair is exclusive: a replacement together with its clear flag throws, whereas
        // supplying neither, or just one of them, is accepted.
        if ((authentication is not null && clearAuthentication) ||
            (srtPassphrase is not null && clearSrtPassphrase) ||
            (certificateAuthorities is not null && clearCertificateAuthorities))
        {
            throw new ArgumentException("Choose either replacement or removal of access data.");
        }
        if (srtPassphrase is not null)
        {
            Srt.SrtPassphraseValidation.Validate(srtPassphrase);
        }
        Authentication = authentication;
        ClearAuthentication = clearAuthentication;
        SrtPassphrase = srtPassphrase;
        ClearSrtPassphrase = clearSrtPassphrase;
        CertificateAuthorities = certificateAuthorities;
        ClearCertificateAuthorities = clearCertificateAuthorities;
    }

    /// <summary>
    /// JsonIgnore keeps the secret values out of System.Text.Json output, while the clear flags
    /// stay visible.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public LiveInputAuthenticationCredentials? Authentication { get; }
    public bool ClearAuthentication { get; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string? SrtPassphrase { get; }
    public bool ClearSrtPassphrase { get; }
    [System.Text.Json.Serialization.JsonIgnore]
    public LiveInputCertificateAuthorities? CertificateAuthorities { get; }
    public bool ClearCertificateAuthorities { get; }

    public override string ToString() => "LiveInputProtectedEdits ([redacted])";

    /// <summary>
    /// Needs the target input because its protocol and source URI decide which replacements are
    /// allowed; clear requests are not checked here.
    /// </summary>
    public void ValidateForSource(LiveInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Credential checks are delegated to the credentials object and are skipped when no
        // replacement credentials are supplied.
        Authentication?.ValidateForSource(input);
        if (SrtPassphrase is not null && input.Protocol != LiveInputProtocol.Srt)
        {
            throw new ArgumentException("An SRT password can only be saved for an SRT input.");
        }
        if (CertificateAuthorities is not null && !LiveInput.SupportsCertificateAuthorities(input.Protocol, input.SourceUri))
        {
            throw new ArgumentException("Extra certificates require HLS, RTSPS or RTMPS.");
        }
    }
}
