/*
 * Inspects a SQLite backup file without modifying it and reports whether it exists, passes
 * SQLite's integrity check, has a usable schema version and consistent references, and how many
 * channels it holds. SQLite failures are turned into result codes instead of being thrown. The
 * same class also works out which asset and revision a media ingest commit belongs to. It tries
 * the file's active location first, then a revision with the same content hash, and only then
 * creates a new asset id.
 */
using System.Data;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Media;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase :
    IPlayoutDatabaseInitializer,
    IPlayoutChannelRepository,
    IChannelGroupRepository,
    IRundownScheduleRepository,
    IScheduleSourceCatalog,
    IOutputProfileRepository,
    ILiveInputRepository,
    ILiveInputAuthenticationRepository,
    IAtomicLiveInputRepository,
    ILiveInputSaveReceiptRepository,
    IAtomicOutputSecretRepository,
    ILiveInputCertificateAuthorityStore,
    IMediaLibraryRepository,
    IOperatorAuditRepository,
    IPlayoutInstallationRepository,
    IJournalRetentionRepository,
    IPlayoutSecretStore
{
    public async Task<PlayoutBackupInspection> InspectBackupAsync(
        string backupPath,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);
        // The absolute path is used for both the existence check and the connection, so both refer
        // to the same file.
        var normalized = Path.GetFullPath(backupPath);
        if (!File.Exists(normalized))
            return new(false, false, 0, 0, 0, "backup.missing", "The backup file does not exist.");
        var size = new FileInfo(normalized).Length;
        // The read-only mode keeps inspection from writing to the backup. With pooling off, the
        // file handle closes when the connection is disposed. Lock waits are capped at five
        // seconds.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = normalized,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = 5
        };
        try
        {
            await using var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync(cancellationToken);
            await using var check = connection.CreateCommand();
            check.CommandText = "PRAGMA integrity_check;";
            var integrityResult = await check.ExecuteScalarAsync(cancellationToken);
            // integrity_check returns the single row "ok" for a healthy file, or error text
            // otherwise. ExecuteScalar reads only the first column of the first row.
            var integrity = string.Equals(integrityResult as string, "ok", StringComparison.OrdinalIgnoreCase);
            await using var version = connection.CreateCommand();
            version.CommandText = "PRAGMA user_version;";
            // A database that was never given a version reports 0, which the check further down
            // rejects as missing.
            var schemaVersion = Convert.ToInt32(await version.ExecuteScalarAsync(cancellationToken));
            var channelCount = 0;
            // Channels are counted only after the integrity check passes. If the table is missing,
            // SqliteException is raised and the file is reported as a foreign database.
            if (integrity)
            {
                await using var schema = connection.CreateCommand();
                schema.CommandText = "SELECT COUNT(*) FROM playout_channel;";
                try
                {
                    channelCount = Convert.ToInt32(await schema.ExecuteScalarAsync(cancellationToken));
                }
                catch (SqliteException)
                {
                    return new(true, integrity, schemaVersion, 0, size, "backup.not_playout", "The file is a database, but not a Playout database.");
                }
            }
            // Because counting was skipped, a corrupt result always carries a channel count of 0.
            if (!integrity)
                return new(true, integrity, schemaVersion, channelCount, size, "backup.corrupt", $"SQLite reported '{integrityResult}' rather than 'ok'.");
            if (schemaVersion > CurrentSchemaVersion)
                return new(true, true, schemaVersion, channelCount, size, "backup.schema_newer", $"The backup carries schema {schemaVersion}; this build understands up to {CurrentSchemaVersion}.");
            if (schemaVersion <= 0)
                return new(true, true, schemaVersion, channelCount, size, "backup.schema_missing", "The backup has no schema version and cannot be identified.");
            try
            {
                // The validator returns a message when a reference check fails and null when it
                // passes. The property pattern matches only a non-null message.
                if (await ValidateBackupCandidateAsync(connection, schemaVersion, cancellationToken) is { } relationship)
                    return new(true, true, schemaVersion, channelCount, size, "backup.corrupt", relationship);
            }
            catch (SqliteException)
            {
                return new(true, true, schemaVersion, channelCount, size, "backup.corrupt", "The backup schema or its references are incomplete.");
            }
            return new(true, true, schemaVersion, channelCount, size);
        }
        catch (SqliteException exception)
        {
            return new(false, false, 0, 0, size, "backup.unreadable", exception.Message);
        }
    }

    /// <summary>
    /// Only locations not yet superseded are searched. When several match, the one seen most
    /// recently wins, with id as the tie-break.
    /// </summary>
    private async Task<MediaCommitIdentity> ResolveMediaCommitIdentityAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MediaIngestCommit commit,
        CancellationToken cancellationToken)
    {
        await using var locationCommand = connection.CreateCommand();
        locationCommand.Transaction = transaction;
        locationCommand.CommandText = """
SELECT a.id, r.id, r.full_sha256
FROM media_asset_location l
JOIN media_asset_revision r ON r.id=l.revision_id
JOIN media_asset a ON a.id=r.asset_id
WHERE l.canonical_path=$path AND l.superseded_at_utc IS NULL
ORDER BY l.last_seen_at_utc DESC,l.id
LIMIT 1;
""";
        locationCommand.Parameters.AddWithValue("$path", commit.CanonicalPath);
        await using (var location = await locationCommand.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken))
        {
            if (await location.ReadAsync(cancellationToken))
            {
                var assetId = location.GetString(0);
                var revisionId = location.GetString(1);
                var currentHash = location.GetString(2);
                // Hashes are compared case-insensitively, so "ab12…" matches a stored "AB12…". In
                // that case the existing revision id is reused and the last argument is false. A
                // different hash takes the commit's revision id and sets the last argument to
                // true.
                return new(
                    assetId,
                    commit.Revision.FullSha256.Equals(currentHash, StringComparison.OrdinalIgnoreCase) ? revisionId : commit.Revision.Id,
                    revisionId,
                    false,
                    !commit.Revision.FullSha256.Equals(currentHash, StringComparison.OrdinalIgnoreCase));
            }
        }

        await using var hashCommand = connection.CreateCommand();
        hashCommand.Transaction = transaction;
        hashCommand.CommandText = "SELECT asset_id,id FROM media_asset_revision WHERE full_sha256=$hash LIMIT 1;";
        // SQLite's default text comparison is case-sensitive, so the hash is upper-cased before
        // the lookup. It matches only stored hashes written in upper case.
        hashCommand.Parameters.AddWithValue("$hash", commit.Revision.FullSha256.ToUpperInvariant());
        await using var hashReader = await hashCommand.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
        // If the same content is known under another path, its asset and revision are reused with
        // both flags false. Otherwise a fresh "asset-" id with 32 hex digits is created and both
        // flags are set to true.
        return await hashReader.ReadAsync(cancellationToken)
            ? new(hashReader.GetString(0), hashReader.GetString(1), null, false, false)
            : new($"asset-{Guid.NewGuid():N}", commit.Revision.Id, null, true, true);
    }
}
