/*
 * Supervises one nginx RTMP process: it starts nginx with an explicit prefix and config, puts it
 * in a job, records its pid, and polls it every five seconds so it can restart after crashes.
 * Start, Stop, the health timer, Dispose and the reservation object all take the same lock, which
 * guards the lifecycle state. When a runtime state directory is given, the constructor and
 * StartCore compare the on-disk runtime selection with this instance's executable and directory.
 * Any mismatch latches a restart-required state. A runtime change must first take a reservation,
 * which is refused while nginx is tracked and which blocks starts until it is completed or
 * disposed.
 */
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Core.Services;

public sealed class RtmpService : IDisposable
{
    private readonly IProcessManager _processManager;
    private readonly IJobManager _jobManager;
    private readonly ILoggerService _logger;
    private readonly string _nginxPath;
    private readonly string _workingDirectory;
    private readonly bool _useManagedCryptoEnvironment;
    /// <summary>
    /// Guards every lifecycle field. Monitor locks are reentrant, and CheckProcessCore relies on
    /// this when it calls Stop and Start while already holding the lock.
    /// </summary>
    private readonly object _lifecycleGate = new();
    /// <summary>
    /// True while a runtime change reservation is outstanding; Start, the health check and update
    /// readiness all back off while it is set.
    /// </summary>
    private bool _runtimeChangeReserved;
    /// <summary>
    /// Once set, nothing in this class sets it back to false, so Start refuses for the rest of this
    /// instance's life.
    /// </summary>
    private bool _requiresRestart;
    private bool _disposed;

    private readonly string? _runtimeStateDirectory;
    private readonly string? _initialRuntimeSelection;
    /// <summary>
    /// Runtime name taken from the executable path, set only in the fresh-directory case with no
    /// migration choice; StartCore compares it again with the recorded fresh version before
    /// launching.
    /// </summary>
    private readonly string? _expectedFreshRuntime;
    private IProcessHandle? _process;
    /// <summary>
    /// Pid and OS start time captured together at launch; the pair identifies this nginx even after
    /// its pid is reused by another process.
    /// </summary>
    private int _nginxPid;
    private DateTime? _nginxOsStartUtc;
    private IDisposable? _jobHandle;
    private Timer? _healthTimer;
    /// <summary>
    /// Crashes counted in a rolling 60 second window; the window start begins at DateTime.MinValue,
    /// so the first crash always opens a fresh window.
    /// </summary>
    private int _crashCount;
    private DateTime _crashWindowStart;

    public bool IsEnabled { get; private set; }
    /// <summary>
    /// Reports false whenever a restart is required, even if the binary exists.
    /// </summary>
    public bool IsAvailable => !RequiresRestart && !string.IsNullOrEmpty(_nginxPath) && File.Exists(_nginxPath);
    public bool RequiresRestart
    {
        get
        {
            lock (_lifecycleGate) return _requiresRestart;
        }
    }
    public string Status { get; private set; } = "stopped";
    public string ExecutablePath => _nginxPath;
    public string WorkingDirectory => _workingDirectory;
    public bool UsesManagedRuntime => _useManagedCryptoEnvironment;
    public RtmpService(
            string nginxPath,
            IProcessManager processManager,
            IJobManager jobManager,
            ILoggerService logger,
            string? workingDirectory = null)
        : this(nginxPath, processManager, jobManager, logger, workingDirectory, false) { }

    public RtmpService(
            string nginxPath,
            IProcessManager processManager,
            IJobManager jobManager,
            ILoggerService logger,
            string? workingDirectory,
            bool useManagedCryptoEnvironment)
        : this(nginxPath, processManager, jobManager, logger, workingDirectory, useManagedCryptoEnvironment, null) { }

    public RtmpService(
            string nginxPath,
            IProcessManager processManager,
            IJobManager jobManager,
            ILoggerService logger,
            string? workingDirectory,
            bool useManagedCryptoEnvironment,
            string? runtimeStateDirectory)
    {
        _nginxPath = nginxPath;
        // Falls back to the executable's directory, then to an empty string; an empty directory
        // makes every managed-runtime match below false.
        _workingDirectory = workingDirectory ?? Path.GetDirectoryName(nginxPath) ?? "";
        _processManager = processManager;
        _jobManager = jobManager;
        _logger = logger;
        _useManagedCryptoEnvironment = useManagedCryptoEnvironment;
        _runtimeStateDirectory = runtimeStateDirectory;
        try
        {
            if (runtimeStateDirectory is not null)
            {
                // The fingerprint is kept so that StartCore can detect a selection change made
                // between construction and start.
                var state = NginxRuntimeSelection.ReadState(runtimeStateDirectory);
                _initialRuntimeSelection = state.Fingerprint;
                bool directorySpecified = !string.IsNullOrEmpty(_workingDirectory);
                // A recorded migration choice matches only when the managed environment is on, the
                // runtime named in the executable path equals the chosen runtime, and the working
                // directory resolves to that migration's prefix, compared case-insensitively.
                bool matches = state.Choice is not null && _useManagedCryptoEnvironment
                               && directorySpecified
                               && ManagedNginxRuntime.RuntimeInPath(_nginxPath) == state.Choice.Runtime
                               && Path.GetFullPath(_workingDirectory).Equals(
                                   NginxRuntimeSelection.Prefix(runtimeStateDirectory, state.Choice.MigrationId),
                                   StringComparison.OrdinalIgnoreCase);
                // With no choice recorded, a working directory of <stateDir>/nginx means the fresh
                // runtime; if its recorded fresh version differs from the runtime in the
                // executable path, the instance is already stale.
                if (state.Choice is null && _useManagedCryptoEnvironment && directorySpecified
                    && Path.GetFullPath(_workingDirectory).Equals(
                        Path.Combine(Path.GetFullPath(runtimeStateDirectory), "nginx"),
                        StringComparison.OrdinalIgnoreCase))
                {
                    _expectedFreshRuntime = ManagedNginxRuntime.RuntimeInPath(_nginxPath);
                    if (_expectedFreshRuntime is not null
                        && ManagedNginxRuntime.ReadFreshVersion(runtimeStateDirectory) != _expectedFreshRuntime)
                    {
                        _requiresRestart = true;
                        Status = "restart-required";
                    }
                }
                string managedPrefixRoot = Path.GetFullPath(
                    Path.Combine(runtimeStateDirectory, "nginx-migrations")) + Path.DirectorySeparatorChar;
                // Stale when a choice exists but does not match, or when no choice exists yet the
                // directory sits under nginx-migrations; the trailing separator keeps a sibling
                // such as nginx-migrations-old from counting as inside it.
                bool staleManagedRuntime = (state.Choice is not null && !matches)
                    || (state.Choice is null && directorySpecified
                        && Path.GetFullPath(_workingDirectory).StartsWith(
                            managedPrefixRoot, StringComparison.OrdinalIgnoreCase));
                if (staleManagedRuntime)
                {
                    _requiresRestart = true;
                    Status = "restart-required";
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // State files that cannot be read latch restart-required instead of making
            // construction throw.
            _requiresRestart = true;
            Status = "restart-required";
        }
    }

    public void Start()
    {
        lock (_lifecycleGate) StartCore();
    }

    private void StartCore()
    {
        // Disposal or a reservation makes Start a silent no-op; a tracked or enabled process makes
        // repeated calls return without launching a second nginx.
        if (_disposed || _runtimeChangeReserved) return;
        if (_requiresRestart) { Status = "restart-required"; return; }
        if (IsEnabled || _process is not null) return;
        if (!IsAvailable)
        {
            _logger.Warning("RTMP", "Nginx not found at " + _nginxPath);
            return;
        }

        try
        {
            // Holding the change lock keeps the runtime selection from changing while this
            // RTMP process starts; if it has already changed, RTMP is not started from the
            // now-stale directory.
            using var changeLock = _runtimeStateDirectory is null
                ? null
                : NginxRuntimeSelection.AcquireChangeLock(_runtimeStateDirectory);
            if (_runtimeStateDirectory is not null
                && NginxRuntimeSelection.Fingerprint(_runtimeStateDirectory) != _initialRuntimeSelection)
            {
                _requiresRestart = true;
                Status = "restart-required";
                return;
            }
            // The fresh version is rechecked under the lock too; _expectedFreshRuntime is null
            // unless the constructor took the fresh-directory branch.
            if (_runtimeStateDirectory is not null && _expectedFreshRuntime is not null
                && ManagedNginxRuntime.ReadFreshVersion(_runtimeStateDirectory) != _expectedFreshRuntime)
            {
                _requiresRestart = true;
                Status = "restart-required";
                return;
            }
            Status = "starting";
            // Example on Windows with working directory C:\srv\nginx: arguments become -p
            // "C:/srv/nginx/" -c conf/nginx.conf, and nginx reads the relative config path from
            // under that prefix.
            var options = new ProcessStartOptions
            {
                FileName = _nginxPath,
                Arguments = PrefixArguments(_workingDirectory) + " -c conf/nginx.conf",
                WorkingDirectory = _workingDirectory,
                EnvironmentVariablesToRemove = EnvironmentRemovals()
            };

            _process = _processManager.Start(options);
            _nginxPid = _process.Pid;
            // This start time is the baseline for TrackedPidIsStillOurs; if it comes back null,
            // StopCore will skip the hard kill.
            _nginxOsStartUtc = _processManager.GetProcessStartTimeUtc(_nginxPid);
            _jobHandle = _jobManager.CreateJob(_process);
            _processManager.RecordPid(_nginxPid);

            IsEnabled = true;
            Status = "active";
            _logger.Info("RTMP", "Nginx RTMP server started");

            // The first check runs after five seconds and then every five seconds on a thread-pool
            // thread, which is why CheckProcess takes the lock itself.
            _healthTimer = new Timer(_ => CheckProcess(), null, 5000, 5000);
        }
        catch (Exception ex)
        {
            // Any exception from the change lock, the launch or the job setup is logged, and the
            // start is abandoned.
            _logger.Error("RTMP", "Failed to start Nginx", ex);
            Status = "stopped";
        }
    }

    public void Stop()
    {
        lock (_lifecycleGate) StopCore();
    }

    private void StopCore()
    {
        Status = "stoping";

        _healthTimer?.Dispose();
        _healthTimer = null;

        if (_process is not null)
        {
            int trackedPid = _nginxPid;   // capture before any nulling below

            // Ask nginx to shut down gracefully via its own "-s stop" signal.
            try
            {
                // The signal runs a second nginx with the same prefix, config and environment
                // removals, so it reaches the instance started above; it is given up to three
                // seconds.
                using var signal = System.Diagnostics.Process.Start(CreateSignalStartInfo());
                signal?.WaitForExit(3000);
            }
            catch { /* fall through to the hard kill below */ }

            try
            {
                // Then gives the tracked process up to three more seconds to exit; a timeout or
                // error is swallowed so cleanup still runs.
                _process.WaitForExitAsync()
                    .WaitAsync(System.TimeSpan.FromSeconds(3))
                    .GetAwaiter().GetResult();
            }
            catch { }

            // Only kill the tracked pid if it still belongs to the nginx we started, so an
            // unrelated process that reused the pid is left alone.
            if (TrackedPidIsStillOurs())
                _processManager.KillProcessTree(trackedPid);  // the hard backstop

            // Handles and the recorded pid are released whether or not nginx actually exited.
            _jobHandle?.Dispose();
            _jobHandle = null;
            _process.Dispose();
            _process = null;
            if (trackedPid != 0)
                _processManager.RemovePid(trackedPid);
            _nginxPid = 0;
            _nginxOsStartUtc = null;
        }

        // Also reached when nothing was tracked, so Stop on an idle service still ends in stopped.
        IsEnabled = false;
        Status = "stopped";
        _logger.Info("RTMP", "Nginx RTMP server stopped");
    }

    private bool TrackedPidIsStillOurs()
    {
        // Without both a pid and its recorded start time, ownership cannot be shown, so no kill
        // happens.
        if (_nginxPid == 0 || _nginxOsStartUtc is null) return false;
        var currentStart = _processManager.GetProcessStartTimeUtc(_nginxPid);
        // Start times less than one second apart count as the same process; a process that takes
        // over the pid later shows a different start time and is not killed.
        return currentStart is not null && Math.Abs((currentStart.Value - _nginxOsStartUtc.Value).TotalSeconds) < 1;
    }

    private void CheckProcess()
    {
        lock (_lifecycleGate)
        {
            // Timer callbacks that land after Dispose, during a reservation or after a latch do
            // nothing.
            if (_disposed || _runtimeChangeReserved || _requiresRestart) return;
            CheckProcessCore();
        }
    }

    private void CheckProcessCore()
    {
        // Only an enabled service whose process is gone or has exited counts as a crash.
        if (_process is { HasExited: false }) return;
        if (!IsEnabled) return;

        var now = DateTime.UtcNow;
        // Example: crashes at 0 s, 10 s and 20 s give counts 1 to 3 and each restarts; a fourth at
        // 30 s makes 4 and disables auto-restart; a crash at 70 s would open a new window at 1.
        if ((now - _crashWindowStart).TotalSeconds > 60)
        {
            _crashCount = 0;
            _crashWindowStart = now;
        }
        _crashCount++;

        if (_crashCount > 3)
        {
            _logger.Error("RTMP",
                $"Nginx exited {_crashCount} times within 60s — disabling auto-restart. " +
                $"Check nginx config at {Path.Combine(_workingDirectory, "conf", "nginx.conf")} " +
                $"or start it manually.");
            // StopCore is called directly under the held lock; it disposes the timer, so no
            // further checks run.
            StopCore();
            return;
        }

        _logger.Warning("RTMP", $"Nginx process exited — restarting (attempt {_crashCount}/3)");
        // Stop disposes the current timer and Start creates a new one. Both re-enter the lock
        // already held by this thread.
        Stop();
        Start();
    }

    public void Dispose()
    {
        lock (_lifecycleGate)
        {
            // Dispose releases handles only, without signalling or killing nginx; afterwards Start
            // returns at once.
            if (_disposed) return;
            _disposed = true;
            _healthTimer?.Dispose();
            _jobHandle?.Dispose();
            _process?.Dispose();
        }
    }

    public MaintenanceVerdict EvaluateUpdateReadiness()
    {
        lock (_lifecycleGate)
        {
            if (_disposed || _runtimeChangeReserved)
                return new MaintenanceVerdict(false, "update.blocked", "RTMP lifecycle maintenance is in progress.");
            // A nonzero pid alone also blocks an update, even when the service is no longer
            // enabled.
            return IsEnabled || _process is not null || _nginxPid != 0
                ? new MaintenanceVerdict(false, "update.rtmp_running", "Stop the RTMP server before updating.")
                : MaintenanceVerdict.Allowed;
        }
    }

    /// <summary>
    /// Callers outside the assembly get only IDisposable, so they can release the reservation but
    /// not Complete it.
    /// </summary>
    public IDisposable ReserveForUpdate() => ReserveRuntimeChange();

    internal RuntimeChangeReservation ReserveRuntimeChange()
    {
        lock (_lifecycleGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A second reservation is rejected the same way; the refusal is an IOException rather
            // than a verdict.
            if (_runtimeChangeReserved || IsEnabled || _process is not null || _nginxPid != 0)
                throw new IOException("Stop the RTMP server before changing its runtime.");
            _runtimeChangeReserved = true;
            return new RuntimeChangeReservation(this);
        }
    }

    /// <summary>Environment removals required by the selected process runtime.
    /// Without the managed crypto environment nothing is removed; otherwise all inherited
    /// OpenSSL-scoped values are cleared.</summary>
    internal IReadOnlyList<string> EnvironmentRemovals()
    {
        if (!_useManagedCryptoEnvironment) return Array.Empty<string>();
        // Names come from this process's environment, so the child loses every inherited OPENSSL_
        // variable as well as the fixed list.
        return ManagedCryptoVariables(Environment.GetEnvironmentVariables().Keys.Cast<string>());
    }

    /// <summary>The full parent OpenSSL variable family plus known defaults, de-duplicated
    /// and sorted.</summary>
    internal static IReadOnlyList<string> ManagedCryptoVariables(IEnumerable<string> inheritedNames)
    {
        var known = new[]
        {
            "OPENSSL", "OPENSSL_CONF", "OPENSSL_CONF_INCLUDE", "OPENSSL_MODULES",
            "OPENSSL_ENGINES", "SSL_CERT_FILE", "SSL_CERT_DIR", "SSLKEYLOGFILE",
            "RANDFILE", "CTLOG_FILE", "QLOGDIR", "OSSL_QFILTER"
        };
        // Example: inheriting OPENSSL_CONF and OPENSSL_DEBUG yields the twelve known names plus
        // OPENSSL_DEBUG, thirteen in ordinal order, because the repeated OPENSSL_CONF is dropped
        // by the case-insensitive Distinct.
        return known
            .Concat(inheritedNames.Where(name => name.StartsWith("OPENSSL_", StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>The ProcessStartInfo used for the nginx stop signal.</summary>
    internal System.Diagnostics.ProcessStartInfo CreateSignalStartInfo()
    {
        var psi = new System.Diagnostics.ProcessStartInfo(_nginxPath, PrefixArguments(_workingDirectory) + " -c conf/nginx.conf -s stop")
        {
            CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = _workingDirectory
        };
        // These removals affect only the signal process's environment block.
        foreach (var name in EnvironmentRemovals()) psi.Environment.Remove(name);
        return psi;
    }

    /// <summary>nginx's -p value: an absolute path ending in a slash. On Windows backslashes are
    /// normalized to slashes, since nginx would treat them as escapes; the whole path is emitted
    /// as a quoted string so spaces are accepted.</summary>
    internal static string PrefixArguments(string directory)
    {
        var prefix = Path.GetFullPath(directory);
        if (OperatingSystem.IsWindows()) prefix = prefix.Replace('\\', '/');
        if (!prefix.EndsWith('/')) prefix += "/";
        // Example on Linux: /srv/my nginx becomes -p "/srv/my nginx/"; backslashes and quotes
        // inside the path are escaped so the quoted string stays intact.
        return "-p \"" + prefix.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    internal sealed class RuntimeChangeReservation : IDisposable
    {
        private readonly RtmpService _owner;
        private bool _finished;
        public RuntimeChangeReservation(RtmpService owner) => _owner = owner;
        internal void Complete()
        {
            lock (_owner._lifecycleGate)
            {
                // Complete works once; after Dispose it throws as well, because Dispose also marks
                // the reservation finished.
                if (_finished) throw new InvalidOperationException("Runtime change reservation is already finished.");
                // Completing means the runtime changed, so the service latches restart-required
                // and never starts again from the old runtime.
                _owner._requiresRestart = true;
                _owner._runtimeChangeReserved = false;
                _owner.Status = "restart-required";
                _finished = true;
            }
        }
        public void Dispose()
        {
            lock (_owner._lifecycleGate)
            {
                if (_finished) return;
                // Disposing without Complete only releases the reservation, so the service can
                // start as before.
                _owner._runtimeChangeReserved = false;
                _finished = true;
            }
        }
    }
}
