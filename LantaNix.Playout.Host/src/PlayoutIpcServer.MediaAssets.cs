/*
 * Handles IPC requests that edit media items, manage watch folders, refresh or relink media, and
 * list or create live inputs, along with demo helpers that fill an idle channel's missing material
 * and splice demo blocks into a draft rundown. Each request handler follows the same path. It
 * first checks the configuration gate, or database readiness for the read-only live-input list. It
 * then deserializes the payload through the source-generated contract context, rejects a JSON
 * null, checks any file path against the allowed roots, and calls the media or live-input service.
 * Finally it maps the result to a DTO inside a Success envelope. Exceptions that the error
 * predicates accept become failure envelopes, and all others propagate. The demo helpers share the
 * "block-demo-" and "layer-demo-" id prefixes to recognise earlier demo content.
 */
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using LantaNix.Playout.Application.Demo;
using LantaNix.Playout.Application.Media;
using LantaNix.Playout.Application.Inputs;
using LantaNix.Playout.Application.Schedules;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Adds a LOCAL slate, fallback and filler to an idle demo channel that lacks
    /// them — demo content only, built from the demo ident and music clip
    /// (registered but not linked is exactly the "unavailable asset" the
    /// fail-closed start rejects). The reconfigured channel is persisted.
    /// </summary>
    private async Task<string[]> ConfigureEmptyChannelMaterialAsync(
        PlayoutChannel channel,
        IReadOnlyDictionary<string, DemoMediaItem> media,
        string actor,
        string commandId,
        CancellationToken cancellationToken)
    {
        // The configuration is read before the state check, but it is only used once the channel
        // is confirmed idle and both demo items are present.
        var current = channel.Configuration;
        // A channel that is no longer idle must not be reconfigured under a
        // running pipeline.
        if (channel.State != PlayoutChannelState.Idle
            || !media.TryGetValue("ident", out var ident)
            || !media.TryGetValue("music-clip", out var filler))
        {
            // An empty result means nothing was changed, persisted or audited. That happens when
            // the channel is not idle or when the "ident" or "music-clip" entry is absent from the
            // media map.
            return [];
        }
        // Collects the names of the roles this call fills. The capacity of three matches the three
        // roles it can fill.
        var added = new List<string>(3);
        if (!current.HasDefaultSlate)
        {
            added.Add("defaultSlate");
        }
        if (!current.HasFallback)
        {
            added.Add("fallback");
        }
        if (!current.HasFiller)
        {
            added.Add("filler");
        }
        // A channel that already has all three roles is left untouched, with no Reconfigure, no
        // save and no audit entry.
        if (added.Count == 0)
        {
            return [];
        }

        // Every field is copied from the current configuration except the missing roles. Both
        // slate and fallback take the ident's revision, and the filler slot takes the music clip's
        // revision. For example, a channel with a slate but no fallback or filler keeps its slate
        // id and gets ident and music-clip revisions, and the method returns ["fallback",
        // "filler"].
        var updated = new PlayoutChannelConfiguration(
            current.Name,
            current.TimeZoneId,
            current.BroadcastDayStart,
            current.Format,
            current.HasDefaultSlate ? current.DefaultSlateAssetRevisionId : ident.RevisionId,
            current.HasFallback ? current.FallbackAssetRevisionId : ident.RevisionId,
            current.HasFiller ? current.FillerPolicyId : filler.RevisionId,
            current.PreparationWindow,
            current.RecoveryPolicy,
            current.AutoStartPolicy,
            current.AudioNormalisation,
            current.MovingPreview,
            current.RequireAgeRating,
            current.ControlRecording);
        // The revision is captured before Reconfigure. That way the same pre-change value is given
        // to both Reconfigure and SaveAsync, even if Reconfigure advances channel.Revision.
        var expected = channel.Revision;
        channel.Reconfigure(updated, expected);
        // Persists the reconfigured channel together with a "channel.demo.configure" audit record
        // that carries the actor and command id.
        await _database.SaveAsync(
            channel,
            expected,
            cancellationToken,
            Audit(actor, "channel.demo.configure", channel.Id, commandId, "Succeeded", null));
        // Returns the role names in slate, fallback, filler order, limited to those that were
        // missing.
        return added.ToArray();
    }

    private async Task<LantaNix.Playout.Domain.Media.MediaLibraryEntry?> DescribeDemoMediaAsync(
        string assetId,
        string title,
        string category,
        LantaNix.Playout.Domain.Media.MediaAgeRating ageRating,
        string actor,
        string commandId,
        CancellationToken cancellationToken)
    {
        // An asset id unknown to the database yields null rather than an exception, so callers
        // must handle a missing demo item.
        var existing = await _database.GetMediaAsync(assetId, cancellationToken);
        if (existing is null)
        {
            return null;
        }

        var current = existing.Asset;
        // Title and category are compared ordinally and the rating by equality. The "demo" tag is
        // matched case-insensitively. When all four already agree, the stored entry is returned
        // without an update or audit.
        if (string.Equals(current.Title, title, StringComparison.Ordinal)
            && string.Equals(current.Category, category, StringComparison.Ordinal)
            && current.AgeRating == ageRating
            && current.Tags.Contains("demo", StringComparer.OrdinalIgnoreCase))
        {
            return existing;
        }

        // Otherwise the asset is rewritten with the given title, category and rating. The tag list
        // is replaced by just "demo" and DoNotAir is forced to false. The external id, description
        // and rights window are kept, and the current revision is passed as the expected one.
        await _mediaService.UpdateAssetAsync(
            current.Id,
            title,
            current.ExternalId,
            category,
            ["demo"],
            current.Description,
            false,
            current.RightsStart,
            current.RightsEnd,
            current.Revision,
            actor,
            commandId,
            cancellationToken,
            ageRating);
        // The entry is re-read so the returned value reflects the update instead of the stale copy
        // loaded above.
        return await _database.GetMediaAsync(assetId, cancellationToken);
    }

    private async Task<RundownVersion> RequireDemoDraftAsync(
        string channelId,
        DateOnly date,
        string actor,
        string commandId,
        CancellationToken cancellationToken)
    {
        var workspace = await _scheduleService.GetWorkspaceAsync(channelId, date, cancellationToken);
        // With no rundown for the date, one is created. The null-forgiving Draft access relies on
        // CreateAsync returning a workspace that holds a draft.
        if (workspace.Rundown is null)
        {
            workspace = await _scheduleService.CreateAsync(channelId, date, actor, commandId, DateTimeOffset.UtcNow, cancellationToken);
            return workspace.Draft!;
        }

        // An existing draft is reused. Only when the rundown exists but has no draft is a next
        // draft created, stamped with the current UTC time.
        return workspace.Draft
            ?? await _scheduleService.CreateNextDraftAsync(channelId, date, actor, commandId, DateTimeOffset.UtcNow, cancellationToken);
    }

    private static ScheduleOrderKey NextBlockKey(RundownVersion draft)
    {
        // Earlier demo blocks are ignored, so the key follows the last non-demo block. An empty
        // draft, or one holding only demo blocks, gets ScheduleOrderKey.First.
        var blocks = draft.Blocks.Where(block => !block.Id.StartsWith("block-demo-", StringComparison.Ordinal)).ToArray();
        return blocks.Length == 0
            ? ScheduleOrderKey.First
            : ScheduleOrderKey.After(blocks.Max(block => block.OrderKey));
    }

    private static RundownVersion WithDemoDay(RundownVersion draft, DemoDayComposition composition)
    {
        // Previous demo blocks are dropped before the composition's blocks are appended. Repeated
        // calls therefore replace demo content rather than accumulating it, while non-demo blocks
        // keep their order.
        var blocks = draft.Blocks.Where(block => !block.Id.StartsWith("block-demo-", StringComparison.Ordinal))
            .Concat(composition.Blocks)
            .ToArray();
        // Secondary events get the same treatment using the "layer-demo-" prefix.
        var layers = draft.SecondaryEvents.Where(layer => !layer.Id.StartsWith("layer-demo-", StringComparison.Ordinal))
            .Concat(composition.Layers)
            .ToArray();
        // Builds a new version with the same id and version number and forces the state to Draft.
        // It clears three positional fields and carries the validation summary over. The revision
        // is raised by one, so a draft at revision 4 comes back at 5.
        return new RundownVersion(
            draft.Id,
            draft.RundownId,
            draft.VersionNumber,
            draft.CreatedBy,
            draft.CreatedAt,
            draft.BasedOnVersionId,
            RundownVersionState.Draft,
            null,
            null,
            draft.ValidationSummaryJson,
            null,
            draft.Revision + 1,
            blocks,
            layers);
    }

// IPC boundary: malformed JSON must map to a precise error envelope.
#pragma warning disable CA1031
    private async Task<IpcResponseEnvelope> HandleUpdateMediaAssetAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        // A non-null envelope means configuration is unavailable. It is returned before the
        // payload is read or any service is called.
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } failure)
        {
            return failure;
        }

        try
        {
            // A payload that deserializes to null, such as the literal JSON null, is turned into a
            // JsonException. It is then handled like malformed JSON rather than failing later on a
            // null reference.
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.UpdatePlayoutMediaAssetRequest)
                ?? throw new JsonException("Update media item payload is required.");
            // AgeRating is optional. Null passes through as null, and any other string is parsed
            // by ParseOutputEnum with the field name, so a bad value fails before anything is
            // stored.
            var asset = await _mediaService.UpdateAssetAsync(
                payload.AssetId,
                payload.Title,
                payload.ExternalId,
                payload.Category,
                payload.Tags,
                payload.Description,
                payload.DoNotAir,
                payload.RightsStart,
                payload.RightsEnd,
                payload.ExpectedRevision,
                actor,
                request.RequestId,
                cancellationToken,
                payload.AgeRating is null ? null : ParseOutputEnum<LantaNix.Playout.Domain.Media.MediaAgeRating>(payload.AgeRating, nameof(payload.AgeRating)));
            // The category is remembered only after the update succeeds. A rejected update
            // therefore records nothing.
            await RememberCategoriesAsync([payload.Category], cancellationToken);
            // The item is re-read to build the response. If it vanished between the update and
            // this read, a KeyNotFoundException is raised and handled by the catch below.
            var entry = await _database.GetMediaAsync(asset.Id, cancellationToken)
                ?? throw new KeyNotFoundException($"Media item '{asset.Id}' no longer exists.");
            var response = new UpdatePlayoutMediaAssetResponse(ToMediaItemDto(entry));
            return Success(request.RequestId, "media.asset.updated", JsonSerializer.SerializeToElement(response, PlayoutContractsJsonContext.Default.UpdatePlayoutMediaAssetResponse));
        }
        catch (Exception exception) when (IsMediaRequestError(exception))
        {
            // Only exceptions accepted by IsMediaRequestError reach this line, and they become a
            // failure envelope keyed by the request id. Any other exception leaves the handler.
            return MediaFailure(request.RequestId, exception);
        }
    }

    private async Task<IpcResponseEnvelope> HandleCreateMediaWatchFolderAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } failure)
        {
            return failure;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.CreatePlayoutMediaWatchFolderRequest)
                ?? throw new JsonException("Create watch folder payload is required.");
            // The path check runs before the service call, so a refused path creates nothing and
            // returns its own envelope.
            if (await RefusePathOutsideRootsAsync(
                    request.RequestId, payload.CanonicalPath, cancellationToken) is { } blocked)
            {
                return blocked;
            }
            // The stability window arrives in milliseconds and is converted to a TimeSpan. For
            // example, 5000 becomes five seconds.
            var folder = await _mediaService.CreateWatchFolderAsync(
                payload.Name,
                payload.CanonicalPath,
                payload.IncludeSubfolders,
                TimeSpan.FromMilliseconds(payload.StabilityWindowMilliseconds),
                actor,
                request.RequestId,
                cancellationToken);
            var response = new CreatePlayoutMediaWatchFolderResponse(ToMediaWatchFolderDto(folder));
            return Success(request.RequestId, "media.watch.created", JsonSerializer.SerializeToElement(response, PlayoutContractsJsonContext.Default.CreatePlayoutMediaWatchFolderResponse));
        }
        catch (Exception exception) when (IsMediaRequestError(exception))
        {
            return MediaFailure(request.RequestId, exception);
        }
    }

    private async Task<IpcResponseEnvelope> HandleRefreshMediaAvailabilityAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } failure)
        {
            return failure;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.RefreshPlayoutMediaAvailabilityRequest)
                ?? throw new JsonException("Refresh media availability payload is required.");
            // No path check is made here because the request names only an asset id.
            var entry = await _mediaService.RefreshAvailabilityAsync(
                payload.AssetId,
                actor,
                request.RequestId,
                cancellationToken);
            var response = new RefreshPlayoutMediaAvailabilityResponse(ToMediaItemDto(entry));
            return Success(request.RequestId, "media.availability.refreshed", JsonSerializer.SerializeToElement(response, PlayoutContractsJsonContext.Default.RefreshPlayoutMediaAvailabilityResponse));
        }
        catch (Exception exception) when (IsMediaRequestError(exception))
        {
            return MediaFailure(request.RequestId, exception);
        }
    }

    private async Task<IpcResponseEnvelope> HandleRelinkMediaAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } failure)
        {
            return failure;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.RelinkPlayoutMediaRequest)
                ?? throw new JsonException("Relink media payload is required.");
            // The replacement path must pass the same root check as watch-folder paths before the
            // asset is relinked.
            if (await RefusePathOutsideRootsAsync(
                    request.RequestId, payload.ReplacementPath, cancellationToken) is { } blocked)
            {
                return blocked;
            }
            var entry = await _mediaService.RelinkAsync(
                payload.AssetId,
                payload.ReplacementPath,
                payload.ExpectedRevision,
                actor,
                request.RequestId,
                cancellationToken);
            var response = new RelinkPlayoutMediaResponse(ToMediaItemDto(entry));
            return Success(request.RequestId, "media.location.relinked", JsonSerializer.SerializeToElement(response, PlayoutContractsJsonContext.Default.RelinkPlayoutMediaResponse));
        }
        catch (Exception exception) when (IsMediaRequestError(exception))
        {
            return MediaFailure(request.RequestId, exception);
        }
    }

    private async Task<IpcResponseEnvelope> HandleUpdateMediaWatchFolderAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } failure)
        {
            return failure;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.UpdatePlayoutMediaWatchFolderRequest)
                ?? throw new JsonException("Update watch folder payload is required.");
            if (await RefusePathOutsideRootsAsync(
                    request.RequestId, payload.CanonicalPath, cancellationToken) is { } blocked)
            {
                return blocked;
            }
            // The current folder is looked up in the media snapshot. SingleOrDefault throws if two
            // folders share the id, and a missing id becomes a KeyNotFoundException.
            var snapshot = await _mediaService.GetSnapshotAsync(null, 1, 0, cancellationToken);
            var folder = snapshot.WatchFolders.SingleOrDefault(folder => folder.Id == payload.Id)
                ?? throw new KeyNotFoundException($"Watch folder '{payload.Id}' no longer exists.");
            // The looked-up folder is passed in along with the client's expected revision, so the
            // service gets both the stored state and the revision the client edited against.
            var updated = await _mediaService.UpdateWatchFolderAsync(
                folder,
                payload.Name,
                payload.CanonicalPath,
                payload.IncludeSubfolders,
                TimeSpan.FromMilliseconds(payload.StabilityWindowMilliseconds),
                payload.Enabled,
                payload.ExpectedRevision,
                actor,
                request.RequestId,
                cancellationToken);
            var response = new UpdatePlayoutMediaWatchFolderResponse(ToMediaWatchFolderDto(updated));
            return Success(request.RequestId, "media.watch.updated", JsonSerializer.SerializeToElement(response, PlayoutContractsJsonContext.Default.UpdatePlayoutMediaWatchFolderResponse));
        }
        catch (Exception exception) when (IsMediaRequestError(exception))
        {
            return MediaFailure(request.RequestId, exception);
        }
    }

    private async Task<IpcResponseEnvelope> HandleDeleteMediaWatchFolderAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } failure)
        {
            return failure;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.DeletePlayoutMediaWatchFolderRequest)
                ?? throw new JsonException("Delete watch folder payload is required.");
            // The delete is checked against the expected revision. The response echoes the
            // requested id without re-reading anything.
            await _mediaService.DeleteWatchFolderAsync(
                payload.Id,
                payload.ExpectedRevision,
                actor,
                request.RequestId,
                cancellationToken);
            var response = new DeletePlayoutMediaWatchFolderResponse(payload.Id);
            return Success(request.RequestId, "media.watch.deleted", JsonSerializer.SerializeToElement(response, PlayoutContractsJsonContext.Default.DeletePlayoutMediaWatchFolderResponse));
        }
        catch (Exception exception) when (IsMediaRequestError(exception))
        {
            return MediaFailure(request.RequestId, exception);
        }
    }

    private async Task<IpcResponseEnvelope> HandleGetLiveInputsAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        // This read-only listing checks only database readiness, not the configuration gate, and
        // it takes no actor because nothing is changed or audited.
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "Live-input data is still loading.");
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.GetPlayoutLiveInputsRequest)
                ?? throw new JsonException("Get live inputs payload is required.");
            // The service receives the raw channel id, while the snapshot below reports the
            // trimmed id.
            var inputs = await _liveInputService.ListAsync(payload.ChannelId, cancellationToken);
            // DTO conversions run concurrently through Task.WhenAll, and the result array keeps
            // the order of the inputs. The protocol list and the boolean flag are fixed values,
            // not read from the services.
            var snapshot = new PlayoutLiveInputWorkspaceSnapshot(
                payload.ChannelId.Trim(),
                await Task.WhenAll(inputs.Select(input => ToLiveInputDtoAsync(input, cancellationToken))),
                DateTimeOffset.UtcNow,
                true,
                ["Hls", "Rtsp", "Rtmp"]);
            return Success(request.RequestId, "live_input.workspace.snapshot", JsonSerializer.SerializeToElement(snapshot, PlayoutContractsJsonContext.Default.PlayoutLiveInputWorkspaceSnapshot));
        }
        catch (Exception exception) when (IsLiveInputRequestError(exception))
        {
            return LiveInputFailure(request.RequestId, exception);
        }
    }

    private async Task<IpcResponseEnvelope> HandleCreateLiveInputAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } failure)
        {
            return failure;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.CreatePlayoutLiveInputRequest)
                ?? throw new JsonException("Create live input payload is required.");
            // In the free edition, the channel's existing live inputs are counted from the
            // database before creation, and FreeEditionPolicy decides whether another one is
            // refused.
            if (IsFreeEdition &&
                FreeEditionPolicy.RefusesAnotherLiveInput(
                    (await _database.ListLiveInputsAsync(payload.ChannelId, cancellationToken)).Count))
            {
                return Failure(request.RequestId, "entitlement.free.live_inputs",
                    "The free edition has one live input per channel.");
            }
            // The new input gets an id made from a GUID in "N" format, which is 32 hex digits with
            // no hyphens.
            var input = CreateLiveInput(payload, $"live-input-{Guid.NewGuid():N}", 0);
            // The response is built from the saved input returned by the service, not from the
            // locally constructed one.
            var saved = await _liveInputService.CreateAsync(input, actor, request.RequestId, cancellationToken);
            var response = new CreatePlayoutLiveInputResponse(await ToLiveInputDtoAsync(saved, cancellationToken));
            return Success(request.RequestId, "live_input.created", JsonSerializer.SerializeToElement(response, PlayoutContractsJsonContext.Default.CreatePlayoutLiveInputResponse));
        }
        catch (Exception exception) when (IsLiveInputRequestError(exception))
        {
            return LiveInputFailure(request.RequestId, exception);
        }
    }
}
#pragma warning restore CA1031
