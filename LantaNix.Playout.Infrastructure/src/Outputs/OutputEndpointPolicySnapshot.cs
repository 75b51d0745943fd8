namespace LantaNix.Playout.Infrastructure.Outputs;

using LantaNix.Playout.Domain.Outputs;

/// <summary>
/// 設定済みエンドポイントの運用方針と実行時点を同時に返します。
/// </summary>
public sealed record OutputEndpointPolicySnapshot(
    string EndpointId,
    bool IsRequired,
    OutputFailurePolicy FailurePolicy,
    int ReconnectMaximumMilliseconds,
    OutputEndpointRuntimeSnapshot Runtime);
