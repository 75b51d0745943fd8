using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

/// <summary>
/// Who owns a transfer run, at which ownership epoch and in which transfer state, by its purpose:
/// the source keeps the channel at the expected epoch after an abort and holds it two epochs on
/// after a revert; every other run belongs to the target at the next epoch of a committed transfer
/// (the same rule the contracts' run-status protocol checks).
/// </summary>
internal static class TransferRunOwnership
{
    public static string Host(OwnershipTransferRequest request, PlayoutTransferRunPurpose purpose)
        => purpose is PlayoutTransferRunPurpose.SourceAfterAbort or PlayoutTransferRunPurpose.SourceAfterRevert
            ? request.SourceHostId
            : request.TargetHostId;

    public static long Epoch(OwnershipTransferRequest request, PlayoutTransferRunPurpose purpose)
        => request.ExpectedEpoch + purpose switch
        {
            PlayoutTransferRunPurpose.SourceAfterAbort => 0,
            PlayoutTransferRunPurpose.SourceAfterRevert => 2,
            _ => 1,
        };

    public static OwnershipTransferState State(PlayoutTransferRunPurpose purpose) => purpose switch
    {
        PlayoutTransferRunPurpose.SourceAfterAbort => OwnershipTransferState.Aborted,
        PlayoutTransferRunPurpose.SourceAfterRevert => OwnershipTransferState.Reverted,
        _ => OwnershipTransferState.Committed,
    };
}
