namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Public-safe projection of one selected-channel Program Output endpoint. Route
/// passphrases, process arguments, credentials, and child failure diagnostics never
/// cross this contract.
/// </summary>
/// <param name="HasPassphrase">
/// True when the endpoint has a hidden SRT route passphrase or stored external URL
/// credentials. The passphrase value itself is never projected into this DTO.
/// </param>
/// <param name="Scte35Enabled">
/// Whether the endpoint requests timing-only SCTE-35 / SCTE-104 carriage on its
/// transport path. Defaults to <c>false</c> so the additive DTO property is backward
/// compatible with rows persisted by older hosts.
/// </param>
public sealed record PlayoutOutputEndpointDto(
    string Id,
    string VariantId,
    string Name,
    bool Enabled,
    bool IsRequired,
    string Protocol,
    string Destination,
    int ReconnectInitialMilliseconds,
    int ReconnectMaximumMilliseconds,
    string FailurePolicy,
    string? SrtMode,
    int? SrtLatencyMilliseconds,
    string? SrtStreamId,
    bool HasPassphrase,
    int? UdpPacketSize,
    string? MpegTsServiceName,
    string? MpegTsProviderName,
    int? MpegTsServiceId,
    int? MpegTsMuxRateKbps,
    int? RetentionDays,
    long Revision,
    bool Scte35Enabled = false);
