/*
 * Claims the oldest pending media QC job inside one SQLite transaction. It picks the next job and
 * flips it from Pending to Running with a state-guarded update. It then reads the row back through
 * ReadMediaQcJob, so the caller gets the values as they stand after the claim.
 */
using System.Data;
using System.Globalization;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Media;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase :
    IJournalRetentionRepository, ILiveInputAuthenticationRepository,
    ILiveInputCertificateAuthorityStore, IAtomicLiveInputRepository,
    ILiveInputSaveReceiptRepository, IAtomicOutputSecretRepository,
    IPlayoutDatabaseInitializer, IPlayoutChannelRepository, IChannelGroupRepository,
    IOperatorAuditRepository, IRundownScheduleRepository, IScheduleSourceCatalog,
    IMediaLibraryRepository, IOutputProfileRepository, ILiveInputRepository,
    IPlayoutInstallationRepository, IPlayoutSecretStore
{
    /// <summary>
    /// Returns null when nothing is pending or the claim did not take.
    /// </summary>
    public async Task<MediaQcJob?> ClaimNextMediaQcJobAsync(CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // Passing false makes the transaction non-deferred, so the write lock is taken before the
        // select and concurrent claimers are serialised.
        await using var transaction = connection.BeginTransaction(false);
        string? id;
        await using (var select = connection.CreateCommand()) {
            select.Transaction = transaction;
            // The id is the tie-break for jobs created at the same instant, which keeps the order
            // stable.
            select.CommandText = "SELECT id FROM media_qc_job WHERE state='Pending' " +
                "ORDER BY created_at_utc,id LIMIT 1;";
            // A null or DBNull result becomes an empty string, which the whitespace check below
            // treats as an empty queue.
            id = Convert.ToString(
                await select.ExecuteScalarAsync(cancellationToken),
                CultureInfo.InvariantCulture);
        }

        if (string.IsNullOrWhiteSpace(id)) {
            await transaction.CommitAsync(cancellationToken);
            return null;
        }

        await using (var update = connection.CreateCommand()) {
            update.Transaction = transaction;
            // The state='Pending' guard turns the update into a no-op if the job was already
            // claimed; earlier error fields are cleared and revision is bumped.
            update.CommandText = """
                UPDATE media_qc_job SET state='Running',progress_percent=2,error_code=NULL,error_message=NULL,
                    updated_at_utc=$now,revision=revision+1
                WHERE id=$id AND state='Pending';
                """;
            update.Parameters.AddWithValue("$id", id);
            update.Parameters.AddWithValue(
                "$now", FormatInstant(DateTimeOffset.UtcNow));
            // Anything but exactly one affected row counts as a failed claim.
            if (await update.ExecuteNonQueryAsync(cancellationToken) != 1) {
                await transaction.RollbackAsync(cancellationToken);
                return null;
            }
        }

        MediaQcJob? job;
        await using (var read = connection.CreateCommand()) {
            read.Transaction = transaction;
            read.CommandText = """
                SELECT id,asset_id,revision_id,mode,state,progress_percent,error_code,error_message,
                       requested_by,created_at_utc,updated_at_utc,revision
                FROM media_qc_job WHERE id=$id;
                """;
            read.Parameters.AddWithValue("$id", id);
            await using var reader = await read.ExecuteReaderAsync(
                CommandBehavior.SingleRow, cancellationToken);
            // The row was just updated in this transaction, so its absence is treated as bad data,
            // not an empty queue.
            if (!await reader.ReadAsync(cancellationToken)) {
                throw new InvalidDataException("The claimed media QC job disappeared.");
            }

            job = ReadMediaQcJob(reader);
        }

        // If an exception occurs before this commit, disposing the transaction rolls it back and
        // the job stays Pending.
        await transaction.CommitAsync(cancellationToken);
        return job;
    }
}
