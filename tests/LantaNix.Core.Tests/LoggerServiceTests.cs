/*
 * Sets the stored minimum level to Warning, logs at three levels, and checks both the published
 * LogMessageEvents and the text of the *.log files. It then moves the log path, lowers the level
 * and calls Reconfigure. ReadLogs opens each file with FileShare.ReadWrite, so reading works while
 * the live logger may still have it open for writing.
 */
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Configuration;
using LantaNix.Core.Services;

namespace LantaNix.Core.Tests;

public class LoggerServiceTests
{
    private static string ReadLogs(string folder) => string.Concat(
        Directory.GetFiles(folder, "*.log").Select(path =>
        {
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }));

    [Fact]
    public void Entries_below_the_configured_level_are_dropped_and_the_rest_are_written_and_published()
    {
        using var dir = new TempDir();
        var store = new JsonConfigurationStore(dir.Path);
        var settings = store.LoadSettings();
        settings.Logs.MinLevel = "Warning";
        store.SaveSettings(settings);
        var bus = new EventBus();
        var published = new List<LogMessageEvent>();
        bus.Subscribe<LogMessageEvent>(published.Add);
        using var logger = new LoggerService(bus, dir.File("logs"), store);

        logger.Info("Test", "quiet");
        logger.Warning("Test", "rate {0} low");
        logger.Error("Test", "boom", new InvalidOperationException("inner cause"), new { ModuleId = "m1" });

        // The Info entry is dropped, leaving the Warning and Error entries, which are published as
        // levels 3 and 4.
        Assert.Equal([3, 4], published.Select(e => e.Level));
        var text = ReadLogs(dir.File("logs"));
        Assert.DoesNotContain("quiet", text);
        // "{0}" appears literally, so the message is written without any argument formatting.
        Assert.Contains("[WRN] Test: rate {0} low", text);
        Assert.Contains("inner cause", text);
        // The exception message and the value from the anonymous context object both reach the
        // file.
        Assert.Contains("m1", text);

        settings.Logs.Path = dir.File("elsewhere");
        settings.Logs.MinLevel = "Debug";
        store.SaveSettings(settings);
        // Reconfigure takes the new path and level from the store, so the Debug entry lands in the
        // new folder, which LogsDirectory then reports.
        logger.Reconfigure();
        logger.Debug("Test", "after reconfigure");

        Assert.Contains("after reconfigure", ReadLogs(dir.File("elsewhere")));
        Assert.Equal(dir.File("elsewhere"), logger.LogsDirectory);
    }
}
