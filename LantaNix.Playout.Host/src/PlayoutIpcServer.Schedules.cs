/*
 * Serves the schedule side of the playout host's IPC protocol. Each handler deserializes a typed
 * payload through the source-generated JSON context, parses the broadcast date, calls the schedule
 * service or the database, and wraps a typed result in a success envelope tagged with a result
 * kind such as "schedule.snapshot". The read handlers (get, validate, templates) refuse while the
 * database snapshot is not ready. The mutating handlers (create, unlock, publish, next draft, copy
 * day) first pass through RejectConfigurationIfUnavailable. Exceptions accepted by
 * IsScheduleRequestError become failure envelopes through ScheduleFailure, and any others
 * propagate. The protected-zone and draft-envelope helpers compare a stored draft with a candidate
 * so that edits to protected events need a consumed unlock token and saves follow strict revision
 * rules.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Infrastructure.Persistence;
using LantaNix.Playout.Infrastructure.Security;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Application.Schedules;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Builds the full view of one channel day: the workspace, validation of the draft if one
    /// exists, a timeline for the version shown, and the event IDs the runtime currently treats as
    /// protected.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetScheduleAsync(IpcRequestEnvelope request, CancellationToken cancellationToken)
    {
        // Checked before any deserializing, so a request that arrives while data is loading gets
        // the specific not_ready code instead of a service error.
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "Schedule data is still loading.");
        }

        try
        {
            // A payload that is the JSON literal null deserializes to null, and the `?? throw`
            // turns it into the same JsonException type that malformed JSON produces.
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.GetPlayoutScheduleRequest)
                ?? throw new JsonException("Get schedule payload is required.");
            var date = ScheduleContractMapper.ParseDate(payload.BroadcastDate);
            var workspace = await _scheduleService.GetWorkspaceAsync(payload.ChannelId, date, cancellationToken);
            // Validation runs only when a draft exists. A day showing only published versions is
            // returned with a null validation.
            var validation = workspace.Draft is null
                ? null
                : (await _scheduleService.ValidateAsync(payload.ChannelId, date, workspace.Draft, cancellationToken)).Validation;
            // The draft wins if present. Otherwise the published version with the highest
            // VersionNumber is shown: with published versions 2 and 5 and no draft, version 5 is
            // chosen. With neither, displayed is null.
            var displayed = workspace.Draft
                ?? workspace.Versions
                    .Where(version => version.State == RundownVersionState.Published)
                    .OrderByDescending(version => version.VersionNumber)
                    .FirstOrDefault();
            // The timeline exists only for the displayed version and stays null when nothing can
            // be shown.
            var timeline = displayed is null
                ? null
                : await _scheduleService.BuildTimelineAsync(payload.ChannelId, date, displayed, cancellationToken);
            // The runtime supervisor may be absent here. The null-conditional call then falls back
            // to an empty list instead of failing, unlike the edit path, which uses
            // RequireChannelRuntime. The zone is evaluated at the current UTC time.
            var protectedEventIds = _runtimeSupervisor?.GetProtectedZone(
                    payload.ChannelId,
                    date,
                    DateTimeOffset.UtcNow).EventIds
                ?? Array.Empty<string>();
            // The protected IDs go into the snapshot so a client can mark those events, while the
            // enforcement itself happens in EnsureProtectedZoneAllowsEdit.
            var snapshot = ScheduleContractMapper.ToSnapshot(
                workspace,
                validation,
                timeline,
                capabilities: _scheduleService.Capabilities,
                protectedEventIds: protectedEventIds);
            return Success(
                request.RequestId,
                "schedule.snapshot",
                JsonSerializer.SerializeToElement(snapshot, PlayoutContractsJsonContext.Default.PlayoutScheduleSnapshot));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            return ScheduleFailure(request.RequestId, exception);
        }
    }
    /// <summary>
    /// Creates the schedule for a channel day, validates the new draft, and returns a snapshot
    /// built from the creation result without a timeline or protected event IDs.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleCreateScheduleAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        // A non-null value is already a complete failure envelope and is returned unchanged.
        var rejected = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejected is not null)
        {
            return rejected;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.CreatePlayoutScheduleRequest)
                ?? throw new JsonException("Create schedule payload is required.");
            var date = ScheduleContractMapper.ParseDate(payload.BroadcastDate);
            // The acting operator, the request ID and the current UTC time go to the service
            // together with the channel and date.
            var created = await _scheduleService.CreateAsync(
                payload.ChannelId,
                date,
                actor,
                request.RequestId,
                DateTimeOffset.UtcNow,
                cancellationToken);
            // The fresh draft is validated at once so the reply can show its preflight problems.
            var preflight = await _scheduleService.ValidateAsync(payload.ChannelId, date, created.Draft, cancellationToken);
            var response = new CreatePlayoutScheduleResponse(
                ScheduleContractMapper.ToSnapshot(
                    created,
                    preflight.Validation,
                    capabilities: _scheduleService.Capabilities));
            return Success(
                request.RequestId,
                "schedule.created",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.CreatePlayoutScheduleResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            return ScheduleFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Lets a draft edit through when no active zone exists, the zone lists no events, or no
    /// protected event changed. Otherwise the edit needs a valid unlock token. The token check runs
    /// last, so Consume is called only when a protected event actually changed.
    /// </summary>
    private void EnsureProtectedZoneAllowsEdit(
        string channelId,
        DateOnly broadcastDate,
        RundownVersion stored,
        RundownVersion candidate,
        string actor,
        string? unlockToken)
    {
        // Unlike the read path, this call requires the channel runtime, with the zone taken at the
        // current UTC time.
        var zone = RequireChannelRuntime().GetProtectedZone(channelId, broadcastDate, DateTimeOffset.UtcNow);
        if (!zone.IsActive || zone.EventIds.Count == 0)
        {
            return;
        }

        var changed = ProtectedEventsChangedBy(stored, candidate, zone.EventIds);
        if (changed.Length == 0)
        {
            return;
        }

        if (ConsumeUnlockToken(channelId, broadcastDate, actor, unlockToken))
        {
            return;
        }

        // The message is the comma-joined changed IDs, for example "e1,e4", in the order the zone
        // listed them.
        throw new ProtectedScheduleZoneException(string.Join(",", changed));
    }

    /// <summary>
    /// Reports each protected event ID that was added, removed, or altered between the two
    /// versions. An ID absent from both versions is not reported. The output keeps the order of
    /// protectedEventIds, so a repeated ID would be reported twice.
    /// </summary>
    private static string[] ProtectedEventsChangedBy(
        RundownVersion stored,
        RundownVersion candidate,
        IReadOnlyList<string> protectedEventIds)
    {
        var storedFingerprints = ScheduleEventFingerprints(stored);
        var candidateFingerprints = ScheduleEventFingerprints(candidate);
        var changed = new List<string>();
        foreach (var eventId in protectedEventIds)
        {
            var wasPresent = storedFingerprints.TryGetValue(eventId, out var before);
            var isPresent = candidateFingerprints.TryGetValue(eventId, out var after);
            // `&&` binds tighter than `||`, so this reads as "presence differs, or present in both
            // with different fingerprints". Fingerprints are compared ordinally.
            if (wasPresent != isPresent || wasPresent && !string.Equals(before, after, StringComparison.Ordinal))
            {
                changed.Add(eventId);
            }
        }

        return changed.ToArray();
    }

    /// <summary>
    /// Maps each event ID to a '|'-joined string of the fields that count as its content, covering
    /// block, order, kind, title, source, trigger, duration, repeats, trim frames, planned start,
    /// policies and transition. A change to any property outside this list does not mark a
    /// protected event as changed. If an ID appears in several blocks, the last one visited
    /// overwrites the earlier ones.
    /// </summary>
    private static Dictionary<string, string> ScheduleEventFingerprints(RundownVersion version)
    {
        var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var block in version.Blocks)
        {
            foreach (var item in block.Events)
            {
                // BlockId and OrderKey are part of the fingerprint, so moving an event to another
                // block or reordering it counts as a change, not only retiming or retitling it.
                fingerprints[item.Id] = string.Join(
                    "|",
                    item.BlockId,
                    item.OrderKey.ToString(),
                    item.Kind,
                    item.Title,
                    item.Source.Kind,
                    item.Source.ReferenceId,
                    item.TriggerType,
                    item.PlannedDurationFrames,
                    item.RepeatCount,
                    item.Trim?.InPointInclusive.Frame,
                    item.Trim?.OutPointExclusive.Frame,
                    item.PlannedStart?.Time,
                    item.OverrunPolicy,
                    item.MissingPolicy,
                    item.Transition);
            }
        }

        return fingerprints;
    }

    /// <summary>
    /// Issues an unlock grant for a channel day and operator, records an audit entry, and returns
    /// the token, its expiry and the event IDs that were protected when the grant was made.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleUnlockProtectedScheduleEditAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var rejected = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejected is not null)
        {
            return rejected;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.UnlockProtectedScheduleEditRequest)
                ?? throw new JsonException("Unlock payload is required.");
            var broadcastDate = ScheduleContractMapper.ParseDate(payload.BroadcastDate);
            // The zone is read only to report and audit its event IDs. Whether it is active does
            // not affect whether a grant is issued.
            var zone = RequireChannelRuntime()
                .GetProtectedZone(payload.ChannelId, broadcastDate, DateTimeOffset.UtcNow);
            var grant = _protectedUnlocks.Issue(
                payload.ChannelId,
                broadcastDate,
                actor,
                DateTimeOffset.UtcNow);
            // The audit detail is an anonymous object serialized with the default reflection-based
            // serializer, not the source-generated context. It holds the date string exactly as
            // the client sent it.
            await _database.AppendAuditAsync(
                new OperatorAuditWrite(
                    actor,
                    "schedule.protected.unlock",
                    payload.ChannelId,
                    request.RequestId,
                    "Succeeded",
                    JsonSerializer.Serialize(new
                    {
                        broadcastDate = payload.BroadcastDate,
                        protectedEventIds = zone.EventIds,
                    })),
                cancellationToken);
            // The expiry uses the "O" round-trip format with the invariant culture, so it is an
            // ISO 8601 timestamp with its offset, independent of the host locale.
            var response = new UnlockProtectedScheduleEditResponse(
                grant.Token,
                grant.ExpiresAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                zone.EventIds.ToArray());
            return Success(
                request.RequestId,
                "schedule.protected.unlocked",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.UnlockProtectedScheduleEditResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            return ScheduleFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Passes the nullable token through unchanged with the current UTC time. A true result is the
    /// only way EnsureProtectedZoneAllowsEdit accepts a change to protected events.
    /// </summary>
    private bool ConsumeUnlockToken(string channelId, DateOnly broadcastDate, string actor, string? token)
    {
        return _protectedUnlocks.Consume(channelId, broadcastDate, actor, token, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Enforces optimistic concurrency for draft saves. With a stored revision of 7, the client
    /// must send expectedRevision 7 and a candidate at revision 8. An expectedRevision of 6 throws
    /// ScheduleConcurrencyException(id, 6, 7), and a candidate at 9 throws ArgumentException.
    /// </summary>
    private static void EnsureDraftEnvelopeIsCurrent(
        RundownVersion stored,
        RundownVersion candidate,
        long expectedRevision)
    {
        // The staleness check comes first, so a client with an outdated view gets a concurrency
        // error rather than a complaint about its candidate.
        if (stored.Revision != expectedRevision)
        {
            throw new ScheduleConcurrencyException(stored.Id, expectedRevision, stored.Revision);
        }

        if (candidate.Revision != expectedRevision + 1)
        {
            throw new ArgumentException(
                "A schedule save must advance the draft revision exactly once.",
                nameof(candidate));
        }

        // A content save may not alter identity, lineage, version number, creation metadata, or
        // leave the Draft state. Only content differs between stored and candidate.
        if (candidate.Id != stored.Id
            || candidate.RundownId != stored.RundownId
            || candidate.VersionNumber != stored.VersionNumber
            || candidate.BasedOnVersionId != stored.BasedOnVersionId
            || candidate.State != RundownVersionState.Draft
            || candidate.CreatedBy != stored.CreatedBy
            || candidate.CreatedAt != stored.CreatedAt)
        {
            throw new ArgumentException(
                "Draft identity and creation metadata cannot be changed by a content save.",
                nameof(candidate));
        }
    }
    /// <summary>
    /// Validates any version of the day chosen by ID, published or draft, and returns just the
    /// validation result.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleValidateScheduleAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "Schedule data is still loading.");
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.ValidatePlayoutScheduleRequest)
                ?? throw new JsonException("Validate schedule payload is required.");
            var date = ScheduleContractMapper.ParseDate(payload.BroadcastDate);
            var workspace = await _scheduleService.GetWorkspaceAsync(payload.ChannelId, date, cancellationToken);
            // An unknown ID throws ScheduleVersionNotFoundException. Two versions sharing the ID
            // would make SingleOrDefault throw InvalidOperationException instead.
            var version = workspace.Versions.SingleOrDefault(item => item.Id == payload.VersionId)
                ?? throw new ScheduleVersionNotFoundException(payload.VersionId);
            var validation = await _scheduleService.ValidateAsync(payload.ChannelId, date, version, cancellationToken);
            var response = new ValidatePlayoutScheduleResponse(ScheduleContractMapper.ToDto(validation.Validation));
            return Success(
                request.RequestId,
                "schedule.validated",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.ValidatePlayoutScheduleResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            return ScheduleFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Publishes a version with the client's expected rundown and version revisions and its
    /// required output reservations, then replies with the resulting plan's ID, integrity hash,
    /// action count and rundown version ID.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandlePublishScheduleAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var rejected = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejected is not null)
        {
            return rejected;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.PublishPlayoutScheduleRequest)
                ?? throw new JsonException("Publish schedule payload is required.");
            var date = ScheduleContractMapper.ParseDate(payload.BroadcastDate);
            var plan = await _scheduleService.PublishAsync(
                payload.ChannelId,
                date,
                payload.VersionId,
                payload.ExpectedRundownRevision,
                payload.ExpectedVersionRevision,
                49,
                payload.RequiredOutputReservations,
                actor,
                request.RequestId,
                DateTimeOffset.UtcNow,
                cancellationToken);
            var response = new PublishPlayoutScheduleResponse(
                plan.Id,
                plan.IntegrityHash,
                plan.Actions.Count,
                plan.RundownVersionId);
            return Success(
                request.RequestId,
                "schedule.published",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.PublishPlayoutScheduleResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            return ScheduleFailure(request.RequestId, exception);
        }
    }
    /// <summary>
    /// Starts the next draft for a channel day and returns only that draft's DTO, with no
    /// validation or timeline.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleCreateNextScheduleDraftAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var rejected = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejected is not null)
        {
            return rejected;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.CreateNextPlayoutScheduleDraftRequest)
                ?? throw new JsonException("Create next schedule draft payload is required.");
            var created = await _scheduleService.CreateNextDraftAsync(
                payload.ChannelId,
                ScheduleContractMapper.ParseDate(payload.BroadcastDate),
                actor,
                request.RequestId,
                DateTimeOffset.UtcNow,
                cancellationToken);
            var response = new CreateNextPlayoutScheduleDraftResponse(ScheduleContractMapper.ToDto(created));
            return Success(
                request.RequestId,
                "schedule.draft.created",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.CreateNextPlayoutScheduleDraftResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            return ScheduleFailure(request.RequestId, exception);
        }
    }
    /// <summary>
    /// Copies blocks, events and decoration from one broadcast day onto another as the flags
    /// select, then returns the target's refreshed snapshot with the copy report's counts and
    /// notes.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleCopyScheduleDayAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var rejected = RejectConfigurationIfUnavailable(request.RequestId);
        if (rejected is not null)
        {
            return rejected;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.CopyPlayoutScheduleDayRequest)
                ?? throw new JsonException("Copy schedule day payload is required.");
            // The target date is parsed before the expectation check, so a malformed target date
            // fails before a missing expectation is reported.
            var target = ScheduleContractMapper.ParseDate(payload.TargetBroadcastDate);
            // Replacing a day needs the client's last-seen state of the target. Without it the
            // request is refused as a revision conflict before the source date is parsed or any
            // copy starts.
            if (payload.ExpectedTarget is null)
            {
                return Failure(
                    request.RequestId,
                    "schedule.revision.conflict",
                    "Reload the target day before replacing it.");
            }

            var source = ScheduleContractMapper.ParseDate(payload.SourceBroadcastDate);
            // The expectation carries the target's rundown ID and revision, its published version
            // ID, and its draft ID and revision as the client last saw them.
            var outcome = await _scheduleService.CopyDayAsync(
                payload.ChannelId,
                source,
                target,
                new ScheduleDayCopyOptions(
                    payload.CopyBlocks,
                    payload.CopyEvents,
                    payload.CopyDecoration),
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
            // The workspace is read again after the copy so the snapshot reflects what was stored.
            // Validation and the timeline use the draft returned by the copy.
            var workspace = await _scheduleService.GetWorkspaceAsync(
                payload.ChannelId,
                target,
                cancellationToken);
            var preflight = await _scheduleService.ValidateAsync(
                payload.ChannelId,
                target,
                outcome.Draft,
                cancellationToken);
            var timeline = await _scheduleService.BuildTimelineAsync(
                payload.ChannelId,
                target,
                outcome.Draft,
                cancellationToken);
            // Each report note is projected into a contract DTO field by field, keeping its code,
            // target kind, target ID and detail.
            var response = new CopyPlayoutScheduleDayResponse(
                ScheduleContractMapper.ToSnapshot(
                    workspace,
                    preflight.Validation,
                    timeline,
                    capabilities: _scheduleService.Capabilities),
                outcome.Report.CopiedBlockCount,
                outcome.Report.CopiedEventCount,
                outcome.Report.CopiedDecorationCount,
                outcome.Report.UnresolvedCount,
                outcome.Report.Notes
                    .Select(note => new PlayoutScheduleCopyNoteDto(
                        note.Code,
                        note.TargetKind,
                        note.TargetId,
                        note.Detail))
                    .ToArray());
            return Success(
                request.RequestId,
                "schedule.day.copied",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.CopyPlayoutScheduleDayResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            return ScheduleFailure(request.RequestId, exception);
        }
    }
    /// <summary>
    /// Lists a channel's schedule templates straight from the database, mapping each one through
    /// ToTemplateDto. Like the other reads, it waits for the database to be ready.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetScheduleTemplatesAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "Schedule data is still loading.");
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.GetPlayoutScheduleTemplatesRequest)
                ?? throw new JsonException("Get schedule templates payload is required.");
            var templates = await _database.ListScheduleTemplatesAsync(
                payload.ChannelId,
                cancellationToken);
            var response = new PlayoutScheduleTemplatesSnapshot(
                templates.Select(ToTemplateDto).ToArray());
            return Success(
                request.RequestId,
                "schedule.templates.snapshot",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.PlayoutScheduleTemplatesSnapshot));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            return ScheduleFailure(request.RequestId, exception);
        }
    }
}
