/*
 * Keeps the application log, sending each entry to a Serilog rolling file and to the event bus.
 * Reconfigure builds the file logger from the current settings, and the constructor runs it once,
 * so a logger (or null, if creation failed) is in place before the first write. Write filters by
 * the minimum level, writes to the file under the shared lock, then publishes the event.
 * Reconfigure and Dispose swap or release the same logger field under that lock, so a write never
 * uses a logger while it is being disposed.
 */
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Services;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace LantaNix.Core.Services;

/// <summary>
/// The application log: each entry at or above the configured minimum level goes to a daily
/// file (lantanix-yyyyMMdd.log) in the logs folder and is published as a
/// <see cref="LogMessageEvent"/> for the UI console. Levels are 0 Trace to 5 Fatal.
/// </summary>
public sealed class LoggerService : ILoggerService, IDisposable
{
    private readonly IEventBus _eventBus;
    private readonly string _defaultLogsDirectory;
    private readonly IConfigurationStore? _configurationStore;
    private readonly object _sync = new();
    private Logger? _logger;
    /// <summary>
    /// Information until Reconfigure applies the configured level.
    /// </summary>
    private int _minLevel = 2;

    public LoggerService(IEventBus eventBus, string logsDirectory, IConfigurationStore? configurationStore = null)
    {
        _eventBus = eventBus;
        _defaultLogsDirectory = logsDirectory;
        _configurationStore = configurationStore;
        Reconfigure();
    }

    /// <summary>Folder the files are written to: the configured path, else the default.</summary>
    public string LogsDirectory { get; private set; } = "";

    public void Log(string source, int logLevel, string message, Exception? exception = null) =>
        Write(source, logLevel, message, exception, null);

    public void Trace(string source, string message) => Log(source, 0, message);
    public void Debug(string source, string message) => Log(source, 1, message);
    public void Info(string source, string message) => Log(source, 2, message);
    public void Warning(string source, string message) => Log(source, 3, message);
    public void Error(string source, string message, Exception? exception = null) => Log(source, 4, message, exception);
    public void Fatal(string source, string message, Exception? exception = null) => Log(source, 5, message, exception);
    /// <summary>
    /// The context object is destructured into the Context property that the output template prints
    /// after the message.
    /// </summary>
    public void Error(string source, string message, Exception exception, object context) =>
        Write(source, 4, message, exception, context);

    /// <summary>
    /// Reads Logs.Path, Logs.MinLevel and Logs.RetentionDays from the settings and replaces the
    /// file pipeline; settings that cannot be loaded leave the defaults (default folder,
    /// Information, 30 days).
    /// </summary>
    public void Reconfigure()
    {
        var path = _defaultLogsDirectory;
        // These defaults stand when there is no configuration store, no Logs section, or loading
        // throws.
        var minLevel = 2;
        var retentionDays = 30;
        try
        {
            var logs = _configurationStore?.LoadSettings().Logs;
            if (logs is not null)
            {
                if (!string.IsNullOrWhiteSpace(logs.Path)) path = logs.Path;
                // A missing or unknown name gives 2, so MinLevel always resets on reconfigure.
                minLevel = ParseLevel(logs.MinLevel);
                // Zero or a negative count keeps 30 files.
                if (logs.RetentionDays > 0) retentionDays = logs.RetentionDays;
            }
        }
        catch { }

        Logger? old;
        lock (_sync)
        {
            old = _logger;
            // Cleared first, so if creating the folder or the logger throws, entries skip the file
            // but are still published.
            _logger = null;
            try
            {
                Directory.CreateDirectory(path);
                // Serilog itself passes every level because filtering happens in Write; the date
                // is inserted into the file name, and with daily rolling the file count limit
                // equals the number of days kept.
                _logger = new LoggerConfiguration()
                    .MinimumLevel.Is(LogEventLevel.Verbose)
                    .WriteTo.File(
                        Path.Combine(path, "lantanix-.log"),
                        rollingInterval: RollingInterval.Day,
                        retainedFileCountLimit: retentionDays,
                        shared: true,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Source}: {Message:l} {Context}{NewLine}{Exception}")
                    .CreateLogger();
            }
            catch { }
            _minLevel = minLevel;
            LogsDirectory = path;
        }
        // The old logger is disposed outside the lock, so writes that are waiting on the lock are
        // not held up while it finishes.
        old?.Dispose();
    }

    /// <summary>Maps a MinLevel name (Trace, Debug, Information, Warning, Error, Fatal) to 0..5.</summary>
    internal static int ParseLevel(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "trace" or "verbose" => 0,
        "debug" => 1,
        "warning" => 3,
        "error" => 4,
        "fatal" => 5,
        _ => 2,
    };

    private void Write(string source, int level, string message, Exception? exception, object? context)
    {
        // Entries below the minimum are neither written to the file nor published.
        if (level < _minLevel) return;
        lock (_sync)
        {
            try
            {
                var logger = context is null ? _logger : _logger?.ForContext("Context", context, destructureObjects: true);
                logger?.ForContext("Source", source).Write(ToSerilog(level), exception, "{Message:l}", message);
            }
            catch { }
        }
        // Published outside the lock and even when the file write failed.
        _eventBus.Publish(new LogMessageEvent(source, level, message, exception));
    }

    /// <summary>
    /// Out-of-range levels are clamped: -1 becomes Verbose, 9 becomes Fatal.
    /// </summary>
    private static LogEventLevel ToSerilog(int level) => level switch
    {
        <= 0 => LogEventLevel.Verbose,
        1 => LogEventLevel.Debug,
        2 => LogEventLevel.Information,
        3 => LogEventLevel.Warning,
        4 => LogEventLevel.Error,
        _ => LogEventLevel.Fatal,
    };

    public void Dispose()
    {
        lock (_sync)
        {
            _logger?.Dispose();
            // Later writes still publish events, but nothing reaches a file until Reconfigure runs
            // again.
            _logger = null;
        }
    }
}
