using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

/// <summary>
/// Durable local record of the last target/source command that crossed an unknown
/// outcome. It is recovery data, not an operator launch parameter.
/// </summary>
internal sealed record OwnershipTransferRevertIntent(OwnershipTransferRequest Request, string RunId, string LifetimeId, DateTimeOffset CreatedAt);

/// <summary>
/// Coordinator-local serialisation of operator/recovery commands.
/// </summary>
internal sealed record TargetInboundRequest(OwnershipTransferRequest Request, bool OperatorStopRequested, DateTimeOffset CreatedAt, DateTimeOffset? StoppedAt);

/// <summary>
/// Durable command truth on the admitted runtime database.
/// </summary>
internal sealed record AcceptedTransferCommand(
    OwnershipTransferRequest Request,
    string RequesterHostId,
    string DatabaseGeneration,
    string ConfigurationFingerprint,
    string? TargetPreparationId,
    bool ReleaseRequested,
    bool RollbackRequested,
    bool ResumeRevoked,
    TransferCommandState State,
    string? OutcomeRunId,
    string? FailureCode,
    DateTimeOffset CreatedAt)
{
    /// <summary>The entitlement the target's start runs under; set by the request that drives the command.</summary>
    public PlayoutEntitlementGrant? TargetGrant { get; init; }
}

/// <summary>
/// Receipt emitted by the active inbound target/source child.
/// </summary>
internal sealed record OwnershipTransferRunReceipt(
    OwnershipTransferRequest Request,
    string RunId,
    string LifetimeId,
    bool FirstFrameObserved,
    TransferRunRelease Release,
    string? FailureCode,
    string? DatabaseGeneration = null,
    string? ConfigurationFingerprint = null,
    string? ParentRunId = null,
    PlayoutTransferRunPurpose Purpose = PlayoutTransferRunPurpose.Inbound);
