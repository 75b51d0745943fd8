namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// RetentionDays is optional here but required on the DTO, so a request without it still yields a
/// stored value. Scte35Enabled defaults to false when omitted.
/// </summary>
public sealed record CreatePlayoutOutputEndpointRequest(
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
    string? PassphraseSecretReference,
    int? UdpPacketSize,
    string? MpegTsServiceName,
    string? MpegTsProviderName,
    int? MpegTsServiceId,
    int? MpegTsMuxRateKbps,
    int? RetentionDays = null,
    bool Scte35Enabled = false
);

/// <summary>
/// Wraps the created endpoint in its own record rather than returning the DTO directly, so the
/// response shape can grow without changing PlayoutOutputEndpointDto.
/// </summary>
public sealed record CreatePlayoutOutputEndpointResponse(
    PlayoutOutputEndpointDto Endpoint
);
