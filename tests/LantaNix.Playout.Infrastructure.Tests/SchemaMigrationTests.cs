/*
 * Tests the SQLite schema migrations of SqlitePlayoutDatabase on a file in a temporary folder. A
 * fresh database must reach schema version 39 with a recorded row for every step, WAL journaling
 * and no foreign-key violations. A database built only to step 3 and holding a channel row must
 * upgrade in place and keep that channel. A database stamped with user_version 40 must be refused,
 * with its version left unchanged. OpenAsync gives an unpooled connection with foreign keys
 * enforced, used for direct inspection.
 */
using LantaNix.Playout.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Tests;

public sealed class SchemaMigrationTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("playout-db-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    private string DatabasePath => Path.Combine(_folder, "playout.db");

    private async Task<SqliteConnection> OpenAsync()
    {
        // Pooling=False releases the file when the connection is disposed, and foreign_keys is a
        // per-connection setting in SQLite, so it is set on every open.
        var connection = new SqliteConnection($"Data Source={DatabasePath};Pooling=False");
        await connection.OpenAsync();
        await using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys=ON;";
        await pragma.ExecuteNonQueryAsync();
        return connection;
    }

    private static async Task<object?> ScalarAsync(SqliteConnection connection, string sql)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return await command.ExecuteScalarAsync();
    }

    [Fact]
    public async Task A_new_database_runs_all_39_steps_and_passes_its_own_integrity_check()
    {
        var database = new SqlitePlayoutDatabase(DatabasePath);
        await database.InitializeAsync();

        var health = await database.CheckIntegrityAsync();
        // Both the stored and the supported schema version must be 39, so the build knows no step
        // beyond those it ran.
        Assert.Equal(("ok", 39, 39), (health.Integrity, health.SchemaVersion, health.SupportedSchemaVersion));
        await using var connection = await OpenAsync();
        Assert.Equal("wal", await ScalarAsync(connection, "PRAGMA journal_mode;"));
        // COUNT(DISTINCT version) over 1 to 39 equals 39 only if every step from 1 to 39 left a
        // row in schema_migration.
        Assert.Equal(39L, await ScalarAsync(connection, "SELECT COUNT(DISTINCT version) FROM schema_migration WHERE version BETWEEN 1 AND 39;"));
        Assert.Equal(0L, await ScalarAsync(connection, "SELECT COUNT(*) FROM pragma_foreign_key_check;"));

        // The steps' tables are usable through the store: presets (step 27) and retention (step 25).
        await database.SaveGraphicsPresetAsync("Lower third", "[]");
        // A name that differs only in letter case replaces the first preset, so a single preset
        // remains and it holds the second layers JSON.
        await database.SaveGraphicsPresetAsync("LOWER THIRD", "[{}]");
        var preset = Assert.Single(await database.ListGraphicsPresetsAsync());
        Assert.Equal("[{}]", preset.LayersJson);
        // A fresh database is expected to report 400 as-run retention days.
        Assert.Equal(400, (await database.GetJournalRetentionAsync()).AsRunDays);
    }

    [Fact]
    public async Task An_older_database_upgrades_in_place_and_keeps_its_channels()
    {
        await using (var connection = await OpenAsync())
        {
            // Runs only steps 1 to 3 on the raw connection, which leaves user_version at 3, and
            // then inserts a channel using that schema's column set.
            await SqlitePlayoutDatabase.ApplyMigrationsAsync(connection, 0, 3, CancellationToken.None);
            await using var insert = connection.CreateCommand();
            insert.CommandText = """
                INSERT INTO playout_channel(id,installation_id,group_id,sort_order,name,time_zone_id,broadcast_day_start,
                    width,height,frame_rate_num,frame_rate_den,scan_mode,pixel_format,color_primaries,color_transfer,
                    color_matrix,color_range,hdr_mode,audio_sample_rate,audio_layout,slate_revision_id,fallback_revision_id,
                    filler_policy_id,preparation_window_ms,recovery_policy,auto_start_policy,state,failure_code,revision,
                    created_at_utc,updated_at_utc)
                VALUES('ch-1','default',NULL,0,'News','UTC','06:00:00.0000000',1920,1080,25,1,'Progressive','yuv420p','bt709',
                    'bt709','bt709','tv','Sdr',48000,'stereo','slate','fallback','filler',5000,'JoinSchedule','Never',
                    'Idle',NULL,0,'2026-01-01T00:00:00.0000000+00:00','2026-01-01T00:00:00.0000000+00:00');
                """;
            await insert.ExecuteNonQueryAsync();
            Assert.Equal(3L, await ScalarAsync(connection, "PRAGMA user_version;"));
        }

        var database = new SqlitePlayoutDatabase(DatabasePath);
        await database.InitializeAsync();

        Assert.Equal(39, (await database.CheckIntegrityAsync()).SchemaVersion);
        var channel = Assert.Single(await database.ListAsync());
        Assert.Equal(("ch-1", "News"), (channel.Id, channel.Configuration.Name));
        await using var check = await OpenAsync();
        // audio_normalisation is not among the inserted columns, so it was added by a later step,
        // and the existing row is expected to carry "Off".
        Assert.Equal("Off", await ScalarAsync(check, "SELECT audio_normalisation FROM playout_channel WHERE id='ch-1';"));
    }

    [Fact]
    public async Task A_database_from_a_newer_build_is_refused_untouched()
    {
        await using (var connection = await OpenAsync())
        {
            await using var command = connection.CreateCommand();
            // 40 is one past the 39 steps this build supports.
            command.CommandText = "PRAGMA user_version=40;";
            await command.ExecuteNonQueryAsync();
        }

        var database = new SqlitePlayoutDatabase(DatabasePath);
        await Assert.ThrowsAsync<InvalidOperationException>(() => database.InitializeAsync());
        await using var check = await OpenAsync();
        // user_version still at 40 shows that the refused initialisation did not run migrations or
        // rewrite the version.
        Assert.Equal(40L, await ScalarAsync(check, "PRAGMA user_version;"));
    }
}
