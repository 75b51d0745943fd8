using System.Text.Json.Serialization;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Applies additive host-authenticated updates to an existing output endpoint.
/// </summary>
/// <param name="Id">The target output endpoint identifier.</param>
/// <param name="VariantId">The variant that owns the target output endpoint.</param>
/// <param name="Name">The operator-facing endpoint name.</param>
/// <param name="Enabled">The endpoint enabled state.</param>
/// <param name="IsRequired">The endpoint required state.</param>
/// <param name="Protocol">The requested output protocol.</param>
/// <param name="Destination">The redacted endpoint destination description.</param>
/// <param name="ReconnectInitialMilliseconds">The initial reconnect delay in milliseconds.</param>
/// <param name="ReconnectMaximumMilliseconds">The maximum reconnect delay in milliseconds.</param>
/// <param name="FailurePolicy">The endpoint failure policy.</param>
/// <param name="SrtMode">The SRT connection mode, when required.</param>
/// <param name="SrtLatencyMilliseconds">The SRT latency in milliseconds.</param>
/// <param name="SrtStreamId">The optional SRT stream identifier.</param>
/// <param name="PassphraseSecretReference">The passphrase secret reference, when required.</param>
/// <param name="UdpPacketSize">The UDP MPEG-TS packet size, when required.</param>
/// <param name="MpegTsServiceName">The MPEG-TS service name.</param>
/// <param name="MpegTsProviderName">The MPEG-TS provider name.</param>
/// <param name="MpegTsServiceId">The MPEG-TS service identifier.</param>
/// <param name="MpegTsMuxRateKbps">The MPEG-TS mux rate in kilobits per second.</param>
/// <param name="RetentionDays">The retention window in days, when required.</param>
/// <param name="Scte35Enabled">Whether operator-authored SCTE-35 markers are enabled for the endpoint.</param>
/// <param name="ExpectedRevision">The expected endpoint revision for optimistic concurrency.</param>
public sealed record UpdatePlayoutOutputEndpointRequest(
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
  string? PassphraseSecretReference,
  int? UdpPacketSize,
  string? MpegTsServiceName,
  string? MpegTsProviderName,
  int? MpegTsServiceId,
  int? MpegTsMuxRateKbps,
  int? RetentionDays,
  long ExpectedRevision,
  bool Scte35Enabled = false);

/// <summary>
/// Returns one stored playout output endpoint after an additive host update.
/// </summary>
/// <param name="Endpoint">The updated endpoint with redacted secret metadata.</param>
public sealed record UpdatePlayoutOutputEndpointResponse(PlayoutOutputEndpointDto Endpoint);

/// <summary>
/// Sets one managed playout output endpoint passphrase value.
/// </summary>
/// <param name="Id">The output endpoint identifier.</param>
/// <param name="ExpectedRevision">The endpoint revision expected by the client.</param>
/// <param name="Value">The plain passphrase value supplied by the operator.</param>
public sealed record SetPlayoutOutputEndpointSecretRequest(string Id, long ExpectedRevision, string Value)
{
  /// <inheritdoc />
  public override string ToString() => $"{nameof(SetPlayoutOutputEndpointSecretRequest)} ([redacted])";
}

/// <summary>
/// Clears one managed playout output endpoint passphrase value.
/// </summary>
/// <param name="Id">The output endpoint identifier.</param>
/// <param name="ExpectedRevision">The endpoint revision expected by the client.</param>
public sealed record ClearPlayoutOutputEndpointSecretRequest(string Id, long ExpectedRevision);
