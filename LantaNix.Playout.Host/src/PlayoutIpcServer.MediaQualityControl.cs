/*
 * Handles the IPC requests for media quality control, media ingest, asset deletion and
 * demo-channel filling. Each handler first returns early if the configuration check fails. It then
 * deserializes its payload through the source-generated contract context, calls a service or the
 * database, and wraps the result in a Success envelope with a fixed code. Exceptions accepted by
 * IsMediaRequestError (and, for the demo fill, by the schedule filter) become failure envelopes
 * rather than escaping. The demo fill chains most of the other steps: it generates files, enqueues
 * them, polls WaitForIngestAsync, describes the assets, records categories, composes a day into
 * the draft, validates it and may publish it.
 */
using System.Globalization;
using System.Net.Sockets;
using LantaNix.Playout.Application.Schedules;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Application.Media;
using Serilog;
using System.Text.Json;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Infrastructure.Persistence;
using LantaNix.Playout.Application.Demo;
using LantaNix.Playout.Domain.Demo;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Infrastructure.Inputs;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Saves category names for later reuse. Any failure except cancellation is logged as a warning
    /// and swallowed, so a save never fails because of this step, while cancellation still
    /// propagates to the caller.
    /// </summary>
    private async Task RememberCategoriesAsync(
        IEnumerable<string> categories,
        CancellationToken cancellationToken)
    {
        try { await _database.RememberMediaCategoriesAsync(categories, cancellationToken); }
        catch (Exception error) when (error is not OperationCanceledException)
        { _logger.Warning(error, "Could not remember the category names of this save."); }
    }

    /// <summary>
    /// Runs a sampled check inline and returns the refreshed media item. Full-file checks are
    /// refused here and must go through HandleEnqueueMediaQualityControlAsync.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleRunMediaQualityControlAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var validationFailure = RejectConfigurationIfUnavailable(request.RequestId);
        if (validationFailure is not null) return validationFailure;
        // While the service reference is still null, the request gets a "not ready" failure
        // instead of waiting; Volatile.Read makes sure the latest published reference is seen.
        var qc = Volatile.Read(ref _mediaQcService);
        if (qc is null) return Failure(request.RequestId, "media.qc.runtime_not_ready", "Media quality control is still starting.");
        try
        {
            var body = JsonSerializer.Deserialize(
                request.Payload, PlayoutContractsJsonContext.Default.RunPlayoutMediaQualityControlRequest)
                ?? throw new JsonException("Media quality-control payload is required.");
            // Enum.TryParse also accepts numeric text such as "7", so Enum.IsDefined is needed to
            // reject numbers that match no member; ignoreCase lets "sampled" through.
            if (!Enum.TryParse<MediaQualityControlMode>(body.Mode, ignoreCase: true, out var mode)
                || !Enum.IsDefined(mode))
                throw new ArgumentException("Quality-control mode must be Sampled or Full.", nameof(body.Mode));
            // A Full value that parses correctly is still refused, because a whole-file scan
            // belongs to the background queue.
            if (mode == MediaQualityControlMode.Full)
                throw new ArgumentException("Full-file quality control must use the background queue.", nameof(body.Mode));
            var entry = await qc.RunAsync(
                body.AssetId, mode, actor, request.RequestId, cancellationToken);
            return Success(request.RequestId, "media.qc.completed",
                JsonSerializer.SerializeToElement(new RunPlayoutMediaQualityControlResponse(ToMediaItemDto(entry)),
                    PlayoutContractsJsonContext.Default.RunPlayoutMediaQualityControlResponse));
        }
        catch (Exception exception) when (IsMediaRequestError(exception))
        {
            return MediaFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// The worker reference is only checked for readiness; the job itself is written through
    /// _database, and the response echoes the stored job.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleEnqueueMediaQualityControlAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var validationFailure = RejectConfigurationIfUnavailable(request.RequestId);
        if (validationFailure is not null) return validationFailure;
        var worker = Volatile.Read(ref _mediaQcQueue);
        if (worker is null) return Failure(request.RequestId, "media.qc.runtime_not_ready", "Media quality control is still starting.");
        try
        {
            var body = JsonSerializer.Deserialize(
                request.Payload, PlayoutContractsJsonContext.Default.EnqueuePlayoutMediaQualityControlRequest)
                ?? throw new JsonException("Media quality-control enqueue payload is required.");
            // This comparison is ordinal and case-sensitive, so "full" is refused here even though
            // the inline handler accepts any casing.
            if (!string.Equals(body.Mode, "Full", StringComparison.Ordinal))
                throw new ArgumentException("Only full-file quality control uses the background queue.", nameof(body.Mode));
            var job = await _database.EnqueueMediaQcJobAsync(
                body.AssetId, body.RevisionId, body.Mode, actor, request.RequestId, cancellationToken);
            return Success(request.RequestId, "media.qc.queued",
                JsonSerializer.SerializeToElement(new EnqueuePlayoutMediaQualityControlResponse(ToMediaQcJobDto(job)),
                    PlayoutContractsJsonContext.Default.EnqueuePlayoutMediaQualityControlResponse));
        }
        catch (Exception exception) when (IsMediaRequestError(exception))
        {
            return MediaFailure(request.RequestId, exception);
        }
    }

    private async Task<IpcResponseEnvelope> HandleCancelMediaQualityControlAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var validationFailure = RejectConfigurationIfUnavailable(request.RequestId);
        if (validationFailure is not null) return validationFailure;
        var worker = Volatile.Read(ref _mediaQcQueue);
        if (worker is null) return Failure(request.RequestId, "media.qc.runtime_not_ready", "Media quality control is still starting.");
        try
        {
            var body = JsonSerializer.Deserialize(
                request.Payload, PlayoutContractsJsonContext.Default.CancelPlayoutMediaQualityControlRequest)
                ?? throw new JsonException("Media quality-control cancellation payload is required.");
            // The job id and expected revision from the payload are passed unchanged to the
            // worker, which returns the job as it stands after cancellation.
            var job = await worker.CancelAsync(
                body.JobId, body.ExpectedRevision, actor, request.RequestId, cancellationToken);
            return Success(request.RequestId, "media.qc.cancelled",
                JsonSerializer.SerializeToElement(new CancelPlayoutMediaQualityControlResponse(ToMediaQcJobDto(job)),
                    PlayoutContractsJsonContext.Default.CancelPlayoutMediaQualityControlResponse));
        }
        catch (Exception exception) when (IsMediaRequestError(exception))
        {
            return MediaFailure(request.RequestId, exception);
        }
    }

    private async Task<IpcResponseEnvelope> HandleEnqueueMediaFilesAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var validationFailure = RejectConfigurationIfUnavailable(request.RequestId);
        if (validationFailure is not null) return validationFailure;
        try
        {
            var body = JsonSerializer.Deserialize(
                request.Payload, PlayoutContractsJsonContext.Default.EnqueuePlayoutMediaFilesRequest)
                ?? throw new JsonException("Media enqueue payload is required.");
            // Every path is checked against the allowed roots before anything is queued, so the
            // first refused path returns its failure and none of the batch is enqueued.
            foreach (var sourcePath in body.SourcePaths)
            {
                var refusal = await RefusePathOutsideRootsAsync(request.RequestId, sourcePath, cancellationToken);
                if (refusal is not null) return refusal;
            }

            var jobs = await _mediaService.EnqueueAsync(body.SourcePaths, actor, request.RequestId, cancellationToken);
            var response = new EnqueuePlayoutMediaFilesResponse(jobs.Select(ToMediaIngestJobDto).ToArray());
            return Success(request.RequestId, "media.ingest.queued",
                JsonSerializer.SerializeToElement(response,
                    PlayoutContractsJsonContext.Default.EnqueuePlayoutMediaFilesResponse));
        }
        catch (Exception exception) when (IsMediaRequestError(exception))
        {
            return MediaFailure(request.RequestId, exception);
        }
    }

    private async Task<IpcResponseEnvelope> HandleDeleteMediaAssetsAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var validationFailure = RejectConfigurationIfUnavailable(request.RequestId);
        if (validationFailure is not null) return validationFailure;
        try
        {
            var body = JsonSerializer.Deserialize(
                request.Payload, PlayoutContractsJsonContext.Default.DeletePlayoutMediaAssetsRequest)
                ?? throw new JsonException("Delete media payload is required.");
            // The result separates assets that were deleted from assets that were refused, and
            // refused ones carry the broadcast dates and channels that still use them.
            var result = await _mediaService.DeleteAsync(
                body.AssetIds, actor, request.RequestId, cancellationToken);
            // Dates are written as yyyy-MM-dd with the invariant culture so the text does not
            // depend on the host's locale; a null ChannelNames stays null in the DTO.
            var response = new DeletePlayoutMediaAssetsResponse(
                result.Deleted.ToArray(),
                result.Refused.Select(item => new PlayoutMediaInUseDto(
                    item.AssetId,
                    item.Title,
                    item.BroadcastDates
                        .Select(date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                        .ToArray(),
                    item.ChannelNames?.ToArray())).ToArray());
            return Success(request.RequestId, "media.assets.deleted",
                JsonSerializer.SerializeToElement(response,
                    PlayoutContractsJsonContext.Default.DeletePlayoutMediaAssetsResponse));
        }
        catch (Exception exception) when (IsMediaRequestError(exception))
        {
            return MediaFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Waits for the ingest queue to finish the given jobs (or for one of them to fail) and
    /// returns the finished revisions by job id, polling until the budget (90 seconds unless
    /// given) runs out.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> WaitForIngestAsync(
        IReadOnlyList<string> jobIds, CancellationToken cancellationToken,
        TimeSpan? budget = null)
    {
        // Maps job id to finished revision id; keys are compared ordinally, matching the ids
        // returned by the queue.
        var done = new Dictionary<string, string>(StringComparer.Ordinal);
        var deadline = DateTimeOffset.UtcNow + (budget ?? TimeSpan.FromSeconds(90));
        // The loop exits when every job has finished or the deadline passes. On timeout the
        // partial dictionary is returned without throwing, so callers must compare its count with
        // the number of jobs.
        while (DateTimeOffset.UtcNow < deadline && done.Count < jobIds.Count)
        {
            // The listing size grows with the request: 3 jobs list 100 rows, 80 jobs list 160.
            // This relies on the queued jobs being among the rows returned.
            var jobs = await _database.ListIngestJobsAsync(Math.Max(100, jobIds.Count * 2), cancellationToken);
            foreach (var job in jobs.Where(job => jobIds.Contains(job.Id)))
            {
                // A Ready job without a revision id is not counted yet and is looked at again on
                // the next poll.
                if (job is { State: MediaIngestState.Ready, RevisionId: not null })
                    done[job.Id] = job.RevisionId;
                else if (job.State == MediaIngestState.Failed)
                    throw new InvalidOperationException($"Slate ingest failed: {job.ErrorCode}.");
            }
            // Breaking here skips the final 150 ms delay once the last job is seen.
            if (done.Count == jobIds.Count) break;
            // A cancelled token makes the delay throw, which ends the wait early.
            await Task.Delay(150, cancellationToken);
        }
        return done;
    }

    /// <summary>
    /// Fills one channel with the demo programme: an ffmpeg-generated library of clips and logos
    /// is queued through the ordinary ingest path, titled and categorised, and a composed
    /// broadcast day is saved to the draft, validated and, on request, published.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleFillChannelWithDemoContentAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var validationFailure = RejectConfigurationIfUnavailable(request.RequestId);
        if (validationFailure is not null) return validationFailure;
        // The fields are copied to locals so the null check and the later use see the same values.
        var ffmpeg = _slateFfmpegPath;
        var slateDirectory = _slateDirectory;
        if (ffmpeg is null || slateDirectory is null)
            return Failure(request.RequestId, "media.slate.runtime_not_ready", "The media runtime is still starting.");

        try
        {
            var body = JsonSerializer.Deserialize(
                request.Payload, PlayoutContractsJsonContext.Default.FillPlayoutChannelDemoContentRequest)
                ?? throw new JsonException("Demo content payload is required.");
            var channel = await _database.GetAsync(body.ChannelId, cancellationToken);
            if (channel is null)
                return Failure(request.RequestId, "channel.not_found", "The channel no longer exists.");

            // Without a requested date, the current broadcast date is worked out from the
            // channel's time zone and broadcast-day start.
            var date = string.IsNullOrEmpty(body.BroadcastDate)
                ? BroadcastClock.GetBroadcastDate(
                    DateTimeOffset.UtcNow, channel.Configuration.TimeZoneId, channel.Configuration.BroadcastDayStart)
                : ScheduleContractMapper.ParseDate(body.BroadcastDate);
            var format = channel.Configuration.Format;
            // The frame rate is rounded to whole frames for the generator: 30000/1001 (29.97)
            // becomes 30 and 25/1 stays 25. Math.Max keeps the result at least 1.
            var framesPerSecond = Math.Max(1, (int)Math.Round(format.FrameRate.Numerator / (double)format.FrameRate.Denominator));

            // Files go beside the slate directory: "/data/slates" gives "/data/generated-demo". If
            // there is no parent, they go inside the slate directory itself.
            var directory = Path.Combine(Path.GetDirectoryName(slateDirectory) ?? slateDirectory, "generated-demo");
            var generated = await new FfmpegDemoContentGenerator(ffmpeg).GenerateAsync(
                channel.Configuration.Name, directory,
                format.Width, format.Height, framesPerSecond, cancellationToken);

            // Clips come before logos. The loop below depends on this order, because it treats
            // index positions below ClipPaths.Count as clips.
            var paths = generated.ClipPaths.Concat(generated.LogoPaths).ToArray();
            var jobs = await _mediaService.EnqueueAsync(paths, actor, request.RequestId, cancellationToken);
            // Later code pairs jobs[index] with paths[index], so any shortfall (for example, files
            // collapsing to fewer distinct jobs) stops the fill here.
            if (jobs.Count != paths.Length)
                return Failure(request.RequestId, "media.failed",
                    $"The demo catalogue produced {jobs.Count} distinct files out of {paths.Length}.");

            var revisions = await WaitForIngestAsync(
                [.. jobs.Select(job => job.Id)], cancellationToken, TimeSpan.FromMinutes(10));
            // A timed-out wait returns fewer revisions than jobs, and that case is reported
            // instead of carried forward.
            if (revisions.Count < jobs.Count)
                return Failure(request.RequestId, "media.failed",
                    $"Only {revisions.Count} of {jobs.Count} demo files reached the library.");

            // Resolve each queued file to the library asset it became, and give every demo asset
            // a readable title, category and age rating.
            var jobsNow = await _database.ListIngestJobsAsync(Math.Max(100, jobs.Count * 2), cancellationToken);
            // Grouping by id keeps the first row for each job, so a duplicated id in the listing
            // cannot make ToDictionary throw.
            var settled = jobsNow.GroupBy(job => job.Id, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            var media = new Dictionary<string, DemoMediaItem>(StringComparer.Ordinal);
            var logoRevisions = new List<string>();
            for (var index = 0; index < paths.Length; index++)
            {
                // The lookup depends on the count check above, which means every queued job id has
                // a revision by this point.
                var revisionId = revisions[jobs[index].Id];
                // Jobs that settled without an asset id are skipped and counted neither as clips
                // nor as logos.
                if (settled.TryGetValue(jobs[index].Id, out var finished) && finished.AssetId is { Length: > 0 } assetId)
                {
                    // Catalog entries are read by position, so generated clips must follow
                    // DemoContentCatalog.Clips order. With 5 clips, index 6 maps to Logos[1].
                    var isClip = index < generated.ClipPaths.Count;
                    var title = isClip
                        ? DemoContentCatalog.Clips[index].Title
                        : DemoContentCatalog.Logos[index - generated.ClipPaths.Count].Title + " — " + channel.Configuration.Name;
                    var category = isClip ? DemoContentCatalog.Clips[index].Category : null;
                    // Logos get no category and are marked Unrated; only clips carry catalog
                    // ratings.
                    var ageRating = isClip ? DemoContentCatalog.Clips[index].AgeRating : MediaAgeRating.Unrated;
                    var entry = await DescribeDemoMediaAsync(
                        assetId, title, category, ageRating, actor, request.RequestId, cancellationToken);
                    // Only assets whose description came back with a revision are used in the
                    // composition.
                    if (entry?.Revision is not null)
                    {
                        if (isClip)
                        {
                            var spec = DemoContentCatalog.Clips[index];
                            // The probed duration is preferred and the catalog length is the
                            // fallback. Ten seconds at 30000/1001 gives 299.7, which rounds to 300
                            // frames, with a floor of 1.
                            var duration = entry.Revision.TechnicalMetadata?.Duration ?? TimeSpan.FromSeconds(spec.Seconds);
                            // Entries are keyed by slug, so a repeated slug would replace the
                            // earlier clip.
                            media[spec.Slug] = new DemoMediaItem(
                                spec.Slug, revisionId,
                                Math.Max(1L, (long)Math.Round(duration.TotalSeconds * format.FrameRate.Numerator / format.FrameRate.Denominator)));
                        }
                        else logoRevisions.Add(revisionId);
                    }
                }
            }

            // Categories come from the whole catalog and the day plan, including clips that did
            // not make it into the library.
            await RememberCategoriesAsync(
                DemoContentCatalog.Clips.Select(clip => clip.Category)
                    .Concat(DemoContentCatalog.Day.Select(block => block.Category)),
                cancellationToken);
            // The fields it reports are passed back to the caller in ConfiguredChannelFields.
            var configured = await ConfigureEmptyChannelMaterialAsync(
                channel, media, actor, request.RequestId, cancellationToken);

            var inputs = await _database.ListLiveInputsAsync(channel.Id, cancellationToken);
            // The first enabled live input is handed to the composer; if there is none, null is
            // passed.
            var liveInput = inputs.FirstOrDefault(input => input.Enabled);

            var draft = await RequireDemoDraftAsync(channel.Id, date, actor, request.RequestId, cancellationToken);
            var blockKey = NextBlockKey(draft);
            var composition = DemoDayComposer.Compose(
                channel.Configuration, date, media, blockKey, logoRevisions.FirstOrDefault(), liveInput?.Id);

            // The revision is captured before the save so SaveDraftAsync can detect a draft that
            // changed in the meantime.
            var expectedDraftRevision = draft.Revision;
            var filled = WithDemoDay(draft, composition);
            await _scheduleService.SaveDraftAsync(filled, expectedDraftRevision, actor, request.RequestId, cancellationToken);
            // Validation runs on the in-memory filled draft, and its issues are reported whether
            // or not publishing happens.
            var preflight = await _scheduleService.ValidateAsync(channel.Id, date, filled, cancellationToken);

            string? publishedVersionId = null;
            // Publishing happens only on request and only when validation found no blocking
            // issues; otherwise PublishedVersionId stays null.
            if (body.Publish && !preflight.Validation.HasBlockingIssues)
            {
                // The workspace is read again after the save, because the saved draft's revision
                // is newer than the one captured earlier.
                var workspace = await _scheduleService.GetWorkspaceAsync(channel.Id, date, cancellationToken);
                var publish = await _scheduleService.PublishAsync(
                    channel.Id, date, draft.Id, workspace.Rundown.Revision, workspace.Draft.Revision, 49,
                    [], actor, request.RequestId, DateTimeOffset.UtcNow, cancellationToken);
                publishedVersionId = publish.RundownVersionId;
            }

            // ClipCount and LogoCount count only assets that were fully described, not the number
            // of generated files.
            var response = new FillPlayoutChannelDemoContentResponse(
                BroadcastDate: date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ClipCount: media.Count,
                LogoCount: logoRevisions.Count,
                BlockCount: composition.Blocks.Count,
                EventCount: composition.EventCount,
                LayerCount: composition.Layers.Count,
                ArmedBreak: composition.ArmedBreak,
                PublishedVersionId: publishedVersionId,
                BlockingIssueCount: preflight.Validation.BlockingCount,
                WarningIssueCount: preflight.Validation.WarningCount,
                Issues: ScheduleContractMapper.ToDto(preflight.Validation).Issues,
                ConfiguredChannelFields: configured);
            return Success(request.RequestId, "channel.demo.filled",
                JsonSerializer.SerializeToElement(response,
                    PlayoutContractsJsonContext.Default.FillPlayoutChannelDemoContentResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            // Schedule errors are checked first, so an exception accepted by both filters is
            // reported as a schedule failure.
            return ScheduleFailure(request.RequestId, exception);
        }
        catch (Exception exception) when (IsMediaRequestError(exception))
        {
            return MediaFailure(request.RequestId, exception);
        }
        catch (Exception exception) when (exception is InvalidOperationException or TimeoutException)
        {
            // Exceptions not claimed by the filters above, such as a failed ingest job raised from
            // WaitForIngestAsync, are reported with their message under media.failed.
            return Failure(request.RequestId, "media.failed", exception.Message);
        }
    }
}
