/*
 * Handles an IPC request that exports one channel's programme guide as an XMLTV document. The
 * payload is deserialized, its two broadcast-date boundaries are parsed, and the channel is
 * loaded. A missing start falls back to the channel's current broadcast date, and a missing end
 * gives a seven-day span. For each broadcast day, the newest enabled rundown is projected into a
 * timeline whose entries become programmes. Days with no enabled rundown are reported by date. The
 * response carries the XML text, a file name, the programme count and those dates.
 */
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Application.Schedules;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Persistence;
using LantaNix.Playout.Infrastructure.Reporting;
using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    private async Task<IpcResponseEnvelope> ExportChannelGuideAsync(IpcRequestEnvelope request, CancellationToken cancellationToken)
    {
        // The database check runs before the payload is read, so an unready workspace is refused
        // even when the payload is malformed.
        if (_snapshots.Get().DatabaseReady is false)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "Schedule data is still loading.");
        }

        try
        {
            ExportPlayoutEpgRequest? requestDto = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.ExportPlayoutEpgRequest);
            if (requestDto is null)
            {
                // A null result is raised as a JsonException, the same exception type that
                // Deserialize throws for malformed JSON.
                throw new JsonException("Guide export payload is required.");
            }

            // The check short-circuits, so when the first boundary fails the second is never
            // parsed; either failure gives the same date error.
            if (!TryParseBoundary(requestDto.FromBroadcastDate, out DateOnly? fromRequest)
                || !TryParseBoundary(requestDto.ToBroadcastDate, out DateOnly? toRequest))
            {
                return Failure(request.RequestId, "epg.export.date_invalid", "Broadcast dates must be yyyy-MM-dd.");
            }

            PlayoutChannel? channel = await _database.GetAsync(requestDto.ChannelId, cancellationToken).ConfigureAwait(false);
            if (channel is null)
            {
                return Failure(request.RequestId, "epg.export.channel_missing", "The channel no longer exists.");
            }

            // With no start date, the start is the channel's broadcast date at the current UTC
            // instant, using its time zone and broadcast-day start. With no end date, the end is
            // six days later, covering seven broadcast days inclusive.
            DateOnly fromBroadcast = fromRequest
                ?? BroadcastClock.GetBroadcastDate(DateTimeOffset.UtcNow, channel.Configuration.TimeZoneId, channel.Configuration.BroadcastDayStart);
            DateOnly toBroadcast = toRequest ?? fromBroadcast.AddDays(6);

            if (toBroadcast < fromBroadcast)
            {
                return Failure(request.RequestId, "epg.export.range_inverted", "The end of the period precedes its start.");
            }

            // The limit applies to the day difference, so ends 61 days apart (62 days inclusive)
            // are the widest range accepted, and a difference of 62 is refused.
            if (toBroadcast.DayNumber - fromBroadcast.DayNumber >= 62)
            {
                return Failure(
                    request.RequestId,
                    "epg.export.range_too_long",
                    $"A guide covers at most {62} days at a time.");
            }

            List<XmltvProgramme> programmes = [];
            List<string> dayTexts = [];
            // Both ends are inclusive, and each day loads its own workspace.
            for (DateOnly broadcast = fromBroadcast; broadcast <= toBroadcast; broadcast = broadcast.AddDays(1))
            {
                ScheduleWorkspace workspace = await _scheduleService
                    .GetWorkspaceAsync(requestDto.ChannelId, broadcast, cancellationToken)
                    .ConfigureAwait(false);

                // The newest enabled rundown of the day; a day without one adds no
                // programmes and is listed by its date instead.
                RundownVersion? rundown = workspace.Versions
                    .Where(static version => version.State is RundownVersionState.Enabled)
                    .OrderByDescending(static version => version.VersionNumber)
                    .FirstOrDefault();
                if (rundown is null)
                {
                    dayTexts.Add(broadcast.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    continue;
                }

                ScheduleTimelineProjection timeline = await _scheduleService
                    .BuildTimelineAsync(requestDto.ChannelId, broadcast, rundown, cancellationToken)
                    .ConfigureAwait(false);

                // Both lookups use ordinal string keys, and ToDictionary throws if two events, or
                // two blocks, share an id.
                Dictionary<string, PlayoutEvent> eventsById = rundown.Blocks
                    .SelectMany(static block => block.Events)
                    .ToDictionary(static item => item.Id, StringComparer.Ordinal);
                Dictionary<string, string> categoriesByBlock = rundown.Blocks
                    .ToDictionary(static block => block.Id, static block => block.Category, StringComparer.Ordinal);

                foreach (ScheduleTimelineEntry entry in timeline.Result.Entries)
                {
                    // Armed entries, entries skipped by the next boundary, entries of zero or
                    // negative length, and entries whose event is not in this rundown produce no
                    // programme.
                    if (entry.IsArmed
                        || entry.SkippedByNextBoundary
                        || entry.EndsAt <= entry.StartsAt
                        || eventsById.TryGetValue(entry.EventId, out PlayoutEvent? scheduled) is false)
                    {
                        continue;
                    }

                    // The category comes from the entry's block and is null when that block id is
                    // not in the rundown.
                    programmes.Add(new XmltvProgramme(
                        channel.Id,
                        entry.StartsAt,
                        entry.EndsAt,
                        scheduled.Title,
                        scheduled.Notes,
                        categoriesByBlock.GetValueOrDefault(entry.BlockId)));
                }
            }

            string document = XmltvExport.Build(
                [new XmltvChannel(channel.Id, channel.Configuration.Name)],
                programmes,
                DateTimeOffset.UtcNow);
            // The name uses the resolved range, defaults included, with compact yyyyMMdd dates.
            string fileName = string.Create(
                CultureInfo.InvariantCulture,
                $"epg-{requestDto.ChannelId}-{fromBroadcast:yyyyMMdd}-{toBroadcast:yyyyMMdd}.xml");
            // The reported export time is read from the clock again in round-trip "O" format,
            // separately from the time passed to the XML builder.
            return Success(
                request.RequestId,
                "epg.export.ready",
                JsonSerializer.SerializeToElement(
                    new PlayoutEpgExportResponse(
                        document,
                        fileName,
                        programmes.Count,
                        [.. dayTexts],
                        DateTimeOffset.UtcNow.ToString("O")),
                    PlayoutContractsJsonContext.Default.PlayoutEpgExportResponse));
        }
        catch (Exception exception) when (IsScheduleRequestError(exception))
        {
            // Only exceptions accepted by IsScheduleRequestError become failure responses; any
            // other exception propagates to the caller.
            return ScheduleFailure(request.RequestId, exception);
        }
    }
}
