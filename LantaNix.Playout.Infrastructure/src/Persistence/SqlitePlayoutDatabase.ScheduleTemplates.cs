/*
 * Saves a schedule template as an insert-or-update keyed by channel and case-insensitive name,
 * then returns the row as it is stored. The upsert and an optional audit entry share one
 * transaction, so a failure in either leaves neither written. The read-back runs after commit on
 * the same connection. It matches the row by channel and name rather than by the caller's id,
 * because an update keeps the existing row's id.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Data;
using System.Data.Common;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase :
    IPlayoutDatabaseInitializer,
    IOperatorAuditRepository,
    IRundownScheduleRepository,
    IScheduleSourceCatalog,
    IMediaLibraryRepository,
    IPlayoutChannelRepository,
    IPlayoutInstallationRepository,
    IChannelGroupRepository,
    IOutputProfileRepository,
    ILiveInputRepository,
    IAtomicLiveInputRepository,
    ILiveInputAuthenticationRepository,
    ILiveInputSaveReceiptRepository,
    IAtomicOutputSecretRepository,
    IJournalRetentionRepository,
    ILiveInputCertificateAuthorityStore,
    IPlayoutSecretStore
{
    public async Task<ScheduleTemplateRecord> SaveScheduleTemplateAsync(
        ScheduleTemplateRecord template,
        CancellationToken cancellationToken = default,
        OperatorAuditWrite? audit = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // On a conflict only the counts, content, update time and revision change; id, name
            // casing and created_at_utc stay as stored. For example, saving "Morning" over a
            // stored "morning" at revision 2 keeps the name "morning" and sets revision 3. New
            // rows start at revision 0.
            command.CommandText = """
INSERT INTO schedule_template(
    id, channel_id, name, block_count, event_count, content_json,
    created_at_utc, updated_at_utc, revision)
VALUES($id,$channel,$name,$blocks,$events,$content,$created,$updated,0)
ON CONFLICT(channel_id, name COLLATE NOCASE) DO UPDATE SET
    block_count = excluded.block_count,
    event_count = excluded.event_count,
    content_json = excluded.content_json,
    updated_at_utc = excluded.updated_at_utc,
    revision = schedule_template.revision + 1;
""";
            command.Parameters.AddWithValue("$id", template.Id);
            command.Parameters.AddWithValue("$channel", template.ChannelId);
            command.Parameters.AddWithValue("$name", template.Name);
            command.Parameters.AddWithValue("$blocks", template.BlockCount);
            command.Parameters.AddWithValue("$events", template.EventCount);
            command.Parameters.AddWithValue("$content", template.ContentJson);
            command.Parameters.AddWithValue("$created", FormatInstant(template.CreatedAt));
            // The update time always comes from the clock here, never from the record passed in.
            command.Parameters.AddWithValue("$updated", FormatInstant(DateTimeOffset.UtcNow));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // Without an audit the upsert is committed on its own.
        if (audit is not null)
            await InsertAuditAsync(connection, transaction, audit, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        await using var query = connection.CreateCommand();
        query.CommandText = """
SELECT id, channel_id, name, block_count, event_count, content_json, created_at_utc, revision
FROM schedule_template WHERE channel_id = $channel AND name = $name COLLATE NOCASE;
""";
        query.Parameters.AddWithValue("$channel", template.ChannelId);
        query.Parameters.AddWithValue("$name", template.Name);
        // The conflict target above requires a unique index on channel and case-insensitive name,
        // so at most one row can match.
        await using var reader = await query.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            // Reached only if no row matches after commit, such as when the row was removed
            // between commit and read.
            throw new InvalidDataException(
                $"Schedule template '{template.Name}' disappeared while being saved.");
        }
        // The values come from the database, so id, revision and created time may differ from the
        // input record.
        return ReadTemplate(reader);
    }
}
