/*
 * Implements the SQLite side of the operator audit, journal retention and sweeping, sort-order
 * slots, live-input writes, schedule source inspection and schedule templates. Most methods call
 * EnsureInitializedAsync and open a fresh connection for each call. Writes run in an immediate
 * transaction, and revisioned ones check the expected revision in the WHERE clause or against a
 * row read in the same transaction, throwing PlayoutPersistenceConflictException when nothing
 * matches. Audit rows go through InsertAuditAsync inside the transaction of the change they
 * record, so both commit or neither does. Instants are stored as text written by FormatInstant and
 * read back through ParseInstant.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Journals;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

/// <summary>
/// Audit, journal retention, ordering, live-input writes, rundown storage and source inspection.
/// </summary>
public sealed partial class SqlitePlayoutDatabase : IScheduleExecutionReadRepository
{
    /// <summary>Writes the audit row inside the caller's transaction; a null audit writes nothing.</summary>
    private static async Task InsertAuditAsync(SqliteConnection connection, SqliteTransaction? transaction,
        OperatorAuditWrite? audit, CancellationToken cancellationToken)
    {
        // A null audit is a no-op, so callers can pass an optional audit straight through.
        if (audit is null) return;
        await using var command = connection.CreateCommand();
        // Given a transaction, the audit row commits or rolls back with the caller's change.
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO operator_audit(occurred_at_utc,actor,action,target_id,command_id,result,details_json)
            VALUES($now,$actor,$action,$target,$command,$result,$details);
            """;
        // The time is taken when the row is inserted, not from the audit request.
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("$actor", audit.Actor);
        command.Parameters.AddWithValue("$action", audit.Action);
        command.Parameters.AddWithValue("$target", Db(audit.TargetId));
        command.Parameters.AddWithValue("$command", Db(audit.CommandId));
        command.Parameters.AddWithValue("$result", audit.Result);
        // Missing details are stored as an empty JSON object.
        command.Parameters.AddWithValue("$details", audit.DetailsJson ?? "{}");
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<OperatorAuditEntry>> ListAuditAsync(int maximumCount,
        CancellationToken cancellationToken = default, DateTimeOffset? occurredFromUtc = null,
        DateTimeOffset? occurredBeforeUtc = null)
    {
        // Accepts 1 to 10000 rows; anything else throws before the database is touched.
        if (maximumCount is < 1 or > 10000) throw new ArgumentOutOfRangeException(nameof(maximumCount));
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Newest first by sequence; the lower bound is inclusive, the upper exclusive, and a null
        // bound turns its clause off through the IS NULL test.
        command.CommandText = """
            SELECT sequence,occurred_at_utc,actor,action,target_id,command_id,result,details_json
            FROM operator_audit
            WHERE ($from IS NULL OR occurred_at_utc >= $from) AND ($before IS NULL OR occurred_at_utc < $before)
            ORDER BY sequence DESC LIMIT $limit;
            """;
        // Bounds are converted to UTC before formatting because the column holds UTC text and SQL
        // compares it as text.
        command.Parameters.AddWithValue("$from", Db(FormatInstantOrNull(occurredFromUtc?.ToUniversalTime())));
        command.Parameters.AddWithValue("$before", Db(FormatInstantOrNull(occurredBeforeUtc?.ToUniversalTime())));
        command.Parameters.AddWithValue("$limit", maximumCount);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var entries = new List<OperatorAuditEntry>();
        // Null target and command ids come back as empty strings.
        while (await reader.ReadAsync(cancellationToken))
            entries.Add(new OperatorAuditEntry(reader.GetInt64(0), ParseInstant(reader.GetString(1)),
                reader.GetString(2), reader.GetString(3), reader.IsDBNull(4) ? "" : reader.GetString(4),
                reader.IsDBNull(5) ? "" : reader.GetString(5), reader.GetString(6), reader.GetString(7)));
        return entries;
    }

    public async Task<JournalRetentionSettings> GetJournalRetentionAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT as_run_retention_days,resolved_alert_retention_days,audit_retention_days,
                   outage_retention_days,availability_observation_retention_days
            FROM playout_installation WHERE id='default';
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // With no 'default' installation row the built-in defaults are returned.
        if (!await reader.ReadAsync(cancellationToken)) return JournalRetentionSettings.Default;
        return new JournalRetentionSettings(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2),
            reader.GetInt32(3), reader.GetInt32(4));
    }

    public async Task SaveJournalRetentionAsync(JournalRetentionSettings settings, OperatorAuditWrite? audit = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // deferred: false begins an immediate transaction, taking the write lock before the update
        // runs.
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE playout_installation SET as_run_retention_days=$asRun,resolved_alert_retention_days=$alerts,
                    audit_retention_days=$audit,outage_retention_days=$outages,
                    availability_observation_retention_days=$observations
                WHERE id='default';
                """;
            command.Parameters.AddWithValue("$asRun", settings.AsRunDays);
            command.Parameters.AddWithValue("$alerts", settings.ResolvedAlertDays);
            command.Parameters.AddWithValue("$audit", settings.AuditDays);
            command.Parameters.AddWithValue("$outages", settings.OutageDays);
            command.Parameters.AddWithValue("$observations", settings.AvailabilityObservationDays);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // The audit shares the transaction, so the new limits and their audit commit together.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Each journal loses the rows older than its limit, except its newest
    /// JournalRetentionSettings.RetainedEntryCount rows; open alerts and outages are never swept.
    /// </summary>
    public async Task<JournalSweepReport> SweepJournalsAsync(JournalRetentionSettings settings, DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(deferred: false);
        // Runs one DELETE per journal on the shared connection and transaction and returns its
        // affected row count.
        async Task<int> SweepAsync(string table, string key, string time, string filter, int days)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Table and column names are this class's constants; the values are parameters.
            command.CommandText = $"""
                DELETE FROM {table} WHERE {filter} AND {time} < $cutoff AND {key} NOT IN (
                    SELECT {key} FROM {table} WHERE {filter} ORDER BY {time} DESC, {key} DESC LIMIT $keep);
                """;
            // A row is deleted only if it passes the filter, is older than this cutoff and is not
            // among the newest $keep filtered rows ordered by time, with the key breaking ties;
            // with ten resolved alerts past the cutoff and a kept count of three, seven go.
            command.Parameters.AddWithValue("$cutoff", FormatInstant(JournalRetentionSettings.Cutoff(now, days)));
            command.Parameters.AddWithValue("$keep", JournalRetentionSettings.RetainedEntryCount);
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // The sweeps run one after another; the alert and outage filters keep open rows out of
        // both the deletion and the kept count.
        var report = new JournalSweepReport(now,
            await SweepAsync("as_run_entry", "id", "actual_start_utc", "1=1", settings.AsRunDays),
            await SweepAsync("playout_alert", "id", "resolved_at_utc", "state='Resolved'", settings.ResolvedAlertDays),
            await SweepAsync("operator_audit", "sequence", "occurred_at_utc", "1=1", settings.AuditDays),
            await SweepAsync("output_outage", "id", "ended_at_utc", "ended_at_utc IS NOT NULL", settings.OutageDays),
            await SweepAsync("media_availability_observation", "sequence", "observed_at_utc", "1=1",
                settings.AvailabilityObservationDays));
        // Nothing is deleted unless all five sweeps succeed; an uncommitted transaction is rolled
        // back when disposed.
        await transaction.CommitAsync(cancellationToken);
        return report;
    }

    /// <summary>A save must raise the stored revision by exactly one.</summary>
    private static void EnsureSingleMutation(string id, long revision, long expectedRevision)
    {
        // With expected revision 4 only revision 5 passes; 4 or 6 throws.
        if (revision != expectedRevision + 1)
            throw new ArgumentException($"'{id}' must contain exactly one domain mutation after the expected revision.");
    }

    /// <summary>The table is playout_channel or playout_channel_group, never caller text.</summary>
    private static async Task<int> FindUnusedSortOrderAsync(SqliteConnection connection, SqliteTransaction transaction,
        string table, string installationId, string? groupId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Channels are numbered within their group, and IS also matches NULL, so ungrouped
        // channels share one scope; groups are numbered across the installation.
        var scope = table == "playout_channel" ? " AND group_id IS $group" : "";
        // Candidates are the highest order plus one (1 in an empty scope) and each order whose
        // next value is free; the smallest not above 1000000 wins. With orders 1, 2 and 4 the
        // candidates are 5, 3 and 5, so 3 is returned; gaps below the lowest order are never
        // candidates. The Replace calls qualify group_id with each subquery's alias.
        command.CommandText = $"""
            SELECT MIN(candidate) FROM (
                SELECT COALESCE(MAX(sort_order),0)+1 AS candidate FROM {table} WHERE installation_id=$installation{scope}
                UNION ALL
                SELECT t.sort_order+1 FROM {table} t WHERE t.installation_id=$installation{scope.Replace("group_id", "t.group_id")}
                    AND NOT EXISTS(SELECT 1 FROM {table} u WHERE u.installation_id=$installation{scope.Replace("group_id", "u.group_id")}
                        AND u.sort_order=t.sort_order+1))
            WHERE candidate <= 1000000;
            """;
        command.Parameters.AddWithValue("$installation", installationId);
        command.Parameters.AddWithValue("$group", Db(groupId));
        var result = await command.ExecuteScalarAsync(cancellationToken);
        // MIN over no remaining candidates yields NULL, which fails the long pattern and throws.
        return result is long value ? (int)value : throw new InvalidOperationException("No free sort order is left.");
    }

    private static async Task MoveToTemporarySortOrderAsync(SqliteConnection connection, SqliteTransaction transaction,
        string table, string id, long expectedRevision, int temporary, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Changes only the order and leaves revision and update time as stored; a revision that
        // moved since it was read matches no row and raises a conflict.
        command.CommandText = $"UPDATE {table} SET sort_order=$order WHERE id=$id AND revision=$expected;";
        command.Parameters.AddWithValue("$order", temporary);
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$expected", expectedRevision);
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(id, expectedRevision);
    }

    private static async Task UpdateSortOrderAsync(SqliteConnection connection, SqliteTransaction transaction,
        string table, string id, int sortOrder, long revision, long expectedRevision, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Writes the final order, the caller's new revision and the update time in one statement
        // guarded by the expected revision.
        command.CommandText = $"""
            UPDATE {table} SET sort_order=$order,revision=$revision,updated_at_utc=$now
            WHERE id=$id AND revision=$expected;
            """;
        command.Parameters.AddWithValue("$order", sortOrder);
        command.Parameters.AddWithValue("$revision", revision);
        command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$expected", expectedRevision);
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(id, expectedRevision);
    }

    private static async Task<bool> ChannelLimitReachedAsync(SqliteConnection connection, string installationId,
        int maximumChannels, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM playout_channel WHERE installation_id=$installation;";
        command.Parameters.AddWithValue("$installation", installationId);
        // True once the count reaches the limit: with a limit of 8 and eight channels stored,
        // another one is refused.
        return (long)(await command.ExecuteScalarAsync(cancellationToken) ?? 0L) >= maximumChannels;
    }

    /// <summary>
    /// Saves a live input in one immediate transaction: its channel must be off air, an update must
    /// match the stored revision, protected values go through UpsertAsync, and the receipt and
    /// audit commit with the row.
    /// </summary>
    private async Task<LiveInput> WriteLiveInputAsync(LiveInput input, long? expectedRevision, OperatorAuditWrite? audit,
        CancellationToken cancellationToken, LiveInputProtectedEdits? edits = null, LiveInputSaveOperation? operation = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        // An insert must carry revision 0, an update exactly the expected revision plus one
        // (expected 3 needs 4).
        if (expectedRevision is null ? input.Revision != 0 : input.Revision != expectedRevision + 1)
            throw new ArgumentException("The input must contain exactly one mutation.", nameof(input));
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(deferred: false);
        // The channel check runs inside the write transaction, before the current row is read.
        await EnsureLiveInputStoppedAsync(connection, transaction, input.ChannelId, cancellationToken);
        var current = await ReadLiveInputAsync(connection, transaction, input.Id, cancellationToken);
        // An update also conflicts when the row is gone or would move to another channel.
        if (expectedRevision is { } expected && (current is null || current.Revision != expected || current.ChannelId != input.ChannelId))
            throw new PlayoutPersistenceConflictException(input.Id, expected);
        // Protected references are the host's: the requested copy carries none into UpsertAsync,
        // which keeps, replaces or clears the stored ones.
        var requested = new LiveInput(input.Id, input.ChannelId, input.Name, input.Enabled, input.Protocol, input.SourceUri,
            input.AudioMode, input.ConnectTimeoutMilliseconds, input.LossTimeoutMilliseconds, input.PrerollMilliseconds,
            input.ReturnPolicy, input.SrtMode, input.SrtLatencyMilliseconds, input.SrtStreamId, null, input.RtspTransport,
            input.Revision, input.NormaliseLoudness, LiveInputAuthenticationMode.None, null, null, null);
        // When UpsertAsync returns null, the requested copy, holding no protected references, is
        // what gets written.
        var stored = await UpsertAsync(requested, edits ?? new LiveInputProtectedEdits(), current, connection, transaction,
            cancellationToken) ?? requested;
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Both statements use the parameters bound below; only the update reads $expected, and
            // it also requires the stored channel to match.
            command.CommandText = expectedRevision is null
                ? """
                  INSERT INTO live_input(id,channel_id,name,enabled,protocol,source_uri,audio_mode,connect_timeout_ms,
                      loss_timeout_ms,preroll_ms,return_policy,srt_mode,srt_latency_ms,srt_stream_id,passphrase_secret_ref,
                      rtsp_transport,revision,created_at_utc,updated_at_utc,normalise_loudness,authentication_mode,
                      authentication_secret_ref,certificate_authority_ref,certificate_authority_sha256)
                  VALUES($id,$channel,$name,$enabled,$protocol,$uri,$audio,$connect,$loss,$preroll,$return,$srtMode,
                      $srtLatency,$srtStreamId,$secretRef,$rtspTransport,$revision,$now,$now,$normaliseLoudness,$authMode,
                      $authRef,$caRef,$caHash);
                  """
                : """
                  UPDATE live_input SET name=$name,enabled=$enabled,protocol=$protocol,source_uri=$uri,audio_mode=$audio,
                      connect_timeout_ms=$connect,loss_timeout_ms=$loss,preroll_ms=$preroll,return_policy=$return,
                      srt_mode=$srtMode,srt_latency_ms=$srtLatency,srt_stream_id=$srtStreamId,passphrase_secret_ref=$secretRef,
                      rtsp_transport=$rtspTransport,revision=$revision,updated_at_utc=$now,normalise_loudness=$normaliseLoudness,
                      authentication_mode=$authMode,authentication_secret_ref=$authRef,certificate_authority_ref=$caRef,
                      certificate_authority_sha256=$caHash
                  WHERE id=$id AND channel_id=$channel AND revision=$expected;
                  """;
            BindLiveInput(command, stored);
            command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            command.Parameters.AddWithValue("$expected", Db(expectedRevision));
            // A row changed between the read above and this write shows as zero rows and a
            // conflict; a failed insert reports revision 0.
            if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new PlayoutPersistenceConflictException(input.Id, expectedRevision ?? 0);
        }
        // A save receipt is reserved only when an operation is given, inside the same transaction
        // as the row.
        if (operation is not null)
            await ReserveLiveInputSaveReceiptAsync(connection, transaction, stored, expectedRevision is null, operation, cancellationToken);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return stored;
    }

    /// <summary>Replaces (or, with null credentials, clears) only the input's stored access data.</summary>
    private async Task<LiveInput> WriteLiveInputAuthenticationAsync(string inputId, long expectedRevision,
        LiveInputAuthenticationCredentials? credentials, OperatorAuditWrite audit, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputId);
        ArgumentNullException.ThrowIfNull(audit);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(deferred: false);
        // Unlike WriteLiveInputAsync, the row is read before the channel check because only the
        // stored row names the channel.
        var current = await ReadLiveInputAsync(connection, transaction, inputId, cancellationToken);
        if (current is null || current.Revision != expectedRevision)
            throw new PlayoutPersistenceConflictException(inputId, expectedRevision);
        await EnsureLiveInputStoppedAsync(connection, transaction, current.ChannelId, cancellationToken);
        // Null credentials skip validation; otherwise they are checked against the stored source
        // before anything changes.
        credentials?.ValidateForSource(current);
        // Existing access data is revoked in every case, so clearing and replacing both remove the
        // old values; a later failure rolls the revocation back with the rest.
        await RevokeLiveInputAuthenticationAsync(connection, transaction, inputId, cancellationToken);
        string? reference = null;
        if (credentials is not null)
        {
            // Each write gets a new reference: the input's prefix plus a GUID as 32 hex digits
            // without hyphens.
            reference = AuthenticationReferencePrefix(inputId) + Guid.NewGuid().ToString("N");
            await StoreLiveInputProtectedValueAsync(connection, transaction, reference, credentials.ToProtectedPayload(),
                false, cancellationToken);
        }
        // The returned input carries the next revision and the new mode, None when credentials are
        // null.
        var stored = WithAuthentication(current, expectedRevision + 1,
            credentials?.Mode ?? LiveInputAuthenticationMode.None, reference);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Only the authentication columns, revision and update time change; the certificate
            // authority columns keep their stored values.
            command.CommandText = """
                UPDATE live_input SET authentication_mode=$authMode,authentication_secret_ref=$authRef,
                    revision=$revision,updated_at_utc=$now
                WHERE id=$id AND revision=$expected;
                """;
            command.Parameters.AddWithValue("$authMode", stored.AuthenticationMode.ToString());
            command.Parameters.AddWithValue("$authRef", Db(reference));
            command.Parameters.AddWithValue("$revision", stored.Revision);
            command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            command.Parameters.AddWithValue("$id", inputId);
            command.Parameters.AddWithValue("$expected", expectedRevision);
            if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new PlayoutPersistenceConflictException(inputId, expectedRevision);
        }
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return stored;
    }

    private static async Task<LiveInput?> ReadLiveInputAsync(SqliteConnection connection, SqliteTransaction transaction,
        string inputId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = LiveInputSelectSql + " WHERE id=$id;";
        command.Parameters.AddWithValue("$id", inputId);
        // Reads at most one row; null when the id is unknown.
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadLiveInput(reader) : null;
    }

    /// <summary>The revision's restrictions, loudness and probe metadata; null when it is unknown.</summary>
    private static async Task<MediaRevisionRow?> ReadMediaRevisionAsync(SqliteConnection connection, string revisionId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // The last two subqueries each pick the newest QC run by check time, with id breaking
        // ties, so loudness and true peak come from the same run and are both null when no run
        // exists.
        command.CommandText = """
            SELECT r.id,r.full_sha256,a.do_not_air,a.rights_start_utc,a.rights_end_utc,r.probe_json,r.quick_hash,
                   a.age_rating,
                   (SELECT q.loudness_lufs FROM media_qc_run q WHERE q.revision_id=r.id ORDER BY q.checked_at_utc DESC,q.id DESC LIMIT 1),
                   (SELECT q.true_peak_dbtp FROM media_qc_run q WHERE q.revision_id=r.id ORDER BY q.checked_at_utc DESC,q.id DESC LIMIT 1)
            FROM media_asset_revision r JOIN media_asset a ON a.id=r.asset_id
            WHERE r.id=$id;
            """;
        // The id is trimmed before lookup.
        command.Parameters.AddWithValue("$id", revisionId.Trim());
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        // Probe JSON that deserializes to null is treated as corrupt data.
        var metadata = JsonSerializer.Deserialize<MediaTechnicalMetadata>(reader.GetString(5))
            ?? throw new InvalidDataException("Stored media probe metadata is empty.");
        // Columns are read out of select order to fit the row's constructor, the QC values
        // (ordinals 8 and 9) before the quick hash (6); the age rating is parsed from its stored
        // name, and an unknown name throws.
        return new MediaRevisionRow(reader.GetString(0), reader.GetString(1), reader.GetInt64(2) != 0,
            reader.IsDBNull(3) ? null : ParseInstant(reader.GetString(3)),
            reader.IsDBNull(4) ? null : ParseInstant(reader.GetString(4)), metadata,
            reader.IsDBNull(8) ? null : reader.GetDouble(8), reader.IsDBNull(9) ? null : reader.GetDouble(9),
            reader.IsDBNull(6) ? null : reader.GetString(6), Enum.Parse<MediaAgeRating>(reader.GetString(7)));
    }

    /// <summary>
    /// A media revision is ready when it is approved, airable for the whole window and online at a
    /// current location; a live input when it exists. Other sources need no inspection.
    /// </summary>
    public async Task<ScheduleSourceInspection> InspectAsync(ScheduleSourceReference source, DateTimeOffset requiredFrom,
        DateTimeOffset requiredUntil, CancellationToken cancellationToken = default, ChannelFormat? requiredFormat = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Builds every result; without a media row the duration and loudness are null and the age
        // rating is Unrated.
        ScheduleSourceInspection Result(ScheduleSourceReadiness readiness, string? code, ResolvedScheduleSource? resolved = null,
            MediaRevisionRow? row = null) =>
            new(source, new ScheduleSourceStatus(readiness, code, row?.TechnicalMetadata.Duration, row?.IntegratedLufs,
                row?.AgeRating ?? MediaAgeRating.Unrated), resolved);
        // These kinds return before the database is initialised or opened.
        if (source.Kind is ScheduleSourceKind.FillerPolicy or ScheduleSourceKind.ExternalCommand)
            return Result(ScheduleSourceReadiness.NotRequired, null);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        if (source.Kind == ScheduleSourceKind.LiveInput)
        {
            await using var live = connection.CreateCommand();
            live.CommandText = "SELECT source_uri,enabled FROM live_input WHERE id=$id;";
            live.Parameters.AddWithValue("$id", source.ReferenceId);
            await using var liveReader = await live.ExecuteReaderAsync(cancellationToken);
            if (!await liveReader.ReadAsync(cancellationToken)) return Result(ScheduleSourceReadiness.Missing, "live_input.not_found");
            // A disabled input reads as Offline, not Missing.
            if (liveReader.GetInt64(1) == 0) return Result(ScheduleSourceReadiness.Offline, "live_input.disabled");
            // A ready live input resolves to its id, Sha256 of its source URI and the URI itself.
            return Result(ScheduleSourceReadiness.Ready, null,
                new ResolvedScheduleSource(source, source.ReferenceId, Sha256(liveReader.GetString(0)), liveReader.GetString(0)));
        }
        var row = await ReadMediaRevisionAsync(connection, source.ReferenceId, cancellationToken);
        if (row is null) return Result(ScheduleSourceReadiness.Missing, "media.revision.not_found");
        // Rights are checked for the whole required window; a non-null result is the blocking
        // code.
        var restriction = new Engine.MediaRestrictionSnapshot(row.DoNotAir, row.RightsStart, row.RightsEnd)
            .Check(requiredFrom, requiredUntil);
        if (restriction is not null) return Result(ScheduleSourceReadiness.RightsBlocked, restriction, row: row);
        await using var command = connection.CreateCommand();
        // One row of three scalar subqueries: the approval count, the current location seen most
        // recently (id breaks ties) and the newest availability status across current locations.
        command.CommandText = """
            SELECT (SELECT COUNT(*) FROM media_approval_pointer p WHERE p.revision_id=$id),
                   (SELECT l.canonical_path FROM media_asset_location l WHERE l.revision_id=$id AND l.superseded_at_utc IS NULL
                    ORDER BY l.last_seen_at_utc DESC,l.id LIMIT 1),
                   (SELECT o.status FROM media_availability_observation o JOIN media_asset_location l ON l.id=o.location_id
                    WHERE l.revision_id=$id AND l.superseded_at_utc IS NULL ORDER BY o.sequence DESC LIMIT 1);
            """;
        command.Parameters.AddWithValue("$id", row.Id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // A SELECT without FROM always yields one row, so the read result is not checked.
        await reader.ReadAsync(cancellationToken);
        // Checks run in this order: approval, then a current location, then availability.
        if (reader.GetInt64(0) == 0) return Result(ScheduleSourceReadiness.Rejected, "media.not_approved", row: row);
        if (reader.IsDBNull(1)) return Result(ScheduleSourceReadiness.Offline, "media.location.missing", row: row);
        // No observation at all counts as online; Quarantined maps to Quarantined with
        // media.availability.quarantined, and any other status but Online maps to Offline with a
        // code from its lower-cased name.
        if (!reader.IsDBNull(2) && reader.GetString(2) is var status && status != "Online")
            return Result(status == "Quarantined" ? ScheduleSourceReadiness.Quarantined : ScheduleSourceReadiness.Offline,
                "media.availability." + status.ToLowerInvariant(), row: row);
        // A ready media source carries the lower-cased full hash, the location path and the newest
        // QC values.
        return Result(ScheduleSourceReadiness.Ready, null, new ResolvedScheduleSource(source, row.Id,
            row.FullSha256.ToLowerInvariant(), reader.GetString(1), row.IntegratedLufs, row.TruePeakDbtp, row.QuickHash,
            row.AgeRating), row);
    }

    /// <summary>
    /// Reads columns by name; the block and event counts are narrowed to int.
    /// </summary>
    private static ScheduleTemplateRecord ReadTemplate(SqliteDataReader reader) => new(
        GetString(reader, "id"), GetString(reader, "channel_id"), GetString(reader, "name"),
        (int)GetInt64(reader, "block_count"), (int)GetInt64(reader, "event_count"), GetString(reader, "content_json"),
        ParseInstant(reader, "created_at_utc"), GetInt64(reader, "revision"));

    public async Task<IReadOnlyList<ScheduleTemplateRecord>> ListScheduleTemplatesAsync(string channelId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Names sort case-insensitively, with id deciding between equal names.
        command.CommandText = SelectTemplateSql + " WHERE channel_id=$channel ORDER BY name COLLATE NOCASE,id;";
        // The channel id is trimmed before matching.
        command.Parameters.AddWithValue("$channel", channelId.Trim());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var templates = new List<ScheduleTemplateRecord>();
        while (await reader.ReadAsync(cancellationToken)) templates.Add(ReadTemplate(reader));
        return templates;
    }

    public async Task<ScheduleTemplateRecord?> GetScheduleTemplateAsync(string templateId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(templateId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = SelectTemplateSql + " WHERE id=$id;";
        command.Parameters.AddWithValue("$id", templateId.Trim());
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        // Null when no template has this id.
        return await reader.ReadAsync(cancellationToken) ? ReadTemplate(reader) : null;
    }

    public async Task DeleteScheduleTemplateAsync(string templateId, long expectedRevision,
        CancellationToken cancellationToken = default, OperatorAuditWrite? audit = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(templateId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The revision guard makes a missing template and a stale revision the same conflict.
            command.CommandText = "DELETE FROM schedule_template WHERE id=$id AND revision=$expected;";
            command.Parameters.AddWithValue("$id", templateId.Trim());
            command.Parameters.AddWithValue("$expected", expectedRevision);
            if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new PlayoutPersistenceConflictException(templateId, expectedRevision);
        }
        // The audit is written only after the delete matched, and both commit together.
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
