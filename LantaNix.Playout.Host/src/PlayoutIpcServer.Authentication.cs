/*
 * Maps failures from live-input, output and channel-runtime commands to failure envelopes with
 * stable codes. It also runs the pipe handshake and the live-input authentication and
 * form-creation commands. The handshake settles the protocol version, names the calling actor and
 * records the session's entitlement. Authentication and form commands are parsed twice: a Resolve
 * method returns the channel a command targets, or null on any invalid input, and a Handle method
 * rejects when configuration is unavailable, validates and deserializes the payload, writes
 * through the database or live-input service, and replies with the saved input. Each handler
 * catches only what its Is...Error predicate accepts; any other exception propagates to the
 * caller.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using LantaNix.Playout.Application.Inputs;
using LantaNix.Playout.Application.Outputs;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Fields a set-authentication command may carry besides id and expectedRevision, matched
    /// case-insensitively. A clear command accepts none of them.
    /// </summary>
    private static readonly string[] SetAuthenticationFieldNames =
        ["mode", "value", "username", "parameterName", "cookiePath"];

    /// <summary>
    /// Arms are tried top to bottom and the first match wins, so the specific types must stay above
    /// ArgumentException and the catch-all. SqliteErrorCode 19 is SQLite's constraint-violation
    /// result code. Both lock exceptions share one on-air code, and the revision conflict gets a
    /// fixed message instead of the exception text.
    /// </summary>
    private static IpcResponseEnvelope LiveInputFailure(
        string requestId,
        Exception exception) => exception switch
    {
        LiveInputConfigurationLockedException => Failure(
            requestId,
            "live_input.configuration.on_air",
            "Stop the channel before changing its live-input configuration."),
        LiveInputPersistenceLockedException => Failure(
            requestId,
            "live_input.configuration.on_air",
            "Stop the channel before changing its live-input configuration."),
        PlayoutPersistenceConflictException => Failure(
            requestId,
            "live_input.revision.conflict",
            "The live-input configuration was changed by another client."),
        KeyNotFoundException => Failure(requestId, "live_input.not_found", exception.Message),
        SqliteException { SqliteErrorCode: 19 } => Failure(
            requestId,
            "live_input.constraint.failed",
            "The live-input name or settings conflict with existing configuration."),
        ArgumentException => Failure(requestId, "live_input.invalid", exception.Message),
        _ => Failure(requestId, "live_input.failed", exception.Message)
    };

    /// <summary>
    /// Catch filter for output commands: it lists the same types that OutputFailure maps. It also
    /// accepts a SQLite constraint violation.
    /// </summary>
    private static bool IsOutputRequestError(Exception exception) => exception is
        ArgumentException or KeyNotFoundException or OutputCapabilityUnavailableException or
        OutputConfigurationLockedException or OutputSecretPersistenceLockedException or
        OutputSecretProtectionException or PlayoutPersistenceConflictException ||
        exception is SqliteException { SqliteErrorCode: 19 };

    /// <summary>
    /// The first matching arm wins. The secret-protection arm gives a fixed message, so the
    /// exception text never reaches the client. Capability, not-found and argument errors pass the
    /// exception message through.
    /// </summary>
    private static IpcResponseEnvelope OutputFailure(
        string requestId,
        Exception exception) => exception switch
    {
        OutputConfigurationLockedException => Failure(
            requestId,
            "output.configuration.on_air",
            "Stop the channel before changing its output configuration."),
        OutputSecretPersistenceLockedException => Failure(
            requestId,
            "output.configuration.on_air",
            "Stop the channel before changing its output configuration."),
        OutputSecretProtectionException => Failure(
            requestId,
            "secret.protection_unavailable",
            "The secret could not be protected."),
        OutputCapabilityUnavailableException => Failure(requestId, "output.capability.unavailable", exception.Message),
        PlayoutPersistenceConflictException => Failure(
            requestId,
            "output.revision.conflict",
            "The output configuration was changed by another client."),
        KeyNotFoundException => Failure(requestId, "output.not_found", exception.Message),
        SqliteException { SqliteErrorCode: 19 } => Failure(
            requestId,
            "output.constraint.failed",
            "The output name or settings conflict with existing configuration."),
        ArgumentException => Failure(requestId, "output.invalid", exception.Message),
        _ => Failure(requestId, "output.failed", exception.Message)
    };

    /// <summary>
    /// FileNotFoundException passes this filter because it is an IOException. RuntimeFailure then
    /// maps it to channel.media.offline.
    /// </summary>
    private static bool IsRuntimeRequestError(Exception exception) =>
        exception is ArgumentException or InvalidOperationException or KeyNotFoundException or
            IOException or UnauthorizedAccessException or TimeoutException;

    /// <summary>
    /// The order matters here: FileNotFoundException sits above IOException, so a missing media
    /// file gets its own code instead of channel.engine.io_failed. Some arms take the code from the
    /// exception itself. The HLS arms put the folder in the message slot, and access-denied uses a
    /// fixed text.
    /// </summary>
    private static IpcResponseEnvelope RuntimeFailure(string requestId, Exception exception) => exception switch
    {
        OutputProgramPreflightException preflight => OutputPreflightResponse(requestId, preflight),
        ChannelOwnershipBlockedException ownership => Failure(requestId, ownership.Code, ownership.Message),
        OutputReleaseUnconfirmedException => Failure(
            requestId,
            "channel.output.stop_unconfirmed",
            exception.Message),
        ChannelRuntimeStartBlockedException blocked => Failure(requestId, blocked.Code, blocked.Message),
        ChannelRuntimeControlException control => Failure(requestId, control.Code, control.Message),
        ChannelRuntimeUnavailableException => Failure(
            requestId,
            "channel.runtime.not_ready",
            exception.Message),
        PlayoutPersistenceConflictException => Failure(
            requestId,
            "channel.revision.conflict",
            "The channel state changed concurrently."),
        KeyNotFoundException => Failure(requestId, "channel.not_found", exception.Message),
        HlsFolderUnavailableException hls => Failure(
            requestId,
            "output.hls.folder_unavailable",
            hls.Folder),
        UnauthorizedAccessException => Failure(
            requestId,
            "channel.media.access_denied",
            "Access to a required media file was denied."),
        FileNotFoundException => Failure(
            requestId,
            "channel.media.offline",
            exception.Message),
        TimeoutException => Failure(requestId, "channel.engine.timeout", exception.Message),
        ArgumentException => Failure(requestId, "channel.runtime.invalid", exception.Message),
        InvalidOperationException => Failure(
            requestId,
            "channel.runtime.state_invalid",
            exception.Message),
        HlsFolderInUseException hls => Failure(
            requestId,
            "output.hls.folder_in_use",
            hls.Folder),
        HlsFolderOwnershipUnverifiedException hls => Failure(
            requestId,
            "output.hls.owner_unverified",
            hls.Folder),
        IOException => Failure(requestId, "channel.engine.io_failed", exception.Message),
        _ => Failure(requestId, "channel.runtime.failed", exception.Message)
    };

    private static IpcResponseEnvelope OutputPreflightResponse(
        string requestId,
        OutputProgramPreflightException exception)
    {
        // OutputPreflightFailure supplies both the code and the message for a failed preflight, so
        // this method only wraps them in an envelope.
        var (code, message) = OutputPreflightFailure.Describe(exception);
        return Failure(requestId, code, message);
    }

    /// <summary>
    /// Returns the Windows account of the client on the other end of the pipe. It returns null on
    /// other systems, for a blank name, or when the lookup throws one of the three listed types.
    /// Any other exception propagates.
    /// </summary>
    private static string? ReadAuthenticatedUser(NamedPipeServerStream pipe)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            var user = pipe.GetImpersonationUserName();
            return string.IsNullOrWhiteSpace(user) ? null : user;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the actor recorded in audits. With an authenticated user "HOST\op" and a client name
    /// "Studio", the result is "HOST\op (Studio)". Without a user, only the client name is used,
    /// capped at 128 characters. The combined form is cut at 192 characters, so a 70-character user
    /// plus a 128-character name (201 in all) loses its last nine characters, including the closing
    /// parenthesis.
    /// </summary>
    private static string ComposeActor(string? authenticatedUser, JsonElement handshakePayload)
    {
        var presentationActor = ReadHandshakeActor(handshakePayload);
        if (authenticatedUser is null)
            return presentationActor;

        var actor = $"{authenticatedUser} ({presentationActor})";
        return actor.Length <= 192 ? actor : actor[..192];
    }

    private static string ReadHandshakeActor(JsonElement payload)
    {
        // A malformed payload throws JsonException here. A null payload or a missing ClientName
        // falls back to the placeholder name.
        var requested = JsonSerializer.Deserialize<HostHandshakeRequest>(
                payload,
                PlayoutContractsJsonContext.Default.HostHandshakeRequest)?.ClientName
            ?? "unidentified-local-client";
        // Control characters are stripped before trimming, so a name made only of control
        // characters and spaces ends up empty and falls back to the placeholder.
        var sanitized = new string(requested.Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (sanitized.Length == 0)
            return "unidentified-local-client";

        return sanitized.Length <= 128 ? sanitized : sanitized[..128];
    }

    private IpcResponseEnvelope HandleHandshake(IpcRequestEnvelope request, ClientSession session)
    {
        var payload = JsonSerializer.Deserialize<HostHandshakeRequest>(
                request.Payload,
                PlayoutContractsJsonContext.Default.HostHandshakeRequest)
            ?? throw new JsonException("Handshake payload is required.");

        // The client is compatible when its version range overlaps 1..49. For example, min 40 and
        // max 60 is compatible, while min 50 is not.
        var compatible = payload.MinimumProtocolVersion <= 49 &&
            payload.MaximumProtocolVersion >= 1;
        // Commands need the envelope itself to use version 49. A compatible client sending
        // envelope 48 still gets a reply, but with accepted false and the explanatory message.
        var canMutate = request.ProtocolVersion == 49;
        if (compatible && canMutate)
        {
            // An invalid or absent grant counts as null. A remote session then falls back to the
            // last grant a local session presented, while a local session stays null.
            session.Entitlement = NormalizeEntitlement(payload.Entitlement) ??
                (session.IsRemote ? _lastLocalEntitlement : null);
            // Only local sessions update the shared last-local grant. A local session without a
            // grant leaves the previous value in place.
            if (!session.IsRemote && session.Entitlement is not null)
                _lastLocalEntitlement = session.Entitlement;
            // The session is per connection, so an absent grant only affects that pipe; never reuse it.
            if (!session.IsRemote)
            {
                // Grants are keyed by connection id. A local handshake without a grant removes its
                // entry, so an earlier grant on that connection is not kept.
                if (session.Entitlement is { } transfer)
                    _liveTransferGrants[session.ConnectionId] = transfer;
                else
                    _liveTransferGrants.TryRemove(session.ConnectionId, out _);
            }
            // Sets RequestEntitlement to the session's grant, even when that grant is null.
            RequestEntitlement.Value = session.Entitlement;
        }

        // Message stays null only when the handshake is both compatible and able to carry
        // commands.
        var message = !compatible
            ? "No compatible IPC protocol version."
            : !canMutate
                ? $"Request envelope protocol {request.ProtocolVersion} cannot carry commands for host protocol {49}."
                : null;
        var response = new HostHandshakeResponse(
            compatible && canMutate,
            49,
            1,
            message,
            _snapshots.Get(),
            true);

        // The code is host.handshake.read_only only for an incompatible range. A compatible range
        // with the wrong envelope version still reports host.handshake.
        return Success(
            request.RequestId,
            compatible ? "host.handshake" : "host.handshake.read_only",
            JsonSerializer.SerializeToElement(response, PlayoutContractsJsonContext.Default.HostHandshakeResponse));
    }

    /// <summary>
    /// Keeps a grant only when its state is Active or Grace (ignoring case) and MaxChannels is
    /// within 1..MaximumEnforceableChannels. For example, "grace" with MaxChannels 0 becomes null.
    /// </summary>
    private static PlayoutEntitlementGrant? NormalizeEntitlement(PlayoutEntitlementGrant? grant)
    {
        if (grant is null)
            return null;

        var validState = string.Equals(grant.State, "Active", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(grant.State, "Grace", StringComparison.OrdinalIgnoreCase);
        var validLimit = grant.MaxChannels is >= 1 and <= MaximumEnforceableChannels;

        return validState && validLimit ? grant : null;
    }

    private static IpcResponseEnvelope Success(string requestId, string code, JsonElement payload) =>
        new(requestId, true, code, null, payload);

    private static IpcResponseEnvelope Failure(string requestId, string code, string message) =>
        new(requestId, false, code, message, EmptyPayload());

    /// <summary>
    /// Each call parses a fresh empty object. Clone is needed because the document is disposed on
    /// return, and its root element is unusable after that.
    /// </summary>
    private static JsonElement EmptyPayload()
    {
        using var document = JsonDocument.Parse("{}");
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Finds the channel an authentication command targets. It returns null for other request
    /// kinds, when the database is not ready, when the payload fails validation, or when the id is
    /// not a string, is empty, is longer than 128 characters or holds control characters. Otherwise
    /// it looks up the input and returns its channel, or null if the input is not found.
    /// </summary>
    private async Task<string?> ResolveAuthenticationCommandChannelAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (request.Kind is not (IpcRequestKind.SetLiveInputAuthentication or
            IpcRequestKind.ClearLiveInputAuthentication) || !_snapshots.Get().DatabaseReady)
            return null;

        try
        {
            ValidateAuthenticationPayload(
                request.Payload,
                request.Kind == IpcRequestKind.ClearLiveInputAuthentication);
        }
        catch (ArgumentException)
        {
            return null;
        }

        // First cannot fail here: validation has already required an id field, and it matches any
        // casing of "id", just like this lookup.
        var identity = request.Payload.EnumerateObject()
            .First(field => field.Name.Equals("id", StringComparison.OrdinalIgnoreCase)).Value;
        if (identity.ValueKind != JsonValueKind.String)
            return null;

        var id = identity.GetString();
        if (id is not { Length: > 0 and <= 128 } || id.Any(char.IsControl))
            return null;

        return (await _database.GetLiveInputAsync(id, cancellationToken))?.ChannelId;
    }

    private async Task<IpcResponseEnvelope> HandleSetLiveInputAuthenticationAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        // The availability check runs before any parsing, so the client gets the same rejection
        // whatever the payload holds.
        var rejection = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejection is not null)
            return rejection;

        try
        {
            // Validation runs before deserializing, so unknown or repeated fields are refused
            // instead of being silently ignored by the serializer.
            ValidateAuthenticationPayload(request.Payload, clear: false);
            var command = JsonSerializer.Deserialize<SetPlayoutLiveInputAuthenticationRequest>(
                request.Payload,
                PlayoutContractsJsonContext.Default.SetPlayoutLiveInputAuthenticationRequest)
                ?? throw new ArgumentException("Authentication fields are required.");
            // The parse is case-sensitive, and the round trip also refuses text that parses but is
            // not the member's spelled name, such as a defined member given by its number.
            if (!Enum.TryParse<LiveInputAuthenticationMode>(command.Mode, false, out var mode) ||
                mode.ToString() != command.Mode)
                throw new ArgumentException("Invalid authentication mode.");
            var credentials = new LiveInputAuthenticationCredentials(
                mode,
                command.Value,
                command.Username,
                command.ParameterName,
                command.CookiePath);
            // ExpectedRevision makes this a conditional write. A stale revision surfaces as
            // PlayoutPersistenceConflictException, which maps to live_input.revision.conflict.
            var updated = await _database.SetLiveInputAuthenticationAsync(
                command.Id,
                command.ExpectedRevision,
                credentials,
                AuthenticationAudit(actor, "live_input.authentication.set", command.Id, request.RequestId, mode),
                cancellationToken);
            return await AuthenticationSuccessAsync(
                request.RequestId,
                "live_input.authentication.set",
                updated,
                cancellationToken);
        }
        catch (Exception exception) when (IsAuthenticationRequestError(exception))
        {
            // Only errors accepted by IsAuthenticationRequestError become failure envelopes here.
            return AuthenticationFailure(request.RequestId, exception);
        }
    }

    private async Task<IpcResponseEnvelope> HandleClearLiveInputAuthenticationAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var rejection = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejection is not null)
            return rejection;

        try
        {
            // In clear mode only id and expectedRevision are allowed, so a stray mode or value
            // field fails the request.
            ValidateAuthenticationPayload(request.Payload, clear: true);
            var command = JsonSerializer.Deserialize<ClearPlayoutLiveInputAuthenticationRequest>(
                request.Payload,
                PlayoutContractsJsonContext.Default.ClearPlayoutLiveInputAuthenticationRequest)
                ?? throw new ArgumentException("Authentication fields are required.");
            // The audit for a clear records mode None, since no credentials remain.
            var updated = await _database.ClearLiveInputAuthenticationAsync(
                command.Id,
                command.ExpectedRevision,
                AuthenticationAudit(
                    actor,
                    "live_input.authentication.clear",
                    command.Id,
                    request.RequestId,
                    LiveInputAuthenticationMode.None),
                cancellationToken);
            return await AuthenticationSuccessAsync(
                request.RequestId,
                "live_input.authentication.cleared",
                updated,
                cancellationToken);
        }
        catch (Exception exception) when (IsAuthenticationRequestError(exception))
        {
            return AuthenticationFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Every field must be id or expectedRevision, or, for a set, one of
    /// SetAuthenticationFieldNames. Duplicates in any casing are refused, so {"id":"a","ID":"b"}
    /// fails on the second Add. All failures share one message.
    /// </summary>
    private static void ValidateAuthenticationPayload(JsonElement payload, bool clear)
    {
        if (payload.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Invalid authentication fields.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in payload.EnumerateObject())
        {
            if (!field.Name.Equals("id", StringComparison.OrdinalIgnoreCase) &&
                !field.Name.Equals("expectedRevision", StringComparison.OrdinalIgnoreCase) &&
                (clear || !SetAuthenticationFieldNames.Contains(field.Name, StringComparer.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("Invalid authentication fields.");
            }
            if (!names.Add(field.Name))
                throw new ArgumentException("Invalid authentication fields.");
        }
        // && binds tighter than ||, so mode and value are required only when clear is false.
        if (!names.Contains("id") || !names.Contains("expectedRevision") ||
            !clear && (!names.Contains("mode") || !names.Contains("value")))
        {
            throw new ArgumentException("Invalid authentication fields.");
        }
    }

    /// <summary>
    /// The audit detail holds only the mode name, for example {"mode":"None"}. The credential
    /// value, username, parameter name and cookie path are never written into it.
    /// </summary>
    private static OperatorAuditWrite AuthenticationAudit(
        string actor,
        string action,
        string id,
        string commandId,
        LiveInputAuthenticationMode mode) => new(
            actor,
            action,
            id,
            commandId,
            "Succeeded",
            $$"""{"mode":"{{mode}}"}""");

    /// <summary>
    /// The saved input is turned into its contract DTO before the reply is serialized.
    /// </summary>
    private async Task<IpcResponseEnvelope> AuthenticationSuccessAsync(
        string requestId,
        string code,
        LiveInput input,
        CancellationToken token) => Success(
            requestId,
            code,
            JsonSerializer.SerializeToElement(
                new UpdatePlayoutLiveInputResponse(await ToLiveInputDtoAsync(input, token)),
                PlayoutContractsJsonContext.Default.UpdatePlayoutLiveInputResponse));

    /// <summary>
    /// Extends the live-input filter with JSON errors and credential-protection failures, both of
    /// which can arise only in these commands.
    /// </summary>
    private static bool IsAuthenticationRequestError(Exception exception) =>
        IsLiveInputRequestError(exception) ||
        exception is JsonException or LiveInputAuthenticationProtectionException;

    /// <summary>
    /// Authentication-specific arms run first. Argument and JSON errors share one fixed message, so
    /// parser and validation text is not echoed back. A constraint violation becomes save_failed.
    /// Anything else, such as a lock or a revision conflict, falls through to LiveInputFailure.
    /// </summary>
    private static IpcResponseEnvelope AuthenticationFailure(string id, Exception exception) => exception switch
    {
        LiveInputAuthenticationProtectionException => Failure(
            id,
            "live_input.authentication.protection_unavailable",
            "Protected credential storage is unavailable."),
        ArgumentException or JsonException => Failure(
            id,
            "live_input.authentication.invalid",
            "Check the authentication fields and selected protocol."),
        KeyNotFoundException => Failure(id, "live_input.not_found", "Live input no longer exists."),
        SqliteException { SqliteErrorCode: 19 } => Failure(
            id,
            "live_input.authentication.save_failed",
            "Authentication was not saved."),
        _ => LiveInputFailure(id, exception)
    };

    /// <summary>
    /// For a create, the channel comes straight from the payload's channelId without any database
    /// read. For an update, the input is looked up by id. Invalid payloads and unknown inputs give
    /// null.
    /// </summary>
    private async Task<string?> ResolveLiveInputFormCommandChannelAsync(
        IpcRequestEnvelope request,
        CancellationToken token)
    {
        if (request.Kind is not (IpcRequestKind.CreateLiveInputForm or IpcRequestKind.UpdateLiveInputForm))
            return null;
        if (!_snapshots.Get().DatabaseReady)
            return null;
        JsonElement target;
        try
        {
            target = LiveInputFormPayload.Validate(
                request.Payload,
                request.Kind == IpcRequestKind.UpdateLiveInputForm);
        }
        catch (ArgumentException)
        {
            return null;
        }
        if (request.Kind == IpcRequestKind.CreateLiveInputForm)
            return LiveInputFormPayload.Identity(target, "channelId");
        var identity = LiveInputFormPayload.Identity(target, "id");
        return identity is null
            ? null
            : (await _database.GetLiveInputAsync(identity, token))?.ChannelId;
    }

    private async Task<IpcResponseEnvelope> HandleCreateLiveInputFormAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken token)
    {
        var rejection = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejection is not null)
            return rejection;

        try
        {
            LiveInputFormPayload.Validate(request.Payload, update: false);
            var payload = JsonSerializer.Deserialize<CreatePlayoutLiveInputFormRequest>(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.CreatePlayoutLiveInputFormRequest)
                ?? throw new ArgumentException("Live-input form is required.");

            // The free-edition check counts the inputs already on the target channel, so it runs
            // after deserializing and before anything is created.
            if (IsFreeEdition &&
                FreeEditionPolicy.RefusesAnotherLiveInput(
                    (await _database.ListLiveInputsAsync(payload.Configuration.ChannelId, token)).Count))
            {
                return Failure(
                    request.RequestId,
                    "entitlement.free.live_inputs",
                    "The free edition has one live input per channel.");
            }

            // Each new input gets a fresh id: "live-input-" followed by the 32 hex digits of a new
            // Guid.
            var created = CreateLiveInput(
                payload.Configuration,
                $"live-input-{Guid.NewGuid():N}",
                0);
            // The save operation is validated before the service call, so an invalid operation
            // leaves nothing saved.
            var saveOperation = ValidateLiveInputSaveOperation(payload.Operation);
            // The service stores the new input together with its protected edits, tagged with the
            // actor and request id.
            var saved = await _liveInputService.CreateWithProtectedEditsAsync(
                created,
                LiveInputFormPayload.ToDomain(payload.ProtectedEdits),
                actor,
                request.RequestId,
                token,
                saveOperation);
            // The reply payload is built inside a callback, so the DTO conversion runs only when
            // CompleteLiveInputFormReplyAsync invokes it.
            return await CompleteLiveInputFormReplyAsync(
                request.RequestId,
                "live_input.created",
                async () => JsonSerializer.SerializeToElement(
                    new CreatePlayoutLiveInputResponse(await ToLiveInputDtoAsync(saved, token)),
                    PlayoutContractsJsonContext.Default.CreatePlayoutLiveInputResponse));
        }
        catch (Exception exception) when (IsLiveInputFormError(exception))
        {
            // Only exceptions accepted by IsLiveInputFormError are turned into a form failure; any
            // others propagate.
            return LiveInputFormFailure(request.RequestId, exception);
        }
    }
}
