/*
 * Tears down ended channel runtimes, builds the runtime status DTOs operators see, lists fonts,
 * renders branding previews, persists audited state transitions and decides how a start recovers
 * from a saved engine checkpoint. Finalization persists the outcome under the channel's gate and
 * releases the gate while runtime resources are released. It then takes the gate again to move the
 * channel to Idle and drop it from `_active`. Snapshots read the stored channel and the matching
 * `_active` entry, and each result is cached in `_lastSnapshots` with a rebuild delegate. Every
 * state change goes through `TransitionAsync`, which saves against the revision the channel had
 * before the change.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;
using System.Text.Json;

namespace LantaNix.Playout.Host;

/// <summary>
/// Owns the supervised runtimes and serialises all state transitions through
/// the persistence boundary and a per-channel single-writer gate.
/// </summary>
internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Runs once a runtime has ended, with `failure` null for a normal completion. Every exception,
    /// from either gated phase or from resource release, ends in the outer catch, which records it
    /// and hands it to `OutputRelease` waiters.
    /// </summary>
    private async Task FinalizeRuntimeAsync(ActiveChannelRuntime active, Exception? failure)
    {
        var gate = Gate(active.ChannelId);
        Exception? bookkeepingFailure = null;
        try
        {
            // Waits with `CancellationToken.None`, as do the persistence calls below, so
            // bookkeeping cannot be abandoned halfway by a caller's cancellation.
            await gate.WaitAsync(CancellationToken.None);
            try
            {
                // Acts only if `_active` still holds this exact runtime instance; a different
                // runtime registered under the same channel id is left untouched.
                if (_active.TryGetValue(active.ChannelId, out var current) &&
                    ReferenceEquals(current, active))
                {
                    var channel = await RequireChannelAsync(
                        active.ChannelId,
                        CancellationToken.None);

                    // A normal completion moves a channel that is playing program, playing slate
                    // or stopping to Stopped; any other state is left as it is.
                    if (failure is null &&
                        channel.State is PlayoutChannelState.PlayingProgram
                            or PlayoutChannelState.PlayingSlate or PlayoutChannelState.Stopping)
                    {
                        await TransitionAsync(
                            channel,
                            PlayoutChannelState.Stopped,
                            "playout-host",
                            "runtime-completed",
                            CancellationToken.None);
                    }
                    else if (
                        failure is not null &&
                        channel.State is not PlayoutChannelState.Failed &&
                        PlayoutChannelStateMachine.CanTransition(
                            channel.State,
                            PlayoutChannelState.Failed))
                    {
                        // A failed runtime moves the channel to Failed only when it is not already
                        // Failed and the state machine allows the move, storing a code derived
                        // from the exception.
                        await TransitionAsync(
                            channel,
                            PlayoutChannelState.Failed,
                            "playout-host",
                            "runtime-failed",
                            CancellationToken.None,
                            FailureCode(failure));
                    }
                }
            }
            catch (Exception exception)
            {
                // The persistence error is held rather than thrown, so the gate is still released
                // and resources are still released before it surfaces.
                bookkeepingFailure = exception;
            }
            finally
            {
                gate.Release();
            }

            // Runs outside the gate, so other gated work on this channel can proceed while the
            // runtime's resources are being released.
            await ReleaseRuntimeResourcesAsync(active);

            // Any throw here or just below skips the second phase, so the channel is neither moved
            // to Idle nor removed from `_active`.
            _outputReleaseFailures.ThrowIfUnconfirmed(active.ChannelId);

            if (bookkeepingFailure is not null)
            {
                throw new InvalidOperationException(
                    "Channel shutdown state could not be persisted.",
                    bookkeepingFailure);
            }

            // The gate was released during resource release, so the identity check is repeated
            // before touching state again.
            await gate.WaitAsync(CancellationToken.None);
            try
            {
                if (_active.TryGetValue(active.ChannelId, out var current) &&
                    ReferenceEquals(current, active))
                {
                    var channel = await RequireChannelAsync(
                        active.ChannelId,
                        CancellationToken.None);

                    // Only a normal completion that reached Stopped becomes Idle; a runtime that
                    // ended with a failure leaves the channel where the first phase put it.
                    if (failure is null &&
                        channel.State == PlayoutChannelState.Stopped)
                    {
                        await TransitionAsync(
                            channel,
                            PlayoutChannelState.Idle,
                            "playout-host",
                            "runtime-stopped",
                            CancellationToken.None);
                    }

                    // During host shutdown the engine checkpoint is kept rather than deleted.
                    if (Volatile.Read(ref _shuttingDown) == 0)
                    {
                        await _database.DeleteEngineCheckpointAsync(
                            active.ChannelId,
                            CancellationToken.None);
                    }

                    CompleteTransferRunReceipt(active.TransferRun, releaseFailure: null);
                    // The key/value overload removes the entry only if it still maps to this same
                    // instance.
                    _active.TryRemove(new KeyValuePair<string, ActiveChannelRuntime>(
                        active.ChannelId,
                        active));
                }

                // Signalled whether or not this runtime was still registered, so anything awaiting
                // its output release is never left waiting.
                active.OutputRelease.TrySetResult(null);
            }
            finally
            {
                gate.Release();
            }
        }
        catch (Exception exception)
        {
            // Both the finalization error and any error from completing the receipt are recorded
            // against the channel.
            _outputReleaseFailures.Record(active.ChannelId, exception);
            try
            {
                CompleteTransferRunReceipt(active.TransferRun, exception);
            }
            catch (Exception receiptException)
            {
                _outputReleaseFailures.Record(active.ChannelId, receiptException);
            }

            // Explicit shutdown awaits this signal and therefore cannot report clean
            // termination after finalization itself failed.
            active.OutputRelease.TrySetResult(exception);

            HostLogging.ForChannel(_logger, active.ChannelId)
                .Error(exception, "Channel runtime finalization failed");
        }
    }

    /// <summary>
    /// Reads the stored channel and the live runtime, then caches the snapshot. For an active
    /// runtime the cache also keeps a delegate that rebuilds from a newer runtime view. That
    /// rebuild uses the channel state read here and this snapshot's cue preview and journal fields,
    /// so only engine-derived values are refreshed.
    /// </summary>
    private async Task<PlayoutChannelRuntimeDto> SnapshotLockedAsync(
        string channelId,
        CancellationToken cancellationToken)
    {
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        _active.TryGetValue(channelId, out var active);
        var snapshot = BuildSnapshot(channel, active);
        _lastSnapshots[channelId] = new RuntimeSnapshotReadCache<
            ActiveChannelRuntime,
            PlayoutChannelRuntimeDto>(
                snapshot,
                active,
                active is null
                    ? null
                    : current => BuildSnapshot(channel, current, snapshot));
        return snapshot;
    }

    /// <summary>
    /// Builds one of two shapes. With no active runtime, only the id, stored state, failure code,
    /// timestamp and history-backlog failure are filled, with zeros, false and empty lists
    /// elsewhere. With an active runtime, fields come from the session snapshot and the runtime.
    /// </summary>
    private PlayoutChannelRuntimeDto BuildSnapshot(
        PlayoutChannel channel,
        ActiveChannelRuntime? active,
        PlayoutChannelRuntimeDto? cachedMetadata = null)
    {
        if (active is null)
        {
            // The history backlog is consulted only for inactive channels; an absent backlog means
            // no failure is reported.
            var historyFailure = _historyBacklogs.TryGetValue(channel.Id, out var backlog)
                ? backlog.Read().OperationalFailure
                : null;

            return new PlayoutChannelRuntimeDto(
                channel.Id,
                channel.State.StoredName(),
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                0,
                0,
                null,
                null,
                null,
                null,
                [],
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                0,
                0,
                0,
                0,
                0,
                false,
                channel.FailureCode,
                null,
                [],
                DateTimeOffset.UtcNow.ToString("O"),
                null,
                null,
                null,
                null,
                false,
                null,
                false,
                0,
                null,
                null,
                null,
                // Audit events can already be durable while this local state is still
                // running, so surface the write failure even before activation.
                historyFailure?.Since.ToString("O"),
                historyFailure?.Detail,
                null,
                false,
                null,
                null);
        }

        // Each call takes a fresh engine snapshot, so a cached rebuild still reports current
        // frames, outputs and audio.
        var snapshot = active.Session.GetSnapshot();
        // A protocol-valid previous action can keep its duration after the executor
        // has completed it. Identify only the planned action actually being emitted.
        var currentAction = snapshot.CurrentActionId is null
            ? null
            : active.Plan.Actions.FirstOrDefault(
                item => item.Id == snapshot.CurrentActionId);
        // Read once and used only when no cached metadata is passed.
        var journalFailure = active.ReadJournalFailure();
        // When `cachedMetadata` is given, the cue preview and journal-degradation fields come from
        // it rather than the runtime. The error code falls back to the channel's stored failure
        // code. The program preview is labelled "ProgramBeforeOutput" only when a path exists.
        // Preview and control-recording outputs are dropped from the output list.
        return new PlayoutChannelRuntimeDto(
            channel.Id,
            channel.State.StoredName(),
            active.OnAirSince.ToString("O"),
            active.BroadcastDate.ToString("yyyy-MM-dd"),
            active.ExecutionPlanId,
            active.Plan.RundownVersionId,
            snapshot.CurrentActionId,
            snapshot.CurrentEventId,
            active.EventTitle(snapshot.CurrentEventId),
            currentAction?.StartFrame,
            currentAction?.EndFrameExclusive,
            snapshot.NextActionId,
            snapshot.NextEventId,
            active.EventTitle(snapshot.NextEventId),
            snapshot.PlanFrame,
            snapshot.ReadyThroughPlanFrame,
            snapshot.UpcomingRiskActionId,
            snapshot.UpcomingRiskEventId,
            active.EventTitle(snapshot.UpcomingRiskEventId),
            snapshot.UpcomingRiskCode,
            [.. active.Session.GetGraphicsSnapshot().Select(layer => new PlayoutGraphicsLayerRuntimeDto(
                layer.LayerId,
                layer.EventId,
                layer.Kind.ToString(),
                layer.IsOnAir,
                layer.HasFailed,
                layer.ErrorCode,
                layer.ErrorDetail,
                layer.WarningCode,
                layer.WarningDetail))],
            cachedMetadata is not null
                ? cachedMetadata.CuePreviewPath
                : active.CuePreviewPath,
            cachedMetadata is not null
                ? cachedMetadata.CuePreviewCapturedAt
                : active.CuePreviewCapturedAt?.ToString("O"),
            cachedMetadata is not null
                ? cachedMetadata.CuePreviewActionId
                : active.CuePreviewActionId,
            cachedMetadata is not null
                ? cachedMetadata.CuePreviewErrorCode
                : active.CuePreviewErrorCode,
            snapshot.ProgramPreviewPath,
            snapshot.ProgramPreviewCapturedAt?.ToString("O"),
            snapshot.ProgramPreviewPlanFrame,
            snapshot.ProgramPreviewPath is null ? null : "ProgramBeforeOutput",
            snapshot.FramesDelivered,
            snapshot.FramesLateByMoreThanOneFrame,
            snapshot.MaximumLatenessMilliseconds,
            snapshot.FallbackActivations,
            snapshot.LiveSourceReturns,
            snapshot.IsUsingFallback,
            snapshot.ErrorCode ?? channel.FailureCode,
            snapshot.ErrorDetail,
            [.. snapshot.Outputs
                // Control taps are instrumentation, not playout inputs or variants.
                .Where(item =>
                    !MovingPreviewRoute.IsPreview(item.VariantId) &&
                    !ControlRecordingRoute.IsControlRecording(item.VariantId))
                .Select(item => ToDto(item, active.EndpointPolicies))],
            snapshot.UpdatedAt.ToString("O"),
            snapshot.AudioLevelLeftDbfs,
            snapshot.AudioLevelRightDbfs,
            snapshot.AudioPeakLeftDbfs,
            snapshot.AudioPeakRightDbfs,
            snapshot.AudioIsClipping,
            snapshot.AudioCapturedAt?.ToString("O"),
            snapshot.IsHeld,
            snapshot.OperatorControlSequence,
            snapshot.LastOperatorCommand,
            snapshot.LastOperatorActionId,
            snapshot.LastOperatorPlanFrame,
            cachedMetadata is not null
                ? cachedMetadata.JournalDegradedSince
                : journalFailure?.Since.ToString("O"),
            cachedMetadata is not null
                ? cachedMetadata.JournalDegradedDetail
                : journalFailure?.Detail,
            active.MovingPreviewPort is { } previewPort
                ? MovingPreviewRoute.PlaybackUrl(previewPort)
                : null,
            snapshot.CanReturnToLive,
            snapshot.WaitingForEventId,
            active.EventTitle(snapshot.WaitingForEventId));
    }

    /// <summary>
    /// Lists every known font and runs a Cyrillic check only for the requested family. The result
    /// is attached to fonts whose family matches case-insensitively, and all others get null. For
    /// example, with fonts Arial and Roboto and a check for "arial", only Arial carries the result.
    /// </summary>
    public async Task<ListSystemFontsResponse> ListSystemFontsAsync(
        string? checkCyrillicForFamily,
        CancellationToken cancellationToken)
    {
        var rasteriser = new GraphicsLayerRasteriser(_ffmpegPath, _fonts);
        bool? cyrillic = null;
        if (!string.IsNullOrWhiteSpace(checkCyrillicForFamily))
        {
            try
            {
                cyrillic = await rasteriser.SupportsCyrillicAsync(
                    checkCyrillicForFamily, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failing check is reported as unknown (null) rather than false, while
                // cancellation still propagates.
                cyrillic = null;
            }
        }

        return new ListSystemFontsResponse(
            [.. _fonts.List().Select(font => new PlayoutFontDto(
                font.Family,
                string.Equals(
                    font.Family, checkCyrillicForFamily, StringComparison.OrdinalIgnoreCase)
                    ? cyrillic
                    : null))]);
    }

    /// <summary>
    /// Resolves the media revisions referenced by enabled logo and squeeze layers, then renders the
    /// layers over the channel's existing preview image if one exists. It returns the rendered path
    /// and capture time.
    /// </summary>
    public async Task<RenderBrandingPreviewResponse> RenderBrandingPreviewAsync(
        string channelId,
        PlayoutSecondaryEventDto[] layerDtos,
        CancellationToken cancellationToken)
    {
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        var layers = layerDtos.Select(ScheduleContractMapper.ToDomain).ToArray();
        Dictionary<string, ResolvedScheduleSource> resolvedLogos = new(StringComparer.Ordinal);
        var now = DateTimeOffset.UtcNow;
        // Sources must be valid for one frame from now, for example 1/25 = 0.04 seconds at 25 fps.
        var requiredUntil = now.AddSeconds(1 / channel.Configuration.Format.FrameRate.AsDouble);
        // Disabled layers, other layer kinds and blank ids are skipped, and a revision shared by
        // several layers is inspected once.
        var revisionIds = layers
            .Where(layer => layer.Enabled)
            .Select(layer => layer.Data switch
            {
                LogoLayerData data => data.MediaAssetRevisionId,
                SqueezeLayerData data => data.BackgroundImageRevisionId,
                _ => null
            })
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .Distinct(StringComparer.Ordinal);
        foreach (var revisionId in revisionIds)
        {
            var inspection = await _database.InspectAsync(
                new ScheduleSourceReference(ScheduleSourceKind.MediaFile, revisionId),
                now, requiredUntil, cancellationToken);
            if (inspection.ResolvedSource is null)
            {
                // Any unresolved revision aborts the whole preview, using the inspection's detail
                // code when it has one.
                throw new InvalidOperationException(
                    inspection.Status.DetailCode ?? "media.revision.not_found");
            }
            resolvedLogos[revisionId] = inspection.ResolvedSource;
        }
        // Uses the same hashed file path that `PreviewPath` derives for this channel.
        var current = PreviewPath(channelId);
        var rendered = await new BrandingPreviewRenderer(_ffmpegPath, _previewDirectory).RenderAsync(
            channelId,
            channel.Configuration.Format,
            channel.Configuration.TimeZoneId,
            layers,
            revisionId => resolvedLogos.GetValueOrDefault(revisionId),
            File.Exists(current) ? current : null,
            cancellationToken);
        // A result missing an error code but also missing its path or capture time is still
        // treated as a failure.
        if (rendered.ErrorCode is not null || rendered.Path is null ||
            rendered.CapturedAt is null)
        {
            throw new InvalidOperationException(rendered.ErrorCode ?? "branding.render_failed");
        }
        return new RenderBrandingPreviewResponse(
            rendered.Path,
            rendered.CapturedAt.Value.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Names the file by the first 32 lowercase hex characters (16 bytes) of the SHA-256 of the
    /// UTF-8 channel id. Each channel id therefore maps to a fixed name that contains no characters
    /// from the id itself.
    /// </summary>
    private string PreviewPath(string channelId)
    {
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(channelId)))
            .ToLowerInvariant();
        return Path.Combine(_previewDirectory, digest[..32] + ".bmp");
    }

    /// <summary>
    /// Captures the revision before mutating, applies the transition in memory and saves against
    /// that revision. The save carries an audit record whose JSON detail holds the new state and
    /// failure code, unless `audit` is false.
    /// </summary>
    private async Task TransitionAsync(
        PlayoutChannel channel,
        PlayoutChannelState state,
        string actor,
        string commandId,
        CancellationToken cancellationToken,
        string? failureCode = null,
        bool audit = true,
        bool force = false)
    {
        var expectedRevision = channel.Revision;
        channel.TransitionTo(state, expectedRevision, failureCode, force);
        await _database.SaveAsync(channel, expectedRevision, cancellationToken,
            audit ? new OperatorAuditWrite(Required(actor, "actor"),
                "channel.runtime.transition", channel.Id, Required(commandId, "commandId"),
                "Succeeded",
                JsonSerializer.Serialize(new
                {
                    state = state.ToString(), failureCode
                })) : null);
    }

    /// <summary>
    /// Resumes only with a checkpoint, the Resume policy, an ordinally equal plan id and a frame
    /// inside the plan's span. For example, if the first action starts at 0 and the last ends at
    /// 90000, frame 89999 resumes and frame 90000 does not. It reads the first and last actions, so
    /// the plan needs at least one action.
    /// </summary>
    internal static bool ResumesFromCheckpoint(
        PlayoutRecoveryPolicy policy,
        PlayoutEngineCheckpoint? checkpoint,
        ExecutionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return checkpoint is not null &&
               policy == PlayoutRecoveryPolicy.Resume &&
               string.Equals(checkpoint.ExecutionPlanId, plan.Id, StringComparison.Ordinal) &&
               checkpoint.PlanFrame >= plan.Actions[0].StartFrame &&
               checkpoint.PlanFrame < plan.Actions[^1].EndFrameExclusive;
    }

    /// <summary>
    /// Returns the start context adjusted for recovery and reports through `resumesFromCheckpoint`
    /// whether the saved frame is resumed directly.
    /// </summary>
    private ChannelStartContext ApplyRecoveryDecision(
        PlayoutChannel channel,
        ChannelStartContext context,
        PlayoutEngineCheckpoint? checkpoint,
        out bool resumesFromCheckpoint)
    {
        resumesFromCheckpoint = ResumesFromCheckpoint(
            channel.Configuration.RecoveryPolicy,
            checkpoint,
            context.Plan);
        // Without a checkpoint the context is returned unchanged.
        if (checkpoint is null) return context;
        if (resumesFromCheckpoint)
        {
            // A direct resume only moves the starting frame; the plan itself is kept.
            return context with { StartingPlanFrame = checkpoint.PlanFrame };
        }

        // A disruptive resume has a persisted outage boundary even though broadcasting
        // cannot resume event-by-event. Start from that boundary with configured slate
        // coverage so the first published plan is an external change, never an implicit
        // replacement. A boundary at/after the active plan end keeps the plan's own
        // terminal coverage and just requires an explicit publication.
        if (channel.Configuration.RecoveryPolicy != PlayoutRecoveryPolicy.ResumeWithDisclosedGap)
        {
            // Policies other than the two handled here start from the context exactly as given.
            return context;
        }
        // The gap starts at the checkpoint frame, the persisted outage boundary.
        var recoveryStart = checkpoint.PlanFrame;
        var recoveryEnd = context.Plan.Actions[^1].EndFrameExclusive;
        if (recoveryStart >= recoveryEnd)
        {
            // A boundary at or after the plan's last frame keeps the original plan and context.
            return context;
        }
        var slate = context.Slate;
        // The id is derived from plan id, start frame and slate hash, so the same outage boundary
        // and slate always yield the same recovery plan id.
        var recoveryActionId = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(
                $"{context.Plan.Id}|recovery-slate|{recoveryStart}|{slate.IntegrityHash}")))
            .ToLowerInvariant();
        // Converts the boundary frame to wall-clock time from the broadcast day's start at the
        // channel frame rate.
        var recoveryStartsAt = FrameMath.TimestampAtFrame(
            context.Plan.BroadcastDay.StartsAt,
            recoveryStart,
            channel.Configuration.Format.FrameRate);
        // A single slate action fills every frame from the outage boundary to the original plan's
        // end.
        ExecutionPlanAction[] actions =
        [
            new(
                $"recovery-slate:{recoveryStart}",
                ExecutionActionKind.Slate,
                EventId: null,
                Source: slate,
                StartFrame: recoveryStart,
                EndFrameExclusive: recoveryEnd,
                StartsAt: recoveryStartsAt,
                EndsAt: context.Plan.BroadcastDay.EndsAt,
                SourceOffsetFrames: 0,
                Transition: EventTransitionKind.Cut,
                OverrunPolicy: EventOverrunPolicy.Continue,
                MissingPolicy: MissingSourcePolicy.StopAndSlate,
                EndBehavior: ExecutionActionEndBehavior.Normal)
        ];
        // Keeps the original plan's rundown, day, format hash, protocol and reservations, but its
        // only action is the slate. It adds one `recovery.slate_and_wait` entry at the boundary
        // frame.
        var plan = new ExecutionPlan(
            "recovery-" + recoveryActionId[..32],
            context.Plan.ChannelId,
            context.Plan.RundownVersionId,
            context.Plan.RundownContentHash,
            context.Plan.BroadcastDate,
            context.Plan.BroadcastDay,
            context.Plan.ChannelFormatHash,
            context.Plan.MinimumProtocolVersion,
            actions,
            [
                new(
                    "recovery.slate_and_wait",
                    context.Plan.ChannelId,
                    recoveryStart,
                    null)
            ],
            context.Plan.RequiredOutputReservations,
            recoveryActionId);
        // `WaitsForPublishedPlan` makes the runtime hold on this slate-only plan until a plan is
        // published.
        var recoveryContext = context with
        {
            Plan = plan,
            StartingPlanFrame = recoveryStart,
            WaitsForPublishedPlan = true
        };
        return recoveryContext;
    }

}
