/*
 * Handles IPC requests for editing, probing and deleting live inputs, previewing channel branding,
 * storing graphics presets, listing system fonts, and setting or clearing SRT passphrases on live
 * inputs and output destinations. Most handlers follow the same path. They pass a gate
 * (RejectConfigurationIfUnavailable, or the snapshot's DatabaseReady flag for reads), deserialize
 * the payload with the source-generated contract context, and call the database, a service or the
 * attached channel runtime. The result goes back in a Success envelope with an event code, or
 * known exception types are mapped to Failure codes. Writes carry an expected revision, and the
 * stored record gets that value plus one. Passphrases only change through the dedicated secret
 * handlers, never through an ordinary edit.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Application.Inputs;
using LantaNix.Playout.Application.Outputs;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Applies an ordinary live-input edit while keeping, dropping or deleting the stored secrets
    /// depending on the protocol. It reads the payload, fetches the current record, builds the
    /// edited record with the next revision and saves it against the expected revision. Only after
    /// the save succeeds is an orphaned passphrase deleted. Any error accepted by
    /// IsLiveInputRequestError becomes a failure response.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleUpdateLiveInputAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        // RejectConfigurationIfUnavailable returns a ready-made failure envelope when
        // configuration cannot be changed. The property pattern binds only a non-null result, so a
        // null lets the handler continue.
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
        {
            return unavailable;
        }

        try
        {
            // A JSON null payload deserializes to null, which is turned into a JsonException so it
            // follows the same error mapping as malformed JSON.
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.UpdatePlayoutLiveInputRequest)
                ?? throw new JsonException("Update live input payload is required.");
            // The stored record supplies the secret references and authentication settings that
            // are carried over or dropped below.
            var current = await _database.GetLiveInputAsync(payload.Id, cancellationToken)
                ?? throw new KeyNotFoundException($"Live input '{payload.Id}' no longer exists.");

            // Ordinary edits must not silently consume or alter a stored
            // secret. The password save and delete operations manage it.
            var staysEncryptable = string.Equals(
                payload.Protocol,
                nameof(LiveInputProtocol.Srt),
                StringComparison.OrdinalIgnoreCase);
            // Authentication survives only when the payload's protocol name matches the current
            // protocol's enum name, ignoring case. For example, current Srt with payload "srt"
            // keeps both the mode and the reference, while any other name resets the mode to None
            // and drops the reference.
            var staysAuthenticatable = string.Equals(
                payload.Protocol,
                current.Protocol.ToString(),
                StringComparison.OrdinalIgnoreCase);
            // The passphrase reference is kept only when the new protocol is SRT. The new revision
            // is the expected one plus one, computed with checked arithmetic, so an expectation of
            // long.MaxValue throws OverflowException instead of wrapping to a negative revision.
            var edited = CreateLiveInput(
                payload,
                payload.Id,
                staysEncryptable ? current.PassphraseSecretReference : null,
                checked(payload.ExpectedRevision + 1L),
                staysAuthenticatable ? current.AuthenticationMode : LiveInputAuthenticationMode.None,
                staysAuthenticatable ? current.AuthenticationSecretReference : null);
            // The expected revision is passed separately from the edited record, which already
            // carries the successor revision.
            var updated = await _liveInputService.SaveAsync(
                edited,
                payload.ExpectedRevision,
                actor,
                request.RequestId,
                cancellationToken);
            // Deletion runs only after SaveAsync returned, so a rejected or failed save leaves the
            // stored secret in place. Example: an SRT input edited to another protocol is saved
            // with a null reference, then its old reference is removed here.
            if (!staysEncryptable
                && !string.IsNullOrEmpty(current.PassphraseSecretReference))
            {
                await _database.DeleteAsync(current.PassphraseSecretReference, cancellationToken);
            }
            // The response is built from the record returned by the save, not the locally built
            // one.
            var response = new UpdatePlayoutLiveInputResponse(await ToLiveInputDtoAsync(updated, cancellationToken));
            return Success(
                request.RequestId,
                "live_input.updated",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.UpdatePlayoutLiveInputResponse));
        }
        catch (Exception exception) when (IsLiveInputRequestError(exception))
        {
            return LiveInputFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Joins kind, id and a fixed suffix with colons to form a passphrase storage key. For kind
    /// "live-input" and id "cam1" the result is "live-input:cam1:passphrase". The delete handler
    /// uses it to find the secret to remove.
    /// </summary>
    private static string SecretReference(string kind, string id)
    {
        return kind + ":" + id + ":passphrase";
    }

    /// <summary>
    /// Asks the attached channel runtime to probe one live input by id and returns the runtime's
    /// response unchanged inside a success envelope.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleProbeLiveInputAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
        {
            return unavailable;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.ProbePlayoutLiveInputRequest)
                ?? throw new JsonException("Probe live input payload is required.");
            // The runtime supervisor may not be attached yet. A missing one is raised as
            // ChannelRuntimeUnavailableException so that it ends up reported as
            // channel.runtime.not_ready.
            var runtime = _runtimeSupervisor
                ?? throw new ChannelRuntimeUnavailableException("The channel runtime is not attached yet.");
            var response = await runtime.ProbeLiveInputAsync(payload.Id, cancellationToken);
            return Success(
                request.RequestId,
                "live_input.probed",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.ProbePlayoutLiveInputResponse));
        }
        catch (Exception exception) when (IsLiveInputRequestError(exception))
        {
            return LiveInputFailure(request.RequestId, exception);
        }
        catch (ChannelRuntimeUnavailableException exception)
        {
            // Reached only when IsLiveInputRequestError does not accept the exception, because
            // that filtered catch is tested first.
            return Failure(request.RequestId, "channel.runtime.not_ready", exception.Message);
        }
    }

    /// <summary>
    /// Renders a branding preview for one channel through the runtime. A malformed payload or blank
    /// channel id gives branding.request.invalid, a missing runtime gives
    /// channel.runtime.not_ready, an unknown channel gives channel.not_found, and invalid-operation
    /// or argument errors give branding.render_failed.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleRenderBrandingPreviewAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
        {
            return unavailable;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.RenderBrandingPreviewRequest)
                ?? throw new JsonException("Branding preview payload is required.");
            // A blank or whitespace channel id is answered directly, without touching the runtime.
            if (string.IsNullOrWhiteSpace(payload.ChannelId))
            {
                return Failure(request.RequestId, "branding.request.invalid", "A channel id is required.");
            }

            var runtime = _runtimeSupervisor
                ?? throw new ChannelRuntimeUnavailableException("The channel runtime is not attached yet.");
            // Missing layers are passed as an empty collection, so a request without layers still
            // reaches the renderer instead of failing on null.
            var response = await runtime.RenderBrandingPreviewAsync(
                payload.ChannelId,
                payload.Layers ?? [],
                cancellationToken);
            return Success(
                request.RequestId,
                "branding.preview.rendered",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.RenderBrandingPreviewResponse));
        }
        catch (JsonException exception)
        {
            return Failure(request.RequestId, "branding.request.invalid", exception.Message);
        }
        catch (ChannelRuntimeUnavailableException exception)
        {
            return Failure(request.RequestId, "channel.runtime.not_ready", exception.Message);
        }
        catch (KeyNotFoundException exception)
        {
            return Failure(request.RequestId, "channel.not_found", exception.Message);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // ArgumentNullException and ArgumentOutOfRangeException derive from ArgumentException,
            // so they are reported as render failures too.
            return Failure(request.RequestId, "branding.render_failed", exception.Message);
        }
    }

    /// <summary>
    /// Returns every stored graphics preset. It gates on the snapshot's DatabaseReady flag instead
    /// of the configuration gate, and it has no try block, so an exception from the listing
    /// propagates to the caller. The save and delete handlers call it to reply with the refreshed
    /// list; it reads only the request id, never the payload.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleListGraphicsPresetsAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(
                request.RequestId,
                "workspace.database.not_ready",
                "Channel data is still loading.");
        }

        // Each stored row is converted by ToPresetDto, which tolerates unreadable layer JSON.
        var presets = await _database.ListGraphicsPresetsAsync(cancellationToken);
        var response = new ListGraphicsPresetsResponse(
            presets.Select(ToPresetDto).ToArray());
        return Success(
            request.RequestId,
            "graphics.presets.listed",
            JsonSerializer.SerializeToElement(
                response,
                PlayoutContractsJsonContext.Default.ListGraphicsPresetsResponse));
    }

    /// <summary>
    /// Validates and stores a named graphics preset, then answers with the full preset list. The
    /// layers are stored as contract JSON text, not as domain objects.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleSaveGraphicsPresetAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
        {
            return unavailable;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.SaveGraphicsPresetRequest)
                ?? throw new JsonException("Save preset payload is required.");
            // An empty layer array gets its own error code before any conversion is attempted.
            if (payload.Layers.Length == 0)
            {
                return Failure(
                    request.RequestId,
                    "graphics.preset.empty",
                    "A preset needs at least one layer.");
            }

            // Reject a malformed layer now rather than when it is applied.
            foreach (var layer in payload.Layers)
            {
                // The converted value is discarded. Only the ArgumentException, FormatException or
                // NotSupportedException it may throw matters, and the catch maps it to
                // graphics.preset.invalid before anything is written.
                ScheduleContractMapper.ToDomain(layer);
            }

            // Serialized with the same PlayoutSecondaryEventDtoArray type that ToPresetDto reads
            // back, so stored presets round-trip through one contract shape.
            await _database.SaveGraphicsPresetAsync(
                payload.Name,
                JsonSerializer.Serialize(
                    payload.Layers,
                    PlayoutContractsJsonContext.Default.PlayoutSecondaryEventDtoArray),
                cancellationToken);
            // Reuses the list handler so the reply carries the whole refreshed list under this
            // request's id.
            return await HandleListGraphicsPresetsAsync(request, cancellationToken);
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or FormatException or NotSupportedException)
        {
            return Failure(
                request.RequestId,
                "graphics.preset.invalid",
                exception.Message);
        }
    }

    /// <summary>
    /// Deletes a preset by name and replies with the remaining presets, the same shape the save
    /// handler returns.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleDeleteGraphicsPresetAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
        {
            return unavailable;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.DeleteGraphicsPresetRequest)
                ?? throw new JsonException("Delete preset payload is required.");
            // Only JsonException and ArgumentException are mapped to a failure here; any other
            // exception from the delete or the listing propagates.
            await _database.DeleteGraphicsPresetAsync(payload.Name, cancellationToken);
            return await HandleListGraphicsPresetsAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return Failure(
                request.RequestId,
                "graphics.preset.invalid",
                exception.Message);
        }
    }

    /// <summary>
    /// Lists system fonts through the runtime, optionally checking Cyrillic coverage for one family
    /// named in the request. It has no configuration or database gate and depends only on the
    /// runtime being attached.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleListSystemFontsAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        try
        {
            // Unlike the other handlers, a JSON null payload becomes a request with no family to
            // check instead of an error.
            var payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.ListSystemFontsRequest)
                ?? new ListSystemFontsRequest(null);
            var runtime = _runtimeSupervisor
                ?? throw new ChannelRuntimeUnavailableException("The channel runtime is not ready.");
            var response = await runtime.ListSystemFontsAsync(
                payload.CheckCyrillicForFamily,
                cancellationToken);
            return Success(
                request.RequestId,
                "fonts.listed",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.ListSystemFontsResponse));
        }
        catch (ChannelRuntimeUnavailableException exception)
        {
            return Failure(request.RequestId, "channel.runtime.not_ready", exception.Message);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return Failure(request.RequestId, "fonts.request.invalid", exception.Message);
        }
    }

    /// <summary>
    /// Converts a stored preset row into its contract form. A row whose layer JSON is malformed, or
    /// is the literal null, is shown with an empty layer list, so one damaged row does not make the
    /// whole listing fail.
    /// </summary>
    private static PlayoutGraphicsPresetDto ToPresetDto(StoredGraphicsPreset preset)
    {
        PlayoutSecondaryEventDto[] layers;
        try
        {
            layers = JsonSerializer.Deserialize(
                preset.LayersJson,
                PlayoutContractsJsonContext.Default.PlayoutSecondaryEventDtoArray)
                ?? [];
        }
        catch (JsonException)
        {
            layers = [];
        }

        // The "O" format with the invariant culture gives the round-trip ISO 8601 form, so the
        // timestamp text does not depend on the machine's locale.
        return new PlayoutGraphicsPresetDto(
            preset.Name,
            layers,
            preset.UpdatedAt.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Stores a new SRT passphrase for a live input through the protected-edit path. The checks run
    /// in a fixed order (record exists, protocol is SRT, protection is available, value is
    /// non-blank), so the reported error names the first problem found. Errors accepted by
    /// IsLiveInputFormError go through LiveInputPassphraseFailure.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleSetLiveInputSecretAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
        {
            return unavailable;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.SetPlayoutLiveInputSecretRequest)
                ?? throw new JsonException("Set live input secret payload is required.");
            var current = await _database.GetLiveInputAsync(payload.Id, cancellationToken)
                ?? throw new KeyNotFoundException($"Live input '{payload.Id}' no longer exists.");

            // A password only ever belongs to an SRT caller. Other protocols
            // need no bearer and must not have one attached by accident.
            if (current.Protocol != LiveInputProtocol.Srt)
            {
                return Failure(
                    request.RequestId,
                    "live_input.passphrase_not_supported",
                    "Only SRT inputs accept a passphrase.");
            }

            if (!_database.IsAvailable)
            {
                // Check the protection facility before inspecting the value
                // so the error names the real problem rather than claiming
                // the password is the thing that is missing.
                return Failure(
                    request.RequestId,
                    "secret.protection_unavailable",
                    "This machine cannot protect a stored secret, so encrypted sources are refused.");
            }

            // Throws ArgumentNullException for null and ArgumentException for an empty or
            // all-whitespace value, before anything is saved.
            ArgumentException.ThrowIfNullOrWhiteSpace(payload.Value);
            // Uses the same helper as the clear handler; the only difference is a non-null
            // passphrase.
            var updated = await SaveLiveInputPassphraseAsync(
                current,
                payload.Value,
                payload.ExpectedRevision,
                actor,
                request.RequestId,
                cancellationToken);
            return Success(
                request.RequestId,
                "live_input.secret.set",
                JsonSerializer.SerializeToElement(
                    new UpdatePlayoutLiveInputResponse(await ToLiveInputDtoAsync(updated, cancellationToken)),
                    PlayoutContractsJsonContext.Default.UpdatePlayoutLiveInputResponse));
        }
        catch (Exception exception) when (IsLiveInputFormError(exception))
        {
            return LiveInputPassphraseFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Removes a live input's SRT passphrase by calling the shared helper with a null passphrase.
    /// Unlike the set handler, it checks neither the protocol nor protection availability before
    /// calling the service.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleClearLiveInputSecretAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
        {
            return unavailable;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.ClearPlayoutLiveInputSecretRequest)
                ?? throw new JsonException("Clear live input secret payload is required.");
            var current = await _database.GetLiveInputAsync(payload.Id, cancellationToken)
                ?? throw new KeyNotFoundException($"Live input '{payload.Id}' no longer exists.");

            var updated = await SaveLiveInputPassphraseAsync(
                current,
                passphrase: null,
                payload.ExpectedRevision,
                actor,
                request.RequestId,
                cancellationToken);
            return Success(
                request.RequestId,
                "live_input.secret.cleared",
                JsonSerializer.SerializeToElement(
                    new UpdatePlayoutLiveInputResponse(await ToLiveInputDtoAsync(updated, cancellationToken)),
                    PlayoutContractsJsonContext.Default.UpdatePlayoutLiveInputResponse));
        }
        catch (Exception exception) when (IsLiveInputFormError(exception))
        {
            return LiveInputPassphraseFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// A LiveInputAuthenticationProtectionException becomes secret.protection_unavailable with a
    /// fixed message that does not repeat the exception text. Every other exception is handed to
    /// LiveInputFormFailure.
    /// </summary>
    private static IpcResponseEnvelope LiveInputPassphraseFailure(
        string requestId,
        Exception exception)
    {
        return exception is LiveInputAuthenticationProtectionException
            ? Failure(
                requestId,
                "secret.protection_unavailable",
                "The secret could not be protected.")
            : LiveInputFormFailure(requestId, exception);
    }

    /// <summary>
    /// Builds a copy of the current live input and a set of protected edits, then saves both
    /// through SaveWithProtectedEditsAsync against the caller's expected revision. A null
    /// passphrase means clear: null gives srtPassphrase null and clearSrtPassphrase true, while
    /// "abc" gives srtPassphrase "abc" and the clear flag false. The authentication and
    /// certificate-authority edits are null with their clear flags false.
    /// </summary>
    private async Task<LiveInput> SaveLiveInputPassphraseAsync(
        LiveInput current,
        string? passphrase,
        long expectedRevision,
        string actor,
        string requestId,
        CancellationToken cancellationToken)
    {
        // Negative revisions and long.MaxValue are refused first. Excluding long.MaxValue means
        // the checked increment below cannot overflow, so the caller sees
        // ArgumentOutOfRangeException instead of OverflowException.
        if (expectedRevision is < 0 or long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedRevision));
        }

        var edits = new LiveInputProtectedEdits(
            authentication: null,
            clearAuthentication: false,
            srtPassphrase: passphrase,
            clearSrtPassphrase: passphrase is null,
            certificateAuthorities: null,
            clearCertificateAuthorities: false);
        // Every field is copied from the stored record except three: the argument after
        // SrtStreamId is null, the revision is the successor, and the authentication mode is None.
        // The passphrase itself travels in the edits object, not in this record.
        var edited = new LiveInput(
            current.Id,
            current.ChannelId,
            current.Name,
            current.Enabled,
            current.Protocol,
            current.SourceUri,
            current.AudioMode,
            current.ConnectTimeoutMilliseconds,
            current.LossTimeoutMilliseconds,
            current.PrerollMilliseconds,
            current.ReturnPolicy,
            current.SrtMode,
            current.SrtLatencyMilliseconds,
            current.SrtStreamId,
            null,
            current.RtspTransport,
            checked(expectedRevision + 1L),
            current.NormaliseLoudness,
            LiveInputAuthenticationMode.None);
        return await _liveInputService.SaveWithProtectedEditsAsync(
            edited,
            expectedRevision,
            edits,
            actor,
            requestId,
            cancellationToken);
    }

    /// <summary>
    /// Sets an SRT destination's passphrase through the output service. It makes the same
    /// existence, protocol and protection checks as the live-input version, but the blank-value
    /// check runs first, before the record is read.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleSetOutputEndpointSecretAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
        {
            return unavailable;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.SetPlayoutOutputEndpointSecretRequest)
                ?? throw new JsonException("Set output endpoint secret payload is required.");
            // Reject a blank value here rather than letting the empty string
            // read as "not supplied" and silently do nothing.
            ArgumentException.ThrowIfNullOrWhiteSpace(payload.Value);

            var current = await _database.GetOutputEndpointAsync(payload.Id, cancellationToken)
                ?? throw new KeyNotFoundException($"Output destination '{payload.Id}' no longer exists.");

            // A passphrase only ever belongs to an SRT destination.
            if (current.Protocol != OutputProtocol.Srt)
            {
                return Failure(
                    request.RequestId,
                    "output.passphrase_not_supported",
                    "Only SRT destinations accept a passphrase.");
            }

            // Name the problem before the caller retries the whole request
            // for no reason: a blocked protection facility needs no value
            // from them, it needs the machine fixed.
            if (!_database.IsAvailable)
            {
                return Failure(
                    request.RequestId,
                    "secret.protection_unavailable",
                    "This machine cannot protect a stored secret, so encrypted destinations are refused.");
            }

            // No revision comparison is made here; the caller's expected revision is passed on to
            // ChangeEndpointPassphraseAsync together with the stored id.
            var updated = await _outputService.ChangeEndpointPassphraseAsync(
                current.Id,
                payload.ExpectedRevision,
                payload.Value,
                actor,
                request.RequestId,
                cancellationToken);
            return Success(
                request.RequestId,
                "output.endpoint.secret.set",
                JsonSerializer.SerializeToElement(
                    new UpdatePlayoutOutputEndpointResponse(ToOutputEndpointDto(updated)),
                    PlayoutContractsJsonContext.Default.UpdatePlayoutOutputEndpointResponse));
        }
        catch (Exception exception) when (IsOutputRequestError(exception))
        {
            return OutputFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Clears a destination's passphrase by passing null to the same service call as the set
    /// handler. It checks only that the destination exists, not its protocol or protection
    /// availability.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleClearOutputEndpointSecretAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
        {
            return unavailable;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.ClearPlayoutOutputEndpointSecretRequest)
                ?? throw new JsonException("Clear output endpoint secret payload is required.");

            // A missing destination becomes KeyNotFoundException before the service is called, and
            // the found record's id is the one passed on.
            var current = await _database.GetOutputEndpointAsync(payload.Id, cancellationToken)
                ?? throw new KeyNotFoundException($"Output destination '{payload.Id}' no longer exists.");

            var updated = await _outputService.ChangeEndpointPassphraseAsync(
                current.Id,
                payload.ExpectedRevision,
                null,
                actor,
                request.RequestId,
                cancellationToken);
            return Success(
                request.RequestId,
                "output.endpoint.secret.cleared",
                JsonSerializer.SerializeToElement(
                    new UpdatePlayoutOutputEndpointResponse(ToOutputEndpointDto(updated)),
                    PlayoutContractsJsonContext.Default.UpdatePlayoutOutputEndpointResponse));
        }
        catch (Exception exception) when (IsOutputRequestError(exception))
        {
            return OutputFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Deletes a live input through the service, then removes its passphrase entry. The secret key
    /// is rebuilt from the requested id with SecretReference rather than read from the record. It
    /// runs only after the service delete returned, so a rejected delete leaves the secret stored.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleDeleteLiveInputAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
        {
            return unavailable;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.DeletePlayoutLiveInputRequest)
                ?? throw new JsonException("Delete live input payload is required.");

            await _liveInputService.DeleteAsync(payload.Id, payload.ExpectedRevision, actor, request.RequestId, cancellationToken);

            // The source is about to disappear; its stored bearer has no owner
            // anywhere else, and keeping it would strand it protected on disk.
            await _database.DeleteAsync(
                SecretReference("live-input", payload.Id),
                cancellationToken);

            // The response echoes the requested id, since the deleted record is no longer
            // available to report.
            var response = new DeletePlayoutLiveInputResponse(payload.Id);
            return Success(
                request.RequestId,
                "live_input.deleted",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.DeletePlayoutLiveInputResponse));
        }
        catch (Exception exception) when (IsLiveInputRequestError(exception))
        {
            return LiveInputFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Returns the output workspace for the channel named in the payload. Like the preset listing,
    /// it gates on DatabaseReady instead of the configuration gate. Errors accepted by
    /// IsOutputRequestError are mapped through OutputFailure.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetOutputsAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "Output data is still loading.");
        }

        try
        {
            var payload = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.GetPlayoutOutputsRequest)
                ?? throw new JsonException("Get outputs payload is required.");
            var workspace = await _outputService.GetWorkspaceAsync(payload.ChannelId, cancellationToken);
            return Success(
                request.RequestId,
                "output.workspace.snapshot",
                JsonSerializer.SerializeToElement(
                    ToOutputWorkspaceDto(workspace),
                    PlayoutContractsJsonContext.Default.PlayoutOutputWorkspaceSnapshot));
        }
        catch (Exception exception) when (IsOutputRequestError(exception))
        {
            return OutputFailure(request.RequestId, exception);
        }
    }
}
