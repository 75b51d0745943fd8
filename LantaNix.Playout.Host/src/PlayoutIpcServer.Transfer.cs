using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Installation;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Source side of one accepted command: the target prepares, this host releases its outputs,
    /// the target commits and starts, and this host commits and closes the command as Transferred.
    /// Every step is idempotent on both hosts, so a retried attempt picks up where the last stopped.
    /// A command that is no longer pending returns at once; a target that refused before release
    /// turns the command to rollback.
    /// </summary>
    private async Task ExecuteOwnershipTransferAsync(AcceptedTransferCommand accepted, string owner, string actor, CancellationToken token)
    {
        var journal = RequireTransferAuthority();
        var command = journal.ReadTransferCommands().Single(c => c.Request.OperationId == accepted.Request.OperationId);
        if (command.State != TransferCommandState.Pending) return;
        // A forward attempt never returns with the command still pending: what it cannot do is
        // thrown, and the caller journals the attempt.
        if (owner != command.Request.SourceHostId || command.RollbackRequested)
            throw new InvalidOperationException("Only the source drives its accepted command forward, and only until a rollback is requested.");
        var request = command.Request;
        var operation = TransferWire(request);
        var runtime = RequireChannelRuntime();
        var redundancy = await LoadRedundancyAsync(token);
        await using var target = await ConnectToPeerAsync(redundancy, token, request.TargetHostId);
        var targetScope = new TransferTargetScope
        {
            journal = journal, target = target,
            transfer = new TransferScope { server = this, token = token, request = request, operation = operation }
        };
        if (!command.ReleaseRequested && await targetScope.HandleTargetRefusalAsync())
            throw new InvalidOperationException("The target withdrew its admission or its operator stopped the transfer.");
        var preparationId = command.TargetPreparationId;
        if (preparationId is null)
        {
            var prepare = new PlayoutTransferTargetStep(operation, "Prepare");
            var prepared = await target.ExecuteChannelTransferTargetStepAsync(prepare, token);
            PlayoutTransferExecutionProtocol.Validate(prepare, prepared);
            preparationId = prepared.PreparationId ?? throw new InvalidOperationException("The target reported no preparation.");
            journal.SetTransferCommandPreparation(request, preparationId);
        }
        if (!command.ReleaseRequested) journal.RequestTransferCommandRelease(request);
        var commandId = "transfer-" + request.OperationId;
        await runtime.ReleaseOwnershipTransferSourceAsync(request, actor, commandId, token);
        var commit = new PlayoutTransferTargetStep(operation, "Commit", preparationId);
        var committed = await target.ExecuteChannelTransferTargetStepAsync(commit, token);
        PlayoutTransferExecutionProtocol.Validate(commit, committed);
        await runtime.ApplyOwnershipTransferStepAsync(request, OwnershipTransferStep.Commit,
            new ChannelOwnershipTransfer(request, OwnershipTransferState.Committed, DateTimeOffset.UtcNow), token);
        journal.CompleteTransferCommand(request, TransferCommandState.Transferred, committed.Run.RunId);
    }

    /// <summary>The durable ownership journal that decides every transfer step on this host.</summary>
    private DurableOutputReleaseJournal RequireTransferAuthority() =>
        Volatile.Read(ref _ownershipJournal) ?? throw BindingError("host.ownership.unavailable");

    /// <summary>The target preparation this host still holds for the command.</summary>
    private static Task<OwnershipTransferPreparation> FinishPreparedTransferTargetRoleAsync(
        AcceptedTransferCommand accepted, ChannelRuntimeSupervisor runtime, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromResult(runtime.RequireRetainedTransferPreparation(accepted.Request,
            accepted.TargetPreparationId ?? throw new InvalidOperationException("The command names no target preparation.")));
    }

    /// <summary>Commits the retained preparation and starts output, once the source has released.</summary>
    private async Task CompleteTransferTargetAsync(AcceptedTransferCommand accepted, OwnershipTransferPreparation prepared,
        string actor, ChannelRuntimeSupervisor runtime, DurableOutputReleaseJournal journal, CancellationToken token)
    {
        var request = accepted.Request;
        if (journal.ReadTransferStatus(TransferWire(request)).State == "Committed") return;
        if (!accepted.ReleaseRequested || accepted.RollbackRequested)
            throw new InvalidOperationException("The source has not released this exact prepared operation.");
        await RequireTransferStartLimitsAsync(token);
        await runtime.CommitPreparedOwnershipTransferAndStartAsync(request,
            new ChannelOwnershipTransfer(request, OwnershipTransferState.Released, DateTimeOffset.UtcNow),
            prepared, actor, "transfer-" + request.OperationId, token);
    }

    /// <summary>
    /// After a restart the target has no retained preparation: it reads the source's durable
    /// decision and asks the source to drive the command again, which re-prepares this host.
    /// </summary>
    private async Task ExecuteRestartProofTransferAsync(AcceptedTransferCommand accepted, string owner, string actor,
        PlayoutRedundancySettings redundancy, PlayoutHostClient source, CancellationToken token)
    {
        var operation = TransferWire(accepted.Request);
        if (owner != operation.TargetHostId || !redundancy.ListenerEnabled)
            throw new InvalidOperationException("Only a listening target can ask its source to repeat a transfer.");
        var status = await source.GetChannelTransferCommandStatusAsync(operation, token);
        if (status.State != "Pending") return;
        _logger.Information("Transfer {OperationId} handed back to its source by {Actor}", operation.OperationId, actor);
        await source.RequestChannelOwnershipTransferAsync(operation, token);
    }
}
