/*
 * Handles IPC requests that insert or update playout channels and channel groups, and logs host
 * configuration limit rejections. Each handler deserializes the payload, runs the core work
 * through the shared command gates, and echoes the deserialized entity back in a success envelope,
 * logging before and after. The update handlers also authorize the request, check that the request
 * identifier matches the entity in the payload, and require a positive expected version. They then
 * capture source state and hold shutdown admission themselves around the gated call, so admission
 * is released even when the core update throws.
 */
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Infrastructure.Persistence;
using System.Text.Json;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    private void LogLimitRejection(HostConfigurationLimitRejectedException exception)
    {
        // Builds a redactor from the sensitive tokens in the configuration snapshot as it is at
        // each call, so tokens added after startup are also masked. Without a configuration store
        // the redactor is null and the message is logged unchanged.
        SensitiveLogRedactor? redactor = _hostConfigurationStore is { } store
            ? new(store.ReadSnapshot().Redaction.SensitiveTokens)
            : null;
        _logger.LogWarning(
            "Host configuration limit rejected: {Message}",
            redactor?.Redact(exception.Message) ?? exception.Message);
    }

    private async Task<IpcResponseEnvelope> InsertChannelAsync(IpcRequestEnvelope request, CancellationToken cancellationToken)
    {
        PlayoutChannel channel = DeserializeRequestPayload<PlayoutChannel>(request.Payload);
        _logger.LogInformation(
            "IPC insert channel request channelId={ChannelId} request={RequestId} name={DisplayName}",
            channel.Id,
            request.RequestId,
            channel.DisplayName);
        // The gate receives the request kind and the raw payload. An exception from the core
        // insert propagates out of this method, so a success envelope and the completion log line
        // appear only after the insert has finished.
        await _commandGates.ExecuteAsync(
            IpcRequestKind.InsertChannel,
            request.Payload,
            token => InsertChannelCoreAsync(request, channel, token),
            cancellationToken);
        // The response carries the channel as it was deserialized from the request, not a copy
        // reloaded after the insert.
        IpcResponseEnvelope response = Success(
            request.RequestId,
            "channel.created",
            new()
            {
                ["Channel"] = JsonSerializer.SerializeToElement(
                    channel,
                    PlayoutContractsJsonContext.Default.PlayoutChannel),
            });
        _logger.LogInformation(
            "IPC insert channel completed channelId={ChannelId} request={RequestId} sequence={Sequence}",
            channel.Id,
            request.RequestId,
            response.Sequence);
        return response;
    }

    private async Task<IpcResponseEnvelope> UpdateChannelAsync(IpcRequestEnvelope request, CancellationToken cancellationToken, string actor)
    {
        UpdatePlayoutChannelRequest payload = DeserializeRequestPayload<UpdatePlayoutChannelRequest>(request.Payload);
        _logger.LogInformation(
            "IPC update channel request channelId={ChannelId} request={RequestId} version={ExpectedVersion}",
            payload.ChannelId,
            request.RequestId,
            payload.ExpectedVersion);
        // Authorization runs after the request log line, so a rejected update still leaves a log
        // entry. The rejection envelope is returned to the caller as it is.
        if (!_authorization.TryAuthorize(IpcRequestForRouting(request), out IpcResponseEnvelope? rejection))
        {
            return rejection;
        }

        PlayoutChannel channel = payload.Channel;
        // The runtime is resolved before the identifier and version checks, so it is needed even
        // for requests that those checks then refuse.
        IChannelRuntimeSupervisor runtime = RequireChannelRuntime();
        // Example: a request with ChannelId A whose payload channel has Id B is refused here,
        // before any capture or gate work.
        if (payload.ChannelId != channel.Id)
        {
            return Failure(
                request.RequestId,
                "request.channel_mismatch",
                "The request channel identifier does not match its state payload.");
        }
        // Only the sign of the expected version is checked here, so zero and negative values are
        // refused. Any positive value passes on to the core update.
        if (payload.ExpectedVersion <= 0)
        {
            return Failure(request.RequestId, "channel.version.invalid", "The expected version is not positive.");
        }
        // The source capture finishes before shutdown admission is taken, so admission is not held
        // while the capture runs.
        await CaptureSourceForChannelAsync(channel, cancellationToken);
        // Admission is acquired outside the try, so a failed or cancelled acquire never reaches
        // the release. Once it succeeds, the finally block releases it exactly once. Because
        // admission is already held here, the gate is called with acquireAdmission: false.
        await _commandGates.AcquireShutdownAdmissionAsync(cancellationToken);
        try
        {
            await _commandGates.ExecuteAsync(
                IpcRequestKind.UpdateChannel,
                request.Payload,
                token => UpdateChannelCoreAsync(request, payload, channel, runtime, token, actor),
                cancellationToken,
                acquireAdmission: false);
        }
        finally
        {
            _commandGates.ReleaseShutdownAdmission();
        }
        // Like the insert path, this echoes payload.Channel rather than re-reading the stored
        // channel.
        var response = Success(
            request.RequestId,
            "channel.updated",
            new()
            {
                ["Channel"] = JsonSerializer.SerializeToElement(
                    channel,
                    PlayoutContractsJsonContext.Default.PlayoutChannel),
            });
        _logger.LogInformation(
            "IPC update channel completed channelId={ChannelId} request={RequestId} sequence={Sequence}",
            payload.ChannelId,
            request.RequestId,
            response.Sequence);
        return response;
    }
    
    private async Task<IpcResponseEnvelope> InsertGroupAsync(IpcRequestEnvelope request, CancellationToken cancellationToken)
    {
        ChannelGroup group = DeserializeRequestPayload<ChannelGroup>(request.Payload);
        _logger.LogInformation(
            "IPC insert group request groupId={GroupId} request={RequestId} name={DisplayName}",
            group.Id,
            request.RequestId,
            group.DisplayName);
        // Same gated pattern as the channel insert, but keyed by IpcRequestKind.InsertGroup; the
        // response echoes the deserialized group.
        await _commandGates.ExecuteAsync(
            IpcRequestKind.InsertGroup,
            request.Payload,
            token => InsertGroupCoreAsync(request, group, token),
            cancellationToken);
        var response = Success(
            request.RequestId,
            "group.created",
            new()
            {
                ["Group"] = JsonSerializer.SerializeToElement(
                    group,
                    PlayoutContractsJsonContext.Default.ChannelGroup),
            });
        _logger.LogInformation(
            "IPC insert group completed groupId={GroupId} request={RequestId} sequence={Sequence}",
            group.Id,
            request.RequestId,
            response.Sequence);
        return response;
    }

    private async Task<IpcResponseEnvelope> UpdateGroupAsync(IpcRequestEnvelope request, CancellationToken cancellationToken, string actor)
    {
        UpdatePlayoutChannelGroupRequest payload =
            DeserializeRequestPayload<UpdatePlayoutChannelGroupRequest>(request.Payload);
        // Unlike the channel update, this path writes no request log line before authorization.
        if (!_authorization.TryAuthorize(IpcRequestForRouting(request), out IpcResponseEnvelope? rejection))
        {
            return rejection;
        }

        ChannelGroup group = payload.Group;
        IChannelRuntimeSupervisor runtime = RequireChannelRuntime();
        // The group identifier in the request must equal the Id of the group it carries; a
        // mismatch ends the request with a failure envelope.
        if (payload.GroupId != group.Id)
        {
            return Failure(
                request.RequestId,
                "request.group_mismatch",
                "The request group identifier does not match its state payload.");
        }
        if (payload.ExpectedVersion <= 0)
        {
            return Failure(request.RequestId, "group.version.invalid", "The expected group version is not positive.");
        }
        // The capture completes before admission is acquired, so it records the pre-update state
        // and a fault in it prevents the update from running.
        Task snapshotCapture = CaptureGroupSourcesAsync(group.Id, cancellationToken);
        // WaitAsync ends the wait with a cancellation exception if the token fires. It does not
        // cancel the capture task itself.
        await snapshotCapture.WaitAsync(cancellationToken);
        await _commandGates.AcquireShutdownAdmissionAsync(cancellationToken);
        try
        {
            await _commandGates.ExecuteAsync(
                IpcRequestKind.UpdateGroup,
                request.Payload,
                token => UpdateGroupCoreAsync(request, payload, group, runtime, token, actor),
                cancellationToken,
                acquireAdmission: false);
        }
        finally
        {
            _commandGates.ReleaseShutdownAdmission();
        }
        // The envelope carries the group taken from the request payload, serialized with the
        // generated ChannelGroup contract.
        var response = Success(
            request.RequestId,
            "group.updated",
            new()
            {
                ["Group"] = JsonSerializer.SerializeToElement(
                    group,
                    PlayoutContractsJsonContext.Default.ChannelGroup),
            });
        _logger.LogInformation(
            "IPC update group completed groupId={GroupId} request={RequestId} sequence={Sequence}",
            payload.GroupId,
            request.RequestId,
            response.Sequence);
        return response;
    }

}
