/*
 * Tests JsonConfigurationStore against config.json on disk. Saves keep unknown keys and a
 * separately saved licence. A broken file is set aside as .corrupt and recovered from .tmp before
 * .bak. An empty module list is refilled from the newest readable backup snapshot without touching
 * the current settings. The last two tests turn to ConfigMigrator: a v2 db.json becomes a config
 * the store can read, and an unreadable one is left in place.
 */
using System.Text.Json;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Configuration;

namespace LantaNix.Core.Tests;

public class ConfigurationTests
{
    [Fact]
    public void Saves_round_trip_and_keep_the_license_and_other_keys_on_disk()
    {
        using var dir = new TempDir();
        // Seeds a top-level key and a settings key the store has no properties for, which the raw
        // JSON check at the end expects to survive every save.
        File.WriteAllText(dir.File("config.json"), """{"custom":{"keep":1},"settings":{"serverName":"old","futureKey":"x"}}""");
        var store = new JsonConfigurationStore(dir.Path);

        // The settings are loaded before SaveLicense and saved afterwards. The asserts show that
        // saving this stale copy does not roll back the activated licence.
        var stale = store.LoadSettings();
        store.SaveLicense(new LicenseSettings { ActivationCode = "CODE", IsActivated = true });
        stale.ServerName = "edge-1";
        store.SaveSettings(stale);
        store.SaveModules([new ModuleSnapshot { Id = "m1", Name = "Cam", Type = "transcoder" }]);

        var reread = new JsonConfigurationStore(dir.Path);
        var settings = reread.LoadSettings();
        Assert.Equal("edge-1", settings.ServerName);
        Assert.True(settings.License.IsActivated);
        Assert.Equal("CODE", settings.License.ActivationCode);
        Assert.Equal("m1", Assert.Single(reread.LoadModules()).Id);
        // Reads the raw file, because the unknown keys are not reachable through AppSettings.
        using var root = JsonDocument.Parse(File.ReadAllText(dir.File("config.json")));
        Assert.Equal(1, root.RootElement.GetProperty("custom").GetProperty("keep").GetInt32());
        Assert.Equal("x", root.RootElement.GetProperty("settings").GetProperty("futureKey").GetString());
    }

    [Fact]
    public void A_corrupt_config_is_kept_aside_and_recovered_from_tmp_before_bak()
    {
        using var dir = new TempDir();
        var first = new JsonConfigurationStore(dir.Path);
        first.SaveSettings(new AppSettings { ServerName = "generation-1" });
        // A new store takes its one session .bak of the current file before writing.
        new JsonConfigurationStore(dir.Path).SaveSettings(new AppSettings { ServerName = "generation-2" });
        Assert.Contains("generation-1", File.ReadAllText(dir.File("config.json.bak")));

        // At this point config.json holds generation-2 and .bak holds generation-1. Breaking the
        // main file makes the load fall back to .bak, which is why generation-1 is expected.
        File.WriteAllText(dir.File("config.json"), "{ broken");
        var reports = new List<string>();
        // ErrorReporter collects the messages, and the test checks that one of them names the .bak
        // file it fell back to.
        var store = new JsonConfigurationStore(dir.Path) { ErrorReporter = (message, _) => reports.Add(message) };
        Assert.Equal("generation-1", store.LoadSettings().ServerName);
        // The unparseable content is kept word for word as config.json.corrupt.
        Assert.Equal("{ broken", File.ReadAllText(dir.File("config.json.corrupt")));
        Assert.Contains(reports, r => r.Contains("config.json.bak"));

        // "[]" is valid JSON but not an object, and it is still treated as corrupt. A .tmp file is
        // present and .bak still holds generation-1, so the result "interrupted-write" shows that
        // .tmp is tried first. It also shows the same store reading the disk again on each load.
        File.WriteAllText(dir.File("config.json"), "[]");
        File.WriteAllText(dir.File("config.json.tmp"), """{"settings":{"serverName":"interrupted-write"}}""");
        Assert.Equal("interrupted-write", store.LoadSettings().ServerName);
    }

    [Fact]
    public void Modules_fall_back_to_the_newest_readable_backup_snapshot()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("config.json"), """{"settings":{},"modules":[]}""");
        void Snapshot(string folder, string content)
        {
            var path = Path.Combine(dir.Path, "backups", folder);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "config.json"), content);
        }
        // These three folders use two name forms. The latest-named one is not JSON, so the next
        // one down, which uses the compact name form, wins over the oldest.
        Snapshot("backup_2026-01-01_10-00-00", """{"modules":[{"id":"oldest"}]}""");
        Snapshot("backup_20260102_100000", """{"modules":[{"id":"newest-readable"}]}""");
        Snapshot("backup_2026-01-03_10-00-00", "not json");

        var modules = new JsonConfigurationStore(dir.Path).LoadModules();

        Assert.Equal("newest-readable", Assert.Single(modules).Id);
        // The recovered modules are also written back into config.json.
        Assert.Contains("newest-readable", File.ReadAllText(dir.File("config.json")));
    }

    [Fact]
    public void Modules_restored_from_a_backup_snapshot_keep_the_current_settings_and_license()
    {
        using var dir = new TempDir();
        var store = new JsonConfigurationStore(dir.Path);
        store.SaveSettings(new AppSettings { ServerName = "current" });
        store.SaveLicense(new LicenseSettings { ActivationCode = "CODE", IsActivated = true });
        var snapshot = Path.Combine(dir.Path, "backups", "backup_2026-01-01_10-00-00");
        Directory.CreateDirectory(snapshot);
        // The snapshot also carries an old server name, which must not replace the current one.
        File.WriteAllText(Path.Combine(snapshot, "config.json"), """{"settings":{"serverName":"old"},"modules":[{"id":"m1"}]}""");

        var reread = new JsonConfigurationStore(dir.Path);

        Assert.Equal("m1", Assert.Single(reread.LoadModules()).Id);
        var settings = reread.LoadSettings();
        Assert.Equal("current", settings.ServerName);
        Assert.Equal("CODE", settings.License.ActivationCode);
    }

    [Fact]
    public void A_v2_database_migrates_into_a_config_the_store_reads()
    {
        using var dir = new TempDir();
        // The v2 data includes several odd cases: null and empty error patterns, a padded
        // mixed-case type, and a top-level path that disagrees with data.app. data.recordFolder is
        // empty, and the second item has text for minFPS.
        File.WriteAllText(dir.File("db.json"), """
            {
              "serverName": "legacy-box",
              "hub": { "enabled": true, "url": "http://127.0.0.1:9000" },
              "errorPatterns": ["Broken pipe", null, ""],
              "items": [
                { "id": "rec1", "name": "Recorder", "type": " Stream Recorder ", "minFPS": 20,
                  "processingAppPath": "top-level.exe", "recordFolder": "D:/top",
                  "data": { "app": "ffmpeg.exe", "segmentTime": 600, "archiveDeepDays": 1.5, "recordFolder": "" },
                  "localErrorPatterns": ["x", null] },
                { "id": "bad", "name": "Bad", "type": "custom process", "minFPS": "abc" }
              ]
            }
            """);
        Assert.True(ConfigMigrator.NeedsMigration(dir.Path));

        ConfigMigrator.Migrate(dir.Path);

        Assert.False(ConfigMigrator.NeedsMigration(dir.Path));
        Assert.True(File.Exists(dir.File("db.json.v2.bak")));
        var store = new JsonConfigurationStore(dir.Path);
        var settings = store.LoadSettings();
        Assert.Equal("legacy-box", settings.ServerName);
        Assert.True(settings.Hub.Enabled);
        // The null and empty patterns are dropped.
        Assert.Equal(["Broken pipe"], settings.ErrorPatterns);
        // The item with a text minFPS does not survive, while a custom-process item alone does
        // migrate in the AppService test.
        var module = Assert.Single(store.LoadModules());
        Assert.Equal("rec1", module.Id);
        var config = module.ModuleConfig!.Value;
        Assert.Equal(20, config.GetProperty("minFPS").GetInt32());
        var extra = config.GetProperty("extraConfig");
        // data.app wins over the top-level processingAppPath.
        Assert.Equal("ffmpeg.exe", extra.GetProperty("processingAppPath").GetString());
        // The numbers come out as strings: 600 becomes "600" and 1.5 becomes "1.5".
        Assert.Equal("600", extra.GetProperty("segmentTime").GetString());
        Assert.Equal("1.5", extra.GetProperty("archiveDeepDays").GetString());
        // The empty data.recordFolder falls back to the top-level value.
        Assert.Equal("D:/top", extra.GetProperty("recordFolder").GetString());
    }

    [Fact]
    public void An_unreadable_v2_database_is_left_for_a_later_try()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("db.json"), "{ not json");

        ConfigMigrator.Migrate(dir.Path);

        Assert.False(File.Exists(dir.File("config.json")));
        // No config.json is written, and db.json still counts as needing migration.
        Assert.True(ConfigMigrator.NeedsMigration(dir.Path));
    }
}
