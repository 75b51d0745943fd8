/*
 * Runs one step of a channel ownership transfer on the target host at the request of the
 * authenticated source peer. The step is Prepare, Commit, Abort or Revert. The method checks the
 * peer session and identity, and reads the source's durable command and transfer state from the
 * peer. It then holds the command-start gate for the channel while it applies the step through the
 * runtime and the local journal. Prepare and Commit steps register a pending start, so a channel
 * Stop cancels them and yields channel.start.cancelled. Other failures, apart from cancellation,
 * become binding failures, and the final state is validated before it is returned.
 */
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Installation;
using LantaNix.Playout.Infrastructure.Persistence;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    private async Task<IpcResponseEnvelope> ExecuteTransferTargetStepAsync(
        IpcRequestEnvelope request,
        ClientSession session,
        CancellationToken token)
    {
        PendingChannelStart? pendingStart = null;
        try
        {
            // A null deserialization result throws JsonException, which the general catch turns
            // into a binding failure.
            PlayoutTransferTargetStep payload = JsonSerializer.Deserialize<PlayoutTransferTargetStep>(
                request.Payload,
                PlayoutContractsJsonContext.Default.PlayoutTransferTargetStep)
                ?? throw new JsonException("The operation and target step are required.");
            PlayoutTransferExecutionProtocol.Validate(payload);
            PlayoutOwnershipTransferRequest operation = payload.Operation;
            string localHostId = VerifiedLocalHostId();
            // Only remote sessions with an authenticated peer host id may run target steps, and
            // the local host must be the operation's target.
            if (!session.IsRemote)
                throw BindingError("channel.ownership.binding_peer_only");
            if (session.PeerHostId is null)
                throw BindingError("redundancy.peer.identity_required");
            ValidateTransferReadIdentity(operation, localHostId, remote: true, authenticatedPeerHostId: session.PeerHostId);
            if (localHostId != operation.TargetHostId)
                throw BindingError("redundancy.peer.identity_mismatch");
            IpcResponseEnvelope? configurationRejection = RejectConfigurationIfUnavailable(request.RequestId);
            if (configurationRejection is not null)
                return configurationRejection;
            OwnershipTransferRequest localRequest = LocalTransferRequest(operation);
            ChannelRuntimeSupervisor runtime = RequireChannelRuntime();
            DurableOutputReleaseJournal journal = Volatile.Read(ref _ownershipJournal);
            // Registering the pending start links the host and Stop tokens into stepToken below.
            // The finally block disposes the registration on every exit path.
            if (payload.Step is "Prepare" or "Commit")
                pendingStart = runtime.RegisterIncomingTransferRequest(localRequest);
            using var stepToken = pendingStart is null
                ? CancellationTokenSource.CreateLinkedTokenSource(token)
                : CancellationTokenSource.CreateLinkedTokenSource(
                    token, pendingStart.HostToken, pendingStart.StopToken);
            PlayoutRedundancySettings settings = await LoadRedundancyAsync(stepToken.Token);
            await using PlayoutHostClient peerClient =
                await ConnectToPeerAsync(settings, stepToken.Token, operation.SourceHostId);
            PlayoutOwnershipTransferCommandStatus source =
                await peerClient.GetChannelTransferCommandStatusAsync(operation, stepToken.Token);
            PlayoutOwnershipTransferStatus sourceTransfer = await peerClient.GetChannelTransferStatusAsync(
                operation, operation.SourceHostId, stepToken.Token);
            // The source command must still be Pending; any other state throws before the gate is
            // taken.
            if (source.State != "Pending")
                throw new InvalidOperationException(
                    "Only an accepted pending source command may execute target steps.");
            bool rollbackStep = payload.Step is "Abort" or "Revert";
            // Abort and Revert need a requested rollback. Prepare and Commit need neither a
            // requested rollback nor a revoked resume.
            if (rollbackStep
                ? !source.RollbackRequested
                : source.RollbackRequested || source.ResumeRevoked)
                throw new InvalidOperationException(
                    "The target step contradicts the source's durable decision.");
            OwnershipTransferPreparation? preparation = null;
            using IDisposable channelOperation = await _commandGates.AcquireAsync(
                IpcRequestKind.CommandStart,
                JsonSerializer.SerializeToElement(
                    new StartPlayoutChannelRequest(operation.ChannelId, false),
                    PlayoutContractsJsonContext.Default.StartPlayoutChannelRequest),
                stepToken.Token);
            // Configuration availability is checked again once the gate is held, because waiting
            // for the gate can take time.
            IpcResponseEnvelope? commitRejection =
                RejectConfigurationIfUnavailable(request.RequestId);
            if (commitRejection is not null)
                return commitRejection;
            PlayoutOwnershipTransferStatus current = journal.ReadTransferStatus(operation);
            if (payload.Step == "Prepare")
            {
                // Because && binds tighter than ||, the step is refused when the source is not
                // Reserved, or when the source already recorded a preparation while this host has
                // no transfer record.
                if (sourceTransfer.State != "Reserved"
                    || source.TargetPreparationId is not null
                    && current.State == "Unknown")
                    throw new InvalidOperationException(
                        "A new target preparation cannot be adopted after source release.");
                // A host with no transfer record reserves first, so preparation always starts from
                // a reserved local state.
                if (current.State == "Unknown")
                    await runtime.ApplyOwnershipTransferStepAsync(
                        localRequest,
                        OwnershipTransferStep.Reserve,
                        null, stepToken.Token);
                preparation = await runtime.PrepareOwnershipTransferTargetAsync(
                    localRequest,
                    session.Actor,
                    request.RequestId,
                    stepToken.Token);
                // When the source has already accepted a preparation, a newly prepared capability
                // with a different id is refused.
                if (source.TargetPreparationId is not null
                    && source.TargetPreparationId != preparation.PreparationId)
                    throw new InvalidOperationException(
                        "The source accepted a different target capability.");
            }
            else if (payload.Step == "Commit")
            {
                // Commit needs the source to be Released or Committed with release requested, for
                // the exact preparation id in the payload.
                if (sourceTransfer.State is not ("Released" or "Committed")
                    || !source.ReleaseRequested
                    || source.TargetPreparationId != payload.PreparationId)
                    throw new InvalidOperationException(
                        "The source has not released this exact prepared operation.");
                // When the local journal already shows Committed, the step does nothing, so a
                // repeated Commit returns the current state.
                if (current.State != "Committed")
                {
                    // A source that is already Committed cannot start an uncommitted target; only
                    // a Released source can.
                    if (sourceTransfer.State != "Released")
                        throw new InvalidOperationException(
                            "A previously committed source cannot authorize a new target start.");
                    await RequireTransferStartLimitsAsync(stepToken.Token);
                    // The commit uses the preparation retained from the Prepare step for this
                    // request and preparation id.
                    OwnershipTransferPreparation retainedPreparation =
                        runtime.RequireRetainedTransferPreparation(
                            localRequest,
                            payload.PreparationId);
                    await runtime.CommitPreparedOwnershipTransferAndStartAsync(
                        localRequest,
                        new ChannelOwnershipTransfer(
                            localRequest,
                            OwnershipTransferState.Released,
                            DateTimeOffset.UtcNow),
                        retainedPreparation,
                        session.Actor,
                        request.RequestId,
                        stepToken.Token);
                }
            }
            else if (payload.Step == "Abort")
            {
                // Abort is refused once the source has committed. A target with no record reserves
                // first, so the abort always applies to a reserved state.
                if (sourceTransfer.State
                    is not ("Reserved" or "Released" or "Aborted"))
                    throw new InvalidOperationException(
                        "A committed source transfer cannot be aborted.");
                if (current.State == "Unknown")
                    await runtime.ApplyOwnershipTransferStepAsync(
                        localRequest,
                        OwnershipTransferStep.Reserve,
                        null, stepToken.Token);
                await runtime.ApplyOwnershipTransferStepAsync(
                    localRequest,
                    OwnershipTransferStep.Abort,
                    null, stepToken.Token);
            }
            else
            {
                // Every other step that passed protocol validation reaches this branch and reverts
                // the target.
                await runtime.RevertOwnershipTransferTargetAsync(
                    localRequest,
                    session.Actor,
                    request.RequestId,
                    stepToken.Token);
            }
            // The result reflects the journal and run state read after the step. The preparation
            // id and CanStart are set only by Prepare and are null for the other steps.
            PlayoutOwnershipTransferStatus status = journal.ReadTransferStatus(operation);
            OwnershipTransferRunSnapshot targetRun = await runtime.GetOwnershipTransferRunAsync(
                localRequest, stepToken.Token, PlayoutTransferRunPurpose.Observe);
            PlayoutOwnershipTransferRunStatus targetRunStatus = new(
                operation,
                localHostId,
                targetRun.RunId,
                targetRun.State,
                targetRun.FirstFrameObserved,
                targetRun.OutputsStopped,
                targetRun.FailureCode,
                targetRun.CurrentOwnerHostId,
                targetRun.CurrentEpoch,
                "Target",
                targetRun.OperatorStopRequested);
            PlayoutTransferTargetResult result = new(
                status, targetRunStatus, preparation?.PreparationId,
                preparation?.Validation.CanStart);
            // The result is validated against the requested step before it is sent back.
            PlayoutTransferExecutionProtocol.Validate(payload, result);
            return Success(
                request.RequestId,
                "channel.transfer.target_step",
                JsonSerializer.SerializeToElement(
                    result,
                    PlayoutContractsJsonContext.Default.PlayoutTransferTargetResult));
        }
        catch (OperationCanceledException)
            when (pendingStart?.IsStopRequested == true)
        {
            return Failure(
                request.RequestId,
                "channel.start.cancelled",
                "Channel transfer was cancelled by Stop.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return BindingFailure(request.RequestId, exception);
        }
        finally
        {
            if (pendingStart is not null)
                await pendingStart.DisposeAsync();
        }
    }
}
