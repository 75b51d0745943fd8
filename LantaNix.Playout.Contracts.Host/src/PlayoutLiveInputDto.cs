namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Public-safe projection of one live input: secret and certificate references cross only as
/// present or absent. The certificate-authority count and status are filled when the host resolves
/// the input's authority bundle.
/// </summary>
public sealed record PlayoutLiveInputDto(
    string Id,
    string ChannelId,
    string Name,
    bool Enabled,
    string Protocol,
    string SourceUri,
    string AudioMode,
    int ConnectTimeoutMilliseconds,
    int LossTimeoutMilliseconds,
    int PrerollMilliseconds,
    string ReturnPolicy,
    string? SrtMode,
    int? SrtLatencyMilliseconds,
    string? SrtStreamId,
    bool HasPassphrase,
    string? RtspTransport,
    long Revision,
    bool NormaliseLoudness,
    string AuthenticationMode,
    bool HasAuthentication,
    bool HasCertificateAuthorities,
    string? CertificateAuthorityFingerprint,
    int? CertificateAuthorityCount = null,
    string? CertificateAuthorityStatus = null);
