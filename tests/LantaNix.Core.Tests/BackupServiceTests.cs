/*
 * Covers BackupService snapshots and how the configuration store uses them. The first test sets up
 * a module whose extraConfig points at a logo and a .pem file, plus an .ffc file and an old
 * snapshot folder. It then backs up and checks the snapshot contents and that old snapshots are
 * removed. After changing the live files, it restores and checks them. The second test shows a
 * fresh store getting its modules back from a snapshot after config.json loses them.
 */
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Configuration;
using LantaNix.Core.Services;

namespace LantaNix.Core.Tests;

public class BackupServiceTests
{
    [Fact]
    public async Task A_snapshot_holds_the_configuration_rotates_old_ones_and_restores()
    {
        using var dir = new TempDir();
        var store = new JsonConfigurationStore(dir.Path);
        var logo = dir.File("logo.png");
        File.WriteAllBytes(logo, [1, 2, 3]);
        File.WriteAllText(dir.File("secret.pem"), "key");
        store.SaveModules([new ModuleSnapshot
        {
            Id = "m1",
            ModuleConfig = System.Text.Json.JsonSerializer.SerializeToElement(
                new { extraConfig = new { overlay = logo, key = dir.File("secret.pem") } }),
        }]);
        File.WriteAllText(dir.File("m1.ffc"), "-i input");
        // The folder follows the backup_<date>_<time>_<guid> name pattern with an old date, and
        // the test expects PerformBackupAsync to delete it.
        var expired = Path.Combine(dir.Path, "backups", "backup_2020-01-01_00-00-00-000_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(expired);
        using var logger = new LoggerService(new EventBus(), dir.File("logs"));
        var backups = new BackupService(dir.Path, store, logger, new WebhookService(store));

        await backups.PerformBackupAsync();

        Assert.False(Directory.Exists(expired));
        // A single entry means the old folder is gone and exactly one new snapshot exists.
        var snapshot = Assert.Single(backups.ListBackups());
        Assert.True(File.Exists(Path.Combine(snapshot.Path, "config.json")));
        Assert.True(File.Exists(Path.Combine(snapshot.Path, "m1.ffc")));
        // The overlay file is copied into modules/<id> under its own file name with its bytes
        // intact.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(snapshot.Path, "modules", "m1", "logo.png")));
        // The .pem file referenced under "key" is not copied into the snapshot.
        Assert.False(File.Exists(Path.Combine(snapshot.Path, "modules", "m1", "secret.pem")));

        // The live modules and .ffc are changed first, so the asserts after the restore can only
        // pass if the snapshot was written back.
        store.SaveModules([]);
        File.WriteAllText(dir.File("m1.ffc"), "changed");
        // A name that climbs out of the backups folder is refused with false.
        Assert.False(await backups.RestoreBackupAsync("../" + snapshot.Name));
        Assert.True(await backups.RestoreBackupAsync(snapshot.Name));
        Assert.Equal("-i input", File.ReadAllText(dir.File("m1.ffc")));
        // The config.json in place before the restore is kept beside it as config.json.prerestore.
        Assert.True(File.Exists(dir.File("config.json.prerestore")));
        // A new store reads from disk, so the module comes from the restored file and not from a
        // cache.
        Assert.Equal("m1", Assert.Single(new JsonConfigurationStore(dir.Path).LoadModules()).Id);
    }

    [Fact]
    public async Task The_store_recovers_lost_modules_from_the_backup_service_snapshots()
    {
        using var dir = new TempDir();
        var store = new JsonConfigurationStore(dir.Path);
        store.SaveModules([new ModuleSnapshot { Id = "kept" }]);
        using var logger = new LoggerService(new EventBus(), dir.File("logs"));
        await new BackupService(dir.Path, store, logger, new WebhookService(store)).PerformBackupAsync();

        // Overwrites config.json with an empty module list, leaving the snapshot taken just before
        // as the only copy of "kept".
        File.WriteAllText(dir.File("config.json"), """{"settings":{},"modules":[]}""");

        Assert.Equal("kept", Assert.Single(new JsonConfigurationStore(dir.Path).LoadModules()).Id);
    }
}
