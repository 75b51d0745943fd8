/*
 * Handles the pipe commands that delete schedule days, stop the host, delete channels, edit or
 * delete channel groups, and reorder channels. Each configuration handler first checks that
 * configuration is available, then reads its JSON payload, loads the entity, and persists the
 * change together with an operator audit record. Known failures are turned into coded failure
 * envelopes. A stop request can arrive by pipe command or by the named event, and both go through
 * AuthoriseShutdownAsync. That method is serialized by a gate and a shared accepted flag, so only
 * one stop is admitted. An accepted pipe stop is answered before BeginAcceptedShutdown runs the
 * host's shutdown callback on the thread pool.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Serilog;

namespace LantaNix.Playout.Host;

/// <summary>
/// Wires the host's named-pipe transport to the command, query, and
/// control vocabulary.
/// </summary>
internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Deletes one broadcast day, or every stored day of the channel when no date is given. Each
    /// day is deleted with its own audit record, and the response lists the dates actually removed,
    /// their summed version count, and any published version ids.
    /// </summary>
    async Task<IpcResponseEnvelope> HandleDeleteScheduleDayAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        // A non-null envelope means configuration cannot be changed right now, so the request is
        // answered before its payload is even read.
        IpcResponseEnvelope? unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }
        try
        {
            // A payload of JSON null becomes a JsonException, so it takes the same catch path as
            // malformed JSON.
            DeletePlayoutScheduleDayRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.DeletePlayoutScheduleDayRequest)
                ?? throw new JsonException("Delete schedule day payload is required.");
            PlayoutChannel? channel = await _database.GetAsync(
                payload.ChannelId, cancellationToken);
            if (channel is null)
            {
                return Failure(request.RequestId, "channel.not_found",
                    "The channel no longer exists.");
            }

            // A non-empty date string yields a one-element array. A null or empty string yields
            // every rundown date the database lists for the channel, so an empty date means the
            // whole schedule.
            DateOnly[] dates = payload.BroadcastDate is { Length: > 0 } broadcastDate
                ? [ScheduleContractMapper.ParseDate(broadcastDate)]
                : [.. await _database.ListRundownDatesAsync(channel.Id, cancellationToken)];
            // Only the whole-schedule branch can get here, when the channel has no rundowns at
            // all.
            if (dates.Length == 0)
            {
                return Failure(request.RequestId, "schedule.day.not_found",
                    "There is no schedule for this day.");
            }
            // One timestamp is taken for all checks, so every day is judged against the same
            // instant.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // This pass covers all dates before any deletion starts, so one on-air day refuses the
            // whole request and nothing is removed.
            foreach (DateOnly date in dates)
            {
                // A day that is on air or about to begin must not be
                // erased out from under the scheduler.
                if (IsDayOnAir(channel, date, now))
                {
                    return Failure(request.RequestId, "schedule.day.on_air",
                        $"The broadcast day {date:yyyy-MM-dd} is on air or being prepared.");
                }
            }
            // The capacities are the most entries either list can receive.
            List<string> deletedDates = new(dates.Length);
            List<string> publishedVersionIds = new(dates.Length);
            int versionCount = 0;
            foreach (DateOnly date in dates)
            {
                // The rundown is read before deleting so its published version id can go into the
                // audit detail.
                Rundown? before = await _database.GetRundownAsync(
                    channel.Id, date, cancellationToken);
                // When no rundown was read, publishedVersionId is null and is serialized as a JSON
                // null value.
                OperatorAuditWrite audit = new OperatorAuditWrite(
                    actor, "schedule.day.deleted", channel.Id, request.RequestId,
                    "Succeeded",
                    JsonSerializer.Serialize(new Dictionary<string, string>
                    {
                        ["broadcastDate"] = date.ToString("yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture),
                        ["publishedVersionId"] = before?.PublishedVersionId!,
                    }));
                // The audit record is handed to the delete call, so the deletion and its journal
                // entry go through the same database operation.
                RundownDeletion? deleted = await _database.DeleteRundownAsync(
                    channel.Id, date, cancellationToken, audit);
                // Null means nothing was deleted for this date; the date is skipped rather than
                // failing the request.
                if (deleted is null)
                {
                    continue;
                }
                deletedDates.Add(
                    date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                // The count is summed over days, so two deleted days with 3 and 2 versions report
                // 5.
                versionCount += deleted.VersionCount;
                if (!string.IsNullOrEmpty(deleted.PublishedVersionId))
                {
                    publishedVersionIds.Add(deleted.PublishedVersionId);
                }
            }
            // For example, if two dates were listed but DeleteRundownAsync returned null for both,
            // the request reports not found rather than an empty success.
            if (deletedDates.Count == 0)
            {
                return Failure(request.RequestId, "schedule.day.not_found",
                    "There is no schedule for this day.");
            }
            DeletePlayoutScheduleDayResponse result = new(
                channel.Id, deletedDates.ToArray(), versionCount,
                publishedVersionIds.ToArray());
            return Success(
                request.RequestId,
                "schedule.day.deleted.ok",
                JsonSerializer.SerializeToElement(
                    result,
                    PlayoutContractsJsonContext.Default.DeletePlayoutScheduleDayResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            // Errors that IsScheduleRequestError accepts get their own coded failure. Other
            // exceptions apart from SqliteException are not caught here.
            return ScheduleFailure(request.RequestId, exception);
        }
        catch (SqliteException exception)
        {
            // The raw SQLite message is passed back to the client.
            return Failure(request.RequestId, "host.command.failed", exception.Message);
        }
    }

    // A day is on air when the runtime supervisor protects it, or when it
    // is the current broadcast day of a channel that is active.
    bool IsDayOnAir(PlayoutChannel channel, DateOnly date, DateTimeOffset now) =>
        _runtimeSupervisor?.GetProtectedZone(
            channel.Id, date, now).IsActive == true
        || (channel.State is PlayoutChannelState.Preparing
                or PlayoutChannelState.Running
                or PlayoutChannelState.Paused
                or PlayoutChannelState.Stopping
                or PlayoutChannelState.Failed
            && date == BroadcastClock.GetBroadcastDate(
                    now,
                    channel.Configuration.TimeZoneId,
                    channel.Configuration.BroadcastDayStart));

    /// <summary>
    /// Reports whether the running host build can take the bundle a
    /// candidate shipped.
    /// </summary>
    internal Task<PlayoutUpdateReadiness> ReadUpdateReadinessAsync(
        CancellationToken cancellationToken) =>
        GetUpdateReadinessAsync(cancellationToken);
    /// <summary>
    /// Only authorises and answers. Nothing here calls BeginAcceptedShutdown, so the stop itself
    /// must be begun by whoever sends the reply, as WriteAcceptedShutdownReplyAsync does.
    /// </summary>
    async Task<IpcResponseEnvelope> HandleShutdownHostAsync(
        IpcRequestEnvelope request,
        ClientSession session,
        string actor,
        CancellationToken cancellationToken)
    {
        // This check comes before authorisation, so a host without a shutdown callback reserves
        // nothing and journals nothing.
        if (_requestShutdown is null)
        {
            return Failure(request.RequestId, "host.shutdown.not_implemented",
                "This host build cannot be stopped by command.");
        }
        // A caller that says nothing does not force the stop.
        ShutdownPlayoutHostRequest command = request.Payload.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize(
                  request.Payload, PlayoutContractsJsonContext.Default.ShutdownPlayoutHostRequest)
              ?? new ShutdownPlayoutHostRequest(false)
            : new ShutdownPlayoutHostRequest(false);

        // A payload that is not a JSON object, or that deserializes to null, counts as a
        // non-forced request. Whether the caller is remote comes from the session, not from the
        // payload.
        HostShutdownVerdict verdict = await AuthoriseShutdownAsync(
            actor, session.IsRemote, command.Force, request.RequestId, cancellationToken);
        if (!verdict.Accepted)
        {
            // Both the refusal code and the refusal message come from the verdict.
            return Failure(request.RequestId, verdict.RefusalCode, verdict.RefusalMessage);
        }
        // The response reports acceptance with no second value.
        return Success(
            request.RequestId,
            "host.shutdown.accepted",
            JsonSerializer.SerializeToElement(
                new ShutdownPlayoutHostResponse(true, null),
                PlayoutContractsJsonContext.Default.ShutdownPlayoutHostResponse));
    }

    /// <summary>
    /// Serializes every way a shutdown can be <em>accepted</em>, and
    /// accepts at most once.
    /// <para>
    /// Two requests can be accepted rather than one: a pipe command and
    /// the named event that elevated prompts use. Left uncoordinated,
    /// both would pass their own gate and both would end the host.
    /// </para>
    /// </summary>
    async Task<HostShutdownVerdict> AuthoriseShutdownAsync(
        string actor,
        bool isRemote,
        bool force,
        string commandId,
        CancellationToken cancellationToken)
    {
        // The wait happens before the try block. A cancellation while waiting therefore throws
        // without reaching Release for a slot that was never taken.
        await _shutdownAdmissionGate.WaitAsync(cancellationToken);
        try
        {
            // The flag is only read and written while the gate is held, so the pipe command and
            // the named event cannot both see it as false.
            if (_shutdownAccepted)
            {
                // The host is already being stopped; nothing is journalled
                // again and no channel is counted as on air.
                return HostShutdownDecision.Decide(isRemote, force, []);
            }
            // The whole core runs under the gate. Reservation, journalling and commit for one
            // request finish before the next request is judged.
            HostShutdownVerdict verdict = await AuthoriseShutdownCoreAsync(
                actor, isRemote, force, commandId, cancellationToken);
            if (verdict.Accepted)
            {
                // Only an acceptance sets the flag. A refusal leaves later requests free to try
                // again.
                _shutdownAccepted = true;
            }
            return verdict;
        }
        finally
        {
            // Releasing in finally keeps an exception from the core, such as cancellation, from
            // holding the gate forever.
            _shutdownAdmissionGate.Release();
        }
    }

    /// <summary>
    /// Asks the runtime supervisor, when there is one, to reserve a shutdown admission. The verdict
    /// and the list of protected channels come from that admission. Without a supervisor,
    /// HostShutdownDecision decides with an empty on-air list.
    /// </summary>
    async Task<HostShutdownVerdict> AuthoriseShutdownCoreAsync(
        string actor,
        bool isRemote,
        bool force,
        string commandId,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before anything is reserved, so a cancelled call leaves no
        // admission behind.
        cancellationToken.ThrowIfCancellationRequested();
        ChannelRuntimeSupervisor.ShutdownAdmission? admission =
            _runtimeSupervisor?.ReserveShutdown(isRemote, force);
        try
        {
            // With no supervisor or no admission, no channel is reported as on air.
            IReadOnlyList<string> onAir = admission?.ProtectedChannels ?? [];
            HostShutdownVerdict verdict = admission?.Verdict
                ?? HostShutdownDecision.Decide(isRemote, force, onAir);
            // On a refusal, the admission is disposed in finally without Commit ever being called.
            if (!verdict.Accepted)
            {
                _logger.Warning(
                    "Refused a request from {Actor} to stop the host: {Code}",
                    actor, verdict.RefusalCode);
                return verdict;
            }

            // Best effort. A command that cannot reach the database is
            // still carried out: refusing it would leave the host running
            // on the strength of bookkeeping, which is the one thing it
            // must never do.
            if (_snapshots.Get().DatabaseReady)
            {
                // Journalling is skipped entirely when the database is not ready. Here only
                // SqliteException and IOException are swallowed; any other exception leaves the
                // method before Commit, and the admission is disposed uncommitted.
                try
                {
                    // Force is written as the literal "true" or "false". On-air channel names are
                    // joined with single spaces and give an empty string when none are on air.
                    await _database.AppendAuditAsync(
                        new OperatorAuditWrite(
                            actor,
                            "host.shutdown",
                            null,
                            commandId,
                            "Succeeded",
                            JsonSerializer.Serialize(new Dictionary<string, string>
                            {
                                ["force"] = force ? "true" : "false",
                                ["channelsOnAir"] = string.Join(" ", onAir),
                            })),
                        cancellationToken);
                }
                catch (Exception exception) when (
                    exception is SqliteException or IOException)
                {
                    _logger.Error(exception,
                        "The host shutdown could not be journalled; stopping regardless");
                }
            }

            // Only the number of on-air channels is logged; their names appear in the audit
            // detail.
            _logger.Information(
                "{Actor} asked the host to stop (force={Force}); channels on air: {OnAir}",
                actor, force, onAir.Count);
            // Commit is reached only on the accepted path, after the journal attempt.
            admission?.Commit();
            return verdict;
        }
        finally
        {
            // Dispose runs on every path, whether the admission was committed, refused or
            // interrupted by an exception.
            admission?.Dispose();
        }
    }

    /// <summary>
    /// Carries out a stop the host was asked for by a means that holds
    /// no authenticated caller to answer: the named event an elevated
    /// prompt uses, which exists because such a prompt cannot connect
    /// to the pipe at all.
    /// <para>
    /// The same gate applies as for a pipe command, never a looser one:
    /// the event is a way to <em>ask</em>, not a bypass. The actor is
    /// recorded as acting locally.
    /// </para>
    /// </summary>
    internal void BeginSignalledShutdown()
    {
        // Without a shutdown callback, the event is ignored silently.
        if (_requestShutdown is null)
        {
            return;
        }
        // The work runs on the thread pool so the event's signaller is not blocked. No one awaits
        // the task, which is why every exception is caught and logged inside it.
        _ = Task.Run(async () =>
        {
            try
            {
                // Each signal gets a fresh command id with a 32-hex-digit suffix. The fixed actor,
                // local origin and non-forced flag mean the event is judged by the same gate as a
                // local, unforced pipe command.
                HostShutdownVerdict verdict = await AuthoriseShutdownAsync(
                    "shutdown-event",
                    isRemote: false,
                    force: false,
                    commandId: $"shutdown-event-{Guid.NewGuid():N}",
                    CancellationToken.None);
                // A refusal has already been logged as a warning by the core, so nothing more
                // happens here.
                if (verdict.Accepted)
                {
                    BeginAcceptedShutdown("shutdown-event");
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception,
                    "The host could not act on the stop request from its named event");
            }
        });
    }
    /// <summary>
    /// Replies to an accepted shutdown and then begins it, in that order.
    /// The shutdown is begun even when the reply cannot be written.
    /// </summary>
    internal async Task WriteAcceptedShutdownReplyAsync(
        Stream transport,
        IpcResponseEnvelope response,
        string actor,
        CancellationToken cancellationToken)
    {
        // Only a successful envelope may be passed in, because passing one always leads to the
        // stop being begun.
        if (!response.Succeeded)
        {
            throw new ArgumentException("Shutdown was not accepted.", nameof(response));
        }
        try
        {
            // The reply is written first so the client can receive it before the host starts
            // stopping.
            await IpcFrameCodec.WriteAsync(
                transport,
                response,
                PlayoutContractsJsonContext.Default.IpcResponseEnvelope,
                cancellationToken);
        }
        finally
        {
            // Running in finally begins the stop even when the write throws. The write's exception
            // still propagates to the caller afterwards.
            BeginAcceptedShutdown(actor);
        }
    }

    void BeginAcceptedShutdown(string actor)
    {
        // The field is read once into a local, so the null check and the later invocation use the
        // same delegate.
        Action? request = _requestShutdown;
        if (request is null)
        {
            return;
        }
        // The callback runs on the thread pool so the replying code returns at once. Its
        // exceptions are logged, because the task is never observed.
        _ = Task.Run(() =>
        {
            try
            {
                request();
            }
            catch (Exception exception)
            {
                _logger.Error(exception,
                    "The host could not begin the shutdown {Actor} asked for", actor);
            }
        });
    }
    /// <summary>
    /// Checks in the domain that the channel may be deleted at the expected revision, then deletes
    /// it with that revision and an audit record. Conflict, blocked-state, invalid-argument and
    /// constraint failures become distinct codes. A missing or malformed payload is not caught
    /// here.
    /// </summary>
    async Task<IpcResponseEnvelope> HandleDeleteChannelAsync(IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        IpcResponseEnvelope? unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }
        try
        {
            DeletePlayoutChannelRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.DeletePlayoutChannelRequest)
                ?? throw new JsonException("Delete channel payload is required.");
            PlayoutChannel? channel = await _database.GetAsync(payload.ChannelId, cancellationToken);
            if (channel is null)
            {
                return Failure(
                    request.RequestId,
                    "channel.not_found",
                    "The channel no longer exists.");
            }
            // The domain check runs before any database call, so a blocked or stale channel is
            // refused without a delete attempt.
            channel.EnsureCanDelete(payload.ExpectedRevision);
            await _database.DeleteAsync(
                channel.Id,
                payload.ExpectedRevision,
                cancellationToken,
                Audit(actor, "channel.delete", channel.Id, request.RequestId, "Succeeded", null));
            DeletePlayoutChannelResponse result = new(channel.Id);
            return Success(
                request.RequestId,
                "channel.deleted",
                JsonSerializer.SerializeToElement(
                    result,
                    PlayoutContractsJsonContext.Default.DeletePlayoutChannelResponse));
        }
        catch (PlayoutPersistenceConflictException)
        {
            // The persistence and domain conflict exceptions are reported with the same code, so
            // clients see one kind of conflict.
            return Failure(request.RequestId, "channel.revision.conflict", "The channel was changed by another client.");
        }
        catch (DomainConcurrencyException)
        {
            return Failure(request.RequestId, "channel.revision.conflict", "The channel was changed by another client.");
        }
        catch (PlayoutChannelNotDeletableException exception)
        {
            return Failure(request.RequestId, "channel.delete.state_blocked", exception.Message);
        }
        catch (InvalidOperationException exception)
        {
            return Failure(request.RequestId, "channel.delete.state_blocked", exception.Message);
        }
        catch (ArgumentException exception)
        {
            return Failure(request.RequestId, "channel.delete.invalid", exception.Message);
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            return Failure(
                request.RequestId,
                "channel.delete.has_schedules",
                "The channel still has schedules. Delete them first, or keep the channel.");
        }
    }

    /// <summary>
    /// Applies the new name, colour and sort order to the loaded group, passing the expected
    /// revision both to Update and to the save. A constraint violation on save is reported as a
    /// duplicate group name.
    /// </summary>
    async Task<IpcResponseEnvelope> HandleUpdateGroupAsync(IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        IpcResponseEnvelope? unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }
        try
        {
            UpdatePlayoutChannelGroupRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.UpdatePlayoutChannelGroupRequest)
                ?? throw new JsonException("Update group payload is required.");
            ChannelGroup? group = await _database.GetGroupAsync(payload.GroupId, cancellationToken);
            if (group is null)
            {
                return Failure(request.RequestId, "group.not_found", "The group no longer exists.");
            }
            // ArgumentException from this validation becomes group.invalid, and
            // DomainConcurrencyException becomes a revision conflict.
            group.Update(payload.Name, payload.ColorHex, payload.SortOrder, payload.ExpectedRevision);
            await _database.SaveGroupAsync(
                group,
                payload.ExpectedRevision,
                cancellationToken,
                Audit(actor, "group.update", group.Id, request.RequestId, "Succeeded", null));
            UpdatePlayoutChannelGroupResponse result = new(ToSummary(group));
            return Success(
                request.RequestId,
                "group.updated",
                JsonSerializer.SerializeToElement(
                    result,
                    PlayoutContractsJsonContext.Default.UpdatePlayoutChannelGroupResponse));
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            return Failure(request.RequestId, "group.name.exists", "A group with this name already exists.");
        }
        catch (PlayoutPersistenceConflictException)
        {
            return Failure(request.RequestId, "group.revision.conflict", "The group was changed by another client.");
        }
        catch (DomainConcurrencyException)
        {
            return Failure(request.RequestId, "group.revision.conflict", "The group was changed by another client.");
        }
        catch (ArgumentException exception)
        {
            return Failure(request.RequestId, "group.invalid", exception.Message);
        }
    }

    /// <summary>
    /// The loaded group is only tested for null to report not found. The deletion itself uses the
    /// payload's id and expected revision. A group that still holds channels is refused with its
    /// own code.
    /// </summary>
    async Task<IpcResponseEnvelope> HandleDeleteGroupAsync(IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        IpcResponseEnvelope? unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }
        try
        {
            DeletePlayoutChannelGroupRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.DeletePlayoutChannelGroupRequest)
                ?? throw new JsonException("Delete group payload is required.");
            if (await _database.GetGroupAsync(payload.GroupId, cancellationToken) is null)
            {
                return Failure(request.RequestId, "group.not_found", "The group no longer exists.");
            }
            // A revision mismatch surfaces only as PlayoutPersistenceConflictException here, since
            // no domain check runs before the delete.
            await _database.DeleteGroupAsync(
                payload.GroupId,
                payload.ExpectedRevision,
                cancellationToken,
                Audit(actor, "group.delete", payload.GroupId, request.RequestId, "Succeeded", null));
            DeletePlayoutChannelGroupResponse result = new(payload.GroupId);
            return Success(
                request.RequestId,
                "group.deleted",
                JsonSerializer.SerializeToElement(
                    result,
                    PlayoutContractsJsonContext.Default.DeletePlayoutChannelGroupResponse));
        }
        catch (PlayoutGroupNotEmptyException)
        {
            return Failure(request.RequestId, "group.not_empty", "Move the channels out of this group before deleting it.");
        }
        catch (PlayoutPersistenceConflictException)
        {
            return Failure(request.RequestId, "group.revision.conflict", "The group was changed by another client.");
        }
        catch (ArgumentException exception)
        {
            return Failure(request.RequestId, "group.delete.invalid", exception.Message);
        }
    }
    /// <summary>
    /// Swaps a channel with its neighbour inside its own group, ordered
    /// by sort order, then name (case-insensitive), then id (ordinal, to
    /// tie-break when names are duplicated).
    /// </summary>
    async Task<IpcResponseEnvelope> HandleReorderChannelAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        // The same configuration-availability check as the other edits runs before the payload is
        // read.
        IpcResponseEnvelope? unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }
        try
        {
            ReorderPlayoutChannelRequest payload = JsonSerializer.Deserialize(
                    request.Payload,
                    PlayoutContractsJsonContext.Default.ReorderPlayoutChannelRequest)
                ?? throw new JsonException("Reorder channel payload is required.");
            PlayoutChannel? channel = await _database.GetAsync(payload.ChannelId, cancellationToken);
            if (channel is null)
            {
                return Failure(
                    request.RequestId,
                    "channel.not_found",
                    "The channel no longer exists.");
            }
            // A stale revision is raised as a domain conflict and answered by the conflict catch
            // below, before any listing is loaded.
            if (channel.Revision != payload.ExpectedRevision)
            {
                throw new DomainConcurrencyException(
                    channel.Id,
                    payload.ExpectedRevision,
                    channel.Revision);
            }

            // Every channel is listed, then filtered to the caller's group by ordinal comparison.
            // Two null group ids compare equal, so ungrouped channels are ordered among
            // themselves.
            PlayoutChannel[] ordered = (await _database.ListAsync(cancellationToken))
                .Where(item => string.Equals(item.GroupId, channel.GroupId, StringComparison.Ordinal))
                .OrderBy(item => item.SortOrder)
                .ThenBy(item => item.Configuration.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Id, StringComparer.Ordinal)
                .ToArray();
            // The index is -1 if the channel is missing from the listing.
            int index = Array.FindIndex(
                ordered,
                item => item.Id == channel.Id);
            // For example, with the order A, B, C and B at index 1, moving earlier targets index 0
            // and swaps B with A.
            int target = index + (payload.MoveEarlier ? -1 : 1);
            // At either end there is nothing to swap with; the request
            // is still journalled and answered as no move at all.
            if (index < 0 || target < 0 || target >= ordered.Length)
            {
                // The no-move case writes a NoChange audit record and answers with no neighbour
                // summary.
                await _database.AppendAuditAsync(
                    Audit(actor, "channel.reorder", channel.Id, request.RequestId,
                        "NoChange", null),
                    cancellationToken);
                return Success(
                    request.RequestId,
                    "channel.order.unchanged",
                    JsonSerializer.SerializeToElement(
                        new ReorderPlayoutChannelResponse(ToSummary(channel), null),
                        PlayoutContractsJsonContext.Default.ReorderPlayoutChannelResponse));
            }

            // The two channels exchange sort orders. A channel at 20 and a neighbour at 10 end up
            // at 10 and 20.
            PlayoutChannel neighbour = ordered[target];
            // The channel's old order is captured before the channel is changed, so the neighbour
            // can receive it.
            int previousOrder = channel.SortOrder;
            // The neighbour's revision is read before its own change, so the save receives the
            // value loaded from the listing.
            long neighbourRevision = neighbour.Revision;
            channel.ChangeSortOrder(neighbour.SortOrder, payload.ExpectedRevision);
            neighbour.ChangeSortOrder(previousOrder, neighbourRevision);
            // Both channels are saved in one call, each against its own expected revision, with a
            // single audit record.
            await _database.SaveChannelOrderPairAsync(
                channel,
                payload.ExpectedRevision,
                neighbour,
                neighbourRevision,
                cancellationToken,
                Audit(actor, "channel.reorder", channel.Id, request.RequestId,
                    "Succeeded", null));
            return Success(
                request.RequestId,
                "channel.reordered",
                JsonSerializer.SerializeToElement(
                    new ReorderPlayoutChannelResponse(ToSummary(channel), ToSummary(neighbour)),
                    PlayoutContractsJsonContext.Default.ReorderPlayoutChannelResponse));
        }
        catch (PlayoutPersistenceConflictException)
        {
            // A conflict on either channel of the pair is reported with one code, which is why the
            // message says "a channel".
            return Failure(
                request.RequestId,
                "channel.revision.conflict",
                "A channel was changed by another client.");
        }
        catch (DomainConcurrencyException)
        {
            return Failure(
                request.RequestId,
                "channel.revision.conflict",
                "A channel was changed by another client.");
        }
        catch (ArgumentException exception)
        {
            // Invalid sort-order arguments from ChangeSortOrder or the save are reported as an
            // invalid order.
            return Failure(request.RequestId, "channel.order.invalid", exception.Message);
        }
    }
}
