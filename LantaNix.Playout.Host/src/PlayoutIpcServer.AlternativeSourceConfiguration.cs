/*
 * Applies an operator's edit to a channel's source configuration. Protocol versions, authorization
 * and the media directory policy are checked, and the rendering state and target health are
 * captured, before the runtime supervisor runs the mutation callback with a connection. The
 * callback checks both expected versions, validates the schedule and any scheduled asset, and
 * decides whether the source environment or the rendering changed. It then writes the new row,
 * records the operator command and queues rendering and health refresh work. Afterwards, a
 * returned channel version triggers a runtime channel update, and queued health is applied.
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
    private async Task<IpcResponseEnvelope> UpdateSourceConfigurationAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken,
        string actor)
    {
        UpdateSourceConfigurationRequest payload =
            DeserializeRequestPayload<UpdateSourceConfigurationRequest>(request.Payload);
        // Only schema 2 with both state protocols at version 1 is accepted, and this check comes
        // before authorization.
        if (payload.SchemaVersion != 2 || payload.SourceStateProtocolVersion != 1
            || payload.RenderingStateProtocolVersion != 1)
            return Failure(
                request.RequestId,
                "source.configuration.protocol",
                "The source configuration protocol is not supported.");
        if (!_authorization.TryAuthorize(IpcRequestForRouting(request), out IpcResponseEnvelope? rejection))
            return rejection;
        // These values are read once, before the mutation, and every comparison inside the
        // callback uses them.
        RenderingConfiguration actorRendering = _runtimeRenderingConfiguration;
        // Throws when there is no host configuration store or its snapshot has no directory
        // policy.
        MediaDirectoryPolicy directoryPolicy =
            _hostConfigurationStore?.ReadSnapshot().MediaDirectories
            ?? throw new InvalidOperationException(
                "Groq_Media_directory_policy_unavailable");
        (HealthyTargetChannel[] actorTargetHealth, bool actorCanPublishHealth) =
            CaptureCurrentTargetHealthClaim();
        IChannelRuntimeSupervisor runtime = RequireChannelRuntime();
        IpcResponseEnvelope result = await runtime.MutateSourceConfigurationAsync(
            _applicationStore,
            async (connection, token) =>
            {
                Sources.SourceConfigurationRepository repository = new(connection);
                SourceConfigurationState? current = repository.TryGet(payload.ChannelId);
                // A missing row, or a mismatch in either the revision or the state version,
                // returns a conflict and writes nothing.
                if (current is null || current.Version != payload.ExpectedVersion
                    || current.StateVersion != payload.ExpectedStateVersion)
                    return new SourceConfigurationUpdateResult(
                        Failure(
                            request.RequestId,
                            "source.configuration.conflict",
                            "The source configuration revision or state version changed."),
                        0);
                // A JSON null schedule is turned into a JsonException.
                SourceScheduleConfiguration schedule =
                    JsonSerializer.Deserialize<SourceScheduleConfiguration>(
                        payload.ScheduleJson,
                        PlayoutContractsJsonContext.Default.SourceScheduleConfiguration)
                    ?? throw new JsonException(
                        "The source schedule configuration is required.");
                // The normalised text, not the payload's original JSON, is what gets stored.
                string normalizedSchedule = schedule.Normalize(directoryPolicy);
                // A single-video intent names its video directly. A playlist intent uses the item
                // at CurrentPlaylistIndex. Every other intent has no scheduled video, so no asset
                // check is made.
                string? scheduledVideoId = schedule.Intent
                    switch
                    {
                        SourceIntent.ScheduledSingleVideo => schedule.SingleVideo,
                        SourceIntent.ScheduledPlaylist =>
                            schedule.PlaylistItems[schedule.CurrentPlaylistIndex],
                        _ => null
                    };
                if (scheduledVideoId is not null)
                {
                    VideoAsset? scheduledAsset =
                        new VideoAssetRepository(
                            connection, configuration: directoryPolicy).TryGet(scheduledVideoId);
                    // An unknown asset has a null State and is refused like one that is not
                    // Available.
                    if (scheduledAsset?.State != VideoAssetState.Available)
                        throw new InvalidOperationException(
                            "Groq_Scheduled_video_is_not_an_available_Core_asset");
                }
                // This starts from the intent comparison; the rendering checks below can only turn
                // it to true, never back to false.
                bool environmentChanged = SourceEnvironmentChanged(
                    current, schedule.Intent);
                string? editedRenderingJson =
                    JsonSerializer.Serialize(actorRendering.State);
                // A rendering change means the actor's serialized rendering state differs from the
                // stored rendering JSON.
                bool renderingChanged =
                    current.RenderingStateJson != editedRenderingJson;
                // The next revision serves both as the stored Version and as the instance version
                // stamped on source health.
                long targetVersion = current.Version + 1;
                long sourceStateVersion =
                    current.SourceObservationStateVersion ?? 0;
                long renderingStateVersion =
                    current.RenderingObservationStateVersion ?? 0;
                // Direct sources report health from the direct inputs, scheduled intents from the
                // scheduled renderers, and any other intent has no source health.
                SourceObservationHealth? sourceHealth = schedule.Intent switch
                {
                    SourceIntent.DirectSource =>
                        _directInputs.GetHealth(payload.ChannelId),
                    SourceIntent.ScheduledSingleVideo or SourceIntent.ScheduledPlaylist =>
                        _scheduledRenderers.GetObservation(payload.ChannelId)
                            .ToHealth(_directionalContinuity.HistoryCapacityBytes),
                    _ => null
                };
                SourceObservationHealth? renderingHealth = null;
                // Observations are read, and a rendering refresh is built, only when the rendering
                // text actually changed.
                if (renderingChanged)
                {
                    RenderingObservationHealth observation =
                        schedule.Intent switch
                        {
                            SourceIntent.DirectSource =>
                                _directInputs.GetRenderingObservation(payload.ChannelId),
                            SourceIntent.ScheduledSingleVideo or SourceIntent.ScheduledPlaylist =>
                                _scheduledRenderers.GetRenderingObservation(payload.ChannelId),
                            _ => ActorTargetRenderingObservation(
                                payload.ChannelId,
                                actorTargetHealth,
                                actorCanPublishHealth)
                        };
                    // The observed target counts as a new environment when its state version or
                    // rendering JSON differs from the last recorded observation. When nothing is
                    // recorded yet, version 0 and the stored rendering JSON are used.
                    if (observation.Target.StateVersion
                            !=
                            (current.RenderingObservationStateVersion ?? 0)
                        || observation.Target.RenderingStateJson
                            != (current.RenderingObservationStateJson
                                ?? current.RenderingStateJson))
                        environmentChanged = true;
                    // Since && binds tighter than ||, this is true when a direct or scheduled
                    // intent sees a target group other than the channel's group, or when any
                    // intent sees a group other than the last observed one. That last observed
                    // group falls back to the channel's own group. Example: an intent outside the
                    // three, with the target group equal to GroupId but a recorded observation
                    // group that differs, still sets the flag.
                    if (schedule.Intent is SourceIntent.DirectSource
                        or SourceIntent.ScheduledSingleVideo
                        or SourceIntent.ScheduledPlaylist
                        && observation.Target.GroupId != current.GroupId
                        || observation.Target.GroupId
                            != (current.RenderingObservationGroupId
                                ?? current.GroupId))
                        environmentChanged = true;
                    // The channel's schedule inside the observed target group supplies the
                    // delivery date: the current delivery time's date, or the schedule's start
                    // date when no delivery time is current.
                    DeliverySchedule liveSchedule = (await repository.GetExpandedGroupSchedulesAsync(
                        observation.Target.GroupId, token))[payload.ChannelId];
                    DeliveryTime? currentTime = DeliveryCalendar.GetCurrentTime(
                        liveSchedule, DateTimeOffset.UtcNow);
                    // The refresh carries the actual group, the next rendering state version and
                    // the new revision.
                    renderingHealth =
                        SourceObservationHealth.RenderingConfigurationRefresh(
                            payload.ChannelId,
                            observation.Actual.GroupId,
                            renderingStateVersion + 1,
                            targetVersion,
                            observation.Target,
                            observation.Actual,
                            observation.Target.RuntimeDeliveryStatus,
                            observation.Target.RuntimeDeliveryMessage,
                            currentTime?.Date ?? liveSchedule.StartsOn,
                            currentTime);
                    renderingStateVersion++;
                }
                // Source health is restamped with the new revision, and its state version grows
                // only on an environment change. Example: recorded 4 with a changed environment
                // becomes 5; otherwise it stays 4.
                sourceHealth = sourceHealth is null
                    ? null
                    : sourceHealth with
                    {
                        SourceStateVersion = environmentChanged
                            ? sourceStateVersion + 1
                            : sourceStateVersion,
                        SourceInstanceVersion = targetVersion
                    };
                sourceStateVersion =
                    sourceHealth?.SourceStateVersion ?? sourceStateVersion;
                // With neither kind of health there is nothing to refresh. Otherwise one entry is
                // built, from the new source health or else from the stored observation, with any
                // rendering health attached.
                SourceObservationHealth[]? healthRefresh = sourceHealth is null
                    && renderingHealth is null
                    ? null
                    : [(sourceHealth ?? current.ToObservation())
                            .WithRenderingHealth(renderingHealth)];
                // One UTC round-trip timestamp is shared by the row and by all three times of the
                // command record.
                string updatedAtUtc = DateTimeOffset.UtcNow
                    .ToUniversalTime()
                    .ToString("O", System.Globalization.CultureInfo.InvariantCulture);
                // The previous intent shifts only on an environment change, and the rendering JSON
                // is replaced on either kind of change. The state goes through the reducer for the
                // payload's event, both Version and StateVersion advance by one, and the
                // observation versions keep their old values when no new health was built.
                repository.Update(current with
                {
                    CurrentIntent = schedule.Intent,
                    PreviousIntent = environmentChanged
                        ? current.CurrentIntent
                        : current.PreviousIntent,
                    ScheduleJson = normalizedSchedule,
                    RenderingStateJson = environmentChanged || renderingChanged
                        ? editedRenderingJson
                        : current.RenderingStateJson,
                    State = SourceConfigurationReducer.Reduce(
                        payload.Event,
                        current.State,
                        payload.ChannelId),
                    Version = targetVersion,
                    StateVersion = current.StateVersion + 1,
                    SourceObservationStateVersion = sourceHealth?.SourceStateVersion
                        ?? current.SourceObservationStateVersion,
                    RenderingObservationStateVersion = renderingHealth?.RenderingStateVersion
                        ?? current.RenderingObservationStateVersion,
                    UpdatedAtUtc = updatedAtUtc
                });
                // A command record is written only when the protocol assigns a scope to this
                // request, and it is written already Succeeded.
                string? commandScopes =
                    PlayoutOperatorCommandProtocol.ScopeForHostRequest(request);
                if (commandScopes is not null)
                    new OperatorCommandRepository(connection).Insert(new(
                        request.RequestId,
                        HostedDeliveryProtocol.Version,
                        actor,
                        commandScopes,
                        OperatorCommandState.Succeeded,
                        updatedAtUtc,
                        updatedAtUtc,
                        updatedAtUtc));
                if (renderingHealth is not null)
                    await QueueRenderingRefreshEffectsAsync(
                        repository,
                        payload.ChannelId,
                        renderingHealth,
                        cancellationToken);
                // The health entries are combined with the target health claim captured before the
                // mutation.
                SourceConfigurationHealthRefresh[]? sourceHealthRefresh =
                    CreateSourceConfigurationHealthRefresh(
                        healthRefresh,
                        actorTargetHealth,
                        actorCanPublishHealth);
                if (sourceHealthRefresh is not null)
                    await QueueSourceConfigurationHealthRefreshAsync(
                        repository,
                        sourceHealthRefresh,
                        token);
                // The response carries the runtime state read back after the update. The new
                // revision is returned as the runtime channel version only when the environment or
                // the rendering changed, and null otherwise.
                return new SourceConfigurationUpdateResult(
                    Success(
                        request.RequestId,
                        "source.configuration.updated",
                        new()
                        {
                            ["SourceConfiguration"] =
                                JsonSerializer.SerializeToElement(
                                    repository.TryGetRuntime(payload.ChannelId),
                                    PlayoutContractsJsonContext.Default
                                        .SourceConfigurationRuntimeState)
                        }),
                    environmentChanged || renderingChanged
                        ? targetVersion
                        : null);
            },
            cancellationToken);
        // Only whether health was queued matters below, and the result is returned with this field
        // cleared.
        IReadOnlyList<SourceObservationHealth>? liveHealth =
            result.LiveHealthRefresh;
        result.LiveHealthRefresh = null;
        // The runtime channel is updated only if its version still equals the returned value, and
        // then it moves one beyond it. Example: a returned 7 with the channel at 7 updates to 8; a
        // channel already at 8 is left alone.
        if (result.RuntimeChannelVersion is not null)
        {
            PlayoutChannel channel = await LoadChannelByIdAsync(runtime, payload.ChannelId, cancellationToken);
            if (channel.Version == result.RuntimeChannelVersion.Value)
                await runtime.UpdateChannelAsync(
                    RuntimeUpdateRequest(
                        channel,
                        actor,
                        TransmissionPublicationProgress.NotRecorded,
                        channel.Version + 1),
                    0,
                    cancellationToken);
        }
        // Queued health is applied to the configuration the mutation reports as applied, using the
        // same captured target health.
        if (liveHealth is not null)
            await ApplyQueuedSourceConfigurationHealthAsync(
                result.AppliedSourceConfiguration,
                actorTargetHealth,
                actorCanPublishHealth,
                cancellationToken);
        return result;
    }
}
