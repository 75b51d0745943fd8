/*
 * Answers an operations export request over IPC. It checks that the workspace database is ready
 * and validates the requested broadcast dates. It then reads the channel's as-run entries, output
 * outages and transfer audit entries, each capped at 5000, and merges them with endpoint labels
 * and per-event facts into export rows. The rows can be narrowed to advertising only before totals
 * and per-block summaries are computed. They are then rendered as CSV, JSON or base64 XLSX, and
 * the response carries a preview of the first rows.
 */
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Persistence;
using LantaNix.Playout.Infrastructure.Reporting;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    private async Task<IpcResponseEnvelope> HandleOperationsExportAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        // Every later step reads the database, so an unready snapshot ends the request early with
        // a failure instead of an empty export.
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "Operations data is still loading.");
        }

        try
        {
            var payload = JsonSerializer.Deserialize(
                              request.Payload,
                              PlayoutContractsJsonContext.Default.ExportPlayoutOperationsRequest)
                          ?? throw new JsonException("Export payload is required.");

            // Datas ausência = janela aberta nesse lado; formato inválido é recusado aqui.
            if (!TryParseBoundary(payload.FromBroadcastDate, out var from) ||
                !TryParseBoundary(payload.ToBroadcastDate, out var to))
            {
                return Failure(request.RequestId, "operations.export.date_invalid",
                    "Broadcast dates must be yyyy-MM-dd.");
            }

            // The check runs only when both dates are present, and equal dates pass, so from = to
            // = day D exports the single broadcast day D.
            if (from is { } f && to is { } t && t < f)
            {
                return Failure(request.RequestId, "operations.export.range_inverted",
                    "The end of the period precedes its start.");
            }

            // The channel is needed for its time zone, broadcast day start, frame rate and name,
            // all of which are used further down.
            var channel = await _database.GetAsync(payload.ChannelId, cancellationToken);
            if (channel is null)
            {
                return Failure(request.RequestId, "operations.export.channel_missing", "The channel no longer exists.");
            }

            // A broadcast day need not match the calendar day: the lower bound is where the
            // from-day's window starts in the channel's zone, shifted by its broadcast day start.
            var fromTime = from is { } expectedFrom
                ? BroadcastClock.GetWindow(
                    expectedFrom,
                    channel.Configuration.TimeZoneId,
                    channel.Configuration.BroadcastDayStart).StartsAt
                : (DateTimeOffset?)null;
            // Taking EndsAt of the to-day's window makes the upper bound include the whole last
            // broadcast day rather than stopping at its start.
            var toTime = to is { } expectedTo
                ? BroadcastClock.GetWindow(
                    expectedTo,
                    channel.Configuration.TimeZoneId,
                    channel.Configuration.BroadcastDayStart).EndsAt
                : (DateTimeOffset?)null;

            // As-run entries are filtered by broadcast date text, while outages and audit below
            // are filtered by the instants computed above.
            var entries = await _database.ListAsRunAsync(
                payload.ChannelId,
                5000,
                cancellationToken,
                from?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                to?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

            var outages = await _database.ListOutputOutagesAsync(
                payload.ChannelId,
                5000,
                cancellationToken,
                fromTime,
                toTime);

            // This query takes no channel id, so the audit rows come from the whole store within
            // the time window.
            var auditEntries = await _database.ListAuditAsync(
                5000,
                cancellationToken,
                fromTime,
                toTime);
            // Only actions with the ordinal prefix "transfer." reach the rows.
            var audit = auditEntries
                .Where(entry => entry.Action.StartsWith("transfer.", StringComparison.Ordinal))
                .ToArray();

            // Hitting the 5000 cap on any list means rows may have been cut off. Audit is counted
            // before the prefix filter, so 5000 audit rows of which only 10 are transfers still
            // mark the export incomplete.
            var auditComplete = entries.Count < 5000
                                && outages.Count < 5000
                                && auditEntries.Count < 5000;

            // Labels are keyed by endpoint id and read "variant · endpoint". If an id repeats, the
            // last variant read overwrites the earlier label.
            var endpointLabels = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var variant in await _database.ListOutputVariantsAsync(payload.ChannelId, cancellationToken))
            {
                foreach (var endpoint in await _database.ListOutputEndpointsAsync(variant.Id, cancellationToken))
                {
                    endpointLabels[endpoint.Id] = $"{variant.Name} · {endpoint.Name}";
                }
            }

            // Each plan is looked up once. Null plan ids are passed through here and dropped
            // inside ResolveEventFactsAsync.
            var eventKeys = await ResolveEventFactsAsync(
                payload.ChannelId,
                entries.Select(entry => entry.ExecutionPlanId).Distinct(StringComparer.Ordinal),
                cancellationToken);

            var frameRate = channel.Configuration.Format.FrameRate;
            // Broadcast dates come from each instant via the channel clock, and durations come
            // from frame units at the channel's frame rate. Rows titled
            // transfer.queue_pulled_without_record are removed after building.
            IReadOnlyList<OperationsExportRow> rows = OperationsExport.BuildRows(
                    entries,
                    outages,
                    audit,
                    new Dictionary<string, string>(StringComparer.Ordinal),
                    endpointLabels,
                    utc => BroadcastClock.GetBroadcastDate(utc, channel.Configuration.TimeZoneId,
                        channel.Configuration.BroadcastDayStart).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    eventKeys,
                    unit => FrameMath.Duration(unit, frameRate))
                .Where(row => row.Title != "transfer.queue_pulled_without_record")
                .ToArray();
            // Filtering happens before the summaries, so totals, block lines and the preview all
            // describe only the advertising rows.
            if (payload.AdvertisingOnly)
            {
                rows = OperationsExport.AdvertisingOnly(rows);
            }

            var missed = OperationsExportSummary.From(rows);
            var blockSummary = BuildBlockSummary(rows);

            // An unknown format throws ArgumentException, which the handler below turns into
            // operations.export.invalid.
            var format = payload.Format switch
            {
                PlayoutExportFormat.Csv => "csv",
                PlayoutExportFormat.Json => "json",
                PlayoutExportFormat.Xlsx => "xlsx",
                _ => throw new ArgumentException($"Unsupported export format {payload.Format}.", nameof(request)),
            };

            // For XLSX the text document stays empty and the content travels in the xlsx field
            // instead.
            var document = payload.Format switch
            {
                PlayoutExportFormat.Csv => OperationsExport.ToCsv(rows),
                PlayoutExportFormat.Json => OperationsExport.ToJson(rows),
                _ => string.Empty,
            };

            // O binário segue codificado à parte: o campo da resposta é texto.
            var xlsx = payload.Format == PlayoutExportFormat.Xlsx
                ? Convert.ToBase64String(OperationsExport.ToXlsx(rows, channel.Configuration.Name))
                : null;

            // With channel id abc, no start date and an end day D, the name becomes
            // playout-abc-all-D.csv, with D written as yyyyMMdd.
            var fileName = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"playout-{payload.ChannelId}-{from?.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) ?? "all"}-{to?.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) ?? "all"}.{format}");

            // The response reports whether the export is incomplete, which is the inverse of
            // auditComplete. The generation time uses the round-trip "O" format, and the preview
            // holds only the first PreviewRowCount rows.
            return Success(
                request.RequestId,
                "operations.export",
                JsonSerializer.SerializeToElement(
                    new PlayoutOperationsExportResponse(
                        document,
                        fileName,
                        rows.Count,
                        DateTimeOffset.UtcNow.ToString("O"),
                        !auditComplete,
                        xlsx,
                        missed.Total,
                        missed.Delivered,
                        missed.Missed,
                        blockSummary.ToArray(),
                        rows.Take(PreviewRowCount).Select(ToExportRowDto).ToArray()),
                    PlayoutContractsJsonContext.Default.PlayoutOperationsExportResponse));
        }
        catch (ArgumentException exception)
        {
            // O chamador recebe uma resposta, não uma ligação fechada.
            return Failure(request.RequestId, "operations.export.invalid", exception.Message);
        }
    }

    /// <summary>
    /// The title, block and tags of every event of the named execution plans, read from the rundown
    /// version each plan was compiled from; a plan or version that no longer exists adds nothing.
    /// </summary>
    private async Task<IReadOnlyDictionary<OperationsExportEventKey, OperationsExportEventFacts>> ResolveEventFactsAsync(
        string channelId, IEnumerable<string?> executionPlanIds, CancellationToken cancellationToken)
    {
        // Keys carry channel, plan and event id, so plans never collide. Within one version, an
        // event id found in two blocks keeps the facts of the later block.
        var facts = new Dictionary<OperationsExportEventKey, OperationsExportEventFacts>();
        foreach (var planId in executionPlanIds.OfType<string>())
        {
            // The version is read only after its plan is found, and either lookup returning null
            // skips the plan.
            if (await _database.GetExecutionPlanAsync(planId, cancellationToken) is not { } plan
                || await _database.GetRundownVersionAsync(plan.RundownVersionId, cancellationToken) is not { } version)
                continue;
            // Source is stored as "Kind:ReferenceId", taken from the event's source.
            foreach (var block in version.Blocks)
                foreach (var item in block.Events)
                    facts[new OperationsExportEventKey(channelId, planId, item.Id)] = new OperationsExportEventFacts(
                        item.Title, block.Id, block.Name, block.Category, item.Tags,
                        $"{item.Source.Kind}:{item.Source.ReferenceId}");
        }
        return facts;
    }

    /// <summary>One line per block in first-aired order: its as-run items, delivered and missed.</summary>
    private static IEnumerable<PlayoutBlockSummaryDto> BuildBlockSummary(IReadOnlyList<OperationsExportRow> rows) =>
        rows.Where(row => row.Kind == "AsRun" && row.Block.Length > 0)
            .GroupBy(row => (row.Block, row.BlockCategory))
            .Select(block =>
            {
                // Blocks come from GroupBy, which keeps first-occurrence order. Only as-run rows
                // with a non-empty block name count, and block name plus category form the group
                // key.
                var summary = OperationsExportSummary.From([.. block]);
                // The advertising flag is taken from the block's first row. Rows without a start
                // time are ignored, and a block with no start time at all yields null.
                return new PlayoutBlockSummaryDto(block.Key.Block, block.Key.BlockCategory, block.First().IsAdvertising,
                    summary.Total, summary.Delivered, summary.Missed,
                    block.Select(row => row.StartedAt).Where(started => started.Length > 0).DefaultIfEmpty().Min());
            });

    /// <summary>
    /// Empty StartedAt and Note strings become null in the preview row, while the other fields are
    /// copied as they are.
    /// </summary>
    private static PlayoutExportRowDto ToExportRowDto(OperationsExportRow row) => new(
        row.BroadcastDate, row.Kind, row.PlannedAt, row.StartedAt.Length == 0 ? null : row.StartedAt, row.Duration,
        row.Title, row.Block, row.Result, row.Layers, row.Source, row.Note.Length == 0 ? null : row.Note);
}
