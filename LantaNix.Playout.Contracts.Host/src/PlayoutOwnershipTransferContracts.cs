/*
 * Immutable records carry one step of an ownership transfer to a target and the result it reports;
 * optional fields default to null.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutTransferTargetStep(
    PlayoutOwnershipTransferRequest Operation,
    string Step,
    string? PreparationId = null
);

public sealed record PlayoutTransferTargetResult(
    PlayoutOwnershipTransferStatus Status,
    PlayoutOwnershipTransferRunStatus Run,
    string? PreparationId = null,
    bool? CanStart = null
);
