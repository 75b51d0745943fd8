/*
 * Checks that process output lines published on the event bus are written to disk and can be read
 * back by a second ProcessOutputLogger over the same folder. The first logger is disposed before
 * the second is created, so the queries see only what was stored, not what was held in memory. The
 * queries cover a module filter, a text search, a line limit and the list of known modules.
 */
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Services;

namespace LantaNix.Core.Tests;

public class ProcessOutputLoggerTests
{
    [Fact]
    public async Task Output_lines_are_stored_per_module_and_found_again_after_a_restart()
    {
        using var dir = new TempDir();
        var bus = new EventBus();
        using var logger = new LoggerService(bus, dir.File("logs"));
        var now = DateTime.UtcNow.AddSeconds(-2);
        // A whole-second time plus 250 ms, so reading back an equal stamp shows that storage keeps
        // the milliseconds.
        var stamp = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, 250, DateTimeKind.Utc);
        using (var output = new ProcessOutputLogger(dir.File("process-logs"), bus, logger))
        {
            output.Initialize();
            bus.Publish(new ProcessOutputLineEvent("cam_1", "Camera", "frame=  10 fps=25", stamp));
            bus.Publish(new ProcessOutputLineEvent("cam_1", "Camera", "Connection refused", stamp));
            bus.Publish(new ProcessOutputLineEvent("radio", "Radio", "size=1kB", stamp));
            // Gives the logger time to handle the three events before the block disposes it.
            await Task.Delay(300);
        }

        using var reopened = new ProcessOutputLogger(dir.File("process-logs"), bus, logger);
        reopened.Initialize();
        var all = await reopened.QueryAsync(new ProcessOutputQuery());
        // The search text is upper case and the stored line is not, so a single match shows that
        // the search ignores case.
        var refused = await reopened.QueryAsync(new ProcessOutputQuery { ModuleId = "cam_1", SearchText = "REFUSED" });

        Assert.Equal(3, all.Count);
        var entry = Assert.Single(refused);
        Assert.Equal(("Camera", "Connection refused", stamp), (entry.ModuleName, entry.Line, entry.TimestampUtc));
        Assert.Contains(("radio", "Radio"), reopened.GetKnownModules());
        Assert.Single(await reopened.QueryAsync(new ProcessOutputQuery { MaxLines = 1 }));
    }
}
