namespace LantaNix.Playout.Infrastructure.Outputs;

using LantaNix.Playout.Domain.Outputs;

/// <summary>
/// 単一Variant の実行時点を保持します。
/// </summary>
public sealed record OutputVariantRuntimeSnapshot(
    string VariantId,
    OutputVariantRuntimeState State,
    int? ProcessId,
    long FramesAccepted,
    long TransportBytesProduced,
    string? ErrorCode,
    string? ErrorDetail,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<OutputEndpointRuntimeSnapshot> Endpoints,
    double? EncoderFramesPerSecond = null,
    double? EncoderSpeed = null,
    int RestartCount = 0);
