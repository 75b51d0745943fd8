/*
 * Turns playout as-run entries, output outages and operator audit entries into one sorted list of
 * flat string rows, then writes that list as CSV, XLSX or JSON. BuildRows must run first; the
 * writers and AdvertisingOnly only read its rows, and CSV and XLSX share one column order through
 * Values and Columns. Error codes, audit details, sources and notes pass through Redact before
 * they reach a row. OperationsExportSummary recounts the as-run results from the same rows, so its
 * totals match the export.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Infrastructure.Reporting;

/// <summary>Reconciled as-run totals for an operations export.</summary>
public sealed record OperationsExportSummary(int Total, int Delivered, int Missed, int Partial)
{
    /// <summary>Derives totals from the export rows for consistency.</summary>
    public static OperationsExportSummary From(IReadOnlyList<OperationsExportRow> rows)
    {
        // Only as-run rows are counted, and day-rollover, clock-jump and graphics-failure results
        // are skipped. The partial counter counts every remaining row and becomes Total; Partial
        // is what is left. Example: five counted rows with three Completed and one Failed give
        // Total 5, Delivered 3, Missed 1, Partial 1.
        ArgumentNullException.ThrowIfNull(rows);
        int delivered = 0, missed = 0, partial = 0;
        foreach (OperationsExportRow row in rows)
        {
            if (row.Kind != "AsRun" || row.Result is "DayRolledOver" or "ClockJump" or "GraphicsFailed") { continue; }
            partial++;
            if (row.Result is "Completed" or "Joined" or "Overran") { delivered++; }
            else if (row.Result is "Skipped" or "Failed") { missed++; }
        }
        return new OperationsExportSummary(partial, delivered, missed, partial - delivered - missed);
    }
}

/// <summary>
/// Deterministic broadcaster report exports.
/// </summary>
public static class OperationsExport
{
    /// <summary>CSV and XLSX use the same row projection and column order.</summary>
    public static readonly IReadOnlyList<string> Columns = ["broadcast_date", "channel_id", "kind", "started_at", "ended_at", "reference", "title", "result", "detail", "actor", "correlation_id", "applied_gain_db", "planned_at", "duration", "block", "block_category", "tags", "layers", "source", "note"];

    /// <summary>
    /// Masks the value of key=value pairs whose key looks like a credential, up to an ampersand,
    /// whitespace or quote; for example token=abc&amp;x=1 becomes token=***&amp;x=1.
    /// </summary>
    private static readonly Regex SecretParameter = new(@"(?i)\b(passphrase|password|secret|token|apikey|api_key|auth)=([^&\s""']+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a JSON string member with a credential-like name and keeps the name and colon in
    /// group 1, so only the string value is replaced.
    /// </summary>
    private static readonly Regex SecretJsonMember = new(@"(?i)(""(?:passphrase|password|secret|token|apikey|api_key|auth)""\s*:\s*)""(?:\\.|[^""\\])*""", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex UrlUserInfo = new(@"(?i)\b([a-z][a-z0-9+.\-]*://)([^/\s:@]+):([^/\s@]+)@", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Relaxed escaping leaves characters such as + and non-ASCII letters unescaped in the JSON
    /// text.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Zero-based index of applied_gain_db in Columns and Values; ToCsv writes that one column
    /// through CsvNumber.
    /// </summary>
    private const int GainColumn = 11;

    /// <summary>
    /// Builds sorted rows from as-run, output outage and operator audit evidence.
    /// </summary>
    /// <param name="broadcastDateOf">Maps outage and audit instants to a broadcast date.</param>
    /// <param name="eventTitles">Planned/scheduled event display aliases keyed by stable id.</param>
    /// <param name="destinationNames">Output endpoint names keyed by destination id.</param>
    /// <param name="eventFacts">Plan-resolved cue facts keyed by channel, execution plan and event.</param>
    /// <param name="framesToDuration">Converts immutable event frame arithmetic to a duration.</param>
    public static IReadOnlyList<OperationsExportRow> BuildRows(
        IReadOnlyList<PlayoutAsRunEntry> asRun,
        IReadOnlyList<PlayoutOutputOutage> outages,
        IReadOnlyList<OperatorAuditEntry> audit,
        IReadOnlyDictionary<string, string> eventTitles,
        IReadOnlyDictionary<string, string> destinationNames,
        Func<DateTimeOffset, string> broadcastDateOf,
        IReadOnlyDictionary<OperationsExportEventKey, OperationsExportEventFacts>? eventFacts = null,
        Func<long, TimeSpan>? framesToDuration = null)
    {
        ArgumentNullException.ThrowIfNull(asRun);
        ArgumentNullException.ThrowIfNull(outages);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(eventTitles);
        ArgumentNullException.ThrowIfNull(destinationNames);
        ArgumentNullException.ThrowIfNull(broadcastDateOf);
        var rows = new List<OperationsExportRow>(asRun.Count + outages.Count + audit.Count);
        foreach (PlayoutAsRunEntry entry in asRun)
        {
            // Facts are looked up only when the entry has an event id and a facts map was given,
            // keyed by channel, execution plan and event.
            OperationsExportEventFacts? facts = entry.EventId is { } eventId && eventFacts is not null
                ? eventFacts.GetValueOrDefault(new OperationsExportEventKey(entry.ChannelId, entry.ExecutionPlanId, eventId))
                : null;
            // The title comes from the plan facts, then from eventTitles by event id, and
            // otherwise falls back to the action id.
            rows.Add(new(entry.BroadcastDate, entry.ChannelId, "AsRun",
                Instant(entry.ActualStartAt), Instant(entry.ActualEndAt), entry.EventId ?? entry.ActionId,
                facts?.Title ?? (entry.EventId is { } title && eventTitles.TryGetValue(title, out string? value) ? value : entry.ActionId),
                entry.Result, Redact(eventFacts is not null && entry.EventId is not null && facts is null
                    ? string.Join("; ", new[] { entry.ErrorCode, "Historical schedule metadata unavailable" }.Where(static value => !string.IsNullOrEmpty(value)))
                    : entry.ErrorCode),
                string.Empty, entry.CorrelationId,
                entry.AppliedGainDb?.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) ?? string.Empty,
                PlannedInstant(entry, framesToDuration),
                Duration(entry.ActualEndAt - entry.ActualStartAt),
                facts?.BlockName ?? string.Empty, facts?.BlockCategory ?? string.Empty,
                facts?.Tags is { Count: > 0 } tags ? string.Join(", ", tags) : string.Empty,
                facts?.LayerState ?? string.Empty, Redact(facts?.Source) ?? string.Empty,
                Redact(entry.OperatorNote) ?? string.Empty));
        }

        foreach (PlayoutOutputOutage outage in outages)
        {
            // An outage without an end time has no ended_at and the result Open. Its title is the
            // destination name, or else the variant id, and the nine plan columns stay empty.
            rows.Add(new(broadcastDateOf(outage.StartedAt), outage.ChannelId, "Outage",
                Instant(outage.StartedAt), outage.EndedAt is { } ended ? Instant(ended) : null,
                outage.EndpointId, destinationNames.TryGetValue(outage.EndpointId, out string? name) ? name : outage.VariantId,
                outage.EndedAt is null ? "Open" : "Recovered", Redact(outage.ErrorCode), string.Empty, outage.CorrelationId,
                "", "", "", "", "", "", "", "", ""));
        }

        foreach (OperatorAuditEntry entry in audit)
        {
            // Audit rows take channel_id from the target id, use the command id as both reference
            // and correlation id, and carry the redacted details JSON.
            rows.Add(new(broadcastDateOf(entry.OccurredAt), entry.TargetId ?? string.Empty, "Operator",
                Instant(entry.OccurredAt), null, entry.CommandId ?? string.Empty, entry.Action, entry.Result,
                Redact(entry.DetailsJson), entry.Actor, entry.CommandId ?? string.Empty, "", "", "", "", "", "", "", "", ""));
        }

        // Every StartedAt comes from Instant, which gives UTC round-trip text, so ordinal order
        // follows time. Ties are broken by kind, reference and correlation id, which makes the
        // order repeatable.
        return rows.OrderBy(static row => row.StartedAt, StringComparer.Ordinal)
            .ThenBy(static row => row.Kind, StringComparer.Ordinal)
            .ThenBy(static row => row.Reference, StringComparer.Ordinal)
            .ThenBy(static row => row.CorrelationId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// The order must match Columns, because the CSV header and the XLSX header both come from
    /// Columns.
    /// </summary>
    private static IReadOnlyList<string> Values(OperationsExportRow row) =>
    [
        row.BroadcastDate, row.ChannelId, row.Kind, row.StartedAt, row.EndedAt, row.Reference, row.Title, row.Result,
        row.Detail, row.Actor, row.CorrelationId, row.AppliedGainDb, row.PlannedAt, row.Duration,
        row.Block, row.BlockCategory, row.Tags, row.Layers, row.Source, row.Note
    ];

    /// <summary>Escapes fields and emits headers.</summary>
    public static string ToCsv(IReadOnlyList<OperationsExportRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var builder = new StringBuilder();
        // Rows end with a bare line feed. Header names go out unescaped, and each field goes
        // through Csv.
        builder.Append(string.Join(',', Columns)).Append('\n');
        foreach (OperationsExportRow row in rows)
        {
            IReadOnlyList<string> values = Values(row);
            for (int index = 0; index < values.Count; index++)
            {
                if (index > 0) { builder.Append(','); }
                // Gain text such as +1.5 would otherwise get the apostrophe guard and become text
                // in a spreadsheet.
                builder.Append(index == GainColumn ? CsvNumber(values[index]) : Csv(values[index]));
            }
            builder.Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>Builds a compact Office workbook directly from the same rows used for CSV.</summary>
    public static byte[] ToXlsx(IReadOnlyList<OperationsExportRow> rows, string sheetName = "As-run")
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The rows are copied into a new list, so the workbook is built from a fixed set even if
        // the caller's list changes.
        IReadOnlyList<OperationsExportRow> snapshot = [.. rows];
        return XlsxWriter.Write(sheetName, Columns, [.. snapshot.Select(Values)]);
    }

    /// <summary>Selects rows relevant to a third-party advertising report.</summary>
    public static IReadOnlyList<OperationsExportRow> AdvertisingOnly(IReadOnlyList<OperationsExportRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Outage and operator rows are always kept; as-run rows stay only when marked as
        // advertising.
        return [.. rows.Where(row => row.Kind != "AsRun" || row.IsAdvertising)];
    }

    private static string PlannedInstant(PlayoutAsRunEntry entry, Func<long, TimeSpan>? framesToDuration)
    {
        if (framesToDuration is null) { return string.Empty; }
        // A positive delta means playback started late, so the planned time lies earlier. For
        // example, if 50 frames map to 2 seconds, a start at 10:00:02 gives 10:00:00.
        long delta = entry.ActualStartFrame - entry.PlannedStartFrame;
        TimeSpan span = framesToDuration(Math.Abs(delta));
        return Instant(delta >= 0 ? entry.ActualStartAt - span : entry.ActualStartAt + span);
    }

    /// <summary>
    /// Hours are not wrapped at 24, so 26 h 3 min 4 s gives 26:03:04; zero or negative spans give
    /// 00:00:00.
    /// </summary>
    private static string Duration(TimeSpan value) => value <= TimeSpan.Zero
        ? "00:00:00"
        : ((int)value.TotalHours).ToString("00", CultureInfo.InvariantCulture) + value.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);

    /// <summary>Serializes rows as a stable UTF-8 JSON array.</summary>
    public static string ToJson(IReadOnlyList<OperationsExportRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        return JsonSerializer.Serialize(rows, JsonOptions);
    }

    /// <summary>Masks JSON, URI and query secrets without masking ordinary commands.</summary>
    internal static string? Redact(string? value)
    {
        // Null and empty values are returned unchanged, so optional fields keep their null.
        if (string.IsNullOrEmpty(value)) { return value; }
        string masked = SecretJsonMember.Replace(value, "$1\"***\"");
        masked = SecretParameter.Replace(masked, "$1=***");
        return UrlUserInfo.Replace(masked, "$1$2:***@");
    }

    /// <summary>Neutralizes spreadsheet formulas and quotes fields that need it.</summary>
    private static string Csv(string value)
    {
        if (string.IsNullOrEmpty(value)) { return string.Empty; }
        // A leading +, -, = or @ gets an apostrophe so spreadsheets do not read the field as a
        // formula.
        string guarded = value.Length > 0 && value[0] is '+' or '-' or '=' or '@' ? "'" + value : value;
        // Fields with a comma, quote or line break are quoted, with inner quotes doubled.
        return guarded.Contains(',') || guarded.Contains('"') || guarded.Contains('\r') || guarded.Contains('\n')
            ? "\"" + guarded.Replace("\"", "\"\"") + "\"" : guarded;
    }

    /// <summary>
    /// Allows an optional sign and digits, with an optional fraction that needs at least one digit
    /// after the point.
    /// </summary>
    private static readonly Regex SignedDecimal = new(@"^[+-]?\d+(\.\d+)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Emits finite signed decimals unquoted so spreadsheets retain numeric type; ordinary text still
    /// uses the formula-injection guard and CSV escaping.
    /// </summary>
    private static string CsvNumber(string value) => string.IsNullOrEmpty(value) || !SignedDecimal.IsMatch(value) ? Csv(value) : value;

    /// <summary>
    /// Converting to UTC first gives every instant the same offset, which keeps the text sortable.
    /// </summary>
    private static string Instant(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
