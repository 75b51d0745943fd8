/*
 * A record links a transfer request to the reporting host's id and a string state.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutTransferTargetAdmission(
    PlayoutOwnershipTransferRequest Operation,
    string ReporterHostId,
    string State
);
