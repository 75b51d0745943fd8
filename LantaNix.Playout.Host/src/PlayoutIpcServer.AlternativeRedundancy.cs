/*
 * Serves redundancy configuration and peer-facing ownership-transfer reads over IPC. Configuration
 * writes validate the requested settings, replace the persisted redundancy section and report the
 * committed result together with the current output set; status reads load the stored settings.
 * Peer queries connect to the paired host through a client that is disposed when the method exits.
 * They turn client errors and transport errors recognized by ClassifyTransport into responses,
 * while cancellation and unrecognized exceptions propagate. The transfer-status read merges the
 * local journal entry, local run and local channel with the peer's channel, transfer and run views
 * into one truth status.
 */
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Infrastructure.Persistence;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using LantaNix.Playout.Domain.Installation;
namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    private async Task<IpcResponseEnvelope> ConfigureRedundancyAsync(IpcRequestEnvelope request, CancellationToken token)
    {
        PlayoutRedundancySettings requested = DeserializeRequestPayload<PlayoutRedundancySettings>(request.Payload);
        // Validation runs before the store is checked, so invalid settings receive the untrusted
        // failure even when no configuration store exists.
        PlayoutRedundancyValidationResult validation = requested.Validate();
        if (!validation.IsValid)
        {
            return Failure(request.RequestId, "redundancy.configuration.protocol_untrusted",
                "The requested redundancy configuration is not trusted.");
        }
        if (_hostConfigurationStore is { } configurationStore)
        {
            // The mutation lambda ignores the current value and returns the requested settings, so
            // the whole redundancy section is replaced. The values logged and returned are the
            // ones the store reports as committed.
            PlayoutRedundancySettings committed = await configurationStore.MutateRedundancyAsync(
                _ => requested, token);
            _hostLog.SettingUpdated(
                "host-configuration.redundancy.pair_token",
                committed.PairToken.Outcome == PairResolutionOutcome.Ready,
                255);
            _hostLog.SettingUpdated(
                "redundancy.role_policy",
                committed.Role != RedundancyRole.Disabled,
                (int)committed.Policy);
            // For the peer entry, the logged value is the length of the peer's absolute base URL,
            // or null when no peer is set; the URL itself is not logged.
            _hostLog.SettingUpdated(
                "redundancy.peer_url_set",
                committed.Peer is not null,
                committed.Peer?.BaseUrl.AbsoluteUri.Length);
            // The public status is built from the committed settings and the output set read at
            // the time of the response.
            return Success(
                request.RequestId,
                "redundancy.configured",
                redundancy: committed.ToPublicStatus(await GetCurrentOutputSetAsync(token).ConfigureAwait(false)));
        }
        // Reached only when no configuration store is present; the failure is marked retryable.
        return Failure(
            request.RequestId,
            "host_configuration.unavailable",
            "The persisted host configuration is unavailable.",
            retryable: true);
    }

    private async Task<IpcResponseEnvelope> GetRedundancyStatusAsync(CancellationToken token)
    {
        PlayoutRedundancySettings settings = await LoadRedundancyAsync(token);
        // There is no request to correlate, so the envelope is built with a null request.
        return Success(request: null, "redundancy.status", redundancy: settings.ToPublicStatus(await GetCurrentOutputSetAsync(token).ConfigureAwait(false)));
    }

    /// <summary>
    /// Every handled outcome is returned as a Success envelope. Peer failures are told apart by the
    /// message code and by a target health of Unknown, not by a Failure envelope.
    /// </summary>
    private async Task<IpcResponseEnvelope> QueryPeerRedundancyAsync(CancellationToken token)
    {
        PlayoutRedundancySettings settings = await LoadRedundancyAsync(token);
        try
        {
            await using PlayoutHostClient client = await ConnectToPeerAsync(settings, token);
            PlayoutRedundancyStatus remote = await client.GetRedundancyStatusAsync(token);
            PlayoutOutputSetIdentity expected = await GetCurrentOutputSetAsync(token);
            // Verification compares the peer's reported status with the local output set. The
            // response echoes the local expected output set, not one reported by the peer.
            ProtocolVerification verification = PeerVerificationFor(remote, expected);
            return Success(
                request: null,
                "redundancy.peer.status",
                redundancy: PlayoutRedundancyStatus.Active(
                    ownerIdentity: remote.OwnerIdentity,
                    outputSet: expected,
                    protocolVerification: verification,
                    targetHealth: remote.TargetHealth,
                    authenticationEstablished: settings.PeerPairTokenReady == true,
                    peerRole: remote.LocalRole,
                    peerHostId: remote.LocalHostId));
        }
        catch (PlayoutHostClientException error)
        {
            // Here verification is derived from the exception and the configured peer, because no
            // remote status was received. The client error code becomes the envelope's message
            // code.
            ProtocolVerification verification = PeerVerificationFor(error, settings.Peer);
            // The error message is sanitized and capped at 256 characters before it is used both
            // as the detail and as the unknown-health reason.
            string safeDetail = Redaction.SanitizeForDisplay(error.Message, 256)!;
            return Success(
                request: null,
                error.Code,
                safeDetail,
                redundancy: PlayoutRedundancyStatus.Active(
                    outputSet: await GetCurrentOutputSetAsync(token),
                    protocolVerification: verification,
                    targetHealth: TargetHealth.Unknown(safeDetail),
                    authenticationEstablished: settings.PeerPairTokenReady == true));
        }
        catch (Exception error) when (error is not OperationCanceledException
            && PlayoutHostClientException.ClassifyTransport(error) is { } classification)
        {
            // The detail names only the exception type, never its message, so transport text does
            // not reach the client.
            string safeDetail = Redaction.SanitizeForDisplay($"The verified peer is unavailable: {error.GetType().Name}", 256)!;
            ProtocolVerification verification = PeerVerificationFor(classification.Code, settings.Peer);
            return Success(
                request: null,
                classification.Code,
                safeDetail,
                redundancy: PlayoutRedundancyStatus.Active(
                    outputSet: await GetCurrentOutputSetAsync(token),
                    protocolVerification: verification,
                    targetHealth: TargetHealth.Unknown(safeDetail),
                    authenticationEstablished: settings.PeerPairTokenReady == true));
        }
    }

    /// <summary>
    /// Returns the peer's ownership-transfer preflight only after checking that the peer supports
    /// the channel-transfer contracts and that its media target policy allows the claim. Otherwise
    /// it returns the protocol_untrusted failure.
    /// </summary>
    private async Task<IpcResponseEnvelope> GetOwnershipTransferPreflightAsync(
        IpcRequestEnvelope request,
        CancellationToken token)
    {
        OwnershipTransferPreflightRequest payload =
            DeserializeRequestPayload<OwnershipTransferPreflightRequest>(request.Payload);
        PlayoutRedundancySettings settings = await LoadRedundancyAsync(token);
        WindowsOutputTargetPolicy policy =
            await RequireMediaTargetOrRejectAsync(request.RequestId, token);
        try
        {
            // The connection is made for the source host named in the request payload, and the
            // client is disposed when the try block exits.
            await using PlayoutHostClient client = await ConnectToPeerAsync(settings, token, payload.SourceHostId);
            PlayoutOwnershipTransferPreflight remote =
                await client.GetOwnershipTransferPreflightAsync(token);
            // The policy bytes are decoded only when the peer marks the policy with
            // PowerShellSyntax true. Otherwise an empty array stands in, so the byte-count check
            // below then requires MediaTargetPolicyMarshalBytes to be 0.
            byte[] remoteMediaTargetData = remote.MediaTargetPolicy
                is { PowerShellSyntax: true } policyRequirement
                ? Convert.FromBase64String(policyRequirement.MarshaledPointerBase64)
                : [];
            // All five conditions must hold. The PowerShell test uses == true, so a missing
            // PowerShell section fails verification instead of throwing, and a declared byte count
            // that differs from the decoded length also fails.
            bool transferProtocolVerified =
                remote.ResetScopes == PlayoutResetScopes.ChannelTransfer
                && remote.Contracts.Contains(
                    PlayoutContractCatalog.ChannelTransferTargetStepRequest)
                && remote.Contracts.Contains(
                    PlayoutContractCatalog.ChannelTransferTargetStepResponse)
                && remote.PowerShell?.Contracts.Contains("ChannelTransferTargetStep") == true
                && remote.MediaTargetPolicyMarshalBytes == remoteMediaTargetData.Length;
            // The preflight is forwarded only when the contracts match and the claim is allowed.
            bool claimAllowed = transferProtocolVerified
                ? remote.PowerShell!.MediaTargetPolicyAllowsClaim(remoteMediaTargetData)
                : false;
            if (!claimAllowed)
                return Failure(request.RequestId, "channel.transfer.protocol_untrusted",
                    "The peer transfer preflight is not trusted.");
            // The remote preflight is forwarded as received, serialized with the generated
            // contract.
            return Success(
                request.RequestId,
                "channel.transfer.preflight",
                JsonSerializer.SerializeToElement(
                    remote,
                    PlayoutContractsJsonContext.Default.PlayoutOwnershipTransferPreflight));
        }
        catch (PlayoutHostClientException error)
        {
            // Client errors become Failure envelopes carrying the error's own code and its
            // SafeDetail text.
            return Failure(request.RequestId, error.Code, error.SafeDetail);
        }
        catch (Exception error) when (error is not OperationCanceledException
            && PlayoutHostClientException.ClassifyTransport(error) is { } classification)
        {
            return Failure(request.RequestId, classification.Code, classification.SafeDetail);
        }
    }

    /// <summary>
    /// Builds a transfer truth status for one channel from both sides. Local reads come first,
    /// outside the try, so failures in them propagate and do not become Failure envelopes. Peer
    /// reads come next, inside the try.
    /// </summary>
    private async Task<IpcResponseEnvelope> GetChannelTransferStatusAsync(
        IpcRequestEnvelope request,
        CancellationToken token)
    {
        ChannelTransferStatusRequest payload =
            DeserializeRequestPayload<ChannelTransferStatusRequest>(request.Payload);
        IChannelRuntimeSupervisor runtime = RequireChannelRuntime();
        PlayoutRedundancySettings settings = await LoadRedundancyAsync(token);
        WindowsOutputTargetPolicy policy =
            await RequireMediaTargetOrRejectAsync(request.RequestId, token);
        PlayoutChannel localChannel = await LoadChannelByIdAsync(runtime, payload.ChannelId, token);
        await CaptureSourceForChannelAsync(localChannel, token);
        // The transfer operation is derived from the stored local channel combined with the
        // request payload. It is then checked against the verified local host id with enforceLocal
        // set to false.
        PlayoutOwnershipTransferRequest operation = TransferRequestFromLocalChannel(localChannel, payload);
        string localHostId = VerifiedLocalHostId();
        ValidateTransferReadIdentity(
            operation, localHostId, enforceLocal: false, localChannel.Id);

        // Volatile.Read loads the current journal reference, so a journal assigned by another
        // thread is seen here.
        DurableOutputReleaseJournal journal = Volatile.Read(ref _ownershipJournal);
        PlayoutOwnershipTransferStatus local = journal.ReadTransferStatus(operation);
        OwnershipTransferRunSnapshot localRun = await runtime.GetOwnershipTransferRunAsync(
            LocalTransferRequest(operation), token, PlayoutTransferRunPurpose.Observe);
        // The role label is Source when this host is the operation's source host, otherwise
        // Target.
        var localRunStatus = new PlayoutOwnershipTransferRunStatus(
            operation,
            localHostId,
            localRun.RunId,
            localRun.State,
            localRun.FirstFrameObserved,
            localRun.OutputsStopped,
            localRun.FailureCode,
            localRun.CurrentOwnerHostId,
            localRun.CurrentEpoch,
            localHostId == operation.SourceHostId ? "Source" : "Target",
            localRun.OperatorStopRequested);
        try
        {
            string requestedRole = localHostId == operation.SourceHostId
                ? "Source"
                : "Target";
            // Three checks apply. The computed local role must equal operation.Role, the
            // requesting role must be exactly Source or Target (ordinal comparison), and a source
            // host accepts only a Target requester. For example, with local = source and
            // RequestingRole Source, the request is refused.
            if (requestedRole != operation.Role
                || !new[] { "Source", "Target" }.Contains(operation.RequestingRole, StringComparer.Ordinal)
                || localHostId == operation.SourceHostId && operation.RequestingRole != "Target")
                throw BindingError("channel.ownership.requester_role_untrusted");
            await using PlayoutHostClient client = await ConnectToPeerAsync(settings, token, payload.SourceHostId);
            PlayoutChannel remoteChannel = await client.GetChannelAsync(operation.ChannelId, token);
            PlayoutOwnershipTransferStatus peerTransfer =
                await client.GetChannelTransferStatusAsync(operation, operation.SourceHostId, token);
            PlayoutOwnershipTransferCommandStatus command =
                await client.GetChannelTransferCommandStatusAsync(operation, token);
            // On the source host the remote view is the peer's status already fetched for the
            // source host id. On the target host a second query asks the peer for the target host
            // id.
            PlayoutOwnershipTransferStatus remote = localHostId == operation.SourceHostId
                ? peerTransfer
                : await client.GetChannelTransferStatusAsync(operation, operation.TargetHostId, token);
            PlayoutOwnershipTransferRunStatus? peerRunStatus = null;
            PlayoutOwnershipTransferRunStatus? remoteRunStatus = null;
            // On the source host only the peer's target run is fetched and peerRunStatus stays
            // null. On the target host the peer's source run is also fetched into peerRunStatus.
            if (localHostId == operation.SourceHostId)
                remoteRunStatus = await client.GetChannelTransferRunStatusAsync(
                    operation, "Target", token);
            else
            {
                peerRunStatus = await client.GetChannelTransferRunStatusAsync(
                    operation, operation.SourceHostId, token);
                remoteRunStatus = await client.GetChannelTransferRunStatusAsync(
                    operation, "Target", token);
            }

            static TransferRoleOwnershipRecord? ownershipRecord(
                PlayoutOwnershipTransferStatus transfer)
                => transfer is { Epoch: > 0, State: not ("Reserved" or "Aborted"), } closed
                   && PlayoutOwnershipCloseAcknowledgement.TryCreate(closed, out PlayoutOwnershipCloseAcknowledgement? close)
                    && new[]
                    {
                        MechanicalTransferReadModel.Digest64(close!.RequestDigest),
                        MechanicalTransferReadModel.Digest64(close.AuthenticatedActor),
                        MechanicalTransferReadModel.Digest64(close.CloseId),
                        MechanicalTransferReadModel.Digest64(close.CloseDigest),
                        MechanicalTransferReadModel.Digest64(close.PreviousCloseId),
                        MechanicalTransferReadModel.Digest64(close.PreviousCloseDigest),
                        MechanicalTransferReadModel.Digest64(close.CloseJournalChainId),
                        MechanicalTransferReadModel.Digest64(close.CloseJournalChainDigest)
                    }.All(value => value is not null)
                    ? new TransferRoleOwnershipRecord(
                        MechanicalTransferReadModel.Digest64(closed.RequestDigest)!,
                        MechanicalTransferReadModel.Digest64(close.AuthenticatedActor)!,
                        MechanicalTransferReadModel.Digest64(close.CloseId)!,
                        close.CloseJournalChainId,
                        MechanicalTransferReadModel.Digest64(
                            close.CloseJournalChainDigest)!,
                        MechanicalTransferReadModel.Digest64(close.CloseDigest)!)
                    : null;

            static TransferSideEvidence? sideEvidence(PlayoutOwnershipTransferRunStatus? run)
                => run is null
                    ? null
                    : new TransferSideEvidence(
                        PlayoutTransferProgress.IsRunState(run.State)
                            && PlayoutIdentifier.IsValidTransportToken(run.RunId),
                        run.RunId,
                        run.State,
                        run.FirstFrameObserved,
                        run.OutputsStopped,
                        run.FailureCode,
                        run.CurrentOwnerHostId,
                        run.CurrentEpoch,
                        run.OperatorStopRequested);

            // Each side's acknowledgement is read from the field that belongs to its role. The
            // source side uses the peer's AcknowledgementReady, and the target side uses the
            // source's SourceAcknowledgementReady taken from the peer.
            bool peerAcknowledgementReady = localHostId == operation.SourceHostId
                ? remote.AcknowledgementReady
                : peerTransfer.SourceAcknowledgementReady;
            bool localAcknowledgementReady = localHostId == operation.SourceHostId
                ? local.SourceAcknowledgementReady
                : local.AcknowledgementReady;
            // Revocation counts as ready when either the local journal or the peer reports
            // ResumeRevocationReady.
            bool revocationReady = local.ResumeRevocationReady
                || peerTransfer.ResumeRevocationReady;
            // Because && binds tighter than ||, the last term reads as: no peer source run, or a
            // peer source run that is Stopped with outputs stopped. All the local conditions must
            // hold in either case.
            bool quietReady = localRun.OutputsStopped && localRun.State == "Stopped"
                && localRunStatus.OutputsStopped
                    && localChannel.OperatorStopped == true
                    && localChannel.State
                        == LantaNix.Playout.Domain.Channels.ChannelOperationalState.Stopped
                    && (peerRunStatus is null || peerRunStatus.State == "Stopped"
                        && peerRunStatus.OutputsStopped);
            // Missing OperatorStopped values are reported as false. The reported acknowledgement
            // is the peer's when operation.Role is Source and the local one otherwise.
            var status = new PlayoutOwnershipTransferTruthStatus(
                operation,
                localChannel.Version,
                remoteChannel.Version,
                localChannel.GroupId,
                remoteChannel.GroupId,
                localChannel.OperatorStopped ?? false,
                remoteChannel.OperatorStopped ?? false,
                localChannel.LastEvent,
                remoteChannel.LastEvent,
                settings.Policy,
                PlayoutTransferProgress.PublicationObserved(
                    localChannel.TransmissionPublicationProgress),
                PlayoutTransferProgress.PublicationObserved(
                    remoteChannel.TransmissionPublicationProgress),
                local,
                remote,
                acknowledgementReady: operation.Role == "Source"
                    ? peerAcknowledgementReady
                    : localAcknowledgementReady,
                local.FencingClosed,
                localRunStatus.OutputsStopped,
                peerRunStatus?.OutputsStopped ?? false,
                revocationReady,
                quietReady,
                peerTransfer.PreparationId,
                peerTransfer.PreparedCandidateRevision,
                peerTransfer.PreparedRevision,
                peerTransfer.PreparedAtUtc,
                peerTransfer.CapabilitiesDigest,
                sourceRunStatus: localHostId == operation.SourceHostId ? localRunStatus : peerRunStatus,
                targetRunStatus: localHostId == operation.SourceHostId ? remoteRunStatus : localRunStatus);
            return Success(
                request.RequestId,
                "channel.transfer.status",
                JsonSerializer.SerializeToElement(
                    status,
                    PlayoutContractsJsonContext.Default.PlayoutOwnershipTransferTruthStatus));
        }
        catch (PlayoutHostClientException error)
        {
            return Failure(request.RequestId, error.Code, error.SafeDetail);
        }
        catch (Exception error) when (error is not OperationCanceledException
            && PlayoutHostClientException.ClassifyTransport(error) is { } classification)
        {
            return Failure(request.RequestId, classification.Code, classification.SafeDetail);
        }
    }
}
