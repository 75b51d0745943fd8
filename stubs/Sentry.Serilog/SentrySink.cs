// Stand-in for the Sentry.Serilog package (not served by the registry here): a Serilog sink that
// hands log events to SentrySdk as events or breadcrumbs.
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog;

internal sealed class SentrySink : ILogEventSink, IDisposable
{
    private readonly SentrySerilogOptions _options;
    private readonly IDisposable? _sdk;

    public SentrySink(SentrySerilogOptions options)
    {
        _options = options;
        if (options.InitializeSdk) _sdk = SentrySdk.Init(options);
    }

    public void Emit(LogEvent logEvent)
    {
        var message = logEvent.RenderMessage();
        if (logEvent.Level >= _options.MinimumEventLevel)
        {
            var sentryEvent = new SentryEvent(logEvent.Exception)
            {
                Message = new SentryMessage { Formatted = message, Message = logEvent.MessageTemplate.Text },
                Level = ToSentryLevel(logEvent.Level),
            };
            foreach (var property in logEvent.Properties)
                sentryEvent.SetExtra(property.Key, Plain(property.Value));
            SentrySdk.CaptureEvent(sentryEvent);
        }
        else if (logEvent.Level >= _options.MinimumBreadcrumbLevel)
        {
            // Only entries below the event level become breadcrumbs here, while Sentry.Serilog
            // also adds a breadcrumb for each captured event.
            SentrySdk.AddBreadcrumb(message, level: ToBreadcrumbLevel(logEvent.Level));
        }
    }

    public void Dispose() => _sdk?.Dispose();

    private static object? Plain(LogEventPropertyValue value)
        => value is ScalarValue scalar ? scalar.Value : value.ToString();

    private static SentryLevel ToSentryLevel(LogEventLevel level) => level switch
    {
        LogEventLevel.Fatal => SentryLevel.Fatal,
        LogEventLevel.Error => SentryLevel.Error,
        LogEventLevel.Warning => SentryLevel.Warning,
        LogEventLevel.Information => SentryLevel.Info,
        _ => SentryLevel.Debug,
    };

    private static BreadcrumbLevel ToBreadcrumbLevel(LogEventLevel level) => level switch
    {
        LogEventLevel.Fatal => BreadcrumbLevel.Fatal,
        LogEventLevel.Error => BreadcrumbLevel.Error,
        LogEventLevel.Warning => BreadcrumbLevel.Warning,
        LogEventLevel.Information => BreadcrumbLevel.Info,
        _ => BreadcrumbLevel.Debug,
    };
}
