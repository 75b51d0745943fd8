/*
 * Validates a backup's SQLite database. It builds an in-memory reference migrated to the given
 * version, then requires every schema member read from the reference to appear in the candidate,
 * and finally runs a foreign-key check on the candidate.
 */
namespace LantaNix.Playout.Infrastructure.Persistence;

using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using Microsoft.Data.Sqlite;

public sealed partial class SqlitePlayoutDatabase :
    IPlayoutDatabaseInitializer,
    IPlayoutInstallationRepository,
    IPlayoutChannelRepository,
    IChannelGroupRepository,
    IOperatorAuditRepository,
    IScheduleSourceCatalog,
    IRundownScheduleRepository,
    IMediaLibraryRepository,
    IOutputProfileRepository,
    ILiveInputRepository,
    IJournalRetentionRepository,
    ILiveInputAuthenticationRepository,
    ILiveInputCertificateAuthorityStore,
    IAtomicLiveInputRepository,
    ILiveInputSaveReceiptRepository,
    IAtomicOutputSecretRepository,
    IPlayoutSecretStore
{
    /// <summary>
    /// Returns a message describing the first problem found, or null when the candidate passes both
    /// checks.
    /// </summary>
    private static async Task<string?> ValidateBackupCandidateAsync(
        SqliteConnection candidate,
        int version,
        CancellationToken cancellationToken)
    {
        await using var reference =
            new SqliteConnection("Data Source=:memory:;Pooling=False");

        await reference.OpenAsync(cancellationToken);
        // Migrating from 0 to the backup's version gives the schema that version should have.
        await ApplyMigrationsAsync(reference, 0, version, cancellationToken);

        var expected = await ReadBackupSchemaAsync(reference, cancellationToken);
        var actual =
            await ReadBackupSchemaAsync(candidate, cancellationToken);

        // The comparison is one-directional: extra members in the candidate are not reported.
        foreach (var member in expected)
        {
            if (!actual.Contains(member))
            {
                return "Missing or incompatible schema member: " + member;
            }
        }

        await using (var check = candidate.CreateCommand())
        {
            check.CommandText = "PRAGMA foreign_key_check;";
            await using var reader =
                await check.ExecuteReaderAsync(cancellationToken);

            // Any row from foreign_key_check marks a violation, so reading a single row is enough.
            if (await reader.ReadAsync(cancellationToken))
            {
                return "The backup contains a broken foreign-key reference.";
            }

            // Null signals that the backup is acceptable.
            return null;
        }
    }
}
