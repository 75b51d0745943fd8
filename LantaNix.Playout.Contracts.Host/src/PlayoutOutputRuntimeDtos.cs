/*
 * Immutable positional records carrying runtime status for output variants, their nested endpoints
 * and graphics layers, with states and timestamps held as strings.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutOutputEndpointRuntimeDto(
    string EndpointId,
    string State,
    bool IsRequired,
    string Confidence,
    int? ProcessId,
    long BytesWritten,
    long DroppedTransportPackets,
    int ReconnectCount,
    string? LastWriteAt,
    string? OutageStartedAt,
    string? ErrorCode,
    string? ErrorDetail,
    string UpdatedAt);

/// <summary>
/// Endpoints nest as an array; the encoder rate fields default to null, so callers may omit them.
/// </summary>
public sealed record PlayoutOutputVariantRuntimeDto(
    string VariantId,
    string State,
    int? ProcessId,
    long FramesAccepted,
    long TransportBytesProduced,
    string? ErrorCode,
    string? ErrorDetail,
    PlayoutOutputEndpointRuntimeDto[] Endpoints,
    string UpdatedAt,
    double? EncoderFramesPerSecond = null,
    double? EncoderSpeed = null);

/// <summary>
/// Optional warning fields default to null, apart from the error pair.
/// </summary>
public sealed record PlayoutGraphicsLayerRuntimeDto(
    string LayerId,
    string EventId,
    string Kind,
    bool IsOnAir,
    bool HasFailed,
    string? ErrorCode,
    string? ErrorDetail,
    string? WarningCode = null,
    string? WarningDetail = null);
