// Stand-in for the Sentry.Serilog package (not served by the registry here): the sink options that
// LantaNix.Playout.Host's HostLogging sets. The Sentry client itself is the real Sentry package.
using Serilog.Events;

namespace Sentry.Serilog;

/// <summary>Sentry client options plus the levels the Serilog sink hands on.</summary>
public sealed class SentrySerilogOptions : SentryOptions
{
    /// <summary>When true the sink initialises SentrySdk with these options and closes it when disposed.</summary>
    public bool InitializeSdk { get; set; } = true;

    /// <summary>Log events at or above this level become Sentry events.</summary>
    public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;

    /// <summary>Log events at or above this level (and below the event level) become breadcrumbs.</summary>
    public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;
}
