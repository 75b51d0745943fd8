/*
 * Serves IPC requests that save, apply and delete schedule templates, build a week overview, and
 * create channel groups and channels or move channels between groups. Most handlers follow the
 * same path: a configuration gate, then deserialising the payload through the source-generated
 * PlayoutContractsJsonContext, then checks, then a call to the schedule service or the database
 * with an Audit entry, and finally a Success envelope holding the serialised response. Known
 * exceptions become Failure envelopes with stable codes. Saving turns a day into stored template
 * JSON, and applying turns that JSON back into a draft that replaces a target day under a revision
 * check. Channel creation and moving both take their position from GetNextChannelSortOrderAsync.
 */
using System.Data;
using System.Globalization;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Application.Schedules;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Serilog;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Builds a template from one channel's broadcast day. The schedule service copies the day's
    /// blocks and decoration, the mapper turns them into contract DTOs, and the blocks and
    /// secondary events are stored as JSON on a new template record.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleSaveScheduleTemplateAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        // A non-null envelope from RejectConfigurationIfUnavailable ends the request before the
        // payload is read.
        var rejection = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejection is not null) return rejection;
        try
        {
            // A payload that deserialises to null, such as the JSON literal null, becomes a
            // JsonException here instead of a later null dereference.
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.SavePlayoutScheduleTemplateRequest)
                ?? throw new JsonException("Save schedule template payload is required.");

            // Empty and whitespace-only names are refused. Valid names are trimmed below, both for
            // the stored record and for the audit entry.
            if (string.IsNullOrWhiteSpace(payload.Name))
                throw new ArgumentException("A template needs a name.", nameof(payload.Name));

            var copy = await _scheduleService.BuildTemplateContentAsync(
                payload.ChannelId,
                ScheduleContractMapper.ParseDate(payload.BroadcastDate),
                cancellationToken);

            // Wrapping the copied blocks and decoration in a RundownVersion lets
            // ScheduleContractMapper.ToDto convert them. Only the Blocks and SecondaryEvents of
            // the result are kept; the fixed ids, number 1, actor, time and Draft state of this
            // version are not written to the template.
            var draft = new RundownVersion(
                "template-content",
                "template-rundown",
                1,
                actor,
                DateTimeOffset.UtcNow,
                null,
                RundownVersionState.Draft,
                null,
                null,
                null,
                null,
                0,
                copy.Blocks,
                copy.Decoration);
            var dto = ScheduleContractMapper.ToDto(draft);

            // SecondaryEvents can come back null from the mapper. An empty array is used in that
            // case, so the stored JSON always carries an array.
            var content = new PlayoutScheduleTemplateContentDto(
                dto.Blocks,
                dto.SecondaryEvents ?? Array.Empty<PlayoutSecondaryEventDto>());
            // The id is "template-" followed by the Guid as 32 hex digits without hyphens, because
            // of the "N" format. The block and event counts come from the copy report, not from
            // the DTO, and the revision starts at 0.
            var record = new ScheduleTemplateRecord(
                $"template-{Guid.NewGuid():N}",
                payload.ChannelId,
                payload.Name.Trim(),
                copy.CopiedBlockCount,
                copy.CopiedEventCount,
                JsonSerializer.Serialize(
                    content,
                    PlayoutContractsJsonContext.Default.PlayoutScheduleTemplateContentDto),
                DateTimeOffset.UtcNow,
                0);

            // The response is built from the record the database returns, not from the local
            // record, so it shows what was actually stored.
            var saved = await _database.SaveScheduleTemplateAsync(
                record,
                cancellationToken,
                Audit(actor, "schedule.template.save", payload.Name.Trim(), request.RequestId));

            var response = new SavePlayoutScheduleTemplateResponse(ToTemplateDto(saved));
            return Success(
                request.RequestId,
                "schedule.template.saved",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.SavePlayoutScheduleTemplateResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            return ScheduleFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Replaces one channel's broadcast day with a stored template. The method needs the caller's
    /// view of the target day, rebuilds a draft from the template JSON, and hands it to the
    /// schedule service with that expectation. It then rereads the workspace, validation and
    /// timeline, so the response can show the day as it stands after the replacement.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleApplyScheduleTemplateAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var rejection = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejection is not null) return rejection;
        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.ApplyPlayoutScheduleTemplateRequest)
                ?? throw new JsonException("Apply schedule template payload is required.");
            // Without an expected target the replace cannot be checked against the current day.
            // The request is reported as a revision conflict that asks the client to reload, and
            // nothing is applied.
            if (payload.ExpectedTarget is null)
                return Failure(request.RequestId, "schedule.revision.conflict",
                    "Reload the target day before replacing it.");

            var date = ScheduleContractMapper.ParseDate(payload.BroadcastDate);
            // A template id that is not found is an ordinary failure result, not an exception.
            var template = await _database.GetScheduleTemplateAsync(payload.TemplateId, cancellationToken);
            if (template is null)
                return Failure(request.RequestId, "schedule.template.not_found", "That template no longer exists.");

            // Stored JSON that reads back as null is treated the same way as a malformed payload.
            var content = JsonSerializer.Deserialize(
                template.ContentJson,
                PlayoutContractsJsonContext.Default.PlayoutScheduleTemplateContentDto)
                ?? throw new JsonException("The stored template is empty.");

            // The rebuilt version's ids are derived from the template id. For template id
            // "template-x", the version id is "template-version-template-x" and the rundown id is
            // "template-rundown-x". The template's creation time is written in the round-trip "O"
            // format.
            var draftDto = new PlayoutRundownVersionDto(
                $"template-version-{template.Id}",
                $"template-rundown-{template.Id}",
                1,
                null,
                "Draft",
                actor,
                template.CreatedAt.ToString("O", CultureInfo.InvariantCulture),
                null,
                null,
                null,
                0,
                content.Blocks,
                content.Decoration);
            // The five ExpectedTarget fields are passed unchanged as a ScheduleTargetExpectation,
            // together with the actor, request id and current UTC time.
            var outcome = await _scheduleService.ApplyTemplateAsync(
                payload.ChannelId,
                date,
                ScheduleContractMapper.ToDraft(draftDto),
                actor,
                request.RequestId,
                DateTimeOffset.UtcNow,
                new ScheduleTargetExpectation(
                    payload.ExpectedTarget.RundownId,
                    payload.ExpectedTarget.RundownRevision,
                    payload.ExpectedTarget.PublishedVersionId,
                    payload.ExpectedTarget.DraftId,
                    payload.ExpectedTarget.DraftRevision),
                cancellationToken);

            // The workspace is read after the apply, so the snapshot shows the replaced day.
            // Validation and the timeline are computed on outcome.Draft, the draft the apply
            // produced.
            var workspace = await _scheduleService.GetWorkspaceAsync(payload.ChannelId, date, cancellationToken);
            var preflight = await _scheduleService.ValidateAsync(
                payload.ChannelId, date, outcome.Draft, cancellationToken);
            var timelineProjection = await _scheduleService.BuildTimelineAsync(
                payload.ChannelId, date, outcome.Draft, cancellationToken);
            // Besides the snapshot, the response carries the copy report's counts. Each report
            // note is mapped one-to-one to a PlayoutScheduleCopyNoteDto.
            var response = new ApplyPlayoutScheduleTemplateResponse(
                ScheduleContractMapper.ToSnapshot(
                    workspace,
                    preflight.Validation,
                    timelineProjection,
                    capabilities: _scheduleService.Capabilities),
                outcome.Report.CopiedBlockCount,
                outcome.Report.CopiedEventCount,
                outcome.Report.UnresolvedCount,
                outcome.Report.Notes.Select(note => new PlayoutScheduleCopyNoteDto(
                    note.Code, note.TargetKind, note.TargetId, note.Detail)).ToArray());
            return Success(
                request.RequestId,
                "schedule.template.applied",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.ApplyPlayoutScheduleTemplateResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            return ScheduleFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Deletes a template by id. The payload's expected revision goes to the database together with
    /// an audit entry keyed by the template id, and the response echoes that id back.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleDeleteScheduleTemplateAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var rejection = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejection is not null) return rejection;
        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.DeletePlayoutScheduleTemplateRequest)
                ?? throw new JsonException("Delete schedule template payload is required.");
            await _database.DeleteScheduleTemplateAsync(
                payload.Id,
                payload.ExpectedRevision,
                cancellationToken,
                Audit(actor, "schedule.template.delete", payload.Id, request.RequestId));
            return Success(
                request.RequestId,
                "schedule.template.deleted",
                JsonSerializer.SerializeToElement(
                    new DeletePlayoutScheduleTemplateResponse(payload.Id),
                    PlayoutContractsJsonContext.Default.DeletePlayoutScheduleTemplateResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            return ScheduleFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Read-only week overview. This handler has no actor and writes no audit entry. It is gated on
    /// the snapshot's DatabaseReady flag rather than on the configuration check the other handlers
    /// use.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetScheduleWeekAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (!_snapshots.Get().DatabaseReady)
            return Failure(request.RequestId, "workspace.database.not_ready", "Schedule data is still loading.");
        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.GetPlayoutScheduleWeekRequest)
                ?? throw new JsonException("Get schedule week payload is required.");
            // The parsed week start goes to BuildWeekAsync as is; nothing here moves it to a
            // particular weekday.
            var weekStart = ScheduleContractMapper.ParseDate(payload.WeekStartDate);
            var days = await _scheduleService.BuildWeekAsync(payload.ChannelId, weekStart, cancellationToken);
            // Dates are written as yyyy-MM-dd with the invariant culture, and the day state as its
            // enum name. The block start and width fractions are passed through unchanged from the
            // service.
            var snapshot = new PlayoutScheduleWeekSnapshot(
                weekStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                days.Select(day => new PlayoutScheduleWeekDayDto(
                    day.BroadcastDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    day.State.ToString(),
                    day.BlockCount,
                    day.EventCount,
                    day.BlockingCount,
                    day.Blocks.Select(block => new PlayoutScheduleWeekBlockDto(
                        block.BlockId,
                        block.Name,
                        block.Category,
                        block.StartFraction,
                        block.WidthFraction)).ToArray())).ToArray());
            return Success(
                request.RequestId,
                "schedule.week.snapshot",
                JsonSerializer.SerializeToElement(
                    snapshot,
                    PlayoutContractsJsonContext.Default.PlayoutScheduleWeekSnapshot));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            return ScheduleFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Maps a stored template record to its contract DTO. CreatedAt is written in the round-trip
    /// "O" format and the stored revision is carried along.
    /// </summary>
    private static PlayoutScheduleTemplateDto ToTemplateDto(ScheduleTemplateRecord template) => new(
        template.Id,
        template.ChannelId,
        template.Name,
        template.BlockCount,
        template.EventCount,
        template.CreatedAt.ToString("O", CultureInfo.InvariantCulture),
        template.Revision);

    /// <summary>
    /// Creates a channel group placed after all existing groups. Only SQLite constraint violations
    /// and argument errors are turned into failures here. Other exceptions leave the method,
    /// including the JsonException for a null payload.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleCreateGroupAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var rejection = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejection is not null)
        {
            return rejection;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.CreatePlayoutChannelGroupRequest)
                ?? throw new JsonException("Create group payload is required.");
            var existingGroups = await _database.ListGroupsAsync(cancellationToken);
            // The first group gets 0, and later groups get the current maximum plus 10, capped at
            // 1,000,000. For example, existing orders 0, 10 and 40 give 50, and a maximum of
            // 999,995 gives 1,000,000.
            var sortOrder = existingGroups.Count == 0
                ? 0
                : Math.Min(1_000_000, existingGroups.Max(group => group.SortOrder) + 10);
            // The new group gets a "group-" id from a fresh Guid, "default" as its second
            // argument, and revision 0.
            var group = new LantaNix.Playout.Domain.Channels.ChannelGroup(
                $"group-{Guid.NewGuid():N}",
                "default",
                payload.Name,
                payload.ColorHex,
                sortOrder,
                0);
            await _database.CreateGroupAsync(
                group,
                cancellationToken,
                Audit(actor, "group.create", group.Id, request.RequestId));
            var response = new CreatePlayoutChannelGroupResponse(ToSummary(group));
            return Success(
                request.RequestId,
                "group.created",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.CreatePlayoutChannelGroupResponse));
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            // SQLite result code 19 is SQLITE_CONSTRAINT. Any constraint violation raised while
            // creating the group is reported as a duplicate name.
            return Failure(
                request.RequestId,
                "group.name.exists",
                "A group with this name already exists.");
        }
        catch (ArgumentException exception)
        {
            // Argument errors raised while building or saving the group are returned with their
            // own message.
            return Failure(request.RequestId, "group.invalid", exception.Message);
        }
    }

    /// <summary>
    /// Creates a channel. The checks run in this order: free-edition recording, group existence,
    /// then the broadcast day start; the first one that fails returns a failure. After that the
    /// configuration is built from the payload, the channel is given the next sort order in its
    /// group, and it is stored under the licensed channel cap.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleCreateChannelAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var rejection = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejection is not null)
        {
            return rejection;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.CreatePlayoutChannelRequest)
                ?? throw new JsonException("Create channel payload is required.");
            // This entitlement check runs before any database read, so a free-edition request with
            // control recording is refused without touching storage.
            if (IsFreeEdition && FreeEditionPolicy.RefusesRecording(payload.ControlRecordingFolder))
            {
                return Failure(
                    request.RequestId,
                    "entitlement.free.recording",
                    "Control recording needs a paid licence.");
            }
            // A null GroupId skips the lookup. A non-null id must name an existing group.
            if (payload.GroupId is not null
                && await _database.GetGroupAsync(payload.GroupId, cancellationToken) is null)
            {
                return Failure(
                    request.RequestId,
                    "channel.group.not_found",
                    "The selected group no longer exists.");
            }
            if (!TryParseBroadcastDayStart(payload.BroadcastDayStart, out var broadcastDayStart))
            {
                return Failure(
                    request.RequestId,
                    "channel.day_start.invalid",
                    "Broadcast day start must use HH:mm.");
            }
            // Missing default slate, fallback and filler asset revision ids are stored as the
            // fixed "pending:" strings below. Each policy string goes through ParseOutputEnum with
            // its property name, which is passed for error reporting.
            var format = CreateFormat(payload.FormatPreset);
            var configuration = new LantaNix.Playout.Domain.Channels.PlayoutChannelConfiguration(
                payload.Name,
                payload.TimeZoneId,
                broadcastDayStart,
                format,
                payload.DefaultSlateAssetRevisionId ?? "pending:default-slate",
                payload.FallbackAssetRevisionId ?? "pending:fallback",
                payload.FillerAssetRevisionId ?? "pending:filler",
                TimeSpan.FromSeconds(payload.PreparationWindowSeconds),
                ParseOutputEnum<LantaNix.Playout.Domain.Channels.PlayoutRecoveryPolicy>(
                    payload.RecoveryPolicy,
                    nameof(payload.RecoveryPolicy)),
                ParseOutputEnum<LantaNix.Playout.Domain.Channels.PlayoutAutoStartPolicy>(
                    payload.AutoStartPolicy,
                    nameof(payload.AutoStartPolicy)),
                ParseOutputEnum<LantaNix.Playout.Domain.Media.AudioNormalisationPolicy>(
                    payload.AudioNormalisation,
                    nameof(payload.AudioNormalisation)),
                ParseOutputEnum<LantaNix.Playout.Domain.Channels.MovingPreviewPolicy>(
                    payload.MovingPreview,
                    nameof(payload.MovingPreview)),
                payload.RequireAgeRating,
                ReadControlRecording(
                    payload.ControlRecordingFolder,
                    payload.ControlRecordingRetentionDays));
            // Creation passes an empty string as the channel id, because no channel exists yet.
            // Moving passes the real id.
            var sortOrder = await GetNextChannelSortOrderAsync(
                string.Empty,
                payload.GroupId,
                cancellationToken);
            // A new channel starts at revision 0 in the Added state, with the requested group and
            // the computed sort order.
            var channel = new LantaNix.Playout.Domain.Channels.PlayoutChannel(
                $"channel-{Guid.NewGuid():N}",
                "default",
                configuration,
                0,
                LantaNix.Playout.Domain.Channels.PlayoutChannelState.Added,
                null,
                payload.GroupId,
                sortOrder);
            // The database receives the licensed maximum channel count. Going over it surfaces as
            // PlayoutChannelLimitException, which is caught below.
            await _database.CreateAsync(
                channel,
                MaximumChannels!.Value,
                cancellationToken,
                Audit(actor, "channel.create", channel.Id, request.RequestId));
            var response = new CreatePlayoutChannelResponse(ToSummary(channel));
            return Success(
                request.RequestId,
                "channel.created",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.CreatePlayoutChannelResponse));
        }
        catch (PlayoutChannelLimitException exception)
        {
            // The message reports the limit carried by the exception itself.
            return Failure(
                request.RequestId,
                "channel.limit.reached",
                $"The license permits {exception.MaximumChannels} channel(s).");
        }
        catch (ArgumentException exception)
        {
            // Argument errors raised while building or storing the channel, including those from
            // the enum parsing, become "channel.invalid" with the original message.
            return Failure(request.RequestId, "channel.invalid", exception.Message);
        }
    }

    /// <summary>
    /// Moves an existing channel into another group, or out of groups when GroupId is null, and
    /// places it at the next sort order there. The expected revision is checked twice: once by the
    /// domain object when it is moved, and once by the database when it is saved. Both conflicts
    /// produce the same response.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleMoveChannelAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var rejection = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejection is not null)
        {
            return rejection;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.MovePlayoutChannelRequest)
                ?? throw new JsonException("Move channel payload is required.");
            var channel = await _database.GetAsync(payload.ChannelId, cancellationToken);
            if (channel is null)
            {
                return Failure(
                    request.RequestId,
                    "channel.not_found",
                    "The channel no longer exists.");
            }
            if (payload.GroupId is not null
                && await _database.GetGroupAsync(payload.GroupId, cancellationToken) is null)
            {
                return Failure(
                    request.RequestId,
                    "channel.group.not_found",
                    "The selected group no longer exists.");
            }
            // The channel's own id is passed here, unlike creation, which passes an empty string.
            var sortOrder = await GetNextChannelSortOrderAsync(
                channel.Id,
                payload.GroupId,
                cancellationToken);
            // The domain object is changed before anything is saved. A DomainConcurrencyException
            // thrown here ends the request with nothing written.
            channel.MoveToGroup(payload.GroupId, sortOrder, payload.ExpectedRevision);
            // The same expected revision is given to SaveAsync. A concurrent change made between
            // the read above and this save surfaces as PlayoutPersistenceConflictException.
            await _database.SaveAsync(
                channel,
                payload.ExpectedRevision,
                cancellationToken,
                Audit(actor, "channel.move", channel.Id, request.RequestId));
            var response = new MovePlayoutChannelResponse(ToSummary(channel));
            return Success(
                request.RequestId,
                "channel.moved",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.MovePlayoutChannelResponse));
        }
        catch (PlayoutPersistenceConflictException)
        {
            // A conflict found by the database gets the same code and message as the domain-level
            // conflict below, so clients handle both the same way.
            return Failure(
                request.RequestId,
                "channel.revision.conflict",
                "The channel was changed by another client.");
        }
        catch (LantaNix.Playout.Domain.Channels.DomainConcurrencyException)
        {
            return Failure(
                request.RequestId,
                "channel.revision.conflict",
                "The channel was changed by another client.");
        }
        catch (ArgumentException exception)
        {
            // Argument errors from moving or saving the channel are reported as an invalid move,
            // with the original message.
            return Failure(request.RequestId, "channel.move.invalid", exception.Message);
        }
    }
}
