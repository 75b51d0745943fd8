// Stand-in for the Sentry.Serilog package (not served by the registry here): the WriteTo.Sentry
// extension that HostLogging calls.
using Serilog;
using Serilog.Configuration;

namespace Sentry.Serilog;

public static class SentrySinkExtensions
{
    /// <summary>Adds the Sentry sink, configured by <paramref name="configure"/>.</summary>
    public static LoggerConfiguration Sentry(this LoggerSinkConfiguration sinkConfiguration, Action<SentrySerilogOptions> configure)
    {
        var options = new SentrySerilogOptions();
        configure(options);
        return sinkConfiguration.Sink(new SentrySink(options));
    }
}
