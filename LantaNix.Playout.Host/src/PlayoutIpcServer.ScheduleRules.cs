/*
 * Serves the schedule-rule requests that arrive over the IPC pipe: listing, saving and deleting
 * rules, and generating a broadcast day from them. It also builds a JSON summary of all channels
 * and maps a backup inspection to its response. Generation loads the channel, the open draft for
 * the date, the channel's rules, a timeline projection of that draft, and the airable media
 * library converted to frame lengths, then passes them to ScheduleRuleGenerator. As a preview it
 * returns only the proposed placements; when applied it checks the draft revision, appends one
 * block, saves the draft and then advances the rule cursors. Each handler answers with Success or
 * Failure carrying the request id.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Application.Schedules;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Writes one object per channel from _database.ListAsync into an indented JSON array, so an
    /// empty database gives an empty array. Enum, format and day-start values are written as their
    /// ToString text, not as numbers.
    /// </summary>
    private async Task<string> BuildSupportChannelsAsync(CancellationToken cancellationToken)
    {
        var channels = new JsonArray();
        foreach (var channel in await _database.ListAsync(cancellationToken))
        {
            channels.Add(new JsonObject
            {
                ["id"] = channel.Id,
                ["name"] = channel.Configuration.Name,
                ["state"] = channel.State.StoredName(),
                ["timeZoneId"] = channel.Configuration.TimeZoneId,
                ["broadcastDayStart"] = channel.Configuration.BroadcastDayStart.ToString(),
                ["format"] = channel.Configuration.Format.ToString(),
                ["recoveryPolicy"] = channel.Configuration.RecoveryPolicy.ToString(),
                ["autoStartPolicy"] = channel.Configuration.AutoStartPolicy.ToString()
            });
        }

        return channels.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The restored flag comes from the caller; every other field is copied from the inspection
    /// unchanged.
    /// </summary>
    private static RestorePlayoutBackupResponse ToDto(PlayoutBackupInspection inspection, bool restored)
        => new(
            restored,
            inspection.CanBeRestored,
            inspection.SchemaVersion,
            inspection.ChannelCount,
            inspection.SizeBytes,
            inspection.RejectionCode,
            inspection.RejectionDetail);

    /// <summary>
    /// Checks only the DatabaseReady flag of the current snapshot, unlike the save and delete
    /// handlers, which go through RejectConfigurationIfUnavailable.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetScheduleRulesAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "Schedule data is still loading.");
        }

        // A payload of JSON null throws JsonException, and there is no try block here, so that
        // exception and any from the database leave this handler.
        var payload = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.GetPlayoutScheduleRulesRequest)
            ?? throw new JsonException("Rules request payload is required.");
        var rules = await _database.ListScheduleRulesAsync(payload.ChannelId, cancellationToken);
        return Success(
            request.RequestId,
            "schedule.rules.snapshot",
            JsonSerializer.SerializeToElement(
                new PlayoutScheduleRulesSnapshot(rules.Select(ToRuleDto).ToArray()),
                PlayoutContractsJsonContext.Default.PlayoutScheduleRulesSnapshot));
    }

    /// <summary>
    /// Creates or updates depending on whether ExpectedRevision is present; the revision is checked
    /// by the database call, not here.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleSaveScheduleRuleAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.SavePlayoutScheduleRuleRequest)
                ?? throw new JsonException("Rule payload is required.");
            // An unknown Kind name makes Enum.Parse throw ArgumentException, which the catch below
            // turns into a schedule.rule.invalid failure, as it does for ArgumentException from
            // the ScheduleRule constructor.
            var rule = FromRuleDto(payload.Rule);
            // The audit record is built before the write with outcome "Succeeded" and handed to
            // the same database call. Its detail holds only the rule's name and kind, and its
            // action is create when no revision was sent.
            var audit = new OperatorAuditWrite(
                actor,
                payload.ExpectedRevision is null ? "schedule.rule.create" : "schedule.rule.update",
                rule.Id,
                request.RequestId,
                "Succeeded",
                JsonSerializer.Serialize(new { name = rule.Name, kind = rule.Kind.ToString() }));
            if (payload.ExpectedRevision is { } expected)
            {
                await _database.SaveScheduleRuleAsync(rule, expected, audit, cancellationToken);
            }
            else
            {
                await _database.CreateScheduleRuleAsync(rule, audit, cancellationToken);
            }

            // Reads the rule back so the response carries the stored revision and values rather
            // than the ones the client sent; a null read becomes a schedule.rule.missing failure.
            var saved = await _database.GetScheduleRuleAsync(rule.Id, cancellationToken);
            return saved is null
                ? Failure(request.RequestId, "schedule.rule.missing", "The rule disappeared while it was saved.")
                : Success(
                    request.RequestId,
                    "schedule.rule.saved",
                    JsonSerializer.SerializeToElement(
                        new SavePlayoutScheduleRuleResponse(ToRuleDto(saved)),
                        PlayoutContractsJsonContext.Default.SavePlayoutScheduleRuleResponse));
        }
        catch (PlayoutPersistenceConflictException conflict)
        {
            // The conflict exception's own message is passed to the client as the failure detail.
            return Failure(request.RequestId, "schedule.rule.conflict", conflict.Message);
        }
        catch (ArgumentException invalid)
        {
            return Failure(request.RequestId, "schedule.rule.invalid", invalid.Message);
        }
    }

    /// <summary>
    /// Deletion needs the expected revision; a mismatch is assumed to come back as
    /// PlayoutPersistenceConflictException and is reported as schedule.rule.conflict.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleDeleteScheduleRuleAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.DeletePlayoutScheduleRuleRequest)
                ?? throw new JsonException("Rule payload is required.");
            await _database.DeleteScheduleRuleAsync(
                payload.Id,
                payload.ExpectedRevision,
                new OperatorAuditWrite(actor, "schedule.rule.delete", payload.Id, request.RequestId, "Succeeded", "{}"),
                cancellationToken);
            return Success(
                request.RequestId,
                "schedule.rule.deleted",
                JsonSerializer.SerializeToElement(
                    new DeletePlayoutScheduleRuleResponse(payload.Id),
                    PlayoutContractsJsonContext.Default.DeletePlayoutScheduleRuleResponse));
        }
        catch (PlayoutPersistenceConflictException conflict)
        {
            return Failure(request.RequestId, "schedule.rule.conflict", conflict.Message);
        }
    }

    /// <summary>
    /// Order matters here: channel, draft and rules are checked before the heavier projection and
    /// library reads, so a failed precondition costs nothing more.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGenerateScheduleAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "Schedule data is still loading.");
        }

        try
        {
            var payload = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.GeneratePlayoutScheduleRequest)
                ?? throw new JsonException("Generation payload is required.");
            var date = ScheduleContractMapper.ParseDate(payload.BroadcastDate);
            var channel = await _database.GetAsync(payload.ChannelId, cancellationToken);
            if (channel is null)
            {
                // The channel can be removed after the client chose it, so its absence is a normal
                // failure rather than an exception.
                return Failure(request.RequestId, "schedule.rules.channel_missing", "The channel no longer exists.");
            }

            var workspace = await _scheduleService.GetWorkspaceAsync(payload.ChannelId, date, cancellationToken);
            if (workspace.Draft is null)
            {
                // Generation only fills an open draft; a day with no draft is refused even for a
                // preview.
                return Failure(request.RequestId, "schedule.rules.no_draft", "Rules fill a draft, and this day has none open.");
            }

            var rules = await _database.ListScheduleRulesAsync(payload.ChannelId, cancellationToken);
            if (rules.Count == 0)
            {
                // A channel with no rules stops here instead of returning an empty preview.
                return Failure(request.RequestId, "schedule.rules.none", "This channel has no rules yet.");
            }

            // The projection supplies the draft's existing timeline, the broadcast day's length in
            // frames and the frame rate that the generator places items against.
            var projection = await _scheduleService.BuildTimelineAsync(
                payload.ChannelId,
                date,
                workspace.Draft,
                cancellationToken);
            var library = await ReadRuleLibraryAsync(channel, cancellationToken);
            var generated = ScheduleRuleGenerator.Generate(
                rules,
                library,
                projection.Result,
                date,
                projection.Result.BroadcastDayFrameCount,
                projection.FrameRate);

            PlayoutScheduleSnapshot? snapshot = null;
            var applied = false;
            // An apply request that produces no placements takes the preview path, so applied
            // stays false and no snapshot is built.
            if (payload.Apply && generated.Placements.Count > 0)
            {
                var draft = workspace.Draft;
                // Compares the draft read at the start of this request with the revision the
                // client reviewed. Any difference refuses the apply, so placements computed from
                // an older draft are not added.
                if (draft.Revision != payload.ExpectedDraftRevision)
                {
                    return Failure(
                        request.RequestId,
                        "schedule.rules.draft_changed",
                        "The draft changed while the day was being reviewed. Generate it again.");
                }

                // The block is appended to the in-memory draft, and SaveDraftAsync then persists
                // it against the same expected revision.
                draft.AddBlock(BuildRuleBlock(generated, date, channel, draft), payload.ExpectedDraftRevision);
                await _scheduleService.SaveDraftAsync(draft, payload.ExpectedDraftRevision, actor, request.RequestId, cancellationToken);
                // Cursors advance only after the draft save returns, so if the save throws, the
                // rules keep their positions and the next generation starts from the same items.
                await _database.AdvanceScheduleRuleCursorsAsync(
                    generated.NextCursors,
                    new OperatorAuditWrite(actor, "schedule.rules.apply", payload.ChannelId, request.RequestId, "Succeeded", JsonSerializer.Serialize(new { placements = generated.Placements.Count })),
                    cancellationToken);
                applied = true;
                // Reads the workspace again so the returned snapshot reflects the draft as saved,
                // including the new block.
                var appliedWorkspace = await _scheduleService.GetWorkspaceAsync(payload.ChannelId, date, cancellationToken);
                var capabilities = _scheduleService.Capabilities;
                snapshot = ScheduleContractMapper.ToSnapshot(appliedWorkspace, null, null, null, capabilities);
            }

            // Each placement's clock time is derived from its start frame with ClockTimeOf and
            // formatted as invariant HH:mm:ss.
            var response = new GeneratePlayoutScheduleResponse(
                generated.Placements.Select(item => new PlayoutSchedulePlacementDto(
                    item.RuleId,
                    item.Kind.ToString(),
                    item.RevisionId,
                    item.Title,
                    item.DurationFrames,
                    item.StartFrame,
                    ClockTimeOf(item.StartFrame, channel).ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    item.IsPromise)).ToArray(),
                generated.Notes.Select(item => new PlayoutScheduleRuleNoteDto(item.RuleId, item.Code, item.Detail)).ToArray(),
                applied,
                snapshot);
            return Success(
                request.RequestId,
                applied ? "schedule.rules.applied" : "schedule.rules.preview",
                JsonSerializer.SerializeToElement(response, PlayoutContractsJsonContext.Default.GeneratePlayoutScheduleResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            // Only exceptions accepted by IsScheduleRequestError become a failure envelope; any
            // other exception propagates to the caller.
            return ScheduleFailure(request.RequestId, exception);
        }
    }

    private async Task<IReadOnlyList<ScheduleRuleMediaItem>> ReadRuleLibraryAsync(
        Domain.Channels.PlayoutChannel channel,
        CancellationToken cancellationToken)
    {
        // Reads at most 1000 entries (the database's largest page) with no search filter, so any
        // media past that limit is never offered to the rules.
        var entries = await _database.SearchMediaAsync(null, 1000, cancellationToken);
        // Uses the exact channel rate, with a floor of 1 so a zero result cannot give zero-length
        // items. 30000/1001 (29.97) stays fractional, so a 10 s clip counts as 299.7 frames,
        // rounded to 300. Durations here match the timeline's frame units.
        var framesPerSecond = Math.Max(
            1d,
            channel.Configuration.Format.FrameRate.Numerator / (double)channel.Configuration.Format.FrameRate.Denominator);
        // The list capacity is the raw entry count; entries filtered out below simply leave it
        // shorter.
        var items = new List<ScheduleRuleMediaItem>(entries.Count);
        foreach (var entry in entries)
        {
            // Drops entries with no revision, assets flagged DoNotAir, and entries not approved
            // for air.
            if (entry.Revision is null || entry.Asset.DoNotAir || !entry.IsApprovedForAir)
            {
                continue;
            }

            // Media with no known duration, or a zero or negative one, is skipped rather than
            // given a guessed length.
            if (entry.Revision.TechnicalMetadata?.Duration is not { } duration || duration <= TimeSpan.Zero)
            {
                continue;
            }

            // Items are keyed by revision id, and that id becomes the event source in
            // BuildRuleBlock.
            items.Add(new ScheduleRuleMediaItem(
                entry.Revision.Id,
                entry.Asset.Title,
                (long)Math.Round(duration.TotalSeconds * framesPerSecond),
                entry.Asset.Category,
                entry.Asset.Tags));
        }

        return items;
    }

    /// <summary>
    /// Turns a frame offset from the broadcast day start into wall-clock time, wrapping past
    /// midnight. At 25/1 fps with a 06:00 day start, frame 1,980,000 is 79,200 s; adding 6 h gives
    /// 100,800 s, the floor of 100,800 / 86,400 is 1 day, and subtracting it gives 04:00. The time
    /// zone is not used here.
    /// </summary>
    private static TimeOnly ClockTimeOf(long startFrame, Domain.Channels.PlayoutChannel channel)
    {
        var rate = channel.Configuration.Format.FrameRate;
        var seconds = startFrame * (double)rate.Denominator / rate.Numerator;
        var anchor = TimeSpan.FromSeconds(seconds).Add(channel.Configuration.BroadcastDayStart.ToTimeSpan());
        return TimeOnly.FromTimeSpan(anchor.Subtract(TimeSpan.FromDays(Math.Floor(
            (seconds + channel.Configuration.BroadcastDayStart.ToTimeSpan().TotalSeconds) / TimeSpan.FromDays(1).TotalSeconds))));
    }

    /// <summary>
    /// Builds one block holding every placement in ascending StartFrame order. The block id is also
    /// stored on each event, and order keys run from First upwards.
    /// </summary>
    private static PlayoutBlock BuildRuleBlock(
        ScheduleRuleGenerationResult generated,
        DateOnly date,
        Domain.Channels.PlayoutChannel channel,
        RundownVersion draft)
    {
        var events = new List<PlayoutEvent>();
        var orderKey = ScheduleOrderKey.First;
        var pairId = $"block-rules-{Guid.NewGuid():N}";
        // The broadcast window for the date, channel time zone and day start is what StartOf uses
        // to turn each placement's frame into a local start time.
        var window = BroadcastClock.GetWindow(date, channel.Configuration.TimeZoneId, channel.Configuration.BroadcastDayStart);
        var rate = channel.Configuration.Format.FrameRate;
        ScheduledLocalTime? promiseAnchor = null;
        foreach (var placement in generated.Placements.OrderBy(item => item.StartFrame))
        {
            var start = ScheduleRuleGenerator.StartOf(placement, window, rate);
            // Promise placements are fixed relative to the block start with no planned start. Only
            // a promise that is the earliest placement sets the block's target start; later
            // promises leave it unset.
            if (placement.IsPromise)
            {
                if (events.Count == 0)
                {
                    promiseAnchor = start;
                }

                events.Add(new PlayoutEvent(
                    $"event-rules-{Guid.NewGuid():N}",
                    pairId,
                    orderKey,
                    PlayoutEventKind.Video,
                    placement.Title,
                    new ScheduleSourceReference(ScheduleSourceKind.ApprovedMedia, placement.RevisionId),
                    EventTriggerType.HardFromBlockStart,
                    placement.DurationFrames,
                    plannedStart: null,
                    trim: null,
                    EventOverrunPolicy.Warning,
                    MissingSourcePolicy.StopWithError,
                    transition: EventTransitionKind.Cut,
                    manualWaitPolicy: null,
                    manualDeadline: null,
                    hardTimeUnderrunPolicy: null,
                    hardTimeOverrunPolicy: null,
                    joinPolicy: null,
                    notes: $"Поставлено правилом {placement.RuleId}."));
            }
            else
            {
                // Ordinary placements follow the previous event but keep their planned start; the
                // hard-time policies hold the last frame on underrun and reflow later events on
                // overrun.
                events.Add(new PlayoutEvent(
                    $"event-rules-{Guid.NewGuid():N}",
                    pairId,
                    orderKey,
                    PlayoutEventKind.Video,
                    placement.Title,
                    new ScheduleSourceReference(ScheduleSourceKind.ApprovedMedia, placement.RevisionId),
                    EventTriggerType.AfterPrevious,
                    placement.DurationFrames,
                    plannedStart: start,
                    trim: null,
                    EventOverrunPolicy.Warning,
                    MissingSourcePolicy.StopWithError,
                    transition: EventTransitionKind.Cut,
                    manualWaitPolicy: null,
                    manualDeadline: null,
                    hardTimeUnderrunPolicy: HardTimeUnderrunPolicy.HoldLastFrame,
                    hardTimeOverrunPolicy: HardTimeOverrunPolicy.ContinueAndReflowSubsequent,
                    joinPolicy: null,
                    notes: $"Поставлено правилом {placement.RuleId}."));
            }

            // Each event gets the key after the previous one, so the list order above is the
            // playout order inside the block.
            orderKey = ScheduleOrderKey.After(orderKey);
        }

        // The block's order key follows the largest key already in the draft, placing it after
        // every existing block; in an empty draft it is the key after First. Revision starts at 0
        // and the target duration is left open, with overflow kept visible.
        return new PlayoutBlock(
            pairId,
            $"По правилам {date:yyyy-MM-dd}",
            ScheduleOrderKey.After(draft.Blocks.Count == 0
                ? ScheduleOrderKey.First
                : draft.Blocks.Max(block => block.OrderKey)),
            category: null,
            targetStart: promiseAnchor,
            targetDurationFrames: null,
            BlockHardEndPolicy.VisibleOverflow,
            fillerPolicyOverride: null,
            revision: 0,
            events: events);
    }

    /// <summary>The inverse of ToRuleDto; the domain constructor validates every field.</summary>
    private static ScheduleRule FromRuleDto(PlayoutScheduleRuleDto dto) => new(
        dto.Id,
        dto.ChannelId,
        dto.Name,
        Enum.Parse<ScheduleRuleKind>(dto.Kind),
        new ScheduleRuleSource(dto.RevisionIds ?? [], dto.Category, dto.Tag),
        dto.Enabled,
        (dto.Weekdays ?? []).Select(day => (DayOfWeek)day).ToArray(),
        string.IsNullOrEmpty(dto.StartTime) ? null : TimeOnly.ParseExact(dto.StartTime, "HH:mm:ss", CultureInfo.InvariantCulture),
        dto.StartTimeIsPromise,
        dto.Cursor,
        dto.RestartAtEnd,
        dto.MinimumGapFrames,
        dto.MaximumItemsPerGap,
        dto.SortOrder,
        dto.Revision);

    /// <summary>
    /// Weekdays go out as DayOfWeek integers (Sunday is 0) and the start time as invariant
    /// HH:mm:ss, the exact format FromRuleDto parses back. A null start time becomes null, which
    /// FromRuleDto reads back as no start time.
    /// </summary>
    private static PlayoutScheduleRuleDto ToRuleDto(ScheduleRule rule) => new(
        rule.Id,
        rule.ChannelId,
        rule.Name,
        rule.Kind.ToString(),
        rule.Enabled,
        rule.Source.RevisionIds.ToArray(),
        rule.Source.Category,
        rule.Source.Tag,
        rule.Weekdays.Select(day => (int)day).ToArray(),
        rule.StartTime?.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        rule.StartTimeIsPromise,
        rule.Cursor,
        rule.RestartAtEnd,
        rule.MinimumGapFrames,
        rule.MaximumItemsPerGap,
        rule.SortOrder,
        rule.Revision);
}
