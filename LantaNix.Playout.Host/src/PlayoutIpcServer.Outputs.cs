/*
 * Handles the output-related IPC requests of the playout host, and the channel workspace snapshot.
 * Each handler follows the same path: check readiness gates, deserialize a typed payload with the
 * source-generated contract JSON context, call the output service or database, and wrap a contract
 * DTO in a Success or Failure envelope carrying the request id. Shared state read here includes
 * the cached capability snapshot in _outputCapabilities, the DatabaseReady flag from the snapshot
 * store, and the ownership journal. Handlers that change data first call
 * RejectConfigurationIfUnavailable, then apply free-edition limits, build the domain object, run
 * EnsureOutputCapability and save with an expected revision. Exceptions accepted by
 * IsOutputRequestError become OutputFailure responses; all others propagate to the caller.
 */
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using LantaNix.Playout.Application.Outputs;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using SD = System.Drawing;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Returns the detected encoders, protocols and audio codecs, flattened for the contract. Enum
    /// values are sent with ToString, so the enum member names are the values clients receive.
    /// </summary>
    private IpcResponseEnvelope HandleGetOutputCapabilities(IpcRequestEnvelope request)
    {
        // The field is read once into a local, so the null check and every projection below use
        // the same snapshot even if another thread replaces the field in between.
        OutputCapabilitySnapshot? capabilities = _outputCapabilities;
        if (capabilities is null)
        {
            // A null snapshot is reported as not ready instead of as an empty capability list, so
            // clients cannot mistake it for a host with no encoders.
            return Failure(
                request.RequestId,
                "output.capabilities.not_ready",
                "Output capability detection is still running.");
        }

        // Each encoder entry keeps its device id and name alongside its availability and status
        // code, so one encoder type can appear once per device.
        var encoders = capabilities.Encoders
            .Select(item => new PlayoutOutputEncoderCapabilityDto(
                item.Encoder.ToString(),
                item.VideoCodec.ToString(),
                item.DeviceId,
                item.DeviceName,
                item.Available,
                item.StatusCode))
            .ToArray();
        var protocols = capabilities.Protocols
            .Select(item => new PlayoutOutputProtocolCapabilityDto(
                item.Protocol.ToString(),
                item.Available,
                item.StatusCode))
            .ToArray();
        // Audio codecs go out as bare names, with no availability flag or status code, unlike
        // encoders and protocols.
        var audio = capabilities.AudioCodecs.Select(item => item.ToString()).ToArray();
        var payload = new PlayoutOutputCapabilitiesSnapshot(
            encoders,
            protocols,
            audio,
            capabilities.CheckedAt);
        return Success(
            request.RequestId,
            "output.capabilities.snapshot",
            JsonSerializer.SerializeToElement(
                payload,
                PlayoutContractsJsonContext.Default.PlayoutOutputCapabilitiesSnapshot));
    }

    /// <summary>
    /// Checks a first-air SRT request by passing it to PlayoutFirstAirSrtPreflight.ValidateAsync
    /// along with the configured slate ffmpeg path. Only JsonException is caught here; any other
    /// exception from the validation propagates to the caller.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetFirstAirSrtPreflightAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        try
        {
            // A JSON literal null deserializes to null, which is turned into a JsonException so it
            // takes the same invalid-request path as malformed JSON.
            GetPlayoutFirstAirSrtPreflightRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default
                        .GetPlayoutFirstAirSrtPreflightRequest) ??
                throw new JsonException("First-air SRT preflight payload is required.");
            PlayoutFirstAirSrtPreflightSnapshot snapshot =
                await PlayoutFirstAirSrtPreflight.ValidateAsync(
                        payload,
                        _slateFfmpegPath,
                        cancellationToken)
                    .ConfigureAwait(false);
            return Success(
                request.RequestId,
                "first_air.srt_preflight",
                JsonSerializer.SerializeToElement(
                    snapshot,
                    PlayoutContractsJsonContext.Default
                        .PlayoutFirstAirSrtPreflightSnapshot));
        }
        catch (JsonException)
        {
            // The fixed message does not include the parser's exception text.
            return Failure(
                request.RequestId,
                "first_air.srt_preflight_invalid_request",
                "The SRT check request is invalid.");
        }
    }

    /// <summary>
    /// Builds an output preflight report for one channel. The stored variants and endpoints, the
    /// secret availability and the capability snapshot go through the validator, and HLS
    /// destination conflicts are found separately; the two issue lists are merged into one answer.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetOutputPreflightAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        // Both readiness gates run before the payload is parsed, so during startup even a
        // malformed request gets a not_ready answer rather than an invalid-request one.
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(
                request.RequestId,
                "workspace.database.not_ready",
                "Output data is still loading.");
        }

        OutputCapabilitySnapshot? capabilities = _outputCapabilities;
        if (capabilities is null)
        {
            return Failure(
                request.RequestId,
                "output.capabilities.not_ready",
                "Output capability detection is still running.");
        }

        try
        {
            GetPlayoutOutputPreflightRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.GetPlayoutOutputPreflightRequest) ??
                throw new JsonException("Output preflight payload is required.");
            // The workspace comes from the output service, so variants and endpoints are checked
            // as stored, not as sent by the client.
            OutputProfileWorkspace workspace =
                await _outputService.GetWorkspaceAsync(payload.ChannelId, cancellationToken).ConfigureAwait(false);
            // Endpoints are keyed by variant id with ordinal comparison; ToDictionary throws if
            // two variants share an id. The same endpoint lists feed the secret lookup below,
            // whose invalid references are handed to the validator.
            Dictionary<string, IReadOnlyList<OutputEndpoint>> endpoints =
                workspace.Variants.ToDictionary(
                    item => item.Variant.Id,
                    item => item.Endpoints,
                    StringComparer.Ordinal);
            (Dictionary<string, string> secretMap, HashSet<string> invalidReferences) =
                await OutputSecretAvailability.ResolveAsync(
                        endpoints.Values.SelectMany(item => item),
                        _database,
                        cancellationToken)
                    .ConfigureAwait(false);
            // Inspect only the exact path stored in an enabled endpoint. This avoids raising
            // recorder permissions to reveal unrelated filesystem objects.
            OutputPreflightResult result = OutputPreflightValidator.Validate(
                workspace.Variants.Select(item => item.Variant).ToArray(),
                endpoints,
                capabilities,
                DateTimeOffset.UtcNow,
                invalidReferences,
                RecordingTargetInspector.Inspect);
            // Destination conflicts are found apart from the validator and need database access;
            // the same _database object is passed for both of the finder's data-source parameters.
            IReadOnlyList<OutputPreflightIssue> destinationIssues =
                await HlsDestinationConflicts.FindAsync(
                        workspace.ChannelId,
                        workspace.Variants.Select(item => item.Variant).ToArray(),
                        endpoints,
                        _database,
                        _database,
                        cancellationToken)
                    .ConfigureAwait(false);
            // The channel may start only if the validator allows it and no destination conflict
            // was found. For example, CanStart true with one conflict issue still gives false.
            // Validator issues come first in the list, then conflicts, and each severity is sent
            // as its enum name. CheckedAt is the UtcNow that was passed to the validator.
            var snapshot = new PlayoutOutputPreflightSnapshot(
                workspace.ChannelId,
                result.CanStart && destinationIssues.Count == 0,
                result.Issues.Concat(destinationIssues)
                    .Select(item => new PlayoutOutputPreflightIssueDto(
                        item.Severity.ToString(),
                        item.Code,
                        item.VariantId,
                        item.EndpointId,
                        item.Detail))
                    .ToArray(),
                result.CheckedAt);
            return Success(
                request.RequestId,
                "output.preflight.snapshot",
                JsonSerializer.SerializeToElement(
                    snapshot,
                    PlayoutContractsJsonContext.Default.PlayoutOutputPreflightSnapshot));
        }
        catch (Exception exception) when (IsOutputRequestError(exception))
        {
            return OutputFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Creates an output variant with a new id at revision 0 and returns it with an empty endpoint
    /// list.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleCreateOutputVariantAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        // A non-null envelope means configuration changes are refused right now. It is returned
        // before the payload is read, and the same check opens every create, update and delete
        // handler below.
        IpcResponseEnvelope? unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }

        try
        {
            CreatePlayoutOutputVariantRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.CreatePlayoutOutputVariantRequest) ??
                throw new JsonException("Create output variant payload is required.");
            // In the free edition the channel's current variant count is loaded and
            // FreeEditionPolicy decides whether one more is refused; paid editions skip the
            // lookup.
            if (IsFreeEdition)
            {
                OutputProfileWorkspace channelWorkspace =
                    await _outputService.GetWorkspaceAsync(payload.ChannelId, cancellationToken).ConfigureAwait(false);
                if (FreeEditionPolicy.RefusesAnotherVariant(channelWorkspace.Variants.Count))
                {
                    return Failure(
                        request.RequestId,
                        "entitlement.free.outputs",
                        "The free edition has one output per channel.");
                }
            }

            // New ids are "output-variant-" followed by the GUID in N format, which is 32 hex
            // digits without hyphens. The revision starts at 0.
            OutputVariant variant = CreateOutputVariant(
                payload,
                $"output-variant-{Guid.NewGuid():N}",
                0);
            // The capability check runs before the service call, so if it throws, nothing is
            // stored.
            EnsureOutputCapability(variant);
            // A variant that was just created has no endpoints, so the DTO is built with an empty
            // array instead of a database read.
            var response = new CreatePlayoutOutputVariantResponse(ToOutputVariantDto(
                await _outputService.CreateVariantAsync(variant, actor, request.RequestId, cancellationToken)
                    .ConfigureAwait(false),
                Array.Empty<OutputEndpoint>()));
            return Success(
                request.RequestId,
                "output.variant.created",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.CreatePlayoutOutputVariantResponse));
        }
        catch (Exception exception) when (IsOutputRequestError(exception))
        {
            return OutputFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Updates a variant under optimistic concurrency: the client sends the revision it last saw,
    /// and the service saves against that revision.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleUpdateOutputVariantAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        IpcResponseEnvelope? unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }

        try
        {
            UpdatePlayoutOutputVariantRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.UpdatePlayoutOutputVariantRequest) ??
                throw new JsonException("Update output variant payload is required.");
            // The rebuilt variant carries ExpectedRevision + 1; for example, an expected revision
            // of 4 builds revision 5. Checked arithmetic throws OverflowException at long.MaxValue
            // instead of wrapping to a negative revision.
            OutputVariant variant = CreateOutputVariant(
                payload,
                payload.Id,
                checked(payload.ExpectedRevision + 1L));
            EnsureOutputCapability(variant);
            // The response is built from the variant the service returns, not the one built from
            // the payload.
            OutputVariant saved = await _outputService.SaveVariantAsync(
                variant,
                payload.ExpectedRevision,
                actor,
                request.RequestId,
                cancellationToken).ConfigureAwait(false);
            // Endpoints are read after the save, so the response shows the variant together with
            // its current endpoint list.
            IReadOnlyList<OutputEndpoint> endpoints =
                await _database.ListOutputEndpointsAsync(saved.Id, cancellationToken).ConfigureAwait(false);
            var response = new UpdatePlayoutOutputVariantResponse(ToOutputVariantDto(saved, endpoints));
            return Success(
                request.RequestId,
                "output.variant.updated",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.UpdatePlayoutOutputVariantResponse));
        }
        catch (Exception exception) when (IsOutputRequestError(exception))
        {
            return OutputFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Deletes a variant by id and expected revision. The response only echoes the id back.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleDeleteOutputVariantAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        IpcResponseEnvelope? unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }

        try
        {
            DeletePlayoutOutputVariantRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.DeletePlayoutOutputVariantRequest) ??
                throw new JsonException("Delete output variant payload is required.");
            await _outputService.DeleteVariantAsync(
                    payload.Id,
                    payload.ExpectedRevision,
                    actor,
                    request.RequestId,
                    cancellationToken)
                .ConfigureAwait(false);
            var response = new DeletePlayoutOutputVariantResponse(payload.Id);
            return Success(
                request.RequestId,
                "output.variant.deleted",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.DeletePlayoutOutputVariantResponse));
        }
        catch (Exception exception) when (IsOutputRequestError(exception))
        {
            return OutputFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Creates an output endpoint, applying the free-edition limits on SCTE-35 and on the endpoint
    /// count per channel before the capability check and the save.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleCreateOutputEndpointAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        IpcResponseEnvelope? unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }

        try
        {
            CreatePlayoutOutputEndpointRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.CreatePlayoutOutputEndpointRequest) ??
                throw new JsonException("Create output endpoint payload is required.");
            if (IsFreeEdition)
            {
                // SCTE-35 is refused in the free edition before any database lookup is made.
                if (payload.Scte35Enabled)
                {
                    return Failure(
                        request.RequestId,
                        "entitlement.free.ad_markers",
                        "SCTE-35 marks need a paid licence.");
                }

                // If the variant is not found, the count check is skipped and the request goes on
                // to creation. Otherwise the count covers all variants of that variant's channel;
                // for example, two variants with one endpoint each give 2.
                OutputVariant? targetVariant =
                    await _database.GetOutputVariantAsync(payload.VariantId, cancellationToken).ConfigureAwait(false);
                if (targetVariant is not null)
                {
                    OutputProfileWorkspace channelWorkspace =
                        await _outputService.GetWorkspaceAsync(targetVariant.ChannelId, cancellationToken)
                            .ConfigureAwait(false);
                    int endpointCount = channelWorkspace.Variants.Sum(variant => variant.Endpoints.Count);
                    if (FreeEditionPolicy.RefusesAnotherEndpoint(endpointCount))
                    {
                        return Failure(
                            request.RequestId,
                            "entitlement.free.outputs",
                            "The free edition has one output per channel.");
                    }
                }
            }

            // New ids are "output-endpoint-" followed by a 32-hex-digit GUID, at revision 0,
            // matching the variant id scheme.
            OutputEndpoint endpoint = CreateOutputEndpoint(
                payload,
                $"output-endpoint-{Guid.NewGuid():N}",
                0);
            EnsureOutputCapability(endpoint);
            var response = new CreatePlayoutOutputEndpointResponse(ToOutputEndpointDto(
                await _outputService.CreateEndpointAsync(endpoint, actor, request.RequestId, cancellationToken)
                    .ConfigureAwait(false)));
            return Success(
                request.RequestId,
                "output.endpoint.created",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.CreatePlayoutOutputEndpointResponse));
        }
        catch (Exception exception) when (IsOutputRequestError(exception))
        {
            return OutputFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Updates an endpoint under optimistic concurrency. It merges the stored passphrase reference
    /// into the payload and limits SCTE-35 in the free edition.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleUpdateOutputEndpointAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        IpcResponseEnvelope? unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }

        try
        {
            UpdatePlayoutOutputEndpointRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.UpdatePlayoutOutputEndpointRequest) ??
                throw new JsonException("Update output endpoint payload is required.");
            // The stored endpoint is loaded first, both for the SCTE-35 rule and for the
            // passphrase fallback. A missing id throws KeyNotFoundException, which goes through
            // the same exception filter as other errors.
            OutputEndpoint existing = await _database.GetOutputEndpointAsync(payload.Id, cancellationToken)
                .ConfigureAwait(false) ?? throw new KeyNotFoundException(
                    $"Output endpoint '{payload.Id}' was not found.");
            // The free edition only refuses turning SCTE-35 on. An endpoint that already has it
            // can keep it while other fields are updated, and turning it off is allowed.
            if (IsFreeEdition && payload.Scte35Enabled && !existing.Scte35Enabled)
            {
                return Failure(
                    request.RequestId,
                    "entitlement.free.ad_markers",
                    "SCTE-35 marks need a paid licence.");
            }

            // A null passphrase reference in the payload keeps the stored one, so a client can
            // omit it to leave the secret linked. The with expression copies the payload record
            // with only that property replaced, and the revision is ExpectedRevision + 1 with
            // overflow checking.
            OutputEndpoint endpoint = CreateOutputEndpoint(
                payload with
                {
                    PassphraseSecretReference =
                        payload.PassphraseSecretReference ?? existing.PassphraseSecretReference,
                },
                payload.Id,
                checked(payload.ExpectedRevision + 1L));
            EnsureOutputCapability(endpoint);
            // The expected revision goes to the service with the new endpoint, and the response is
            // built from the endpoint the service returns.
            OutputEndpoint saved = await _outputService.SaveEndpointAsync(
                endpoint,
                payload.ExpectedRevision,
                actor,
                request.RequestId,
                cancellationToken).ConfigureAwait(false);
            var response = new UpdatePlayoutOutputEndpointResponse(ToOutputEndpointDto(saved));
            return Success(
                request.RequestId,
                "output.endpoint.updated",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.UpdatePlayoutOutputEndpointResponse));
        }
        catch (Exception exception) when (IsOutputRequestError(exception))
        {
            return OutputFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Deletes an endpoint by id and expected revision, then deletes its stored secret.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleDeleteOutputEndpointAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        IpcResponseEnvelope? unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }

        try
        {
            DeletePlayoutOutputEndpointRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.DeletePlayoutOutputEndpointRequest) ??
                throw new JsonException("Delete output endpoint payload is required.");
            await _outputService.DeleteEndpointAsync(
                    payload.Id,
                    payload.ExpectedRevision,
                    actor,
                    request.RequestId,
                    cancellationToken)
                .ConfigureAwait(false);
            // The secret is deleted only after the endpoint delete succeeds. If that delete
            // throws, for example on a revision conflict, execution never reaches this line and
            // the secret stays in place.
            await _database.DeleteAsync(SecretReference("output-endpoint", payload.Id), cancellationToken)
                .ConfigureAwait(false);
            var response = new DeletePlayoutOutputEndpointResponse(payload.Id);
            return Success(
                request.RequestId,
                "output.endpoint.deleted",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.DeletePlayoutOutputEndpointResponse));
        }
        catch (Exception exception) when (IsOutputRequestError(exception))
        {
            return OutputFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Returns every channel group and channel, the channel limit, and the ids of channels recorded
    /// as bound in the ownership journal.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetWorkspaceAsync(IpcRequestEnvelope request, CancellationToken cancellationToken)
    {
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(
                request.RequestId,
                "workspace.database.not_ready",
                "Channel data is still loading.");
        }

        // Group summaries include each group's revision, so clients can send it back as the
        // expected revision when they edit a group.
        IReadOnlyList<LantaNix.Playout.Domain.Channels.ChannelGroup> groups =
            await _database.ListGroupsAsync(cancellationToken).ConfigureAwait(false);
        var groupSummaries = groups.Select(group => new PlayoutChannelGroupSummary(
            group.Id, group.Name, group.ColorHex, group.SortOrder, group.Revision)).ToArray();
        // Channels are listed in full with no paging, then mapped through ToSummary.
        PlayoutChannelSummary[] channels = (await _database.ListAsync(cancellationToken).ConfigureAwait(false))
            .Select(ToSummary)
            .ToArray();
        // Declared before the try so the value assigned inside it can be used when building the
        // snapshot after the try.
        string[] boundChannelIds;
        try
        {
            // Volatile.Read gets the most recently published journal reference. A null journal is
            // turned into InvalidDataException so it takes the same failure path as a read error.
            DurableOutputReleaseJournal? journal =
                Volatile.Read(ref _ownershipJournal) ??
                throw new InvalidDataException("The ownership journal is not ready.");
            boundChannelIds = journal.ReadBoundChannelIds();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception type name is logged, not its message. The filter lets
            // OperationCanceledException propagate instead of reporting it as an ownership
            // failure.
            _logger.Warning(
                "Ownership history could not be read ({FailureType})",
                exception.GetType().Name);
            // The user-facing text comes from the code catalog under the same key as the failure
            // code.
            return Failure(
                request.RequestId,
                "host.ownership.unavailable",
                PlayoutCodeText.Catalog["host.ownership.unavailable"].Text);
        }
        // This writer has exclusive edit rights for a safe foreign owner, so its
        // complete startup inventory is authoritative rather than a page preview.
        var snapshot = new PlayoutWorkspaceSnapshot(
            groupSummaries,
            channels,
            MaximumChannels,
            MaximumChannels is > 0,
            MaximumChannels is > 0 ? null : "entitlement.playout.required",
            DateTimeOffset.UtcNow,
            boundChannelIds);
        // In the snapshot built above, the enabled flag is true only when MaximumChannels is above
        // zero, and otherwise it carries the code entitlement.playout.required. For example, a
        // MaximumChannels of 0 gives false with that code, and 5 gives true with no code.
        return Success(
            request.RequestId,
            "workspace.snapshot",
            JsonSerializer.SerializeToElement(
                snapshot,
                PlayoutContractsJsonContext.Default.PlayoutWorkspaceSnapshot));
    }
}
