/*
 * Applies schema migration 35, which rebuilds the SQLite live_input table with
 * certificate-authority columns and their checks. Foreign-key enforcement is switched off on the
 * connection before an immediate transaction begins. Inside it, the views, triggers and live_input
 * indexes are read from sqlite_schema, the triggers and views are dropped, the table is recreated,
 * and everything is restored from its stored SQL. A foreign-key check, the user_version bump and a
 * schema_migration row then commit together. Enforcement is switched back on whether or not the
 * migration succeeded. If that fails, the connection pool is cleared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

/// <summary>SQLite schema and repositories for the playout installation's data foundation.</summary>
public sealed partial class SqlitePlayoutDatabase : IPlayoutDatabaseInitializer, IPlayoutChannelRepository, IChannelGroupRepository, IOperatorAuditRepository, IRundownScheduleRepository, IScheduleSourceCatalog, IMediaLibraryRepository, IOutputProfileRepository, ILiveInputRepository, ILiveInputAuthenticationRepository, ILiveInputCertificateAuthorityStore, IAtomicLiveInputRepository, ILiveInputSaveReceiptRepository, IJournalRetentionRepository, IPlayoutInstallationRepository, IPlayoutSecretStore, IAtomicOutputSecretRepository
{
    /// <summary>Rebuilds the live input table with the certificate-authority columns and their checks.</summary>
    private const string SecureTransportCertificateAuthorityMigrationPredicate =
        "CREATE TABLE live_input_v35 (\n    id TEXT PRIMARY KEY,\n    channel_id TEXT NOT NULL REFERENCES playout_channel(id) ON DELETE CASCADE,\n    name TEXT NOT NULL CHECK(length(trim(name)) BETWEEN 1 AND 80),\n    enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),\n    protocol TEXT NOT NULL CHECK(protocol IN ('Srt','Rtsp','Rtmp','Udp','Hls')),\n    source_uri TEXT NOT NULL,\n    audio_mode TEXT NOT NULL CHECK(audio_mode IN ('Source','Silence')),\n    connect_timeout_ms INTEGER NOT NULL CHECK(connect_timeout_ms BETWEEN 250 AND 60000),\n    loss_timeout_ms INTEGER NOT NULL CHECK(loss_timeout_ms BETWEEN 250 AND 60000),\n    preroll_ms INTEGER NOT NULL CHECK(preroll_ms BETWEEN 0 AND 10000),\n    return_policy TEXT NOT NULL CHECK(return_policy IN ('Manual','Automatic')),\n    srt_mode TEXT CHECK(srt_mode IN ('Caller','Listener','Rendezvous')),\n    srt_latency_ms INTEGER CHECK(srt_latency_ms BETWEEN 20 AND 8000),\n    srt_stream_id TEXT,\n    passphrase_secret_ref TEXT,\n    rtsp_transport TEXT CHECK(rtsp_transport IN ('Tcp','Udp')),\n    revision INTEGER NOT NULL CHECK(revision >= 0),\n    created_at_utc TEXT NOT NULL,\n    updated_at_utc TEXT NOT NULL,\n    normalise_loudness INTEGER NOT NULL DEFAULT 0 CHECK(normalise_loudness IN (0,1)),\n    authentication_mode TEXT NOT NULL DEFAULT 'None'\n        CHECK(authentication_mode IN ('None','UsernamePassword','BearerToken','Cookie','QueryParameter')),\n    authentication_secret_ref TEXT\n        CHECK((authentication_mode='None' AND authentication_secret_ref IS NULL)\n           OR (authentication_mode<>'None' AND authentication_secret_ref IS NOT NULL\n               AND length(trim(authentication_secret_ref)) BETWEEN 1 AND 128\n               AND ((authentication_mode='UsernamePassword' AND protocol IN ('Rtsp','Rtmp','Hls'))\n                 OR (authentication_mode IN ('BearerToken','Cookie','QueryParameter') AND protocol='Hls')))),\n    certificate_authority_ref TEXT,\n    certificate_authority_sha256 TEXT\n        CHECK((certificate_authority_ref IS NULL AND certificate_authority_sha256 IS NULL)\n           OR (certificate_authority_ref IS NOT NULL AND certificate_authority_sha256 IS NOT NULL\n               AND (protocol='Hls' OR (protocol='Rtsp' AND lower(substr(source_uri,1,8))='rtsps://')\n                    OR (protocol='Rtmp' AND lower(substr(source_uri,1,8))='rtmps://'))\n               AND length(certificate_authority_ref) BETWEEN 1 AND 128\n               AND length(certificate_authority_sha256)=64\n               AND certificate_authority_sha256 NOT GLOB '*[^0-9A-F]*')),\n    CHECK((protocol='Srt' AND srt_mode IS NOT NULL AND srt_latency_ms IS NOT NULL)\n       OR (protocol<>'Srt' AND srt_mode IS NULL AND srt_latency_ms IS NULL\n           AND srt_stream_id IS NULL AND passphrase_secret_ref IS NULL)),\n    CHECK((protocol='Rtsp' AND rtsp_transport IS NOT NULL)\n       OR (protocol<>'Rtsp' AND rtsp_transport IS NULL))\n);\nINSERT INTO live_input_v35 SELECT * FROM live_input;\nDROP TABLE live_input;\nALTER TABLE live_input_v35 RENAME TO live_input;";
    private static async Task ApplySecureTransportCertificateAuthoritiesMigrationAsync(SqliteConnection connection, CancellationToken token)
    {
        try
        {
            await using (var setting = connection.CreateCommand())
            {
                setting.CommandText = "PRAGMA foreign_keys=OFF;";
                await setting.ExecuteNonQueryAsync(token);
            }
            // SQLite ignores a foreign_keys change while a transaction is open, so this reads the
            // setting back and stops if it is still on. Otherwise the drop-and-copy would run
            // under enforcement.
            if (await ExecuteScalarIntAsync(connection, "PRAGMA foreign_keys;", token) != 0) throw new InvalidOperationException("Cannot begin the certificate trust migration.");
            // Passing deferred false starts an immediate transaction, so the write lock is taken
            // before the schema is read.
            await using var transaction = connection.BeginTransaction(deferred: false);
            var dependencies = new List<(string Type, string Name, string Sql)>();
            // Rows with null sql are left out; these include automatic primary-key indexes, which
            // the CREATE TABLE recreates itself. The ordering puts indexes first, then views, then
            // triggers, so a trigger defined on a view is recreated only after that view exists.
            await using(var setting = connection.CreateCommand()){setting.Transaction=transaction;setting.CommandText="SELECT type,name,sql FROM sqlite_schema\nWHERE sql IS NOT NULL AND (type IN ('view','trigger') OR (tbl_name='live_input' AND type='index'))\nORDER BY CASE type WHEN 'index' THEN 0 WHEN 'view' THEN 1 ELSE 2 END,name;";await using var reader=await setting.ExecuteReaderAsync(token);while(await reader.ReadAsync(token))dependencies.Add((reader.GetString(0),reader.GetString(1),reader.GetString(2)));}
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Only triggers and views are dropped explicitly. The live_input indexes disappear
            // with DROP TABLE and are recreated afterwards.
            foreach (var dependency in dependencies.Where(item => item.Type == "trigger"))
            {
                // Embedded double quotes are doubled for identifier quoting, so a trigger named
                // a"b becomes "a""b".
                command.CommandText = "DROP TRIGGER \"" + dependency.Name.Replace("\"", "\"\"") + "\";";
                await command.ExecuteNonQueryAsync(token);
            }
            foreach (var dependency in dependencies.Where(item => item.Type == "view"))
            {
                command.CommandText = "DROP VIEW \"" + dependency.Name.Replace("\"", "\"\"") + "\";";
                await command.ExecuteNonQueryAsync(token);
            }
            // The script copies rows with SELECT *, which matches columns by position. The old
            // live_input must therefore have the same columns in the same order. Any row that
            // fails the new checks aborts the statement, and the transaction then rolls back.
            command.CommandText = SecureTransportCertificateAuthorityMigrationPredicate;
            await command.ExecuteNonQueryAsync(token);
            // Every collected definition is replayed in its sorted order against the renamed
            // live_input table.
            foreach (var dependency in dependencies)
            {
                command.CommandText = dependency.Sql;
                await command.ExecuteNonQueryAsync(token);
            }
            command.CommandText = "PRAGMA foreign_key_check;";
            await using (var reader = await command.ExecuteReaderAsync(token))
                if (await reader.ReadAsync(token)) throw new InvalidOperationException("Certificate trust migration would break stored references.");
            // The version is set inside the same transaction, so a failure after this point leaves
            // the stored version unchanged.
            command.CommandText = "PRAGMA user_version=35;";
            await command.ExecuteNonQueryAsync(token);
            command.CommandText = "INSERT INTO schema_migration(version,name,applied_at_utc) VALUES(35,'secure_transport_certificate_authorities',$now);";
            // The timestamp is bound as a parameter rather than spliced into the SQL text.
            command.Parameters.AddWithValue("$now", FormatInstant(DateTimeOffset.UtcNow));
            await command.ExecuteNonQueryAsync(token);
            await transaction.CommitAsync(token);
        }
        finally
        {
            // This runs after both a commit and a failure, so the connection never goes back to
            // its caller with enforcement left off.
            try
            {
                await using var command = connection.CreateCommand();
                command.CommandText = "PRAGMA foreign_keys=ON;";
                // CancellationToken.None lets enforcement be restored even when the caller's token
                // has already been cancelled.
                await command.ExecuteNonQueryAsync(CancellationToken.None);
                // If enforcement is not confirmed on, the catch clears the pool. This keeps
                // connections whose foreign-key state is uncertain from being reused. The
                // exception is then rethrown.
                if (await ExecuteScalarIntAsync(connection, "PRAGMA foreign_keys;", CancellationToken.None) != 1) throw new InvalidOperationException("Foreign-key enforcement could not be restored.");
            }
            catch { SqliteConnection.ClearPool(connection); throw; }
        }
    }

    /// <summary>
    /// Holds the asset and revision ids of a media commit, the previous revision id, and flags
    /// showing whether the asset and the revision are new.
    /// </summary>
    private sealed record MediaCommitIdentity(string AssetId, string RevisionId, string PreviousRevisionId, bool IsNewAsset, bool IsNewRevision);
    /// <summary>Reader-owned snapshot of the durable playout database health.</summary>
    public sealed record PlayoutDatabaseHealth(
        string Path,
        long SizeBytes,
        long WalSizeBytes,
        int SchemaVersion,
        int SupportedSchemaVersion,
        string Integrity,
        string? Error);
}
