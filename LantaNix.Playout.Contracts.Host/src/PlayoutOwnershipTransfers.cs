/*
 * Records that describe moving a channel's ownership from a source host to a target host. The
 * single transfer request is embedded in both status records and in the source-run request, so
 * every report links back to that request.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutOwnershipTransferRequest(
    string OperationId,
    string ChannelId,
    string SourceHostId,
    string TargetHostId,
    long ExpectedEpoch);

public sealed record PlayoutOwnershipTransferStatus(
    PlayoutOwnershipTransferRequest Operation,
    string ReporterHostId,
    string State,
    string? CurrentOwnerHostId,
    long? CurrentEpoch,
    bool OperatorStopRequested = false);

/// <summary>
/// Purpose defaults to "Target" and OperatorStopRequested to false, so callers may omit both.
/// </summary>
public sealed record PlayoutOwnershipTransferRunStatus(
    PlayoutOwnershipTransferRequest Operation,
    string ReporterHostId,
    string RunId,
    string State,
    bool FirstFrameObserved,
    bool OutputsStopped,
    string? FailureCode,
    string? CurrentOwnerHostId,
    long? CurrentEpoch,
    string Purpose = "Target",
    bool OperatorStopRequested = false);

public sealed record PlayoutOwnershipTransferSourceRunRequest(
    PlayoutOwnershipTransferRequest Operation,
    string Purpose);
