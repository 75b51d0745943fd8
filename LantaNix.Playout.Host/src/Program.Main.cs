/*
 * Starts the playout host. It parses the options first, and on Windows it holds an installation
 * update barrier for as long as the host runs. It then runs the coordinator until SIGINT, SIGTERM,
 * the optional RunFor period or the coordinator's own request cancels the linked token. The exit
 * code is 2 for bad configuration and 24 when the barrier cannot be acquired.
 */
using System.Runtime.InteropServices;
using LantaNix.Core.Abstractions.Platform;
using Serilog;

namespace LantaNix.Playout.Host;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        HostOptions options;
        try { options = HostOptions.Parse(args); }
        catch (Exception ex)
        {
            // The file logger needs DataDirectory from the parsed options, so a parse failure can
            // only be reported through the bootstrap logger.
            HostLogging.CreateBootstrap().Error(ex, "Invalid Playout host configuration");
            return 2;
        }
        IDisposable? runtimeBarrier = null;
        try
        {
            if (OperatingSystem.IsWindows())
                runtimeBarrier = InstallationUpdateBarrier.ForExecutableDirectory(AppContext.BaseDirectory).AcquireRuntime();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            HostLogging.CreateBootstrap().Error(ex, "host.installation.unavailable: update in progress or installation guard unavailable");
            return 24;
        }
        // A null barrier is allowed here. When one exists, it is released only after RunHostAsync
        // completes.
        using (runtimeBarrier)
            return await RunHostAsync(options);
    }

    private static async Task<int> RunHostAsync(HostOptions options)
    {
        Directory.CreateDirectory(options.DataDirectory);
        // The same id tags the log files and the snapshot store.
        var hostInstanceId = Guid.NewGuid().ToString("N");
        var (logger, loggerLifetime) = HostLogging.Create(options.DataDirectory, hostInstanceId);
        using var shutdown = new CancellationTokenSource();
        // Setting Cancel suppresses the default process termination, so the signal becomes an
        // orderly cancellation.
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; shutdown.Cancel(); });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; shutdown.Cancel(); });
        using var runFor = options.RunFor is null ? null : new CancellationTokenSource(options.RunFor.Value);
        using var linked = runFor is null
            ? CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token)
            : CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token, runFor.Token);
        try
        {
            var snapshots = new HostSnapshotStore(hostInstanceId, HostLogging.LogDirectory(options.DataDirectory));
            var marker = new DiagnosticMarkerWriter(options.DiagnosticMarkerPath);
            // Passing shutdown.Cancel lets the coordinator request its own stop through the same
            // token.
            var coordinator = new HostCoordinator(options, snapshots, marker, logger, shutdown.Cancel);
            // The finally block disposes the logger lifetime even when the coordinator throws.
            return await coordinator.RunAsync(linked.Token);
        }
        finally { loggerLifetime.Dispose(); }
    }
}
