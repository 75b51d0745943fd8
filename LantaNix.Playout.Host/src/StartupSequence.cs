using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Infrastructure;
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Host;

/// <summary>The status a start-up step leaves in the host snapshot.</summary>
internal sealed record StartupOutcome(
    HostOperationalState State, HostStartupPhase Phase, HealthSeverity Severity, string Code, string Message);

/// <summary>
/// The fixed parts of the host's start-up: the single-instance lock on the data folder, the
/// outcome of the encoder probe and the check that no media process of an earlier lifetime of this
/// host is still running.
/// </summary>
internal static class StartupSequence
{
    /// <summary>Exit code when another host already holds the data folder.</summary>
    public const int DuplicateInstanceExitCode = 23;
    public const string InstanceLockName = "host.lock";
    public static readonly TimeSpan EncoderProbeRetryInterval = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan MediaRuntimeBudget = TimeSpan.FromSeconds(60);

    /// <summary>The exclusive lock on the data folder; null when another host holds it.</summary>
    public static FileStream? TryAcquireSingleInstance(string dataDirectory)
    {
        try
        {
            return new FileStream(Path.Combine(dataDirectory, InstanceLockName), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException) { return null; }
    }

    /// <summary>A completed probe leaves the host ready; a partial one ready with a warning.</summary>
    public static StartupOutcome AfterEncoderProbe(OutputCapabilitySnapshot capabilities, TimeSpan budget) => capabilities.IsPartial
        ? new(HostOperationalState.Ready, HostStartupPhase.Ready, HealthSeverity.Warning, "host.encoder_probe.timeout",
            $"The encoder probe did not finish inside {budget.TotalSeconds:0}s; encoders it did not reach count as unavailable until it runs again.")
        : new(HostOperationalState.Ready, HostStartupPhase.Ready, HealthSeverity.Normal, "host.ready", "Playout host is ready.");

    /// <summary>
    /// True when no running process carries this host's media-process marker, so outputs of an
    /// earlier lifetime are known to be released. Process command lines are read from /proc where
    /// it exists; elsewhere nothing can be proven and the answer is false.
    /// </summary>
    public static bool NoMarkedProcessRuns(string processIdentity)
    {
        if (!Directory.Exists("/proc")) return false;
        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), out var pid) || pid == Environment.ProcessId) continue;
            try
            {
                var commandLine = File.ReadAllText(Path.Combine(directory, "cmdline")).Replace('\0', ' ');
                if (PlayoutProcessMarker.Carries(commandLine, processIdentity)) return false;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return true;
    }
}
