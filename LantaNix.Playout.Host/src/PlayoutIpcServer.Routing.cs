/*
 * Dispatches each IPC request to its handler and holds a group of smaller handlers and helpers.
 * These cover starting a channel through a registered pending start, media library paging and
 * categories, the operations overview, alert acknowledgement and as-run notes, taking air on the
 * standby, and slate generation, along with DTO mapping, date bounds and binding status checks.
 * HandleRequestAsync runs its checks in a fixed order: protocol version, handshake, remote-session
 * refusals, edition refusals, then channel resolution and the command gate. The gate stays held
 * until the chosen handler finishes. Handlers mostly turn expected errors into Failure envelopes
 * and let others propagate.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Installation;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>The contracts' JSON shape for the records the source-generated context does not list.</summary>
    private static readonly JsonSerializerOptions UnlistedContractJson = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Routes one request to its handler. The envelope's protocol version, the redundancy link's
    /// allow-list and the free edition's refusals are checked first; commands of one channel or of
    /// the global scope run under their command gate.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleRequestAsync(
        IpcRequestEnvelope request, ClientSession session, CancellationToken token)
    {
        // Handshakes skip the version check. Any other request below the minimum readable version
        // or above the current one is refused before it reaches a handler.
        if (request.Kind != IpcRequestKind.Handshake
            && request.ProtocolVersion is < PlayoutProtocol.MinimumReadableVersion or > PlayoutProtocol.CurrentVersion)
            return Failure(request.RequestId, "ipc.request.unsupported",
                $"Request protocol {request.ProtocolVersion} is not supported by host protocol {PlayoutProtocol.CurrentVersion}.");
        // A handshake returns before the remote refusals, the entitlement and the command gate are
        // applied.
        if (request.Kind == IpcRequestKind.Handshake)
            return HandleHandshake(request, session);
        // The peer host's own binding and transfer steps pass; their handlers check its identity.
        if (session.IsRemote && !IsPeerStep(request.Kind) && RefuseRemoteCommand(request) is { } remoteRefusal)
            return remoteRefusal;
        // The session's entitlement is set here for the request, before any handler runs.
        RequestEntitlement.Value = session.Entitlement;
        // On the free edition, a command the policy refuses fails with the policy's own code.
        if (IsFreeEdition && FreeEditionPolicy.RefusedCommand(request.Kind) is { } freeRefusal)
            return Failure(request.RequestId, freeRefusal, "This command needs a paid licence.");

        // A live-input form carries its channel inside the configuration (or behind the input's id).
        var resolvedChannelId = await ResolveAuthenticationCommandChannelAsync(request, token)
            ?? await ResolveLiveInputFormCommandChannelAsync(request, token);
        // The gate is chosen by kind, payload and the resolved channel, which may be null. It is
        // disposed only when this method returns, so every handler below runs inside it.
        using var gate = await _commandGates.AcquireAsync(request.Kind, request.Payload, token, resolvedChannelId);
        // The session's actor is what the mutating handlers put into their audit records.
        var actor = session.Actor;
        // Kinds not listed fall to ipc.request.unsupported. Snapshot and most responses use the
        // generated JSON context. Ping and update readiness use the unlisted-contract options,
        // which write enums as strings. A null result from UpdateChannelAsync becomes
        // host.command.failed.
        return request.Kind switch
        {
            IpcRequestKind.GetSnapshot => Success(request.RequestId, "host.snapshot",
                JsonSerializer.SerializeToElement(_snapshots.Get(), PlayoutContractsJsonContext.Default.PlayoutHostSnapshot)),
            IpcRequestKind.Ping => Success(request.RequestId, "host.pong",
                JsonSerializer.SerializeToElement(new HostPingResponse(DateTimeOffset.UtcNow, _snapshots.Get().EventSequence),
                    UnlistedContractJson)),
            IpcRequestKind.GetWorkspace => await HandleGetWorkspaceAsync(request, token),
            IpcRequestKind.CreateChannel => await HandleCreateChannelAsync(request, actor, token),
            IpcRequestKind.CreateGroup => await HandleCreateGroupAsync(request, actor, token),
            IpcRequestKind.MoveChannel => await HandleMoveChannelAsync(request, actor, token),
            IpcRequestKind.UpdateChannel => await UpdateChannelAsync(request, token, actor)
                ?? Failure(request.RequestId, "host.command.failed", "The channel could not be updated."),
            IpcRequestKind.DeleteChannel => await HandleDeleteChannelAsync(request, actor, token),
            IpcRequestKind.UpdateGroup => await HandleUpdateGroupAsync(request, actor, token),
            IpcRequestKind.DeleteGroup => await HandleDeleteGroupAsync(request, actor, token),
            IpcRequestKind.ReorderChannel => await HandleReorderChannelAsync(request, actor, token),
            IpcRequestKind.ReorderGroup => await HandleReorderGroupAsync(request, actor, token),
            IpcRequestKind.GetSchedule => await HandleGetScheduleAsync(request, token),
            IpcRequestKind.CreateSchedule => await HandleCreateScheduleAsync(request, actor, token),
            IpcRequestKind.SaveScheduleDraft => await SaveScheduleDraftAsync(request, token, actor),
            IpcRequestKind.ValidateSchedule => await HandleValidateScheduleAsync(request, token),
            IpcRequestKind.PublishSchedule => await HandlePublishScheduleAsync(request, actor, token),
            IpcRequestKind.CreateNextScheduleDraft => await HandleCreateNextScheduleDraftAsync(request, actor, token),
            IpcRequestKind.GetMediaLibrary => await HandleGetMediaLibraryAsync(request, token),
            IpcRequestKind.UpdateMediaAsset => await HandleUpdateMediaAssetAsync(request, actor, token),
            IpcRequestKind.RefreshMediaAvailability => await HandleRefreshMediaAvailabilityAsync(request, actor, token),
            IpcRequestKind.RelinkMedia => await HandleRelinkMediaAsync(request, actor, token),
            IpcRequestKind.EnqueueMediaFiles => await HandleEnqueueMediaFilesAsync(request, actor, token),
            IpcRequestKind.CreateMediaWatchFolder => await HandleCreateMediaWatchFolderAsync(request, actor, token),
            IpcRequestKind.UpdateMediaWatchFolder => await HandleUpdateMediaWatchFolderAsync(request, actor, token),
            IpcRequestKind.DeleteMediaWatchFolder => await HandleDeleteMediaWatchFolderAsync(request, actor, token),
            IpcRequestKind.RunMediaQualityControl => await HandleRunMediaQualityControlAsync(request, actor, token),
            IpcRequestKind.EnqueueMediaQualityControl => await HandleEnqueueMediaQualityControlAsync(request, actor, token),
            IpcRequestKind.CancelMediaQualityControl => await HandleCancelMediaQualityControlAsync(request, actor, token),
            IpcRequestKind.GetLiveInputs => await HandleGetLiveInputsAsync(request, token),
            IpcRequestKind.CreateLiveInput => await HandleCreateLiveInputAsync(request, actor, token),
            IpcRequestKind.UpdateLiveInput => await HandleUpdateLiveInputAsync(request, actor, token),
            IpcRequestKind.DeleteLiveInput => await HandleDeleteLiveInputAsync(request, actor, token),
            IpcRequestKind.ProbeLiveInput => await HandleProbeLiveInputAsync(request, token),
            IpcRequestKind.SetLiveInputSecret => await HandleSetLiveInputSecretAsync(request, actor, token),
            IpcRequestKind.ClearLiveInputSecret => await HandleClearLiveInputSecretAsync(request, actor, token),
            IpcRequestKind.SetOutputEndpointSecret => await HandleSetOutputEndpointSecretAsync(request, actor, token),
            IpcRequestKind.ClearOutputEndpointSecret => await HandleClearOutputEndpointSecretAsync(request, actor, token),
            IpcRequestKind.GetOutputCapabilities => HandleGetOutputCapabilities(request),
            IpcRequestKind.GetOutputs => await HandleGetOutputsAsync(request, token),
            IpcRequestKind.GetOutputPreflight => await HandleGetOutputPreflightAsync(request, token),
            IpcRequestKind.CreateOutputVariant => await HandleCreateOutputVariantAsync(request, actor, token),
            IpcRequestKind.UpdateOutputVariant => await HandleUpdateOutputVariantAsync(request, actor, token),
            IpcRequestKind.DeleteOutputVariant => await HandleDeleteOutputVariantAsync(request, actor, token),
            IpcRequestKind.CreateOutputEndpoint => await HandleCreateOutputEndpointAsync(request, actor, token),
            IpcRequestKind.UpdateOutputEndpoint => await HandleUpdateOutputEndpointAsync(request, actor, token),
            IpcRequestKind.DeleteOutputEndpoint => await HandleDeleteOutputEndpointAsync(request, actor, token),
            IpcRequestKind.ValidateChannel => await HandleValidateChannelAsync(request, actor, token),
            IpcRequestKind.StartChannel => await StartChannelAsync(request, actor, token),
            IpcRequestKind.StopChannel => await HandleStopChannelAsync(request, actor, token),
            IpcRequestKind.HoldChannel => await HandleHoldChannelAsync(request, actor, token),
            IpcRequestKind.ResumeChannel => await HandleResumeChannelAsync(request, actor, token),
            IpcRequestKind.TakeNext => await HandleTakeNextAsync(request, actor, token),
            IpcRequestKind.GetChannelRuntime => await HandleGetChannelRuntimeAsync(request, token),
            IpcRequestKind.GetOperations => await HandleGetOperationsAsync(request, token),
            IpcRequestKind.GetOperationsOverview => await HandleGetOperationsOverviewAsync(request, token),
            IpcRequestKind.AcknowledgeAlert => await HandleAcknowledgeAlertAsync(request, actor, token),
            IpcRequestKind.SkipAction => await HandleSkipActionAsync(request, actor, token),
            IpcRequestKind.UnlockProtectedScheduleEdit => await HandleUnlockProtectedScheduleEditAsync(request, actor, token),
            IpcRequestKind.ExportOperations => await HandleOperationsExportAsync(request, token),
            IpcRequestKind.ExportEpg => await ExportChannelGuideAsync(request, token),
            IpcRequestKind.GetScheduleRules => await HandleGetScheduleRulesAsync(request, token),
            IpcRequestKind.SaveScheduleRule => await HandleSaveScheduleRuleAsync(request, actor, token),
            IpcRequestKind.DeleteScheduleRule => await HandleDeleteScheduleRuleAsync(request, actor, token),
            IpcRequestKind.GenerateSchedule => await HandleGenerateScheduleAsync(request, actor, token),
            IpcRequestKind.CreateDatabaseBackup => await HandleCreateDatabaseBackupAsync(request, actor, token),
            IpcRequestKind.RestoreDatabaseBackup => await HandleRestoreDatabaseBackupAsync(request, actor, token),
            IpcRequestKind.RenderBrandingPreview => await HandleRenderBrandingPreviewAsync(request, token),
            IpcRequestKind.ReturnToLive => await HandleReturnToLiveAsync(request, actor, token),
            IpcRequestKind.ListGraphicsPresets => await HandleListGraphicsPresetsAsync(request, token),
            IpcRequestKind.SaveGraphicsPreset => await HandleSaveGraphicsPresetAsync(request, token),
            IpcRequestKind.DeleteGraphicsPreset => await HandleDeleteGraphicsPresetAsync(request, token),
            IpcRequestKind.ListSystemFonts => await HandleListSystemFontsAsync(request, token),
            IpcRequestKind.CopyScheduleDay => await HandleCopyScheduleDayAsync(request, actor, token),
            IpcRequestKind.GetScheduleTemplates => await HandleGetScheduleTemplatesAsync(request, token),
            IpcRequestKind.SaveScheduleTemplate => await HandleSaveScheduleTemplateAsync(request, actor, token),
            IpcRequestKind.ApplyScheduleTemplate => await HandleApplyScheduleTemplateAsync(request, actor, token),
            IpcRequestKind.DeleteScheduleTemplate => await HandleDeleteScheduleTemplateAsync(request, actor, token),
            IpcRequestKind.GetScheduleWeek => await HandleGetScheduleWeekAsync(request, token),
            IpcRequestKind.DeleteMediaAssets => await HandleDeleteMediaAssetsAsync(request, actor, token),
            IpcRequestKind.GenerateChannelSlate => await HandleGenerateChannelSlateAsync(request, actor, token),
            IpcRequestKind.GetRedundancy => await HandleGetRedundancyAsync(request, token),
            IpcRequestKind.SaveRedundancy => await HandleSaveRedundancyAsync(request, actor, token),
            IpcRequestKind.SetRedundancyKey => await HandleSetRedundancyKeyAsync(request, actor, token),
            IpcRequestKind.ClearRedundancyKey => await HandleClearRedundancyKeyAsync(request, actor, token),
            IpcRequestKind.SwitchToStandby => await HandleSwitchToStandbyAsync(request, actor, token),
            IpcRequestKind.ReturnToPrimary => await HandleReturnToPrimaryAsync(request, actor, token),
            IpcRequestKind.GetWebMonitor => await HandleGetWebMonitorAsync(request, token),
            IpcRequestKind.SaveWebMonitor => await HandleSaveWebMonitorAsync(request, actor, token),
            IpcRequestKind.SetWebMonitorToken => await HandleSetWebMonitorTokenAsync(request, actor, token),
            IpcRequestKind.ClearWebMonitorToken => await HandleClearWebMonitorTokenAsync(request, actor, token),
            IpcRequestKind.CollectSupportBundle => await CollectSupportBundleAsync(request, actor, token),
            IpcRequestKind.AnnotateAsRunEntry => await HandleAnnotateAsRunEntryAsync(request, actor, token),
            IpcRequestKind.ListMediaCategories => await HandleListMediaCategoriesAsync(request, token),
            IpcRequestKind.FillChannelWithDemoContent => await HandleFillChannelWithDemoContentAsync(request, actor, token),
            IpcRequestKind.DeleteScheduleDay => await HandleDeleteScheduleDayAsync(request, actor, token),
            IpcRequestKind.ShutdownHost or IpcRequestKind.Shutdown => await HandleShutdownHostAsync(request, session, actor, token),
            IpcRequestKind.GetChannelPairContext => await HandleGetChannelPairContextAsync(request, token),
            IpcRequestKind.BindChannelPair => await HandleBindChannelPairAsync(request, token),
            IpcRequestKind.PeerPrepareChannelBinding or IpcRequestKind.PeerCommitChannelBinding
                or IpcRequestKind.PeerAbortChannelBinding or IpcRequestKind.GetChannelBindingStatus
                => await HandleChannelBindingStepAsync(request, session, token),
            IpcRequestKind.SetLiveInputAuthentication => await HandleSetLiveInputAuthenticationAsync(request, actor, token),
            IpcRequestKind.ClearLiveInputAuthentication => await HandleClearLiveInputAuthenticationAsync(request, actor, token),
            IpcRequestKind.CreateLiveInputForm => await HandleCreateLiveInputFormAsync(request, actor, token),
            IpcRequestKind.UpdateLiveInputForm => await HandleUpdateLiveInputFormAsync(request, actor, resolvedChannelId, token),
            IpcRequestKind.GetFirstAirSrtPreflight => await HandleGetFirstAirSrtPreflightAsync(request, token),
            IpcRequestKind.GetChannelTransferStatus => HandleGetChannelTransferStatus(request, session),
            IpcRequestKind.GetUpdateReadiness => Success(request.RequestId, "host.update_readiness",
                JsonSerializer.SerializeToElement(await GetUpdateReadinessAsync(token), UnlistedContractJson)),
            IpcRequestKind.GetLiveInputSaveContext => await HandleGetLiveInputSaveContextAsync(request, token),
            IpcRequestKind.GetLiveInputSaveOutcome => await HandleGetLiveInputSaveOutcomeAsync(request, token),
            IpcRequestKind.GetChannelTransferRunStatus => await HandleGetChannelTransferRunStatusAsync(request, session, token),
            IpcRequestKind.GetChannelTransferSourceRunStatus => await HandleGetChannelTransferSourceRunStatusAsync(request, session, token),
            IpcRequestKind.GetChannelTransferCommandStatus => await HandleTransferCommandStatusRoutedAsync(request, session, token),
            IpcRequestKind.RequestChannelOwnershipTransfer => await HandleRequestOwnershipTransferAsync(request, session, token),
            IpcRequestKind.ExecuteChannelTransferTargetStep => await ExecuteTransferTargetStepAsync(request, session, token),
            IpcRequestKind.GetChannelTransferTargetAdmission => HandleGetChannelTransferTargetAdmission(request, session),
            IpcRequestKind.GetChannelOwnershipContext or IpcRequestKind.GetPlayoutChannelOwnershipContext
                => await HandleGetChannelOwnershipContextAsync(request, session, token),
            _ => Failure(request.RequestId, "ipc.request.unsupported", $"{request.Kind} is not supported by this host."),
        };
    }

    /// <summary>Registers the start with the supervisor first, so a Stop arriving meanwhile can cancel it.</summary>
    private async Task<IpcResponseEnvelope> StartChannelAsync(IpcRequestEnvelope request, string actor, CancellationToken token)
    {
        // Configuration availability is checked before the payload, and a payload without a
        // channel id is refused before anything is registered.
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
            return unavailable;
        if (IpcCommandGates.ChannelIdOf(request.Payload) is not { } channelId)
            return Failure(request.RequestId, "channel.invalid", "Start channel payload is required.");
        PendingChannelStart pending;
        // Registration errors that count as runtime request errors become a runtime failure; any
        // other error propagates.
        try { pending = RequireChannelRuntime().RegisterStartOperation(channelId); }
        catch (Exception failure) when (IsRuntimeRequestError(failure)) { return RuntimeFailure(request.RequestId, failure); }
        // Disposing the pending start runs its release and completes WaitForCompletionAsync, which
        // lets a Stop or shutdown waiting on this start proceed even when the handler throws.
        await using (pending)
            return await HandleStartChannelAsync(request, actor, token, pending);
    }

    private async Task<IpcResponseEnvelope> HandleGetMediaLibraryAsync(IpcRequestEnvelope request, CancellationToken token)
    {
        // Until the database is ready, the library is refused instead of being read half-loaded.
        if (!_snapshots.Get().DatabaseReady)
            return Failure(request.RequestId, "workspace.database.not_ready", "The media library is still loading.");
        try
        {
            var payload = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.GetMediaLibraryRequest)
                ?? throw new JsonException("Media library payload is required.");
            // A missing cursor starts at 0, and a present one must be plain decimal digits, since
            // NumberStyles.None allows no sign or spaces. "40" skips 40 entries; "-1" or " 40"
            // throws FormatException, and a value beyond int throws OverflowException.
            var skip = payload.Cursor is null ? 0 : int.Parse(payload.Cursor, NumberStyles.None, CultureInfo.InvariantCulture);
            var snapshot = await _mediaService.GetSnapshotAsync(payload.Query, payload.MaximumCount, skip, token);
            return Success(request.RequestId, "media.library",
                JsonSerializer.SerializeToElement(ToMediaSnapshot(snapshot), PlayoutContractsJsonContext.Default.PlayoutMediaLibrarySnapshot));
        }
        catch (Exception failure) when (failure is JsonException or FormatException or OverflowException or ArgumentException)
        {
            // Payload, cursor and argument errors become a media failure envelope; other
            // exceptions leave the handler.
            return MediaFailure(request.RequestId, failure);
        }
    }

    private async Task<IpcResponseEnvelope> HandleListMediaCategoriesAsync(IpcRequestEnvelope request, CancellationToken token)
    {
        // Categories share the readiness check, but here a database error is not turned into a
        // failure envelope.
        if (!_snapshots.Get().DatabaseReady)
            return Failure(request.RequestId, "workspace.database.not_ready", "The media library is still loading.");
        var categories = await _database.ListMediaCategoriesAsync(token);
        return Success(request.RequestId, "media.categories",
            JsonSerializer.SerializeToElement(new ListPlayoutMediaCategoriesResponse([.. categories]),
                UnlistedContractJson));
    }

    /// <summary>
    /// A null overview means the data is not loaded yet and is reported as not ready.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetOperationsOverviewAsync(IpcRequestEnvelope request, CancellationToken token)
        => await ReadOverviewForMonitorAsync(token) is { } overview
            ? Success(request.RequestId, "operations.overview",
                JsonSerializer.SerializeToElement(overview, PlayoutContractsJsonContext.Default.PlayoutOperationsOverviewSnapshot))
            : Failure(request.RequestId, "workspace.database.not_ready", "Operations data is still loading.");

    private async Task<IpcResponseEnvelope> HandleAcknowledgeAlertAsync(IpcRequestEnvelope request, string actor, CancellationToken token)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
            return unavailable;
        try
        {
            var payload = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.AcknowledgePlayoutAlertRequest)
                ?? throw new JsonException("Acknowledge payload is required.");
            // Checking first gives a missing alert its own not-found code instead of a generic
            // invalid-request failure.
            if (await _database.GetAlertAsync(payload.AlertId, token) is null)
                return Failure(request.RequestId, "alert.not_found", "The alert no longer exists.");
            await _database.AcknowledgeAlertAsync(payload.AlertId, actor, payload.Comment, DateTimeOffset.UtcNow, token,
                Audit(actor, "alert.acknowledge", payload.AlertId, request.RequestId));
            // The alert is read again so the response shows the stored acknowledgement. If it
            // vanished in between, the KeyNotFoundException below becomes an invalid-request
            // failure.
            var alert = await _database.GetAlertAsync(payload.AlertId, token)
                ?? throw new KeyNotFoundException("The alert no longer exists.");
            return Success(request.RequestId, "alert.acknowledged",
                JsonSerializer.SerializeToElement(new AcknowledgePlayoutAlertResponse(ToDto(alert)),
                    PlayoutContractsJsonContext.Default.AcknowledgePlayoutAlertResponse));
        }
        catch (Exception failure) when (failure is JsonException or ArgumentException or KeyNotFoundException)
        {
            return Failure(request.RequestId, "operations.request.invalid", failure.Message);
        }
    }

    private async Task<IpcResponseEnvelope> HandleAnnotateAsRunEntryAsync(IpcRequestEnvelope request, string actor, CancellationToken token)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
            return unavailable;
        try
        {
            var payload = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.AnnotateAsRunEntryRequest)
                ?? throw new JsonException("Annotation payload is required.");
            // The annotation call returns false for a missing entry; the entry is then re-read so
            // the response carries the stored note.
            if (!await _database.AnnotateAsRunAsync(payload.EntryId, payload.Note, token,
                    Audit(actor, "asrun.annotate", payload.EntryId, request.RequestId)))
                return Failure(request.RequestId, "asrun.not_found", "The as-run entry no longer exists.");
            var entry = await _database.GetAsRunAsync(payload.EntryId, token)
                ?? throw new KeyNotFoundException("The as-run entry no longer exists.");
            return Success(request.RequestId, "asrun.annotated",
                JsonSerializer.SerializeToElement(new AnnotateAsRunEntryResponse(ToDto(entry)),
                    PlayoutContractsJsonContext.Default.AnnotateAsRunEntryResponse));
        }
        catch (Exception failure) when (failure is JsonException or ArgumentException or KeyNotFoundException)
        {
            return Failure(request.RequestId, "operations.request.invalid", failure.Message);
        }
    }

    /// <summary>
    /// Takes air over on the standby: each requested channel is stopped on the primary first and
    /// then started here, so both hosts never drive the same output at once. Without an answering
    /// primary the channels start here only when the request does not require the peer.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleSwitchToStandbyAsync(IpcRequestEnvelope request, string actor, CancellationToken token)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } refusal)
            return refusal;
        // A JSON null payload throws here, and this handler does not catch it.
        var payload = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.SwitchPlayoutToStandbyRequest)
            ?? throw new JsonException("Switch payload is required.");
        var settings = await LoadRedundancyAsync(token).ConfigureAwait(false);
        // Only a configured standby may take over; both conditions are checked before any channel
        // is touched.
        if (settings.Role != PlayoutHostRole.Standby)
            return Failure(request.RequestId, "redundancy.role.not_standby", "Only a standby takes air over.");
        if (!settings.IsStandbyConfigured)
            return Failure(request.RequestId, "redundancy.peer.required", "A standby needs the address of its primary.");
        var supervisor = RequireChannelRuntime();
        var known = (await _database.ListAsync(token).ConfigureAwait(false)).Select(channel => channel.Id).ToArray();
        var wanted = Normalise(payload.ChannelIds);
        // An empty request means every known channel, and otherwise unknown ids are dropped.
        // Example: asking for a and x with a and b known targets only a.
        var target = wanted.Length == 0 ? known : wanted.Intersect(known, StringComparer.Ordinal).ToArray();
        if (RefuseLegacyTransferForBoundChannels(request.RequestId, target) is { } bound)
            return bound;

        // The elapsed time covers the peer stops and the local starts and is reported in seconds.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var stoppedOnPeer = new List<string>();
        var failed = new List<string>();
        var startable = new List<string>();
        var peerAnswered = false;
        try
        {
            // Connecting marks the peer as answered even if every stop later fails.
            await using var peer = await ConnectToPeerAsync(settings, token).ConfigureAwait(false);
            peerAnswered = true;
            foreach (var channelId in target)
            {
                try
                {
                    // Each channel is stopped on the primary, waiting for its outputs, and becomes
                    // startable here only after that stop succeeds.
                    await peer.StopChannelAsync(new StopPlayoutChannelRequest(channelId, WaitForOutputs: true), token).ConfigureAwait(false);
                    stoppedOnPeer.Add(channelId);
                    startable.Add(channelId);
                }
                catch (PlayoutHostCommandException exception)
                {
                    // A refused stop keeps the channel off air here and lists it as failed, while
                    // the loop goes on with the next channel.
                    _logger.Warning("The primary did not stop {ChannelId}: {Code}", channelId, exception.Code);
                    failed.Add(channelId);
                }
            }
        }
        catch (Exception exception) when (IsPeerUnreachable(exception))
        {
            // An unreachable primary, at connect or during the loop, affects only the channels not
            // yet stopped there: with RequirePeer they fail, and otherwise they become startable.
            _logger.Warning(exception, "The primary did not answer the switch to standby");
            if (payload.RequirePeer) failed.AddRange(target.Except(stoppedOnPeer, StringComparer.Ordinal));
            else startable.AddRange(target.Except(stoppedOnPeer, StringComparer.Ordinal));
        }

        // All local starts run under one quiescent mutation, which is held until the method
        // returns.
        using var preparation = await supervisor.BeginQuiescentMutationAsync(token).ConfigureAwait(false);
        // Channels that did not start locally are added to the failed list.
        var (started, notStarted) = await StartLocallyAsync(startable, actor, request.RequestId, token, preparation).ConfigureAwait(false);
        failed.AddRange(notStarted);
        stopwatch.Stop();
        // Without a replicator no replica is inspected, and the response then carries the
        // missing-replica code.
        var replica = _replicator is null ? null : await _replicator.InspectReplicaAsync(token).ConfigureAwait(false);
        // The audit records Succeeded only when nothing failed, and otherwise Partial with the
        // partial-switch code.
        await _database.AppendAuditAsync(
            Audit(actor, "redundancy.switch", "default", request.RequestId,
                failed.Count == 0 ? "Succeeded" : "Partial", failed.Count == 0 ? null : "redundancy.switch.partial"),
            token).ConfigureAwait(false);
        // Failed ids are de-duplicated ordinally before they are returned.
        return Success(request.RequestId, "redundancy.switched", JsonSerializer.SerializeToElement(
            new SwitchPlayoutToStandbyResponse([.. started], [.. stoppedOnPeer], peerAnswered, stopwatch.Elapsed.TotalSeconds,
                [.. failed.Distinct(StringComparer.Ordinal)], replica is null ? "redundancy.replica.missing" : null),
            PlayoutContractsJsonContext.Default.SwitchPlayoutToStandbyResponse));
    }

    /// <summary>
    /// The null-forgiving operators change no value, so a null time or field reaches the DTO as
    /// null.
    /// </summary>
    private static PlayoutAlertDto ToDto(PlayoutAlertRecord alert) => new(
        alert.Id, alert.ChannelId, alert.Severity, alert.State, alert.Code, alert.MessageKey, alert.Detail,
        Instant(alert.FirstOccurredAt)!, Instant(alert.LastOccurredAt)!, alert.OccurrenceCount, alert.AcknowledgedBy!,
        Instant(alert.AcknowledgedAt)!, alert.AcknowledgementComment!, Instant(alert.ResolvedAt)!, alert.CorrelationId);

    private static PlayoutAsRunEntryDto ToDto(PlayoutAsRunEntry entry) => new(
        entry.Id, entry.ChannelId, entry.BroadcastDate, entry.ExecutionPlanId!, entry.ActionId, entry.EventId,
        entry.PlannedStartFrame, entry.PlannedEndFrame, Instant(entry.ActualStartAt)!, Instant(entry.ActualEndAt)!,
        entry.ActualStartFrame, entry.ActualEndFrame, entry.Result, entry.ErrorCode!, entry.CorrelationId!, entry.OperatorNote);

    private static PlayoutOutputOutageDto ToDto(PlayoutOutputOutage outage) => new(
        outage.Id, outage.ChannelId, outage.VariantId!, outage.EndpointId, Instant(outage.StartedAt)!, Instant(outage.EndedAt)!,
        outage.FailurePolicy, outage.Confidence, outage.ErrorCode, outage.CorrelationId!);

    /// <summary>An absent date is an open bound; a present one must be yyyy-MM-dd.</summary>
    private static bool TryParseBoundary(string? text, out DateOnly? value)
    {
        // Null or empty text is an open bound and succeeds with a null value; text not in
        // yyyy-MM-dd fails and leaves the value null.
        value = null;
        if (string.IsNullOrEmpty(text)) return true;
        if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return false;
        value = date;
        return true;
    }

    /// <summary>A yyyy-MM-dd broadcast date inside the inclusive bounds; either bound may be open.</summary>
    internal static bool WithinRange(string broadcastDate, DateOnly? from, DateOnly? to)
        => DateOnly.TryParseExact(broadcastDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            && (from is null || date >= from) && (to is null || date <= to);

    /// <summary>
    /// These are the kinds a remote session may send without passing the remote command refusal in
    /// HandleRequestAsync.
    /// </summary>
    internal static bool IsPeerStep(IpcRequestKind kind) => kind is IpcRequestKind.GetChannelPairContext
        or IpcRequestKind.PeerPrepareChannelBinding or IpcRequestKind.PeerCommitChannelBinding or IpcRequestKind.PeerAbortChannelBinding
        or IpcRequestKind.GetChannelBindingStatus or IpcRequestKind.GetChannelOwnershipContext or IpcRequestKind.GetPlayoutChannelOwnershipContext
        or IpcRequestKind.GetChannelTransferStatus or IpcRequestKind.GetChannelTransferRunStatus or IpcRequestKind.GetChannelTransferSourceRunStatus
        or IpcRequestKind.GetChannelTransferCommandStatus or IpcRequestKind.RequestChannelOwnershipTransfer
        or IpcRequestKind.ExecuteChannelTransferTargetStep or IpcRequestKind.GetChannelTransferTargetAdmission;

    private static bool IsScheduleCommand(IpcRequestKind kind) => kind is IpcRequestKind.CreateSchedule
        or IpcRequestKind.SaveScheduleDraft or IpcRequestKind.PublishSchedule or IpcRequestKind.CreateNextScheduleDraft
        or IpcRequestKind.SaveScheduleRule or IpcRequestKind.DeleteScheduleRule or IpcRequestKind.GenerateSchedule
        or IpcRequestKind.CopyScheduleDay or IpcRequestKind.SaveScheduleTemplate or IpcRequestKind.ApplyScheduleTemplate
        or IpcRequestKind.DeleteScheduleTemplate or IpcRequestKind.DeleteScheduleDay or IpcRequestKind.UnlockProtectedScheduleEdit;

    /// <summary>A peer's binding status must describe the very binding that was asked for.</summary>
    internal static void ValidateBindingStatus(PlayoutChannelBindingRequest request, PlayoutChannelBindingStatus status)
    {
        // A status for another operation, channel or host pair, or with a state name that is not
        // an InitialBindingState, is treated as an unknown agreement.
        if (status.OperationId != request.OperationId || status.ChannelId != request.ChannelId
            || status.InitialOwnerHostId != request.InitialOwnerHostId || status.OtherHostId != request.OtherHostId
            || !Enum.TryParse<InitialBindingState>(status.State, out _))
            throw BindingError("channel.ownership.binding_agreement_unknown");
    }

    /// <summary>
    /// The record with-expression creates a new instance with the same property values.
    /// </summary>
    private static PlayoutEntitlementGrant? CloneEntitlement(PlayoutEntitlementGrant? grant) => grant is null ? null : grant with { };

    /// <summary>The roots host-mediated file operations may use: the data folder and, outside service mode, the user's profile.</summary>
    private Task<HostPathPolicy> ResolvePathPolicyAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new HostPathPolicy(HostPathPolicy.ImplicitRoots(
            _dataDirectory, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ServiceMode)));

    /// <summary>
    /// Renders the channel's own slate (a clip in its picture format and a still of it), brings
    /// both into the library and makes the clip the channel's slate, and its fallback when it has
    /// none.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGenerateChannelSlateAsync(IpcRequestEnvelope request, string actor, CancellationToken token)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
            return unavailable;
        // Both the ffmpeg path and the slate directory must be set, or the request is refused as
        // not ready.
        if (_slateFfmpegPath is not { } ffmpeg || _slateDirectory is not { } directory)
            return Failure(request.RequestId, "media.slate.runtime_not_ready", "The media runtime is still starting.");
        try
        {
            var payload = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.GeneratePlayoutChannelSlateRequest)
                ?? throw new JsonException("Slate payload is required.");
            if (await _database.GetAsync(payload.ChannelId, token) is not { } channel)
                return Failure(request.RequestId, "channel.not_found", "The channel no longer exists.");
            var format = channel.Configuration.Format;
            // The frame rate is rounded to a whole number of frames per second, with a minimum of
            // 1: 30000/1001 gives 30, 24000/1001 gives 24, and a zero numerator gives 1.
            var framesPerSecond = Math.Max(1, (int)Math.Round(format.FrameRate.Numerator / (double)format.FrameRate.Denominator));
            var (still, clip) = await new FfmpegDemoContentGenerator(ffmpeg).GenerateSlateAsync(
                channel.Configuration.Name, directory, format.Width, format.Height, framesPerSecond, token);
            // The files are queued as still then clip, and the code below reads jobs[0] as the
            // still and jobs[1] as the clip.
            var jobs = await _mediaService.EnqueueAsync([still, clip], actor, request.RequestId, token);
            if (jobs.Count != 2)
                return Failure(request.RequestId, "media.failed", "The slate files could not be queued.");
            var revisions = await WaitForIngestAsync([jobs[0].Id, jobs[1].Id], token);
            // Unless both files produce revisions, the channel configuration is left unchanged.
            if (revisions.Count < 2)
                return Failure(request.RequestId, "media.failed", "The slate did not reach the library in time.");
            var current = channel.Configuration;
            // The clip becomes the slate. It becomes the fallback only when the channel has none,
            // so an existing fallback is kept.
            var clipRevision = revisions[jobs[1].Id];
            // The revision read with the channel is passed as expected to both Reconfigure and
            // SaveAsync.
            var expected = channel.Revision;
            channel.Reconfigure(new PlayoutChannelConfiguration(
                current.Name, current.TimeZoneId, current.BroadcastDayStart, current.Format,
                clipRevision,
                current.HasFallback ? current.FallbackAssetRevisionId : clipRevision,
                current.FillerPolicyId, current.PreparationWindow, current.RecoveryPolicy, current.AutoStartPolicy,
                current.AudioNormalisation, current.MovingPreview, current.RequireAgeRating, current.ControlRecording), expected);
            await _database.SaveAsync(channel, expected, token,
                Audit(actor, "channel.slate.generate", channel.Id, request.RequestId));
            return Success(request.RequestId, "channel.slate.generated", JsonSerializer.SerializeToElement(
                new GeneratePlayoutChannelSlateResponse(revisions[jobs[0].Id], clipRevision, ToSummary(channel)),
                PlayoutContractsJsonContext.Default.GeneratePlayoutChannelSlateResponse));
        }
        catch (Exception failure) when (failure is JsonException or IOException or InvalidOperationException or ArgumentException)
        {
            // Payload, file, state and argument errors become a media failure; others propagate.
            return MediaFailure(request.RequestId, failure);
        }
    }

    /// <summary>The code a failed transfer attempt is journaled with: a refusal keeps its own code.</summary>
    private static string TransferFailureCode(Exception exception) => exception switch
    {
        PlayoutHostCommandException refused => refused.Code,
        ChannelOwnershipBlockedException blocked => blocked.Code,
        _ => ChannelRuntimeSupervisor.FailureCode(exception),
    };
}
