/*
 * Drives AppService startup against a temporary folder that holds a v2 db.json and empty ffmpeg
 * and nginx placeholder files. The services are built by hand, each one after those its
 * constructor takes. The test awaits initialisation and the statistics load, then checks four
 * things: the located ffmpeg path, that the legacy server name and the single module reached the
 * new store, and that the logs folder exists.
 */
using LantaNix.Core.Configuration;
using LantaNix.Core.Services;
using LantaNix.Platform.Windows;

namespace LantaNix.Core.Tests;

public class AppServiceTests
{
    [Fact]
    public async Task Startup_migrates_a_v2_installation_finds_ffmpeg_and_loads_statistics()
    {
        using var dir = new TempDir();
        // Startup ends every process running the located ffmpeg or nginx, so the test gives it
        // copies of its own that nothing runs.
        foreach (var tool in new[] { "ffmpeg", "nginx" })
        {
            Directory.CreateDirectory(dir.File(tool));
            // Each placeholder is an empty file with no extension at dir/tool/tool, and the
            // assertion below expects that exact path to be reported as FfmpegPath.
            File.WriteAllText(Path.Combine(dir.Path, tool, tool), "");
        }
        // A v2 database with one custom-process item, which the asserts expect to arrive in the
        // store as server name "legacy" and a single module with id "a".
        File.WriteAllText(dir.File("db.json"), """{"serverName":"legacy","items":[{"id":"a","name":"A","type":"custom process"}]}""");
        var bus = new EventBus();
        var store = new JsonConfigurationStore(dir.Path);
        using var logger = new LoggerService(bus, dir.File("logs"), store);
        var webhooks = new WebhookService(store);
        var backups = new BackupService(dir.Path, store, logger, webhooks);
        using var statistics = new StatisticsService(dir.Path, new WindowsSystemMonitor(), bus, logger);
        using var app = new AppService(dir.Path, store, backups, logger, new WindowsAutostart(),
            new WindowsProcessManager(dir.Path), bus, statistics);

        await app.InitializeAsync();
        // The checks run only after both tasks finish, so statistics loading is complete before
        // shutdown starts.
        await app.StatisticsLoadTask;

        Assert.Equal(Path.Combine(dir.Path, "ffmpeg", "ffmpeg"), app.FfmpegPath);
        Assert.Equal("legacy", store.LoadSettings().ServerName);
        Assert.Equal("a", Assert.Single(store.LoadModules()).Id);
        Assert.True(Directory.Exists(app.LogsDirectory));
        // Shutdown is awaited explicitly, before the using declarations dispose app, statistics,
        // logger and the folder, in that reverse order.
        await app.ShutdownAsync();
    }
}
