namespace LantaNix.Core.Abstractions.Platform;

/// <summary>
/// Platform-abstracted process management. Implementations must handle
/// OS-specific process grouping (Windows: Job Objects with KILL_ON_JOB_CLOSE,
/// macOS: setpgid() + killpg for atomic process-group teardown).
/// </summary>
public interface IProcessManager
{
    /// <summary>
    /// Start a child process with its lifetime bound to the current process.
    /// The child is automatically killed when the parent exits, even if killed
    /// without a chance to kill the child explicitly (e.g. kill -9, crash).
    /// </summary>
    IProcessHandle Start(ProcessStartOptions options);

    /// <summary>
    /// Immediately kill the specified process and all its descendants.
    /// </summary>
    void KillProcessTree(int pid);

    /// <summary>
    /// Get the UTC start time of the process, or null if it doesn't exist.
    /// </summary>
    DateTime? GetProcessStartTimeUtc(int pid);

    /// <summary>
    /// Set the OS scheduling priority of a running process.
    /// </summary>
    void SetPriority(IProcessHandle handle, ProcessPriority priority);

    /// <summary>
    /// Set the CPU affinity mask so the process runs on cores belonging
    /// to the specified NUMA node. Node 0 = first socket, 1 = second socket, etc.
    /// </summary>
    void SetAffinity(IProcessHandle handle, uint numaNode);

    /// <summary>
    /// Get the list of available NUMA node indices on this system.
    /// </summary>
    IReadOnlyList<uint> GetAvailableNumaNodes();

    // ── PID Tracking (crash recovery) ──────────────────────────────

    /// <summary>
    /// Record a child process PID to the PID file at startup so
    /// stale PIDs can be reaped after a crash or hard kill.
    /// </summary>
    void RecordPid(int pid);

    /// <summary>
    /// Remove a PID from the PID file (called on graceful exit).
    /// </summary>
    void RemovePid(int pid);

    /// <summary>
    /// Reap stale child processes left behind by a previous crash.
    /// Reads PIDs from the PID file and kills any that are orphaned.
    /// Checks both PID existence and start time to avoid killing
    /// unrelated processes that reused a PID.
    /// Returns the reaped processes (for user-visible reporting); empty when nothing was stale.
    /// </summary>
    IReadOnlyList<ReapedProcess> KillStalePids(string pidFilePath);

    /// <summary>
    /// Kill any process whose resolved image path exactly matches one of the given
    /// absolute paths — an independent orphan reaper that does not depend on the PID
    /// file (which can be absent because this fork never deletes its temp dir or
    /// records PIDs). Each resulting tree is killed via the same path as graceful
    /// Stop(). Returns the killed processes (one entry per surviving top-level PID);
    /// empty when nothing matched.
    /// </summary>
    IReadOnlyList<ReapedProcess> KillOrphansByPath(IReadOnlyList<string> executablePaths);

    /// <summary>
    /// Snapshot direct child processes of THIS process whose image name matches one
    /// of <paramref name="names"/> (case-insensitive, extension optional). Name-based
    /// — no full path needed — because processes this executable launches from a child
    /// (e.g. <c>MixerTray.exe</c> from the mixer) are absent from the PID file that
    /// <see cref="KillStalePids"/> reads, yet <see cref="KillProcessTree"/> sweeps the
    /// whole job tree and so cannot reach them. Returns empty when nothing matched.
    /// The base implementation snapshots nothing, for implementations with no fixed tree.
    /// </summary>
    IReadOnlyList<ChildProcessInfo> ListChildProcesses(IReadOnlyCollection<string> names)
        => Array.Empty<ChildProcessInfo>();
}

/// <summary>A child process observed by <see cref="IProcessManager.ListChildProcesses"/>.</summary>
public sealed record ChildProcessInfo(int Pid, string Name, DateTime StartUtc);

/// <summary>A process an <see cref="IProcessManager"/> reaped from a prior run, surfaced for user-visible reporting.</summary>
public sealed record ReapedProcess(int Pid, string Name, string ExecutablePath, DateTime? StartedUtc)
{
    /// <summary>One-line description naming the process, PID, start time and path when known.</summary>
    public string Describe() =>
        $"{Name} PID {Pid}" +
        (StartedUtc is { } at ? $", started {at.ToLocalTime():yyyy-MM-dd HH:mm:ss}" : "") +
        (string.IsNullOrEmpty(ExecutablePath) ? "" : $" ({ExecutablePath})");
}

/// <summary>
/// Options for IProcessManager.Start. All three standard streams are redirected and no window is
/// created unless the caller turns these off.
/// </summary>
public sealed class ProcessStartOptions
{
    public required string FileName { get; init; }
    public string Arguments { get; init; } = "";
    public string? WorkingDirectory { get; init; }
    /// <summary>
    /// Named variables are removed from the inherited environment before the child starts.
    /// </summary>
    public IReadOnlyList<string> EnvironmentVariablesToRemove { get; init; } = Array.Empty<string>();
    public bool RedirectStandardInput { get; init; } = true;
    public bool RedirectStandardOutput { get; init; } = true;
    public bool RedirectStandardError { get; init; } = true;
    public bool CreateNoWindow { get; init; } = true;

    /// <summary>
    /// OS scheduling priority to apply immediately after process start.
    /// </summary>
    public ProcessPriority Priority { get; init; } = ProcessPriority.Normal;

    /// <summary>
    /// NUMA node to bind the process to. The implementation should set
    /// CPU affinity to include only the cores on this NUMA node (and its
    /// non-NUMA shared cores on systems without SNC mode). 0 = first socket.
    /// </summary>
    public uint NumaNode { get; init; }

    /// <summary>
    /// Mixer-only network backpressure timeout in seconds.
    /// 0 = use mixer built-in default (10s). Ignored by other processes.
    /// </summary>
    public int NetworkTimeout { get; init; }
}
