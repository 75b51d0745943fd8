/*
 * Stores and loads daily rundowns per channel and broadcast date in SQLite, together with their
 * numbered versions (blocks, the events inside each block, secondary layers) and the execution
 * plan tied to a published version. Reads call EnsureInitializedAsync, open their own connection
 * and rebuild domain objects from rows. Each write runs in one immediate transaction that also
 * records the optional audit entry and commits only at the end, so a thrown exception leaves
 * nothing behind. Concurrency is optimistic: updates match on an expected revision, and a miss
 * raises PlayoutPersistenceConflictException. Publishing is ordered: draft content replaced,
 * version sealed, rundown pointed at it, plan stored.
 */
using System.Data;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

/// <summary>
/// Rundowns, their versions with blocks, events and decoration layers, and the execution plans a
/// publication seals. Published content is immutable in the schema itself (its triggers).
/// </summary>
public sealed partial class SqlitePlayoutDatabase
{
    /// <summary>
    /// Callers append their own WHERE clause and the closing semicolon to this column list.
    /// </summary>
    private const string RundownSelectSql = "SELECT id,channel_id,broadcast_date,published_version_id,revision FROM rundown";
    /// <summary>
    /// ReadVersionsAsync appends the filter and ORDER BY; both the sealed content_hash and the
    /// draft_content_hash are selected.
    /// </summary>
    private const string VersionSelectSql = """
        SELECT id,rundown_id,version_number,based_on_version_id,state,created_by,created_at_utc,published_by,
               published_at_utc,validation_summary_json,content_hash,draft_content_hash,revision,content_hash_version
        FROM rundown_version
        """;

    /// <summary>
    /// Archived days are excluded, so an archived date returns null just like a date that never had
    /// a rundown; the channel id is trimmed, so " news " finds "news".
    /// </summary>
    public async Task<Rundown?> GetRundownAsync(string channelId, DateOnly broadcastDate, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        return await ReadRundownAsync(connection, null, channelId.Trim(), broadcastDate, cancellationToken);
    }

    /// <summary>
    /// Takes an optional transaction so DeleteRundownAsync can read the row inside the same
    /// transaction it then writes in.
    /// </summary>
    private static async Task<Rundown?> ReadRundownAsync(SqliteConnection connection, SqliteTransaction? transaction,
        string channelId, DateOnly broadcastDate, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = RundownSelectSql + " WHERE channel_id=$channel AND broadcast_date=$date AND archived_at_utc IS NULL;";
        command.Parameters.AddWithValue("$channel", channelId);
        command.Parameters.AddWithValue("$date", FormatDate(broadcastDate));
        // SingleRow means only the first match is read even if several rows fit the filter.
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadRundown(reader) : null;
    }

    /// <summary>
    /// Filtering on id yields at most the first row of the list, or null when the id is unknown.
    /// </summary>
    public async Task<RundownVersion?> GetRundownVersionAsync(string versionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(versionId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        var versions = await ReadVersionsAsync(connection, "id", versionId.Trim(), cancellationToken);
        return versions.Count == 0 ? null : versions[0];
    }

    /// <summary>
    /// Returns an empty list for an unknown rundown; the rundown's archive state is not checked, so
    /// an archived day's versions are still listed.
    /// </summary>
    public async Task<IReadOnlyList<RundownVersion>> ListRundownVersionsAsync(string rundownId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rundownId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        return await ReadVersionsAsync(connection, "rundown_id", rundownId.Trim(), cancellationToken);
    }

    /// <summary>The column is "id" or "rundown_id"; versions come in version-number order.</summary>
    private static async Task<IReadOnlyList<RundownVersion>> ReadVersionsAsync(SqliteConnection connection, string column,
        string value, CancellationToken cancellationToken)
    {
        // All version rows are buffered and their reader disposed before the per-version content
        // queries run on the same connection.
        var rows = new List<VersionRow>();
        await using (var command = connection.CreateCommand())
        {
            // A column name cannot be bound as a parameter, so it is spliced into the text while
            // the compared value stays bound.
            command.CommandText = VersionSelectSql + $" WHERE {column}=$value ORDER BY version_number;";
            command.Parameters.AddWithValue("$value", value);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken)) rows.Add(ReadVersionRow(reader));
        }
        var versions = new List<RundownVersion>(rows.Count);
        foreach (var row in rows)
        {
            // Events are loaded first so each block can take its share; ordering by block_id, then
            // order_key, then id keeps every block's subset in order_key order with id breaking
            // ties.
            var events = new List<PlayoutEvent>();
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM rundown_event WHERE version_id=$version ORDER BY block_id,order_key,id;";
                command.Parameters.AddWithValue("$version", row.Id);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken)) events.Add(ReadEvent(reader));
            }
            var blocks = new List<PlayoutBlock>();
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM rundown_block WHERE version_id=$version ORDER BY order_key,id;";
                command.Parameters.AddWithValue("$version", row.Id);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var block = ReadBlockRow(reader);
                    // The block's events are picked from the version-wide list by BlockId; an
                    // event whose block_id matches no block row is attached to no block. The
                    // filter scans every event once per block.
                    blocks.Add(new PlayoutBlock(block.Id, block.Name, ScheduleOrderKey.Parse(block.OrderKey), block.Category,
                        block.TargetStart, block.TargetDurationFrames, block.HardEndPolicy, block.FillerPolicyOverride,
                        block.Revision, events.Where(item => item.BlockId == block.Id), block.StartTrigger, block.TriggerName));
                }
            }
            var layers = new List<SecondaryEvent>();
            await using (var command = connection.CreateCommand())
            {
                // Columns are read by position, so this select list and the ordinals below must
                // change together.
                command.CommandText = """
                    SELECT id,parent_event_id,kind,layer,offset_frames,duration_frames,failure_policy,enabled,data_json,
                           revision,fade_in_frames,fade_out_frames
                    FROM rundown_secondary_event WHERE version_id=$version ORDER BY layer,id;
                    """;
                command.Parameters.AddWithValue("$version", row.Id);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                    layers.Add(new SecondaryEvent(reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1),
                        SecondaryEventJson.Deserialise(Enum.Parse<SecondaryEventKind>(reader.GetString(2)), reader.GetString(8)),
                        reader.GetInt64(4), reader.IsDBNull(5) ? null : reader.GetInt64(5), reader.GetInt32(3),
                        Enum.Parse<SecondaryFailurePolicy>(reader.GetString(6)), reader.GetInt64(7) != 0, reader.GetInt64(9),
                        reader.GetInt32(10), reader.GetInt32(11)));
            }
            // Each version is assembled only after its events, blocks and layers are all read.
            versions.Add(new RundownVersion(row.Id, row.RundownId, row.VersionNumber, row.CreatedBy, row.CreatedAt,
                row.BasedOnVersionId, row.State, row.PublishedBy, row.PublishedAt, row.ValidationSummaryJson, row.ContentHash,
                row.Revision, blocks, layers, row.ContentHashVersion));
        }
        return versions;
    }

    private static PlayoutEvent ReadEvent(SqliteDataReader reader)
    {
        // A trim exists only when trim_in_frame is non-null; in and out positions share the single
        // rate from trim_rate_num/trim_rate_den, and the out frame is exclusive.
        MediaTrim? trim = null;
        if (!IsNull(reader, "trim_in_frame"))
        {
            var rate = new Rational(GetInt64(reader, "trim_rate_num"), GetInt64(reader, "trim_rate_den"));
            trim = new MediaTrim(new MediaPosition(GetInt64(reader, "trim_in_frame"), rate),
                new MediaPosition(GetInt64(reader, "trim_out_frame_exclusive"), rate));
        }
        // A JSON null in tags_json becomes an empty tag list rather than null.
        return new PlayoutEvent(GetString(reader, "id"), GetString(reader, "block_id"),
            ScheduleOrderKey.Parse(GetString(reader, "order_key")), ParseEnum<PlayoutEventKind>(reader, "kind"),
            GetString(reader, "title"),
            new ScheduleSourceReference(ParseEnum<ScheduleSourceKind>(reader, "source_kind"), GetString(reader, "source_reference_id")),
            ParseEnum<EventTriggerType>(reader, "trigger_type"), GetInt64(reader, "planned_duration_frames"),
            ReadLocal(reader, "planned_start"), trim, ParseEnum<EventOverrunPolicy>(reader, "overrun_policy"),
            ParseEnum<MissingSourcePolicy>(reader, "missing_policy"), ParseEnum<EventTransitionKind>(reader, "transition_kind"),
            ParseNullableEnum<ManualWaitPolicy>(reader, "manual_wait_policy"), ReadLocal(reader, "manual_deadline"),
            ParseNullableEnum<HardTimeUnderrunPolicy>(reader, "hard_time_underrun_policy"),
            ParseNullableEnum<HardTimeOverrunPolicy>(reader, "hard_time_overrun_policy"),
            ParseNullableEnum<JoinInProgressPolicy>(reader, "join_policy"), GetNullableString(reader, "notes"),
            JsonSerializer.Deserialize<List<string>>(GetString(reader, "tags_json")) ?? [],
            GetNullableString(reader, "external_id"), (int)GetInt64(reader, "repeat_count"), GetInt64(reader, "revision"));
    }

    /// <summary>Writes a version row with its whole content; the row must not exist yet.</summary>
    private static async Task InsertVersionAsync(SqliteConnection connection, SqliteTransaction transaction,
        RundownVersion version, CancellationToken cancellationToken)
    {
        // The row is always inserted as 'Draft' with no publisher and no sealed hash, whatever the
        // version's State says; only the draft hash is computed here from the content.
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO rundown_version(id,rundown_id,version_number,based_on_version_id,state,created_by,created_at_utc,
                    published_by,published_at_utc,validation_summary_json,content_hash,draft_content_hash,revision,content_hash_version)
                VALUES($id,$rundown,$number,$basedOn,'Draft',$createdBy,$createdAt,NULL,NULL,$validation,NULL,$draftHash,$revision,$hashVersion);
                """;
            command.Parameters.AddWithValue("$id", version.Id);
            command.Parameters.AddWithValue("$rundown", version.RundownId);
            command.Parameters.AddWithValue("$number", version.VersionNumber);
            command.Parameters.AddWithValue("$basedOn", Db(version.BasedOnVersionId));
            command.Parameters.AddWithValue("$createdBy", version.CreatedBy);
            command.Parameters.AddWithValue("$createdAt", FormatInstant(version.CreatedAt));
            command.Parameters.AddWithValue("$validation", Db(version.ValidationSummaryJson));
            command.Parameters.AddWithValue("$draftHash", RundownContentHasher.Compute(version));
            command.Parameters.AddWithValue("$revision", version.Revision);
            command.Parameters.AddWithValue("$hashVersion", version.ContentHashVersion);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // Content has to be written while the row is still a draft, before any seal.
        await InsertVersionContentAsync(connection, transaction, version, cancellationToken);
        // The seal expects version.Revision, which is exactly what was just inserted, so for a
        // Published version its guard matches on the first try.
        if (version.State == RundownVersionState.Published)
            await SealVersionAsync(connection, transaction, version, version.Revision, cancellationToken);
    }

    private static async Task InsertVersionContentAsync(SqliteConnection connection, SqliteTransaction transaction,
        RundownVersion version, CancellationToken cancellationToken)
    {
        // Every block is written before its own events, and those events are written under that
        // block's id; secondary layers follow only after all blocks.
        foreach (var block in version.Blocks)
        {
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                    INSERT INTO rundown_block(version_id,id,name,order_key,category,target_start_date,target_start_time,
                        target_start_occurrence,target_duration_frames,hard_end_policy,filler_policy_override,start_trigger,
                        trigger_name,revision)
                    VALUES($version,$id,$name,$order,$category,$targetStartDate,$targetStartTime,$targetStartOccurrence,
                        $duration,$hardEnd,$filler,$trigger,$triggerName,$revision);
                    """;
                command.Parameters.AddWithValue("$version", version.Id);
                command.Parameters.AddWithValue("$id", block.Id);
                command.Parameters.AddWithValue("$name", block.Name);
                command.Parameters.AddWithValue("$order", block.OrderKey.ToString());
                command.Parameters.AddWithValue("$category", Db(block.Category));
                // The SQL needs $targetStartDate, $targetStartTime and $targetStartOccurrence, all
                // supplied by BindLocal from the "targetStart" prefix.
                BindLocal(command, "targetStart", block.TargetStart);
                command.Parameters.AddWithValue("$duration", Db(block.TargetDurationFrames));
                command.Parameters.AddWithValue("$hardEnd", block.HardEndPolicy.ToString());
                command.Parameters.AddWithValue("$filler", Db(block.FillerPolicyOverride));
                command.Parameters.AddWithValue("$trigger", block.StartTrigger.ToString());
                command.Parameters.AddWithValue("$triggerName", Db(block.TriggerName));
                command.Parameters.AddWithValue("$revision", block.Revision);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            foreach (var item in block.Events)
                await InsertRundownEventAsync(connection, transaction, version.Id, item, cancellationToken);
        }
        foreach (var layer in version.SecondaryEvents)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO rundown_secondary_event(version_id,id,parent_event_id,kind,layer,offset_frames,duration_frames,
                    template_id,failure_policy,enabled,data_json,revision,fade_in_frames,fade_out_frames)
                VALUES($version,$id,$parent,$kind,$layer,$offset,$duration,NULL,$failure,$enabled,$data,$revision,$fadeIn,$fadeOut);
                """;
            command.Parameters.AddWithValue("$version", version.Id);
            command.Parameters.AddWithValue("$id", layer.Id);
            command.Parameters.AddWithValue("$parent", Db(layer.ParentEventId));
            command.Parameters.AddWithValue("$kind", layer.Kind.ToString());
            command.Parameters.AddWithValue("$layer", layer.Layer);
            command.Parameters.AddWithValue("$offset", layer.OffsetFromStartFrames);
            command.Parameters.AddWithValue("$duration", Db(layer.DurationFrames));
            command.Parameters.AddWithValue("$failure", layer.FailurePolicy.ToString());
            // Stored as 1 or 0; the reader treats any non-zero value as enabled.
            command.Parameters.AddWithValue("$enabled", layer.Enabled ? 1 : 0);
            command.Parameters.AddWithValue("$data", SecondaryEventJson.Serialise(layer.Data));
            command.Parameters.AddWithValue("$revision", layer.Revision);
            command.Parameters.AddWithValue("$fadeIn", layer.FadeInFrames);
            command.Parameters.AddWithValue("$fadeOut", layer.FadeOutFrames);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>Replaces a draft's content and revision; a published or moved-on row is a conflict.</summary>
    private static async Task ReplaceDraftAsync(SqliteConnection connection, SqliteTransaction transaction,
        RundownVersion draft, long expectedRevision, CancellationToken cancellationToken)
    {
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The guarded update and the three deletes run as one command. The deletes run even
            // when the update matched nothing; in that case the check below throws and the
            // uncommitted transaction discards them. Layers and events are removed before blocks.
            command.CommandText = """
                UPDATE rundown_version SET draft_content_hash=$draftHash,validation_summary_json=$validation,revision=$revision
                WHERE id=$id AND revision=$expected AND state='Draft';
                DELETE FROM rundown_secondary_event WHERE version_id=$id;
                DELETE FROM rundown_event WHERE version_id=$id;
                DELETE FROM rundown_block WHERE version_id=$id;
                """;
            command.Parameters.AddWithValue("$draftHash", RundownContentHasher.Compute(draft));
            // During publication the version's State is Published, so the validation summary is
            // cleared for now and the revision stays at expectedRevision; the row therefore still
            // matches SealVersionAsync's guard. With expected 4 and a published revision of 5,
            // this step leaves 4 and the seal moves it to 5.
            command.Parameters.AddWithValue("$validation", Db(draft.State == RundownVersionState.Draft ? draft.ValidationSummaryJson : null));
            command.Parameters.AddWithValue("$revision", draft.State == RundownVersionState.Draft ? draft.Revision : expectedRevision);
            command.Parameters.AddWithValue("$id", draft.Id);
            command.Parameters.AddWithValue("$expected", expectedRevision);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // The affected-row count of the combined command also includes deleted content rows, so it
        // cannot show whether the update matched; the revision is read back instead.
        await using (var verify = connection.CreateCommand())
        {
            verify.Transaction = transaction;
            verify.CommandText = "SELECT revision FROM rundown_version WHERE id=$id AND state='Draft';";
            verify.Parameters.AddWithValue("$id", draft.Id);
            var stored = await verify.ExecuteScalarAsync(cancellationToken);
            var wanted = draft.State == RundownVersionState.Draft ? draft.Revision : expectedRevision;
            // A missing row, a row no longer in Draft, or a revision other than the one just
            // written all count as a conflict.
            if (stored is not long revision || revision != wanted)
                throw new PlayoutPersistenceConflictException(draft.Id, expectedRevision);
        }
        // Fresh content is inserted only after the guard has passed.
        await InsertVersionContentAsync(connection, transaction, draft, cancellationToken);
    }

    /// <summary>Publication happens in the one update the immutability trigger still allows.</summary>
    private static async Task SealVersionAsync(SqliteConnection connection, SqliteTransaction transaction,
        RundownVersion version, long expectedRevision, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE rundown_version SET state='Published',published_by=$by,published_at_utc=$at,
                validation_summary_json=$validation,content_hash=$hash,revision=$revision
            WHERE id=$id AND revision=$expected AND state='Draft';
            """;
        // The content hash is taken as given from the version, not computed here; a missing
        // publication time is stored as NULL.
        command.Parameters.AddWithValue("$by", Db(version.PublishedBy));
        command.Parameters.AddWithValue("$at", Db(version.PublishedAt is { } at ? FormatInstant(at) : null));
        command.Parameters.AddWithValue("$validation", Db(version.ValidationSummaryJson));
        command.Parameters.AddWithValue("$hash", Db(version.ContentHash));
        command.Parameters.AddWithValue("$revision", version.Revision);
        command.Parameters.AddWithValue("$id", version.Id);
        command.Parameters.AddWithValue("$expected", expectedRevision);
        // Exactly one row must change; a stale revision or an already published row gives zero and
        // a conflict.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(version.Id, expectedRevision);
    }

    private static async Task UpdateRundownAsync(SqliteConnection connection, SqliteTransaction transaction,
        string rundownId, string? publishedVersionId, long revision, long expectedRevision, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // COALESCE keeps the current published version when null is passed, so this method can
        // move the pointer but never clear it. An archived rundown matches no row and is reported
        // as a conflict.
        command.CommandText = """
            UPDATE rundown SET published_version_id=COALESCE($published,published_version_id),revision=$revision
            WHERE id=$id AND revision=$expected AND archived_at_utc IS NULL;
            """;
        command.Parameters.AddWithValue("$published", Db(publishedVersionId));
        command.Parameters.AddWithValue("$revision", revision);
        command.Parameters.AddWithValue("$id", rundownId);
        command.Parameters.AddWithValue("$expected", expectedRevision);
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new PlayoutPersistenceConflictException(rundownId, expectedRevision);
    }

    /// <summary>
    /// The initial version must be a draft of this rundown; the rundown row starts with no
    /// published version and is not archived.
    /// </summary>
    public async Task CreateRundownAsync(Rundown rundown, RundownVersion initialDraft,
        CancellationToken cancellationToken = default, OperatorAuditWrite? audit = null)
    {
        ArgumentNullException.ThrowIfNull(rundown);
        ArgumentNullException.ThrowIfNull(initialDraft);
        if (initialDraft.RundownId != rundown.Id || initialDraft.State != RundownVersionState.Draft)
            throw new ArgumentException("The initial version must be a draft of this rundown.", nameof(initialDraft));
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // deferred: false starts the transaction immediately, taking the write lock before any
        // statement runs.
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO rundown(id,channel_id,broadcast_date,published_version_id,archived_at_utc,revision)
                VALUES($id,$channel,$date,NULL,NULL,$revision);
                """;
            command.Parameters.AddWithValue("$id", rundown.Id);
            command.Parameters.AddWithValue("$channel", rundown.ChannelId);
            command.Parameters.AddWithValue("$date", FormatDate(rundown.BroadcastDate));
            command.Parameters.AddWithValue("$revision", rundown.Revision);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // A failure in either insert throws before commit, so a rundown is never left without its
        // first draft.
        await InsertVersionAsync(connection, transaction, initialDraft, cancellationToken);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task CreateDraftVersionAsync(RundownVersion draft, CancellationToken cancellationToken = default,
        OperatorAuditWrite? audit = null, long? expectedRundownRevision = null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(deferred: false);
        // An expected rundown revision only guards: the rundown row itself is not changed.
        if (expectedRundownRevision is { } expected)
            await UpdateRundownAsync(connection, transaction, draft.RundownId, null, expected, expected, cancellationToken);
        // InsertVersionAsync seals the row right after insertion if the passed version's State is
        // Published.
        await InsertVersionAsync(connection, transaction, draft, cancellationToken);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task SaveDraftVersionAsync(RundownVersion draft, long expectedRevision,
        CancellationToken cancellationToken = default, OperatorAuditWrite? audit = null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Only the replacement path is used, so a draft whose stored revision differs from
        // expectedRevision raises a conflict.
        if (draft.State != RundownVersionState.Draft) throw new ArgumentException("Only a draft can be saved.", nameof(draft));
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(deferred: false);
        await ReplaceDraftAsync(connection, transaction, draft, expectedRevision, cancellationToken);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// The version's final content is written while it is still a draft, then sealed, the rundown
    /// pointed at it and the execution plan stored, all in one transaction.
    /// </summary>
    public async Task PublishRundownAsync(Rundown rundown, long expectedRundownRevision, RundownVersion publishedVersion,
        long expectedVersionRevision, ExecutionPlan executionPlan, CancellationToken cancellationToken = default,
        OperatorAuditWrite? audit = null)
    {
        ArgumentNullException.ThrowIfNull(rundown);
        ArgumentNullException.ThrowIfNull(publishedVersion);
        ArgumentNullException.ThrowIfNull(executionPlan);
        // The caller passes the rundown and version already in their published form: the rundown's
        // PublishedVersionId and the plan's RundownVersionId must both equal the version's id.
        if (publishedVersion.State != RundownVersionState.Published || rundown.PublishedVersionId != publishedVersion.Id
            || executionPlan.RundownVersionId != publishedVersion.Id)
            throw new ArgumentException("The rundown, its published version and the plan do not belong together.");
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(deferred: false);
        // Content is rewritten while the row is still a draft, with the revision held at
        // expectedVersionRevision so the seal's guard still matches.
        await ReplaceDraftAsync(connection, transaction, publishedVersion, expectedVersionRevision, cancellationToken);
        await SealVersionAsync(connection, transaction, publishedVersion, expectedVersionRevision, cancellationToken);
        // The rundown's new revision comes from the passed rundown, guarded by
        // expectedRundownRevision.
        await UpdateRundownAsync(connection, transaction, rundown.Id, publishedVersion.Id, rundown.Revision,
            expectedRundownRevision, cancellationToken);
        // Any throw up to here leaves the transaction uncommitted, so the version, rundown pointer
        // and plan change together or not at all.
        await InsertPlanAsync(connection, transaction, executionPlan, cancellationToken);
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<DateOnly>> ListRundownDatesAsync(string channelId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Archived days are left out; an unknown channel yields an empty list.
        command.CommandText = "SELECT broadcast_date FROM rundown WHERE channel_id=$channel AND archived_at_utc IS NULL ORDER BY broadcast_date;";
        command.Parameters.AddWithValue("$channel", channelId.Trim());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var dates = new List<DateOnly>();
        while (await reader.ReadAsync(cancellationToken)) dates.Add(ParseDate(reader.GetString(0)));
        return dates;
    }

    /// <summary>
    /// A day that was never published is deleted with its drafts; a published day is archived,
    /// because its sealed versions and plan stay evidence of what aired.
    /// </summary>
    public async Task<RundownDeletion?> DeleteRundownAsync(string channelId, DateOnly broadcastDate,
        CancellationToken cancellationToken = default, OperatorAuditWrite? audit = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(deferred: false);
        // Reading inside the transaction means the decision below is made on the same state the
        // write will change.
        var rundown = await ReadRundownAsync(connection, transaction, channelId.Trim(), broadcastDate, cancellationToken);
        // Returning before commit leaves nothing changed; disposing the transaction ends it.
        if (rundown is null) return null;
        int versions;
        await using (var count = connection.CreateCommand())
        {
            count.Transaction = transaction;
            // Every version of the day is counted, before any row is removed.
            count.CommandText = "SELECT COUNT(*) FROM rundown_version WHERE rundown_id=$id;";
            count.Parameters.AddWithValue("$id", rundown.Id);
            versions = Convert.ToInt32(await count.ExecuteScalarAsync(cancellationToken));
        }
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Archiving also bumps the revision and sets archived_at_utc, so later writes still
            // holding the old revision fail their guards, and UpdateRundownAsync no longer matches
            // the row at all.
            command.CommandText = rundown.PublishedVersionId is null
                ? "DELETE FROM rundown WHERE id=$id;"
                : "UPDATE rundown SET archived_at_utc=$now,revision=revision+1 WHERE id=$id;";
            command.Parameters.AddWithValue("$id", rundown.Id);
            // $now is bound in both cases; the DELETE text simply does not use it.
            command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // The result reports the version count and published id as they were before the change.
        return new RundownDeletion(rundown.Id, broadcastDate, versions, rundown.PublishedVersionId);
    }

    public async Task<ExecutionPlan?> GetExecutionPlanAsync(string planId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(planId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // The plan is looked up by its own id; null when none matches.
        return await ReadPlanAsync(connection, "WHERE id=$value", planId.Trim(), cancellationToken);
    }

    public async Task<ExecutionPlan?> GetPublishedExecutionPlanAsync(string channelId, DateOnly broadcastDate,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        var rundown = await ReadRundownAsync(connection, null, channelId.Trim(), broadcastDate, cancellationToken);
        // Null when the day has no unarchived rundown or was never published; otherwise the plan
        // is found through the rundown's published version id.
        return rundown?.PublishedVersionId is { } versionId
            ? await ReadPlanAsync(connection, "WHERE rundown_version_id=$value", versionId, cancellationToken)
            : null;
    }
}
