namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor
{
    /// <summary>
    /// Journals a failed attempt of an accepted command on its source. A command that is already
    /// closed is returned as it stands. While nothing was released (the transfer is still reserved),
    /// the reservation is aborted and the command closes as Failed with the code, so the source keeps
    /// the channel. A released transfer cannot fail back here: the command stays pending for the next
    /// attempt.
    /// </summary>
    internal async Task<AcceptedTransferCommand> MarkOwnershipTransferAttemptFailedAsync(
        OwnershipTransferRequest request, string ownerHostId, string failureCode, CancellationToken token)
    {
        var journal = _outputReleaseFailures.RequireOwnershipJournal();
        if (journal.HostId != ownerHostId || request.SourceHostId != ownerHostId)
            throw new InvalidOperationException("Only the source journals its transfer attempts.");
        var command = journal.ReadTransferCommands().Single(c => c.Request.OperationId == request.OperationId);
        if (command.State != TransferCommandState.Pending)
            return command;
        var transfer = journal.ReadTransfer(request.OperationId);
        if (transfer is not null && transfer.State is not (OwnershipTransferState.Reserved or OwnershipTransferState.Aborted))
        {
            _logger.Warning("Transfer {OperationId} attempt failed after release ({Code}); the command stays pending", request.OperationId, failureCode);
            return command;
        }
        if (!command.RollbackRequested)
            journal.RequestTransferCommandRollback(request);
        if (transfer?.State == OwnershipTransferState.Reserved)
            await ApplyOwnershipTransferStepAsync(request, OwnershipTransferStep.Abort, null, token);
        return journal.CompleteTransferCommand(request, TransferCommandState.Failed, failureCode: failureCode);
    }

    /// <summary>
    /// Leaves the channel's pending command to the accepted-transfer worker, which takes up every
    /// pending command of the journal on its next pass.
    /// </summary>
    internal void ScheduleTransferDurableWorker(string channelId) =>
        _logger.Information("Transfer of channel {ChannelId} left to the accepted-transfer worker", channelId);
}
