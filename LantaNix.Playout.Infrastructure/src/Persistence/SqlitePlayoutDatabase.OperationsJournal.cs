/*
 * Stores and reads the playout operations journal in SQLite: as-run entries that compare planned
 * and actual frames and times, output outages tracked per endpoint, and alerts merged by a
 * deduplication key as they move from Open to Acknowledged to Resolved. Each public method checks
 * its arguments, calls EnsureInitializedAsync, then opens its own connection and disposes it
 * before returning, so no connection or transaction is shared between calls. Note annotations and
 * alert acknowledgements run their update and the operator audit insert in one transaction, and
 * commit only when exactly one row changed. Times are written through Utc and read back through
 * ParseUtc, and the range filters and orderings compare these stored values.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Abstractions.Persistence;

using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Abstractions.Security;
using System.Text.Json.Serialization;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase :
    IPlayoutDatabaseInitializer,
    IPlayoutSecretStore,
    IPlayoutChannelRepository,
    IChannelGroupRepository,
    IRundownScheduleRepository,
    IScheduleSourceCatalog,
    IMediaLibraryRepository,
    IOutputProfileRepository,
    ILiveInputRepository,
    IPlayoutInstallationRepository,
    ILiveInputAuthenticationRepository,
    ILiveInputCertificateAuthorityStore,
    IAtomicLiveInputRepository,
    ILiveInputSaveReceiptRepository,
    IAtomicOutputSecretRepository,
    IOperatorAuditRepository,
    IJournalRetentionRepository
{
    /// <summary>
    /// Adds one as-run row with a plain INSERT, using the Id the caller supplies, after checking
    /// the entry's frame and time ranges.
    /// </summary>
    public async Task AppendAsRunAsync(
        PlayoutAsRunEntry entry,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The planned range must cover at least one frame, because its end must be strictly
        // greater than its start, while the actual range may be empty. For example, planned
        // 100..100 is rejected, but actual frames 100..100 with equal start and end times are
        // accepted.
        if (entry.PlannedStartFrame < 0 || entry.PlannedEndFrame <= entry.PlannedStartFrame
            || entry.ActualStartFrame < 0 || entry.ActualEndFrame < entry.ActualStartFrame
            || entry.ActualEndAt < entry.ActualStartAt)
        {
            throw new ArgumentOutOfRangeException(nameof(entry));
        }

        // The schema must be initialized before the connection is opened and the statement runs.
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = @"
INSERT INTO as_run_entry (
    id, channel_id, broadcast_date, execution_plan_id, action_id, event_id,
    planned_start_frame, planned_end_frame, actual_start_utc, actual_end_utc,
    actual_start_frame, actual_end_frame, result, error_code, correlation_id, recorded_at_utc,
    applied_gain_db)
VALUES (
    $id, $channel, $date, $plan, $action, $event,
    $plannedStart, $plannedEnd, $actualStart, $actualEnd,
    $actualStartFrame, $actualEndFrame, $result, $error, $correlation, $recorded,
    $gain);";
        // Required text columns go through RequiredValue with the property name. EventId,
        // ErrorCode and AppliedGainDb are optional and are stored as SQL NULL when absent.
        command.Parameters.AddWithValue("$id", RequiredValue(entry.Id, nameof(entry.Id)));
        command.Parameters.AddWithValue("$channel", RequiredValue(entry.ChannelId, nameof(entry.ChannelId)));
        command.Parameters.AddWithValue("$date", RequiredValue(entry.BroadcastDate, nameof(entry.BroadcastDate)));
        command.Parameters.AddWithValue("$plan", RequiredValue(entry.ExecutionPlanId, nameof(entry.ExecutionPlanId)));
        command.Parameters.AddWithValue("$action", RequiredValue(entry.ActionId, nameof(entry.ActionId)));
        command.Parameters.AddWithValue("$event", (object?)entry.EventId ?? DBNull.Value);
        command.Parameters.AddWithValue("$plannedStart", entry.PlannedStartFrame);
        command.Parameters.AddWithValue("$plannedEnd", entry.PlannedEndFrame);
        // ListAsRunAsync sorts on this stored actual_start_utc value, so newest-first order
        // follows the text that Utc produces.
        command.Parameters.AddWithValue("$actualStart", Utc(entry.ActualStartAt));
        command.Parameters.AddWithValue("$actualEnd", Utc(entry.ActualEndAt));
        command.Parameters.AddWithValue("$actualStartFrame", entry.ActualStartFrame);
        command.Parameters.AddWithValue("$actualEndFrame", entry.ActualEndFrame);
        command.Parameters.AddWithValue("$result", RequiredValue(entry.Result, nameof(entry.Result)));
        command.Parameters.AddWithValue("$error", (object?)entry.ErrorCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$correlation", RequiredValue(entry.CorrelationId, nameof(entry.CorrelationId)));
        command.Parameters.AddWithValue("$recorded", Utc(entry.RecordedAt));
        command.Parameters.AddWithValue("$gain", (object?)entry.AppliedGainDb ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns up to limit entries for one channel, newest actual start first, with ties broken by
    /// id descending. Both broadcast-date bounds are inclusive and are compared against the stored
    /// broadcast_date as text.
    /// </summary>
    public async Task<IReadOnlyList<PlayoutAsRunEntry>> ListAsRunAsync(
        string channelId,
        int limit = 200,
        CancellationToken cancellationToken = default,
        string? fromBroadcastDate = null,
        string? toBroadcastDate = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        // Accepts a limit from 1 to 5000. A value of 0 or 5001 throws before any database work is
        // done.
        if (limit is < 1 or > 5000)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // The "$x IS NULL OR" form lets one statement handle every mix of bounds: binding NULL
        // turns that side of the filter off.
        command.CommandText = @"
SELECT id, channel_id, broadcast_date, execution_plan_id, action_id, event_id,
       planned_start_frame, planned_end_frame, actual_start_utc, actual_end_utc,
       actual_start_frame, actual_end_frame, result, error_code, correlation_id, recorded_at_utc,
       applied_gain_db, operator_note
FROM as_run_entry
WHERE channel_id = $channel
  AND ($from IS NULL OR broadcast_date >= $from)
  AND ($to IS NULL OR broadcast_date <= $to)
ORDER BY actual_start_utc DESC, id DESC
LIMIT $limit;";
        // The channel id is trimmed, so " ch1 " matches rows stored as "ch1".
        command.Parameters.AddWithValue("$channel", channelId.Trim());
        command.Parameters.AddWithValue("$limit", limit);
        // A whitespace-only bound trims to an empty string rather than NULL, so it still takes
        // part in the comparison.
        command.Parameters.AddWithValue("$from", fromBroadcastDate?.Trim() ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$to", toBroadcastDate?.Trim() ?? (object)DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<PlayoutAsRunEntry>();
        while (await reader.ReadAsync(cancellationToken))
        {
            result.Add(ReadAsRun(reader));
        }

        return result;
    }

    /// <summary>
    /// Sets or clears the operator note on one entry. Returns false when no entry has that id, and
    /// true once the note and the audit record have both been committed.
    /// </summary>
    public async Task<bool> AnnotateAsRunAsync(
        string entryId,
        string? note,
        CancellationToken cancellationToken = default,
        OperatorAuditWrite? audit = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        // A null or blank note becomes null and clears the column. The 500-character limit applies
        // to the trimmed text.
        var trimmed = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (trimmed?.Length > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(note), "A note cannot exceed 500 characters.");
        }

        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE as_run_entry SET operator_note = $note WHERE id = $id;";
        command.Parameters.AddWithValue("$note", (object?)trimmed ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", entryId.Trim());
        var changed = await command.ExecuteNonQueryAsync(cancellationToken);
        // When no row matched, the method returns without committing, so the transaction is
        // disposed uncommitted and no audit row is written.
        if (changed != 1)
        {
            return false;
        }

        // The audit insert shares the update's transaction, so the note change and its audit
        // record commit together.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Looks up one entry by its trimmed id and returns null when no row matches.
    /// </summary>
    public async Task<PlayoutAsRunEntry?> GetAsRunAsync(
        string entryId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = @"
SELECT id, channel_id, broadcast_date, execution_plan_id, action_id, event_id,
       planned_start_frame, planned_end_frame, actual_start_utc, actual_end_utc,
       actual_start_frame, actual_end_frame, result, error_code, correlation_id, recorded_at_utc,
       applied_gain_db, operator_note
FROM as_run_entry WHERE id = $id;";
        command.Parameters.AddWithValue("$id", entryId.Trim());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadAsRun(reader) : null;
    }

    /// <summary>
    /// Reads columns by ordinal, so both SELECT statements above must list the same 18 columns in
    /// this order. Columns 5, 13, 16 and 17 are nullable and map to null.
    /// </summary>
    private static PlayoutAsRunEntry ReadAsRun(SqliteDataReader reader)
    {
        return new PlayoutAsRunEntry(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            reader.GetInt64(6),
            reader.GetInt64(7),
            ParseUtc(reader.GetString(8)),
            ParseUtc(reader.GetString(9)),
            reader.GetInt64(10),
            reader.GetInt64(11),
            reader.GetString(12),
            reader.IsDBNull(13) ? null : reader.GetString(13),
            reader.GetString(14),
            ParseUtc(reader.GetString(15)),
            reader.IsDBNull(16) ? null : reader.GetDouble(16),
            reader.IsDBNull(17) ? null : reader.GetString(17));
    }

    /// <summary>
    /// Records the start of an outage. The conflict target with its WHERE clause matches a partial
    /// unique index on endpoints whose outage is still open. When an endpoint already has an open
    /// outage, only its confidence and error code are refreshed, and the existing id, start time,
    /// variant and policy stay as they were. Repeated reports therefore never produce a second open
    /// outage for one endpoint.
    /// </summary>
    public async Task OpenOutputOutageAsync(
        PlayoutOutputOutage outage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(outage);
        // The INSERT always writes NULL into ended_at_utc, so an outage that already has an end
        // time is rejected instead of being silently reopened.
        if (outage.EndedAt is not null)
        {
            throw new ArgumentException("A newly opened outage cannot already be closed.", nameof(outage));
        }

        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = @"
INSERT INTO output_outage (
    id, channel_id, variant_id, endpoint_id, started_at_utc, ended_at_utc,
    failure_policy, confidence, error_code, correlation_id)
VALUES ($id, $channel, $variant, $endpoint, $started, NULL, $policy, $confidence, $error, $correlation)
ON CONFLICT(endpoint_id) WHERE ended_at_utc IS NULL DO UPDATE SET
    confidence = excluded.confidence,
    error_code = excluded.error_code;";
        // BindOutage supplies the parameters named in the statement from the outage record.
        BindOutage(command, outage);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Closes the outage that is currently open for an endpoint by stamping its end time and its
    /// final confidence.
    /// </summary>
    public async Task CloseOutputOutageAsync(
        string endpointId,
        DateTimeOffset endedAt,
        string confidence,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentException.ThrowIfNullOrWhiteSpace(confidence);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE output_outage
SET ended_at_utc = $ended, confidence = $confidence
WHERE endpoint_id = $endpoint AND ended_at_utc IS NULL;";
        command.Parameters.AddWithValue("$ended", Utc(endedAt));
        command.Parameters.AddWithValue("$confidence", confidence.Trim());
        command.Parameters.AddWithValue("$endpoint", endpointId.Trim());
        // The affected-row count is not checked, so closing an endpoint that has no open outage
        // changes nothing and does not throw.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Lists a channel's outages newest start first, with the start time filtered over a half-open
    /// range: from is inclusive and before is exclusive.
    /// </summary>
    public async Task<IReadOnlyList<PlayoutOutputOutage>> ListOutputOutagesAsync(
        string channelId,
        int limit = 200,
        CancellationToken cancellationToken = default,
        DateTimeOffset? startedFromUtc = null,
        DateTimeOffset? startedBeforeUtc = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        if (limit is < 1 or > 5000)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = @"
SELECT id, channel_id, variant_id, endpoint_id, started_at_utc, ended_at_utc,
       failure_policy, confidence, error_code, correlation_id
FROM output_outage
WHERE channel_id = $channel
  AND ($from IS NULL OR started_at_utc >= $from)
  AND ($to IS NULL OR started_at_utc < $to)
ORDER BY started_at_utc DESC, id DESC
LIMIT $limit;";
        command.Parameters.AddWithValue("$channel", channelId.Trim());
        command.Parameters.AddWithValue("$limit", limit);
        // Bounds are converted through Utc so they compare in the same text form as
        // started_at_utc, and NULL switches a bound off.
        command.Parameters.AddWithValue(
            "$from",
            startedFromUtc is null ? DBNull.Value : Utc(startedFromUtc.Value));
        command.Parameters.AddWithValue(
            "$to",
            startedBeforeUtc is null ? DBNull.Value : Utc(startedBeforeUtc.Value));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<PlayoutOutputOutage>();
        while (await reader.ReadAsync(cancellationToken))
        {
            result.Add(new PlayoutOutputOutage(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                ParseUtc(reader.GetString(4)),
                reader.IsDBNull(5) ? null : ParseUtc(reader.GetString(5)),
                reader.GetString(6),
                reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.GetString(9)));
        }

        return result;
    }

    /// <summary>
    /// Raises an alert or merges it into the active alert that has the same deduplication key.
    /// Raising key K three times while its alert is Open leaves a single row with occurrence_count
    /// 3, the first time from the first call and the last time from the third. After
    /// ResolveAlertAsync, the next raise for K inserts a new row.
    /// </summary>
    public async Task<PlayoutAlertRecord> RaiseAlertAsync(
        string deduplicationKey,
        string channelId,
        string severity,
        string code,
        string messageKey,
        string? detail,
        string correlationId,
        DateTimeOffset occurredAt,
        CancellationToken cancellationToken = default)
    {
        // The deduplication key goes through RequiredValue and may be at most 512 characters.
        var dedup = RequiredValue(deduplicationKey, nameof(deduplicationKey));
        if (dedup.Length > 512)
        {
            throw new ArgumentOutOfRangeException(nameof(deduplicationKey));
        }

        // The severity must match one of the three names exactly, including case.
        if (severity is not ("Info" or "Warning" or "Critical"))
        {
            throw new ArgumentOutOfRangeException(nameof(severity));
        }

        // Code, message key and correlation id are each capped at 256 characters, and any breach
        // is reported under the name code.
        if (code.Length > 256 || messageKey.Length > 256 || correlationId.Length > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(code));
        }

        // Long details are cut to exactly the maximum length: the first maximum-minus-one
        // characters are kept and one ellipsis character is added. With a limit of 10, a
        // 15-character detail keeps 9 characters plus the ellipsis.
        if (detail?.Length > MaximumAlertDetailLength)
        {
            detail = detail[..(MaximumAlertDetailLength - 1)] + "…";
        }

        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // The lookup and the chosen INSERT or UPDATE run in one transaction, so they commit
        // together.
        await using var transaction = connection.BeginTransaction();

        await using var find = connection.CreateCommand();
        find.Transaction = transaction;
        // Only Open and Acknowledged alerts count as active. If several share the key, the one
        // that first occurred most recently is chosen.
        find.CommandText = @"SELECT id FROM playout_alert
WHERE deduplication_key = $dedup AND state IN ('Open','Acknowledged')
ORDER BY first_occurred_at_utc DESC LIMIT 1;";
        find.Parameters.AddWithValue("$dedup", dedup);
        var existingId = (string?)await find.ExecuteScalarAsync(cancellationToken);
        // A new alert id is a Guid in "N" format: 32 hex digits without hyphens.
        var id = existingId ?? Guid.NewGuid().ToString("N");

        await using var write = connection.CreateCommand();
        write.Transaction = transaction;
        if (existingId is null)
        {
            // A new alert starts Open with a count of 1, its first and last occurrence set to the
            // same time, and its acknowledgement and resolution columns empty.
            write.CommandText = @"INSERT INTO playout_alert (
    id, deduplication_key, channel_id, severity, state, code, message_key, detail,
    first_occurred_at_utc, last_occurred_at_utc, occurrence_count,
    acknowledged_by, acknowledged_at_utc, acknowledgement_comment,
    resolved_at_utc, correlation_id)
VALUES ($id, $dedup, $channel, $severity, 'Open', $code, $message, $detail,
        $occurred, $occurred, 1, NULL, NULL, NULL, NULL, $correlation);";
        }
        else
        {
            // The update leaves the state alone, so an acknowledged alert stays acknowledged while
            // its count grows. The first occurrence, channel, key and acknowledgement fields are
            // not changed.
            write.CommandText = @"UPDATE playout_alert SET
    severity = $severity, code = $code, message_key = $message, detail = $detail,
    last_occurred_at_utc = $occurred, occurrence_count = occurrence_count + 1,
    correlation_id = $correlation
WHERE id = $id;";
        }

        // One parameter set is bound for both statements. The UPDATE does not reference $dedup or
        // $channel.
        write.Parameters.AddWithValue("$id", id);
        write.Parameters.AddWithValue("$dedup", dedup);
        write.Parameters.AddWithValue("$channel", RequiredValue(channelId, nameof(channelId)));
        write.Parameters.AddWithValue("$severity", RequiredValue(severity, nameof(severity)));
        write.Parameters.AddWithValue("$code", RequiredValue(code, nameof(code)));
        write.Parameters.AddWithValue("$message", RequiredValue(messageKey, nameof(messageKey)));
        write.Parameters.AddWithValue("$detail", (object?)detail ?? DBNull.Value);
        write.Parameters.AddWithValue("$occurred", Utc(occurredAt));
        write.Parameters.AddWithValue("$correlation", RequiredValue(correlationId, nameof(correlationId)));
        await write.ExecuteNonQueryAsync(cancellationToken);

        // The commit happens before the read-back so GetAlertAsync sees the written row. The row
        // was just inserted or updated, which is the basis for the null-forgiving operator.
        await transaction.CommitAsync(cancellationToken);
        return (await GetAlertAsync(id, cancellationToken))!;
    }

    /// <summary>
    /// Marks every active alert with the key as Resolved. When no active alert matches, nothing
    /// changes and nothing is thrown.
    /// </summary>
    public async Task ResolveAlertAsync(
        string deduplicationKey,
        DateTimeOffset resolvedAt,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deduplicationKey);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE playout_alert SET state = 'Resolved', resolved_at_utc = $resolved
WHERE deduplication_key = $dedup AND state IN ('Open','Acknowledged');";
        command.Parameters.AddWithValue("$resolved", Utc(resolvedAt));
        command.Parameters.AddWithValue("$dedup", deduplicationKey.Trim());
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Moves an alert from Open to Acknowledged and records who acknowledged it, when, and any
    /// comment, together with an audit record.
    /// </summary>
    public async Task AcknowledgeAlertAsync(
        string alertId,
        string actor,
        string? comment,
        DateTimeOffset acknowledgedAt,
        CancellationToken cancellationToken = default,
        OperatorAuditWrite? audit = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(alertId);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        // The limits apply to trimmed lengths: 128 for the id, 200 for the actor and 500 for the
        // comment.
        if (alertId.Trim().Length > 128)
        {
            throw new ArgumentOutOfRangeException(nameof(alertId));
        }

        if (actor.Trim().Length > 200)
        {
            throw new ArgumentOutOfRangeException(nameof(actor));
        }

        if (comment?.Trim().Length > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(comment));
        }

        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The state = 'Open' condition means an alert that is already acknowledged, resolved or
        // missing matches no row.
        command.CommandText = @"UPDATE playout_alert SET
    state = 'Acknowledged', acknowledged_by = $actor,
    acknowledged_at_utc = $at, acknowledgement_comment = $comment
WHERE id = $id AND state = 'Open';";
        command.Parameters.AddWithValue("$id", alertId.Trim());
        command.Parameters.AddWithValue("$actor", actor.Trim());
        command.Parameters.AddWithValue("$at", Utc(acknowledgedAt));
        // A whitespace-only comment trims to an empty string rather than null, so it is stored as
        // empty text.
        command.Parameters.AddWithValue("$comment", (object?)comment?.Trim() ?? DBNull.Value);
        // Anything other than one changed row throws, and the transaction is disposed uncommitted,
        // so no audit row is written.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            throw new KeyNotFoundException($"Open alert '{alertId}' was not found.");
        }

        // The audit insert runs inside the same transaction as the acknowledgement and commits
        // with it.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
