/*
 * Serves the host's IPC requests for live-input form updates and for channel ownership and
 * transfer status reads. A form update passes through a configuration gate, payload validation, a
 * host and database-generation check, and a channel gate, then goes to the live-input service. A
 * separate save-context and save-outcome pair lets a client fetch an identity before writing and
 * later check a durable receipt for that identity. The ownership and transfer handlers share the
 * volatile ownership journal, the verified local host identity and ValidateTransferReadIdentity.
 * Each one confirms that this host holds the source or target role the question needs, then
 * answers from the journal or the channel runtime, or forwards the question to the source peer.
 */
namespace LantaNix.Playout.Host;

using System.Text.Json;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Application.Inputs;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Infrastructure.Persistence;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Installation;
using Microsoft.Data.Sqlite;

internal sealed partial class PlayoutIpcServer
{
    private async Task<IpcResponseEnvelope> HandleUpdateLiveInputFormAsync(
        IpcRequestEnvelope request, string actor, string? gatedChannelId,
        CancellationToken token
    )
    {
        // A non-null gate is a ready-made refusal, returned before the payload is read, so no
        // later step runs.
        IpcResponseEnvelope? gate = RejectConfigurationIfUnavailable(request.RequestId);
        if (gate is not null) return gate;

        try
        {
            // The raw payload is checked for the update shape before it is deserialized. A null
            // result after deserializing is treated as an invalid-argument failure.
            LiveInputFormPayload.Validate(request.Payload, update: true);
            UpdatePlayoutLiveInputFormRequest payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.UpdatePlayoutLiveInputFormRequest
            ) ?? throw new ArgumentException("Live-input form is required.");
            // A null operation skips receipt tracking. A non-null operation must name this host,
            // or an ArgumentException ends the update as live_input.invalid.
            LiveInputSaveOperation? operation = ValidateLiveInputSaveOperation(
                payload.Operation
            );

            // The stored input is loaded first so its channel can be compared against the channel
            // gate. An input id that is not found becomes live_input.not_found.
            LiveInput existingInput = await _database.GetLiveInputAsync(
                payload.Configuration.Id,
                token
            ) ?? throw new KeyNotFoundException("Live input no longer exists.");
            // With no gated channel, the reply is the same not-found answer as a missing input, so
            // the caller learns nothing about whether the input exists.
            if (gatedChannelId is null)
            {
                throw new KeyNotFoundException("Live input no longer exists.");
            }

            // When the input belongs to another channel than the gated one, the update is rejected
            // as a revision conflict against the caller's expected revision, and nothing is
            // written.
            if (existingInput.ChannelId != gatedChannelId)
            {
                throw new PlayoutPersistenceConflictException(
                    existingInput.Id,
                    payload.Configuration.ExpectedRevision
                );
            }

            // The candidate is built without passphrase or authentication secret references and
            // with authentication Off. Its revision is the expected revision plus one, so an
            // expected revision of 4 yields 5. The checked addition throws OverflowException at
            // the numeric maximum, and that is mapped to live_input.invalid. The expected
            // revision, protected edits, actor, request id and optional operation go to the
            // service alongside the candidate.
            LiveInput saved = await _liveInputService.SaveWithProtectedEditsAsync(
                CreateLiveInput(
                    payload.Configuration,
                    payload.Configuration.Id,
                    passphraseSecretReference: null,
                    checked(payload.Configuration.ExpectedRevision + 1),
                    LiveInputAuthenticationMode.Off,
                    authenticationSecretReference: null
                ),
                payload.Configuration.ExpectedRevision,
                LiveInputFormPayload.ToDomain(payload.ProtectedEdits),
                actor,
                request.RequestId,
                token,
                operation
            );

            // Only the reply is built after the save has returned. Converting the saved input to a
            // DTO happens inside the lambda, so a failure there is reported as an unknown outcome
            // rather than as a failed save.
            return await CompleteLiveInputFormReplyAsync(
                request.RequestId,
                "live_input.updated",
                async () => JsonSerializer.SerializeToElement(
                    new UpdatePlayoutLiveInputResponse(
                        await ToLiveInputDtoAsync(saved, token)
                    ),
                    PlayoutContractsJsonContext.Default.UpdatePlayoutLiveInputResponse
                )
            );
        }
        catch (Exception exception) when (IsLiveInputFormError(exception))
        {
            // Only exceptions accepted by IsLiveInputFormError reach this point. Any other
            // exception leaves the handler unchanged.
            return LiveInputFormFailure(request.RequestId, exception);
        }
    }

    private LiveInputSaveOperation? ValidateLiveInputSaveOperation(
        PlayoutLiveInputSaveOperation? operation
    )
    {
        // A missing operation is valid here and means the save carries no tracked operation
        // identity.
        if (operation is null) return null;
        operation.Validate();
        // The operation must come from a save context issued by this host. A host id minted
        // elsewhere is refused, so a receipt can never be recorded under another host's identity.
        if (VerifiedLocalHostId() != operation.HostId)
        {
            throw new ArgumentException("Save host identity changed.");
        }

        // Only the generation and operation id are kept. The host id has already been checked and
        // is not stored.
        return new(operation.DatabaseGeneration, operation.OperationId);
    }

    /// <summary>
    /// Hands a prospective writer the local host identity and the database
    /// generation captured under the database connection. The identity is
    /// deliberately always the authenticated local host. Never serve a
    /// retained default that could merge another host's or database's input.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetLiveInputSaveContextAsync(
        IpcRequestEnvelope request, CancellationToken token
    )
    {
        // While the database is not ready, no generation can be read, so the request fails with a
        // retryable not-ready code instead of returning a partial context.
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(
                request.RequestId,
                "workspace.database.not_ready",
                "Channel data is still loading."
            );
        }

        string hostId = VerifiedLocalHostId();
        // The generation is read fresh for each request. A client that later saves with it will be
        // rejected on the outcome path if the database generation has changed by then.
        string generation = await _database.GetLiveInputSaveGenerationAsync(token);
        return Success(
            request.RequestId,
            "live_input.save_context",
            JsonSerializer.SerializeToElement(
                new PlayoutLiveInputSaveContext(hostId, generation),
                PlayoutContractsJsonContext.Default.PlayoutLiveInputSaveContext
            )
        );
    }

    /// <summary>
    /// Status is one durable receipt read and never rereads mutable
    /// configuration. A missing receipt is reported as <c>Unknown</c>.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetLiveInputSaveOutcomeAsync(
        IpcRequestEnvelope request, CancellationToken token
    )
    {
        // The outcome query has the same readiness gate as the save context. Without a database,
        // no receipt can be read.
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(
                request.RequestId,
                "workspace.database.not_ready",
                "Channel data is still loading."
            );
        }

        GetPlayoutLiveInputSaveOutcomeRequest query = JsonSerializer.Deserialize(
            request.Payload,
            PlayoutContractsJsonContext.Default.GetPlayoutLiveInputSaveOutcomeRequest
        ) ?? throw new ArgumentException("Save query is required.");
        // A query without an operation throws ArgumentNullException. That is not caught here, so
        // it propagates to the caller of the handler.
        ArgumentNullException.ThrowIfNull(query.Operation);
        query.Operation.Validate();
        PlayoutLiveInputSaveOperation operation = query.Operation;

        PlayoutLiveInputSaveOutcome outcome;
        // A different host or a different database generation both mean the receipt history this
        // operation belonged to is gone. For example, an operation from generation "g1" asked
        // about under "g2" yields HistoryChanged without any receipt lookup.
        bool historyChanged = VerifiedLocalHostId() != operation.HostId;
        if (!historyChanged)
        {
            // The generation is only read when the host matches, because a host mismatch already
            // decides the outcome.
            string currentGeneration = await _database.GetLiveInputSaveGenerationAsync(
                token
            );
            historyChanged = currentGeneration != operation.DatabaseGeneration;
        }

        if (historyChanged)
        {
            outcome = new(operation, "HistoryChanged");
        }
        else
        {
            // The receipt is keyed by generation plus operation id. This is the same pair that
            // ValidateLiveInputSaveOperation passes to the save.
            LiveInputSaveReceipt? receipt = await _database.ReadLiveInputSaveReceiptAsync(
                new(operation.DatabaseGeneration, operation.OperationId),
                token
            );
            // Unknown means no receipt exists for the key. Committed copies the channel, input,
            // revision and create flag from the receipt, not from the current configuration.
            outcome = receipt is null
                ? new(operation, "Unknown")
                : new(
                    operation,
                    "Committed",
                    receipt.ChannelId,
                    receipt.InputId,
                    receipt.Revision,
                    receipt.IsCreate
                );
        }

        return Success(
            request.RequestId,
            "live_input.save_outcome",
            JsonSerializer.SerializeToElement(
                outcome,
                PlayoutContractsJsonContext.Default.PlayoutLiveInputSaveOutcome
            )
        );
    }

    /// <summary>
    /// Callers run this after their committed write succeeded; a
    /// serialization fault is contained so it cannot be misattributed to the
    /// write and invite an outcome-losing retry of a mutation.
    /// </summary>
    internal static async Task<IpcResponseEnvelope> CompleteLiveInputFormReplyAsync(
        string requestId,
        string successCode,
        Func<Task<JsonElement>> buildPayload
    )
    {
        try
        {
            // The payload builder is awaited inside the try, so both a synchronous throw and a
            // faulted task produce the unknown-outcome reply.
            return Success(requestId, successCode, await buildPayload());
        }
        catch (Exception)
        {
            // Every exception type is caught here, including cancellation, because the write has
            // already happened and a plain failure would wrongly read as "not saved".
            return Failure(
                requestId,
                "live_input.save_outcome_unknown",
                "The write completed, but its result could not be returned. "
                    + "Check the saved inputs before making another change."
            );
        }
    }

    /// <summary>
    /// This filter decides which exceptions the form handler converts into replies. It accepts
    /// whatever IsAuthenticationRequestError accepts, plus overflow, not-supported and
    /// reused-operation exceptions.
    /// </summary>
    private static bool IsLiveInputFormError(Exception ex) =>
        IsAuthenticationRequestError(ex)
        || ex is OverflowException or NotSupportedException
            or LiveInputSaveOperationAlreadyUsedException;

    private static IpcResponseEnvelope LiveInputFormFailure(
        string requestId, Exception ex
    )
    {
        // A reused operation means the earlier attempt might already have
        // committed, so it is surfaced as an unknown outcome to verify, never
        // as a clean "not saved" that invites resending the old operation.
        if (ex is LiveInputSaveOperationAlreadyUsedException)
        {
            return Failure(
                requestId,
                "live_input.save_outcome_unknown",
                "This operation already exists. Check its outcome without resending changes."
            );
        }

        // The arms are tested in order, so an OverflowException or a JsonException maps to
        // live_input.invalid before any later arm can match. Anything not listed falls through to
        // LiveInputFailure.
        return ex switch
        {
            ArgumentException or JsonException or OverflowException =>
                Failure(
                    requestId,
                    "live_input.invalid",
                    "Check the live-input settings and access data."
                ),
            KeyNotFoundException => Failure(
                requestId,
                "live_input.not_found",
                "Live input no longer exists."
            ),
            LiveInputAuthenticationProtectionException => Failure(
                requestId,
                "live_input.authentication.protection_unavailable",
                "Protected credential storage is unavailable."
            ),
            SqliteException { SqliteErrorCode: 19 } =>
                Failure(
                    requestId,
                    "live_input.constraint.failed",
                    "The live-input form was not saved."
                ),
            NotSupportedException =>
                Failure(
                    requestId,
                    "live_input.authentication.save_failed",
                    "Atomic configuration is unavailable. Update the host before saving access data."
                ),
            _ => LiveInputFailure(requestId, ex),
        };
    }

    /// <summary>
    /// Resolves only the exact durable channel a client asks about. A remote
    /// caller whose identity does not match the channel's recorded peer is
    /// rejected; no peer response can alter ownership, authority or run state.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetChannelOwnershipContextAsync(
        IpcRequestEnvelope request, ClientSession session, CancellationToken token
    )
    {
        // The stage label is updated as each step begins. A failure log then records the step that
        // failed, not just the exception type.
        string stage = "decode";
        try
        {
            GetPlayoutChannelOwnershipRequest payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.GetPlayoutChannelOwnershipRequest
            ) ?? throw new JsonException("A channel is required.");
            PlayoutChannelOwnershipContextProtocol.Validate(payload);
            // The channel must exist in the database before the journal is consulted. An unknown
            // channel throws KeyNotFoundException, which is handled by BindingFailure.
            if (await _database.GetAsync(payload.ChannelId, token) is null)
            {
                throw new KeyNotFoundException();
            }

            stage = "local-journal";
            // The journal field is read with Volatile.Read, so the journal is taken once and used
            // for the whole call. When it is null, the request fails with
            // host.ownership.unavailable.
            PlayoutChannelOwnershipContext local =
                (Volatile.Read(ref _ownershipJournal)
                    ?? throw BindingError("host.ownership.unavailable"))
                .ReadChannelOwnershipContext(payload.ChannelId);
            // The peer check only applies when the caller is remote and the journal records
            // another host for this channel. A local caller, or a channel with no recorded peer,
            // skips it.
            if (session.IsRemote && local.OtherHostId is { } expectedPeer
                && session.PeerHostId != expectedPeer)
            {
                throw BindingError("redundancy.peer.identity_mismatch");
            }
            // The plain context request returns only this host's view. A remote peer answering the
            // pair request uses this branch, so the pair exchange does not recurse.
            if (request.Kind == IpcRequestKind.GetPlayoutChannelOwnershipContext)
            {
                return Success(
                    request.RequestId,
                    "channel.binding.context",
                    JsonSerializer.SerializeToElement(
                        local, PlayoutContractsJsonContext.Default.PlayoutChannelOwnershipContext
                    )
                );
            }

            // Any other request kind asks this host to produce the pair view:
            // the peer answers its own local context for the same channel.
            stage = "peer-connect";
            // The peer connection is made to the host the journal names for this channel. The
            // client is disposed when the method exits.
            PlayoutRedundancySettings settings = await LoadRedundancyAsync(token);
            await using PlayoutHostClient peer = await ConnectToPeerAsync(
                settings, token, local.OtherHostId
            );
            stage = "peer-context";
            PlayoutChannelOwnershipContext remote =
                await peer.GetChannelOwnershipContextAsync(payload, token);
            stage = "peer-role";
            // The pair combines the two contexts with the local role from settings and the role
            // the peer reports. That takes two separate calls to the peer.
            PlayoutChannelPairOwnership pair = new(
                local,
                remote,
                settings.Role.ToString(),
                (await peer.GetRedundancyAsync(token)).Role
            );
            stage = "pair-validation";
            // The pair is validated after it is assembled. Inconsistent local and peer views are
            // rejected here instead of being returned.
            PlayoutChannelOwnershipContextProtocol.Validate(pair);
            return Success(
                request.RequestId,
                "channel.binding.context",
                JsonSerializer.SerializeToElement(
                    pair, PlayoutContractsJsonContext.Default.PlayoutChannelPairOwnership
                )
            );
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            // Only the stage and the exception type name are logged. Cancellation is excluded by
            // the filter and propagates out of the handler.
            _logger.Warning(
                "Channel pair observation failed at {Stage} ({FailureType})",
                stage, exception.GetType().Name
            );
            return BindingFailure(request.RequestId, exception);
        }
    }

    private async Task<IpcResponseEnvelope> ForwardTransferToSourceAsync(
        IpcRequestEnvelope request,
        ClientSession session,
        PlayoutOwnershipTransferRequest operation,
        bool mutation,
        CancellationToken token
    )
    {
        // Forwarding is only for a local client at the target host. A remote session, or a host
        // that is not the named target, is refused.
        string local = VerifiedLocalHostId();
        if (session.IsRemote || local != operation.TargetHostId)
        {
            throw BindingError("redundancy.peer.identity_mismatch");
        }

        PlayoutChannelOwnershipContext context =
            (Volatile.Read(ref _ownershipJournal)
                ?? throw BindingError("host.ownership.unavailable"))
            .ReadChannelOwnershipContext(operation.ChannelId);
        // The source named in the request must match the journal's recorded peer for the channel.
        // The target therefore only contacts the host it already pairs with on this channel.
        if (context.OtherHostId != operation.SourceHostId)
        {
            throw BindingError("redundancy.peer.identity_mismatch");
        }

        PlayoutRedundancySettings settings = await LoadRedundancyAsync(token);
        await using PlayoutHostClient source = await ConnectToPeerAsync(
            settings, token, operation.SourceHostId
        );
        // The mutation flag selects a transfer request or a read-only status query on the source.
        // The routed status handler in this file always passes false.
        PlayoutOwnershipTransferCommandStatus result = mutation
            ? await source.RequestChannelOwnershipTransferAsync(
                operation, token
            )
            : await source.GetChannelTransferCommandStatusAsync(
                operation, token
            );
        return Success(
            request.RequestId,
            "channel.transfer.status",
            JsonSerializer.SerializeToElement(
                result,
                PlayoutContractsJsonContext.Default.PlayoutOwnershipTransferCommandStatus
            )
        );
    }

    /// <summary>
    /// Observes a transfer's command status: answered locally at the source,
    /// otherwise forwarded by the target to the trusted source peer with the
    /// same immutable operation.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleTransferCommandStatusRoutedAsync(
        IpcRequestEnvelope request, ClientSession session, CancellationToken token
    )
    {
        try
        {
            PlayoutOwnershipTransferRequest operation = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.PlayoutOwnershipTransferRequest
            ) ?? throw new JsonException("The transfer identity is required.");
            string local = VerifiedLocalHostId();
            ValidateTransferReadIdentity(
                operation, local, session.IsRemote, session.PeerHostId
            );
            // The source answers from its own journal. Any other host has already passed
            // ValidateTransferReadIdentity and must be the target, and the target forwards to the
            // source.
            return local == operation.SourceHostId
                ? HandleGetChannelTransferCommandStatus(request, session)
                : await ForwardTransferToSourceAsync(
                    request, session, operation, false, token
                );
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            return BindingFailure(request.RequestId, exception);
        }
    }

    private IpcResponseEnvelope HandleGetChannelTransferTargetAdmission(
        IpcRequestEnvelope request, ClientSession session
    )
    {
        try
        {
            PlayoutOwnershipTransferRequest operation = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.PlayoutOwnershipTransferRequest
            ) ?? throw new JsonException("The transfer identity is required.");
            string local = VerifiedLocalHostId();
            ValidateTransferReadIdentity(
                operation, local, session.IsRemote, session.PeerHostId
            );
            // Admission is a target-side fact, so only the named target host may answer.
            if (local != operation.TargetHostId)
            {
                throw BindingError("redundancy.peer.identity_mismatch");
            }

            // A read-only peek at this host's durable inbound request WITHOUT
            // materializing or arming it.
            TargetInboundRequest? accepted = (
                Volatile.Read(ref _ownershipJournal)
                ?? throw new InvalidDataException(
                    "The ownership journal is unavailable."
                )
            ).ReadTargetInbound(LocalTransferRequest(operation));
            // With no inbound record the admission is Unknown. A recorded operator stop yields
            // Withdrawn, and any other inbound record yields Received.
            PlayoutTransferTargetAdmission admission = new(
                operation,
                local,
                accepted is null
                    ? "Unknown"
                    : accepted.OperatorStopRequested ? "Withdrawn" : "Received"
            );
            PlayoutTransferExecutionProtocol.ValidateAdmission(operation, admission);
            return Success(
                request.RequestId,
                "channel.transfer.status",
                JsonSerializer.SerializeToElement(
                    admission,
                    PlayoutContractsJsonContext.Default.PlayoutTransferTargetAdmission
                )
            );
        }
        catch (Exception exception)
        {
            // This handler catches every exception, including cancellation, and turns it into a
            // binding failure reply.
            return BindingFailure(request.RequestId, exception);
        }
    }

    private IpcResponseEnvelope HandleGetChannelTransferCommandStatus(
        IpcRequestEnvelope request, ClientSession session
    )
    {
        try
        {
            PlayoutOwnershipTransferRequest operation = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.PlayoutOwnershipTransferRequest
            ) ?? throw new JsonException("The transfer identity is required.");
            string local = VerifiedLocalHostId();
            ValidateTransferReadIdentity(
                operation, local, session.IsRemote, session.PeerHostId
            );
            // Command status lives in the source host's journal, so only the source answers
            // directly. The target reaches this data through the routed handler.
            if (local != operation.SourceHostId)
            {
                throw BindingError("redundancy.peer.identity_mismatch");
            }

            // Commands are matched by operation id alone. SingleOrDefault throws if the journal
            // holds two commands with that id, and the catch turns that into a binding failure.
            AcceptedTransferCommand? accepted = (
                Volatile.Read(ref _ownershipJournal)
                ?? throw new InvalidDataException(
                    "The ownership journal is unavailable."
                )
            ).ReadTransferCommands()
                .SingleOrDefault(c => c.Request.OperationId == operation.OperationId);
            // A stored command with the same operation id but a different channel, host or epoch
            // is treated as an identity mismatch, not reported as that command's status.
            if (accepted is not null && !TransferIdentityMatches(accepted.Request, operation))
            {
                throw BindingError("redundancy.peer.identity_mismatch");
            }
            // When no command is found, the state is Unknown, the optional fields are null and
            // every flag is false. The null-conditional comparisons with true map a missing
            // command to false.
            PlayoutOwnershipTransferCommandStatus result = new(
                operation,
                local,
                accepted?.State.ToString() ?? "Unknown",
                accepted?.TargetPreparationId,
                accepted?.ReleaseRequested == true,
                accepted?.RollbackRequested == true,
                accepted?.ResumeRevoked == true,
                accepted?.OutcomeRunId,
                accepted?.FailureCode
            );
            PlayoutOwnershipTransferProtocol.ValidateCommandStatus(operation, result);
            return Success(
                request.RequestId,
                "channel.transfer.command_status",
                JsonSerializer.SerializeToElement(
                    result,
                    PlayoutContractsJsonContext.Default
                        .PlayoutOwnershipTransferCommandStatus
                )
            );
        }
        catch (Exception exception)
        {
            return BindingFailure(request.RequestId, exception);
        }
    }
    /// <summary>
    /// All five identity fields must be equal, including the expected epoch. A reused operation id
    /// with any other channel, host pair or epoch does not match.
    /// </summary>
    private static bool TransferIdentityMatches(
        OwnershipTransferRequest stored, PlayoutOwnershipTransferRequest requested)
        => stored.OperationId == requested.OperationId
            && stored.ChannelId == requested.ChannelId
            && stored.SourceHostId == requested.SourceHostId
            && stored.TargetHostId == requested.TargetHostId
            && stored.ExpectedEpoch == requested.ExpectedEpoch;

    /// <summary>
    /// Source handoff evidence is owner-only and purpose-bound: only the
    /// source host answers, for the validated purpose of the request.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetChannelTransferSourceRunStatusAsync(
        IpcRequestEnvelope request, ClientSession session, CancellationToken token
    )
    {
        try
        {
            PlayoutOwnershipTransferSourceRunRequest payload =
                JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext
                        .Default.PlayoutOwnershipTransferSourceRunRequest
                ) ?? throw new JsonException("The source operation and purpose are required.");
            string local = VerifiedLocalHostId();
            ValidateTransferReadIdentity(
                payload.Operation, local, session.IsRemote, session.PeerHostId
            );
            // The purpose is validated before Enum.Parse below uses it. Enum.Parse would throw on
            // a name it does not know, and that throw would become a binding failure.
            PlayoutOwnershipTransferProtocol.ValidateSourceRunPurpose(payload.Purpose);
            // The source runtime holds this evidence, so a target-side host is refused even when
            // it passes the identity check.
            if (local != payload.Operation.SourceHostId)
            {
                throw BindingError("redundancy.peer.identity_mismatch");
            }

            ChannelRuntimeSupervisor runtime = RequireChannelRuntime();
            PlayoutOwnershipTransferRequest operation = payload.Operation;
            // The wire request is copied field by field into the domain transfer request, and the
            // parsed purpose is passed along with it.
            OwnershipTransferRunSnapshot read =
                await runtime.GetOwnershipTransferRunAsync(
                    new OwnershipTransferRequest(
                        operation.OperationId,
                        operation.ChannelId,
                        operation.SourceHostId,
                        operation.TargetHostId,
                        operation.ExpectedEpoch
                    ),
                    token,
                    Enum.Parse<PlayoutTransferRunPurpose>(payload.Purpose)
                );
            // The reported purpose comes from the runtime snapshot, not from the request. The
            // final flag is fixed at false for source reads.
            PlayoutOwnershipTransferRunStatus result = new(
                operation,
                local,
                read.RunId,
                read.State,
                read.FirstFrameObserved,
                read.OutputsStopped,
                read.FailureCode,
                read.CurrentOwnerHostId,
                read.CurrentEpoch,
                read.Purpose.ToString(),
                false
            );
            // The status is checked against the operation, the local host and the requested
            // purpose before it is returned.
            PlayoutOwnershipTransferProtocol.ValidateSourceRunStatus(
                operation, local, payload.Purpose, result
            );
            return Success(
                request.RequestId,
                "channel.transfer.source_run_status",
                JsonSerializer.SerializeToElement(
                    result,
                    PlayoutContractsJsonContext
                        .Default.PlayoutOwnershipTransferRunStatus
                )
            );
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            return BindingFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Observes durable target handoff evidence via a peer-authenticated,
    /// cancellable, read-only call over the supervised runtime. It never
    /// admits, materializes, starts preparation, releases or causes playout.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetChannelTransferRunStatusAsync(
        IpcRequestEnvelope request, ClientSession session, CancellationToken token
    )
    {
        try
        {
            PlayoutOwnershipTransferRequest payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.PlayoutOwnershipTransferRequest
            ) ?? throw new JsonException("The transfer identity is required.");
            string local = VerifiedLocalHostId();
            ValidateTransferReadIdentity(
                payload, local, session.IsRemote, session.PeerHostId
            );
            // Target run evidence is only served by the named target host.
            if (local != payload.TargetHostId)
            {
                throw BindingError("redundancy.peer.identity_mismatch");
            }

            ChannelRuntimeSupervisor runtime = RequireChannelRuntime();
            // This call passes no purpose argument, unlike the source-run read.
            OwnershipTransferRunSnapshot read =
                await runtime.GetOwnershipTransferRunAsync(
                    new OwnershipTransferRequest(
                        payload.OperationId,
                        payload.ChannelId,
                        payload.SourceHostId,
                        payload.TargetHostId,
                        payload.ExpectedEpoch
                    ),
                    token
                );
            // The purpose is the literal "Target". The operator-stop flag comes from the snapshot,
            // whereas the source-run reply always sends false there.
            PlayoutOwnershipTransferRunStatus result = new(
                payload,
                local,
                read.RunId,
                read.State,
                read.FirstFrameObserved,
                read.OutputsStopped,
                read.FailureCode,
                read.CurrentOwnerHostId,
                read.CurrentEpoch,
                "Target",
                read.OperatorStopRequested
            );
            PlayoutOwnershipTransferProtocol.ValidateRunStatus(
                payload, local, result
            );
            return Success(
                request.RequestId,
                "channel.transfer.run_status",
                JsonSerializer.SerializeToElement(
                    result,
                    PlayoutContractsJsonContext.Default.PlayoutOwnershipTransferRunStatus
                )
            );
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            return BindingFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Answers the authenticated peer's terminal-evidence ledger query without
    /// arming or driving anything: the request's claimed source/target order
    /// must name this host and the authenticated peer (either direction of
    /// transfer), and the answer comes from the host's own journal.
    /// </summary>
    private IpcResponseEnvelope HandleGetChannelTransferStatus(
        IpcRequestEnvelope request, ClientSession session
    )
    {
        try
        {
            PlayoutOwnershipTransferRequest operation = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.PlayoutOwnershipTransferRequest
            ) ?? throw new JsonException("The transfer identity is required.");
            // Either direction is accepted, because ValidateTransferReadIdentity only needs this
            // host to be the source or the target and a remote caller to be the other one.
            ValidateTransferReadIdentity(
                operation, VerifiedLocalHostId(), session.IsRemote, session.PeerHostId
            );
            // The status comes from this host's journal only. No peer is contacted.
            PlayoutOwnershipTransferStatus result =
                (Volatile.Read(ref _ownershipJournal)
                    ?? throw new InvalidDataException(
                        "The ownership journal is unavailable."
                    )).ReadTransferStatus(operation);
            return Success(
                request.RequestId,
                "channel.transfer.status",
                JsonSerializer.SerializeToElement(
                    result,
                    PlayoutContractsJsonContext.Default.PlayoutOwnershipTransferStatus
                )
            );
        }
        catch (Exception exception)
        {
            // Every exception, including cancellation, becomes a binding failure reply.
            return BindingFailure(request.RequestId, exception);
        }
    }

    internal static void ValidateTransferReadIdentity(
        PlayoutOwnershipTransferRequest request,
        string localHostId,
        bool remote,
        string? authenticatedPeerHostId
    )
    {
        // The protocol-level shape check runs before any identity comparison.
        PlayoutOwnershipTransferProtocol.ValidateRequest(request);
        // A remote session must carry an authenticated peer id. A missing id fails as
        // identity_required before the mismatch rule is checked.
        if (remote && authenticatedPeerHostId is null)
        {
            throw BindingError("redundancy.peer.identity_required");
        }
        // This host must be the source or the target, and a remote caller must be the other end.
        // With local A, source A and target B, the peer must be B. With local B, the peer must be
        // A. With local C, the call fails whatever the peer is. Local sessions skip the peer
        // comparison.
        if ((localHostId != request.SourceHostId
                && localHostId != request.TargetHostId)
            || (remote && authenticatedPeerHostId != (
                localHostId == request.SourceHostId
                    ? request.TargetHostId : request.SourceHostId
            )))
        {
            throw BindingError("redundancy.peer.identity_mismatch");
        }
    }
}
