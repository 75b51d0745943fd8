/*
 * Inserts one playout event as a row of rundown_event tied to a rundown version, using the
 * caller's connection and transaction so the caller decides whether the row is committed. Enum
 * values are stored by name, nullable values pass through Db, the two local timestamps are split
 * by BindLocal into date, time and occurrence columns, and tags are stored as JSON text.
 */
using System.Text.Json;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Schedule;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase : IJournalRetentionRepository, ILiveInputAuthenticationRepository, ILiveInputCertificateAuthorityStore, IAtomicLiveInputRepository, ILiveInputSaveReceiptRepository, IAtomicOutputSecretRepository, IPlayoutDatabaseInitializer, IPlayoutChannelRepository, IChannelGroupRepository, IOperatorAuditRepository, IRundownScheduleRepository, IScheduleSourceCatalog, IMediaLibraryRepository, IOutputProfileRepository, ILiveInputRepository, IPlayoutInstallationRepository, IPlayoutSecretStore
{
    private static async Task InsertRundownEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string versionId,
        PlayoutEvent item,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command is enlisted in it, so this assignment is required.
        command.Transaction = transaction;
        // Every $name in VALUES must be bound below, or execution fails; adding a column means
        // changing the column list, the VALUES list and the bindings together.
        command.CommandText = "INSERT INTO rundown_event(\r\n    version_id, id, block_id, order_key, kind, title, source_kind, source_reference_id,\r\n    trigger_type, planned_duration_frames,\r\n    planned_start_date, planned_start_time, planned_start_occurrence,\r\n    trim_in_frame, trim_out_frame_exclusive, trim_rate_num, trim_rate_den,\r\n    overrun_policy, missing_policy, transition_kind,\r\n    manual_wait_policy, manual_deadline_date, manual_deadline_time, manual_deadline_occurrence,\r\n    hard_time_underrun_policy, hard_time_overrun_policy, join_policy,\r\n    notes, tags_json, external_id,\r\n    repeat_count, revision)\r\nVALUES (\r\n    $version, $id, $block, $order, $kind, $title, $sourceKind, $sourceRef,\r\n    $trigger, $duration,\r\n    $plannedStartDate, $plannedStartTime, $plannedStartOccurrence,\r\n    $trimIn, $trimOut, $trimNum, $trimDen,\r\n    $overrun, $missing, $transition,\r\n    $manualWait, $manualDeadlineDate, $manualDeadlineTime, $manualDeadlineOccurrence,\r\n    $hardUnderrun, $hardOverrun, $join,\r\n    $notes, $tags, $external, $repeat, $revision);";
        command.Parameters.AddWithValue("$version", versionId);
        command.Parameters.AddWithValue("$id", item.Id);
        command.Parameters.AddWithValue("$block", item.BlockId);
        command.Parameters.AddWithValue("$order", item.OrderKey.ToString());
        // ToString stores the enum member's name, so renaming a member changes the text written
        // here and breaks matching against rows already stored.
        command.Parameters.AddWithValue("$kind", item.Kind.ToString());
        command.Parameters.AddWithValue("$title", item.Title);
        command.Parameters.AddWithValue("$sourceKind", item.Source.Kind.ToString());
        command.Parameters.AddWithValue("$sourceRef", item.Source.ReferenceId);
        command.Parameters.AddWithValue("$trigger", item.TriggerType.ToString());
        command.Parameters.AddWithValue("$duration", item.PlannedDurationFrames);
        // No other line binds the $plannedStartDate, $plannedStartTime and $plannedStartOccurrence
        // parameters named in the SQL, so BindLocal has to supply them from this prefix.
        BindLocal(command, "plannedStart", item.PlannedStart);
        // When Trim is null, each ?. chain yields null, so all four trim columns receive Db(null)
        // together.
        command.Parameters.AddWithValue("$trimIn", Db(item.Trim?.InPointInclusive.Frame));
        command.Parameters.AddWithValue("$trimOut", Db(item.Trim?.OutPointExclusive.Frame));
        // The rate columns come only from the in point; the out point's frame rate is not stored.
        command.Parameters.AddWithValue("$trimNum", Db(item.Trim?.InPointInclusive.FrameRate.Numerator));
        command.Parameters.AddWithValue("$trimDen", Db(item.Trim?.InPointInclusive.FrameRate.Denominator));
        command.Parameters.AddWithValue("$overrun", item.OverrunPolicy.ToString());
        command.Parameters.AddWithValue("$missing", item.MissingPolicy.ToString());
        command.Parameters.AddWithValue("$transition", item.Transition.ToString());
        command.Parameters.AddWithValue("$manualWait", Db(item.ManualWaitPolicy?.ToString()));
        // Covers the three $manualDeadline parameters in the same way as the planned start.
        BindLocal(command, "manualDeadline", item.ManualDeadline);
        command.Parameters.AddWithValue("$hardUnderrun", Db(item.HardTimeUnderrunPolicy?.ToString()));
        command.Parameters.AddWithValue("$hardOverrun", Db(item.HardTimeOverrunPolicy?.ToString()));
        command.Parameters.AddWithValue("$join", Db(item.JoinPolicy?.ToString()));
        command.Parameters.AddWithValue("$notes", Db(item.Notes));
        // The explicit type argument serializes the tags as a JSON array of strings, so
        // ["news","live"] is stored as that text.
        command.Parameters.AddWithValue("$tags", JsonSerializer.Serialize<IReadOnlyList<string>>(item.Tags));
        command.Parameters.AddWithValue("$external", Db(item.ExternalId));
        command.Parameters.AddWithValue("$repeat", item.RepeatCount);
        command.Parameters.AddWithValue("$revision", item.Revision);
        // The affected-row count is not checked; a constraint violation surfaces as an exception
        // from this call.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
