/*
 * Immutable transport check outcome: acceptance flag, server proof, result code and detail.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutTransportVerdict(
    bool Accepted,
    string ServerProof,
    string Code,
    string Detail);
