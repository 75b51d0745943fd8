using Sentry.Serilog;
using Serilog;
using Serilog.Events;

namespace LantaNix.Playout.Host;

/// <summary>The single logging policy of the playout host. A Sentry event carries
/// <see cref="ChannelProperty"/> as a tag when the event belongs to one channel.</summary>
internal static class HostLogging
{
    /// <summary>The structured property a channel-scoped log line carries; the Sentry sink turns a
    /// non-empty value into the <c>channel.id</c> tag an operator searches by.</summary>
    public const string ChannelProperty = "channel.id";

    /// <summary>Days of rolled files to keep.</summary>
    public const int RetainedDays = 7;

    /// <summary>How customer sites switch the production Sentry sink off at install time:
    /// <c>0</c> off, <c>1</c> on, unset follows the build.</summary>
    public const string SentrySwitchVariable = "LANTANIX_SENTRY";

#if DEBUG
    private const bool IsDebugBuild = true;
#else
    private const bool IsDebugBuild = false;
#endif

    /// <summary>The pure form of the switch reading.</summary>
    internal static bool ReportsToSentry(bool debugBuild, string? setting) => setting?.Trim() switch
    {
        "0" => false,
        "1" => true,
        _ => !debugBuild
    };

    /// <summary>Creates only the console sink.</summary>
    public static ILogger CreateBootstrap() => new LoggerConfiguration()
        .MinimumLevel.Information()
        .WriteTo.Console()
        .CreateLogger();

    public static string LogDirectory(string dataDirectory) => Path.Combine(dataDirectory, "logs");

    /// <summary>Opens the console sink, the daily rolled file and, when switched on, the Sentry sink.</summary>
    public static (ILogger Logger, IDisposable Sinks) Create(string dataDirectory, string hostInstanceId)
    {
        var directory = LogDirectory(dataDirectory);
        Directory.CreateDirectory(directory);
        var configuration = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.WithProperty("host.instance", hostInstanceId)
            .WriteTo.Console()
            .WriteTo.File(
                Path.Combine(directory, "host-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                shared: true,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: RetainedDays);
        if (!ReportsToSentry(IsDebugBuild, Environment.GetEnvironmentVariable(SentrySwitchVariable)))
        {
            var plainLogger = configuration.CreateLogger();
            return (plainLogger, plainLogger);
        }

        var logger = configuration
            .WriteTo.Sentry(options =>
                {
                    options.InitializeSdk = true;
                    // The playout host is a production process and reports here.
                    options.Dsn = "https://SENTRY_DSN_KEY@o0.ingest.de.sentry.io/0";
                    options.Release = "lantanix-transcoder@" + LantaNix.Core.Abstractions.Constants.AppVersion;
                    options.Environment = "production";
                    options.SendDefaultPii = false;
                    options.AutoSessionTracking = false;
                    options.TracesSampleRate = 0;
                    options.MaxBreadcrumbs = 50;
                    options.CacheDirectoryPath = Path.Combine(dataDirectory, "sentry-cache");
                    options.MinimumEventLevel = LogEventLevel.Error;
                    options.MinimumBreadcrumbLevel = LogEventLevel.Warning;
                    options.SetBeforeSend(sentryEvent =>
                    {
                        // Cancellation at broadcast shutdown is expected control flow, not a fault.
                        if (sentryEvent.Exception is OperationCanceledException) return null;
                        sentryEvent.SetTag("playout.host", "true");
                        sentryEvent.SetTag("protocol", "49");
                        sentryEvent.SetTag("schema", "39");
                        sentryEvent.SetTag("host.instance", hostInstanceId);
                        if (sentryEvent.Extra.TryGetValue(ChannelProperty, out var channel)
                            && channel?.ToString() is { Length: > 0 } channelText)
                        {
                            sentryEvent.SetTag(ChannelProperty, channelText);
                        }
                        return sentryEvent;
                    });
                }).CreateLogger();
        return (logger, logger);
    }
    /// <summary>Scopes every line written through the returned logger to one channel.</summary>
    public static ILogger ForChannel(this ILogger logger, string channelId)
        => logger.ForContext(ChannelProperty, channelId);
}
