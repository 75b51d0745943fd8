using System.Text.Json;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Binds a channel's first owner on both hosts under one journaled intent: the peer prepares,
    /// then this host; this host commits, then the peer; the intent completes once both are
    /// committed. A host that is still airing the channel refuses its prepare, and the intent is
    /// then rejected while nothing of it is prepared here. Any other failure leaves the intent
    /// pending for <see cref="PendingChannelBindingWorker"/>; every step is idempotent.
    /// </summary>
    private async Task<IpcResponseEnvelope> CoordinateChannelBindingAsync(
        string requestId, PlayoutChannelBindingRequest payload, bool continuingIntent, CancellationToken token)
    {
        var binding = new BindingScope { payload = payload, continuingIntent = continuingIntent, server = this, token = token };
        var scope = new BindingPeerScope
        {
            binding = binding,
            journal = Volatile.Read(ref _ownershipJournal) ?? throw BindingError("host.ownership.unavailable")
        };
        using (await AcquireBindingIntentGateAsync(payload, token))
        {
            var intent = scope.ResolveBindingIntent();
            if (intent.State == BindingIntentState.Rejected)
                throw BindingError(intent.FailureCode ?? "channel.ownership.binding_conflict");
            if (intent.State == BindingIntentState.Pending)
            {
                var localId = VerifiedLocalHostId();
                var peerId = payload.InitialOwnerHostId == localId ? payload.OtherHostId : payload.InitialOwnerHostId;
                var settings = await LoadRedundancyAsync(token);
                await using var peer = await ConnectToPeerAsync(settings, token, peerId);
                scope.peer = peer;
                try { await scope.PrepareRemoteBindingAsync(); }
                catch (PlayoutHostCommandException refused) when (refused.Code == "channel.ownership.binding_target_active"
                    && scope.journal.RejectUnpreparedBindingIntent(payload.OperationId))
                {
                    throw BindingError(refused.Code);
                }
                try { await scope.PrepareLocalBindingAsync(); }
                catch (ChannelRuntimeControlException active) when (active.Code == "channel.ownership.binding_target_active")
                {
                    await peer.AbortChannelBindingAsync(payload, token);
                    scope.journal.RejectUnpreparedBindingIntent(payload.OperationId);
                    throw;
                }
                scope.local = await AdmitLocalBindingStepAsync(IpcRequestKind.CommitChannelBinding, payload, token);
                scope.remote = await peer.CommitChannelBindingAsync(payload, token);
                ValidateBindingStatus(payload, scope.remote);
                if (scope.local.State != "Committed" || scope.remote.State != "Committed")
                    throw BindingError("channel.ownership.binding_agreement_unknown");
                scope.journal.CompleteBindingIntent(payload.OperationId);
            }
        }
        return Success(requestId, "channel.binding.status", JsonSerializer.SerializeToElement(
            ReadBindingStatus(payload), PlayoutContractsJsonContext.Default.PlayoutChannelBindingStatus));
    }
}
