/*
 * Declares one immutable record that carries an output endpoint's settings together with its
 * current state, subscriber count, optional error and creation time.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// As a positional record, instances are equal when every member matches, and changes are made with
/// a with-expression copy.
/// </summary>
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
    int RetentionDays,
    bool Scte35Enabled,
    int BufferAheadMilliseconds,
    int BufferCapacityMilliseconds,
    string? SrtMode,
    int? SrtLatencyMilliseconds,
    string? SrtStreamId,
    string? PassphraseSecretReference,
    int? UdpPacketSize,
    string? MpegTsServiceName,
    string? MpegTsProviderName,
    int? MpegTsServiceId,
    int? MpegTsMuxRateKbps,
    string State,
    int ConnectedSubscriberCount,
    PlayoutHostError? Error,
    DateTimeOffset CreatedAt
);
