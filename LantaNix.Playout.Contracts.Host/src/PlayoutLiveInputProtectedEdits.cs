using System.Text.Json.Serialization;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>Protected edits to a live input's secrets. ToString never lists secrets.</summary>
public sealed record PlayoutLiveInputProtectedEditsRequest(
    PlayoutLiveInputAuthenticationFields? Authentication = null,
    bool ClearAuthentication = false,
    string? SrtPassphrase = null,
    bool ClearSrtPassphrase = false,
    // JSON omits these properties unless set.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    string? CertificateAuthorityPem = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool ClearCertificateAuthorities = false)
{
    /// <summary>
    /// Records generate a ToString listing every property, so overriding it keeps the passphrase
    /// and PEM out of logs and interpolated strings.
    /// </summary>
    public override string ToString() => "PlayoutLiveInputProtectedEditsRequest ([redacted])";
}

/// <summary>
/// Secret-bearing authentication fields. ToString never lists secrets or host filesystem
/// locations, so an accidental interpolation cannot echo them.
/// </summary>
public sealed record PlayoutLiveInputAuthenticationFields(string Mode, string Value, string? Username = null, string? ParameterName = null, string? CookiePath = null)
{
    /// <summary>
    /// Overrides the generated ToString, which would print Value, Username and CookiePath.
    /// </summary>
    public override string ToString() => "PlayoutLiveInputAuthenticationFields ([redacted])";
}
