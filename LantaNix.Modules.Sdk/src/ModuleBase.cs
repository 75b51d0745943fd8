using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using LantaNix.Core.Abstractions;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Parsing;
using LantaNix.Core.Abstractions.Configuration;

namespace LantaNix.Modules.Sdk;

/// <summary>
/// Runs one external process per module and watches its stderr for health. Lifecycle transitions go
/// through _lifecycleGate and resource changes through _resourceGate. Each start resets the health
/// state.
/// </summary>
public abstract class ModuleBase : IModule, IDisposable
{
    private readonly IEventBus _eventBus;
    private readonly IProcessManager _processManager;
    private readonly IJobManager _jobManager;
    private readonly IConfigurationStore? _configStore;
    private readonly IWebhookService? _webhookService;
    protected readonly ILoggerService? _logger;
    protected readonly IServiceProvider Services;

    // Serializes every lifecycle transition (StartCoreAsync, StopCoreAsync). Transitions are
    // triggered from the caller (StopAsync / StartAsync), from the health-check timers and the
    // stderr reader (TriggerError → RestartWithBackoffAsync) and from the stability timer.
    // Without the gate two concurrent StopCoreAsync calls could both observe _process != null
    // and kill or dispose the same handle twice.
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private readonly object _resourceGate = new();
    private readonly object _healthLock = new();
    private string _prevNormalizedLine = "";
    private string _lastCheckedLine = "";
    private DateTime _patternWindowStart = DateTime.UtcNow;
    private DateTime _analysisWindowStart = DateTime.UtcNow;
    private DateTime _analysisStartTimeUtc = DateTime.MaxValue;
    private DateTime _lastDropCheckTime = DateTime.UtcNow;
    private string _currentUptime = "00:00:00";
    private readonly List<string> _outputBuffer = new();
    private readonly object _outputLock = new();

    private IProcessHandle? _process;
    private int _processPid;
    private DateTime? _processOsStartUtc;
    // Job Object handle for the running process; closed on stop, on release of an
    // owned process and on dispose so no handle leaks per (re)started process.
    private IDisposable? _jobHandle;
    private Timer? _fpsTimer;
    private Timer? _speedTimer;
    private Timer? _freezeTimer;
    private Timer? _floodTimer;
    private Timer? _processAliveTimer;
    private Timer? _stabilityTimer;
    private CancellationTokenSource? _cts;
    // LIFECYCLE: non-zero once Dispose runs — every gate-bound entry asserts.
    private int _disposed;
    // True between a crash-restart having stopped the old process and the relaunch firing
    // (see RestartWithBackoffAsync). Cleared by StopAsync and Dispose so an operator stop
    // during the backoff suppresses the pending relaunch.
    private volatile bool _restartPending;
    // Bumped by StopAsync and Dispose so a restart already in flight can tell whether an
    // operator stop landed while it was waiting, and stand down instead of relaunching.
    private int _userStopGen;
    // Cancels the crash-restart backoff delay. Set while that Task.Delay runs, cleared once
    // its await returns, and cancelled by StopAsync and Dispose.
    private CancellationTokenSource? _restartDelayCts;
    // Set while a process is being torn down; health checks must not call TriggerError then.
    private volatile bool _isStopping;
    private volatile bool _isProcessError;
    private volatile bool _isFfmpegProcess;

    // Health check state
    private volatile bool _hasNewOutput;
    private int _freezeCounter;
    private int _noOutputCounter;
    private int _lowFpsCounter;
    private int _lowSpeedCounter;
    private int _errorPatternCounter;
    private int _floodCount;
    private int _floodSustainedBuckets;
    private int _lastDropCount;
    private DateTime _processStartTime;

    // Exposed metrics for UI
    private double _currentFps;
    private double _currentBitrate;
    private int _currentDrop;
    private double _currentSpeed;
    private int _currentDropRate;

    public ModuleModel Model { get; }

    // Optional backup input: while failed over to the backup command, _onBackup is true
    // and ResolveCommand() returns the backup software + config instead of the primary ones.
    private volatile bool _onBackup;

    /// <summary>
    /// The event bus, process manager and job manager are required and cast without a null check.
    /// The configuration store, webhook service and logger may be absent, and every use guards them
    /// with ?. or a null check.
    /// </summary>
    protected ModuleBase(ModuleModel model, IServiceProvider services)
    {
        Model = model;
        Services = services;
        _eventBus = (IEventBus)services.GetService(typeof(IEventBus))!;
        _processManager = (IProcessManager)services.GetService(typeof(IProcessManager))!;
        _jobManager = (IJobManager)services.GetService(typeof(IJobManager))!;

        _configStore = services.GetService(typeof(IConfigurationStore)) as IConfigurationStore;
        _webhookService = services.GetService(typeof(IWebhookService)) as IWebhookService;
        _logger = services.GetService(typeof(ILoggerService)) as ILoggerService;
    }

    /// <summary>
    /// Generate the command arguments for this module type
    /// </summary>
    protected abstract string GenerateArguments();

    /// <summary>
    /// Get the executable path
    /// </summary>
    protected abstract string GetExecutablePath();

    /// <summary>
    /// Guards gate-bound operations: asserts the module is not yet disposed (LIFECYCLE).
    /// </summary>
    protected void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

    /// <summary>
    /// Runs <paramref name="action"/> under the resource gate; throws
    /// <see cref="ObjectDisposedException"/> once the module has been disposed.
    /// </summary>
    protected void WithLiveResources(System.Action action)
    {
        lock (_resourceGate)
        {
            ThrowIfDisposed();
            action();
        }
    }

    /// <summary>
    /// Hook for derived modules to release their own resources. Called from
    /// <see cref="Dispose"/> under the resource gate, after the disposed flag is set
    /// and before the running process is ended.
    /// </summary>
    protected virtual void DisposeModuleResources()
    {
    }

    protected internal static string MaskSecrets(string commandLine)
    {
        return SecretMasking.Mask(commandLine);
    }

    /// <summary>
    /// Inserts ffmpeg network timeout options in front of the first <c>-i</c> input when that
    /// input is a network URL. RTSP inputs get <c>-timeout</c> as well as <c>-rw_timeout</c>.
    /// </summary>
    internal static string ApplyNetworkTimeout(string arguments, int timeoutSeconds)
    {
        if (timeoutSeconds <= 0 || string.IsNullOrWhiteSpace(arguments))
            return arguments;

        // -i must be at the start or follow whitespace, so options such as -vsync or
        // -filter_complex -i are not matched. Double-quoted, single-quoted and bare URLs all fill
        // the url group.
        var inputMatch = Regex.Match(arguments,
            @"(?<!\S)-i\s+(?:""(?<url>[^""]+)""|'(?<url>[^']+)'|(?<url>\S+))",
            RegexOptions.IgnoreCase);
        if (!inputMatch.Success)
            return arguments;

        var url = inputMatch.Groups["url"].Value;
        // Local files and device inputs get no timeout; only these URL schemes do.
        if (!Regex.IsMatch(url, "^(?:https?|rtmps?|rtsp|srt|udp|tcp|tls)://", RegexOptions.IgnoreCase))
            return arguments;

        // long arithmetic keeps large timeouts from overflowing int. For example, 10 s becomes
        // 10000000 µs.
        var timeoutMicroseconds = timeoutSeconds * 1000000L;
        var timeoutArgs = url.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase)
            ? $"-timeout {timeoutMicroseconds} -rw_timeout {timeoutMicroseconds} "
            : $"-rw_timeout {timeoutMicroseconds} ";
        // The options are inserted at the -i match, so they become input options of that input
        // only. Later inputs are left unchanged.
        return arguments.Insert(inputMatch.Index, timeoutArgs);
    }

    public virtual async Task StartAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(ct);
        try
        {
            await StartCoreAsync(ct);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private async Task StartCoreAsync(CancellationToken ct)
    {
        ThrowIfDisposed();
        ct.ThrowIfCancellationRequested();

        // Early exit: don't restart if already active or running (prevents zombie processes
        // when publisher calls StartAsync on an already-running module)
        var status = Model.Status;
        // "restarting" is not in this list, so RestartWithBackoffAsync can call StartAsync while
        // the status still reads restarting.
        if (status == "active" || status == "starting")
        {
            return;
        }

        // A process from a previous session that is still owned must be ended before a new
        // one starts, so two copies never publish at once.
        if (OwnsProcess)
        {
            ReleaseOwnedProcess(reportIfAlive: true);
        }

        ModuleModelValidation.Normalize(Model);

        CancellationToken startToken = default;
        WithLiveResources(() =>
        {
            // Reset the stopping / error flags for the new process.
            _isStopping = false;
            _isProcessError = false;
            // Linked to the caller's token, so cancelling either the start call or _cts stops the
            // delay, the readers and the launch.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            startToken = _cts.Token;
        });

        // Publish a status change for restarts too, otherwise the dashboard stays on
        // "stopped" and a restart looks like it did nothing.
        var nextStatus = Model.RestartCounter > 0 ? "restarting" : "starting";
        // The status is set before the start delay, so the dashboard shows progress during that
        // wait.
        SetStatus(nextStatus);

        // Apply process start delay
        if (Model.ProcessStartDelay > 0)
        {
            try
            {
                await Task.Delay(Model.ProcessStartDelay, startToken);
            }
            catch (OperationCanceledException)
            {
                SetStatus("stopped");
                return; // Stop requested during delay
            }
        }

        try
        {
            var (exe, args) = ResolveCommand();

            // ffmpeg is recognised only by its executable path containing "ffmpeg". The analysis,
            // SCTE-35, timeout and -hide_banner handling all depend on this.
            _isFfmpegProcess = exe.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase);
            if (Model.NetworkTimeout > 0 && _isFfmpegProcess)
            {
                args = ApplyNetworkTimeout(args, Model.NetworkTimeout);
            }

            var needsAnalysisRoute = Model.EnableStreamAnalysis && _isFfmpegProcess;
            if (needsAnalysisRoute)
            {
                // Stream analysis runs inside the main ffmpeg process: a video analysis output
                // is appended, and an audio analysis output when the command carries audio.
                var videoFilter = StreamAnalysisDetector.BuildVideoFilter(
                    Model.BlackFrameDuration,
                    Model.AnalysisCheckBlackFrames,
                    Model.AnalysisCheckFreeze);
                if (videoFilter.Length > 0)
                    args = $"{args} -vf \"{videoFilter}\" -an -f null -";
                // Audio is assumed to be present only if one of these substrings appears in the
                // arguments. Without one, no audio analysis output is added.
                if (args.Contains("-c:a", StringComparison.OrdinalIgnoreCase) ||
                    args.Contains("map 0:a", StringComparison.OrdinalIgnoreCase) ||
                    args.Contains("-b:a", StringComparison.OrdinalIgnoreCase) ||
                    args.Contains("-ac ", StringComparison.OrdinalIgnoreCase) ||
                    args.Contains("audio=", StringComparison.OrdinalIgnoreCase))
                {
                    var audioFilter = StreamAnalysisDetector.BuildAudioFilter(
                        Model.SilenceNoiseThreshold,
                        Model.SilenceDuration,
                        Model.AnalysisCheckSilence,
                        Model.AnalysisCheckVolume);
                    if (audioFilter.Length > 0)
                        args = $"{args} -af \"{audioFilter}\" -vn -f null -";
                }
            }

            // SCTE-35 detection (opt-in): ffmpeg additionally writes an MPEG-TS copy of the input
            // to stdout, which is read for SCTE-35 splice tables. -map 0:d keeps every data PID
            // (SCTE-35 rides on such a PID) and -map 0:v:0? / 0:a:0? keep the first video / audio.
            bool needsScte35Output = Model.EnableScte35Detection && _isFfmpegProcess;
            if (needsScte35Output)
            {
                // This output is appended after the analysis outputs and writes to stdout.
                // ReadScte35Async is the only consumer of stdout, and it must keep reading or
                // ffmpeg may block on the pipe.
                args = $"{args} -map 0:v:0? -map 0:a:0? -map 0:d? -c copy -f mpegts pipe:1";
            }

            string logCmd = _isFfmpegProcess ? $"-hide_banner {args}" : args;
            _logger?.Info(Model.Name, $"CMD: {MaskSecrets($"{exe} {logCmd}")}");

            // The empty check runs after the analysis and SCTE-35 options are appended, which only
            // happens when args already contained text.
            if (string.IsNullOrWhiteSpace(args))
            {
                _logger?.Warning(Model.Name, "GenerateArguments() returned empty — cannot start. Check module configuration.");
                _eventBus.Publish(new ProcessErrorEvent(Model.Id, "Empty arguments — check module configuration"));
                SetStatus("stopped");
                return;
            }
            var options = new ProcessStartOptions
            {
                FileName = exe,
                Arguments = logCmd,
                Priority = Model.Priority,
                NumaNode = Model.SelectedNuma,
                NetworkTimeout = Model.NetworkTimeout
            };
            WithLiveResources(() =>
            {
                // Re-checked inside the gate after the start delay, so a stop that cancelled the
                // token in the meantime prevents the launch.
                startToken.ThrowIfCancellationRequested();
                _process = _processManager.Start(options);
                _processPid = _process.Pid;
                // The OS start time is recorded next to the PID. TrackedPidIsStillOurs compares
                // against it, so a later kill never hits a process that reused this PID.
                _processOsStartUtc = _processManager.GetProcessStartTimeUtc(_processPid);
                // The job handle is owned by this module; StopCoreAsync, ReleaseOwnedProcess
                // and Dispose close it.
                _jobHandle = _jobManager.CreateJob(_process);
                _processManager.RecordPid(_processPid);
                _logger?.Info(Model.Name, $"Started, PID {_processPid}");
                _processStartTime = DateTime.UtcNow;
                _analysisStartTimeUtc = _processStartTime.AddMilliseconds(Model.AnalysisStartDelay);
                _eventBus.Publish(new ProcessStartedEvent(Model.Id, _process.Pid));
                SetStatus("active");

                // Checked again before the webhook fires. A dispose or stop racing the launch then
                // skips the process_started notification and the health-check setup, and the catch
                // path reaps the process.
                ThrowIfDisposed();
                startToken.ThrowIfCancellationRequested();
                _webhookService?.SendNotificationAsync("process_started", new
                {
                    id = Model.Id,
                    name = Model.Name,
                    type = Model.Type,
                    pid = _process.Pid,
                    executable = exe,
                    arguments = args,
                    restarts = Model.RestartCounter,
                    description = Model.Description
                }, "notifyProcessStarted", Model.Name);

                // Reset health check state
                _freezeCounter = 0;
                _noOutputCounter = 0;
                _lowFpsCounter = 0;
                _lowSpeedCounter = 0;
                _errorPatternCounter = 0;
                _prevNormalizedLine = "";
                _lastCheckedLine = "";
                _hasNewOutput = false;
                _lastDropCount = 0;
                _lastDropCheckTime = DateTime.UtcNow;
                _patternWindowStart = DateTime.UtcNow;
                _analysisWindowStart = DateTime.UtcNow;
                _floodCount = 0;
                _floodSustainedBuckets = 0;
                Model.ResetAnalysisCounters();

                // Read stderr async for health monitoring
                _ = Task.Run(() => ReadStderrAsync(startToken), startToken);
                if (needsScte35Output)
                {
                    // ReadScte35Async returns at once when the process exposes no stdout stream.
                    _ = Task.Run(() => ReadScte35Async(startToken), startToken);
                }
                StartHealthChecks();

                // Initialize stability check
                _stabilityTimer = new(_ => CheckStabilityReset(), null, 60000, 60000);
            });
        }
        catch (Exception ex)
        {
            // If we already attached a process before the throw (e.g. CreateJob failed after
            // Start succeeded), reap it here so the catch path leaves no zombie behind.
            if (OwnsProcess && Volatile.Read(ref _disposed) == 0)
            {
                StopHealthChecks();
                ReleaseOwnedProcess(reportIfAlive: false);
            }
            if (ex is OperationCanceledException)
                _logger?.Info(Model.Name, "Start cancelled");
            else
            {
                _logger?.Error(Model.Name, $"Failed to start process: {ex.Message}", ex, ModuleDebugSnapshot.CreateForDebug(Model));
                _eventBus.Publish(new ProcessErrorEvent(Model.Id, $"Failed to start: {ex.Message}"));
            }
            SetStatus("stopped");
        }
    }

    public virtual async Task StopAsync(CancellationToken ct = default)
    {
        // An operator stop wins over any restart in flight: bump the generation, drop the
        // pending relaunch, leave the backup command and cancel the backoff delay and the
        // current start before waiting for the gate.
        Interlocked.Increment(ref _userStopGen);
        _restartPending = false;
        if (_onBackup)
        {
            _onBackup = false;
            Model.IsOnBackup = false;
        }
        // The source may already be disposed by a completed restart or Dispose, which is ignored.
        try { _restartDelayCts?.Cancel(); } catch (ObjectDisposedException) { }
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }

        // Serialize against concurrent StartCoreAsync / StopCoreAsync.
        await _lifecycleGate.WaitAsync();
        try
        {
            await StopCoreAsync();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Starts a lifecycle operation without awaiting it. Every fire-and-forget caller
    /// (TriggerError, CheckStabilityReset) uses this so a failure is logged instead of
    /// surfacing as an unobserved task exception.
    /// </summary>
    private void FireAndForgetLifecycle(Func<Task> op, string what)
    {
        _ = RunAsync();

        async Task RunAsync()
        {
            try { await op(); }
            catch (Exception fnfEx)
            {
                _logger?.Error(Model.Name, $"{what} failed", fnfEx);
            }
        }
    }

    private async Task StopViaGateAsync()
    {
        await _lifecycleGate.WaitAsync();
        try { await StopCoreAsync(); }
        finally { _lifecycleGate.Release(); }
    }

    private async Task StopCoreAsync()
    {
        // Skip the teardown only when a stop is already running, or when the module is
        // stopped and owns no process.
        if (_isStopping || (Model.Status == "stopped" && !OwnsProcess))
            return;
        _isStopping = true;

        SetStatus("stoping");
        StopHealthChecks();

        // Ask the process to quit gracefully with `q` and wait up to 3 seconds; if that
        // fails, kill the process tree.
        var proc = _process;
        bool hasWorkingProcess = false;
        try { hasWorkingProcess = proc is not null && !proc.HasExited; }
        catch (InvalidOperationException) { hasWorkingProcess = false; }
        if (hasWorkingProcess)
        {
            try
            {
                // ffmpeg treats "q" on stdin as a request to finish and close outputs cleanly. A
                // process without redirected stdin skips straight to waiting.
                proc!.StandardInput?.Write('q');
                proc.StandardInput?.Flush();
                // A 3 s wait; expiry throws OperationCanceledException, which the catch turns into
                // a tree kill.
                using var timeoutCts = new CancellationTokenSource(3000);
                await proc.WaitForExitAsync(timeoutCts.Token);
            }
            catch
            {
                // Graceful quit failed or timed out
                try { proc!.Kill(true); } catch { }
            }
        }

        // Kill OS process tree — but only if the PID is still ours.
        // If the process already exited, the OS may have recycled the PID
        // and the new owner would be killed instead.
        if (TrackedPidIsStillOurs())
            _processManager.KillProcessTree(_processPid);

        int exitCode = -1;
        // -1 is reported when the exit code cannot be read, for example because the process is
        // still running after a failed kill.
        try { exitCode = proc is not null && proc.HasExited ? proc.ExitCode : -1; }
        catch (InvalidOperationException) { exitCode = -1; }
        if (proc is not null)
            _eventBus.Publish(new ProcessStoppedEvent(Model.Id, exitCode, !_isProcessError));

        // Only send the webhook for a clean stop. A process stopped by TriggerError is
        // reported once by that path's error webhook.
        if (!_isProcessError)
            _webhookService?.SendNotificationAsync("process_stopped", new
            {
                id = Model.Id,
                name = Model.Name,
                type = Model.Type,
                pid = _processPid,
                description = Model.Description
            }, "notifyProcessStopped", Model.Name);

        // Close every resource we own.
        _jobHandle?.Dispose();
        _jobHandle = null;

        _process?.Dispose();
        _process = null;

        // Clean up PID tracking
        if (_processPid != 0)
            _processManager.RemovePid(_processPid);
        _processPid = 0;
        _processOsStartUtc = null;

        SetStatus("stopped");
        // The flag is cleared only at the end, so health checks and stderr error checks stay
        // silent throughout the teardown.
        _isStopping = false;
    }

    public ModuleMetrics GetCurrentMetrics()
    {
        // The metric values are kept current by ProcessStderrLine; buffered output lines
        // are flushed separately by SyncToModel.
        return new ModuleMetrics
        {
            Fps = _currentFps,
            Bitrate = _currentBitrate,
            Uptime = _currentUptime,
            Drop = _currentDrop,
            Speed = _currentSpeed,
            DropRate = _currentDropRate,
            RestartCounter = Model.RestartCounter
        };
    }

    /// <summary>
    /// Return the preview stream URL published by this module, if any.
    /// Derived modules may override this.
    /// </summary>
    public virtual string? GetPreviewStreamUrl()
    {
        if (!string.IsNullOrWhiteSpace(Model.PreviewUrl)) return Model.PreviewUrl;
        return null;
    }

    /// <summary>
    /// The base module serializes as an empty JSON object; derived modules override this to add
    /// their state.
    /// </summary>
    public virtual JsonElement Serialize()
    {
        return JsonSerializer.SerializeToElement(new { });
    }

    // -- Stderr reader (runs in background task) --

    private async Task ReadStderrAsync(CancellationToken ct)
    {
        // Returns at once if the stop already cleared _process or stderr is not redirected.
        if (_process?.StandardError is null) return;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var line = await _process.StandardError.ReadLineAsync(ct);
                if (line is null) break; // Stream closed (process exited)
                ProcessStderrLine(line);
            }
        }
        catch (OperationCanceledException) { /* Expected */ }
        catch { /* Stream broken, process probably crashed — CheckProcessAlive handles it */ }
    }

    /// <summary>
    /// Reads stdout as raw MPEG-TS bytes when ffmpeg was launched with
    /// <c>-c copy -f mpegts pipe:1</c> (SCTE-35 capture mode), pulling
    /// SCTE-35 splice tables incrementally via <see cref="MpegTsScte35Extractor"/>
    /// and dispatching parsed events to <see cref="HandleScte35Event"/>.
    /// </summary>
    private async Task ReadScte35Async(CancellationToken ct)
    {
        var stdoutStream = _process?.StandardOutputBaseStream;
        if (stdoutStream is null)
            return;

        var buffer = new byte[4096];
        var extractor = new MpegTsScte35Extractor();

        try
        {
            // The loop also ends when the process exits, even if the token is never cancelled.
            while (!ct.IsCancellationRequested && _process is { HasExited: false })
            {
                int read;
                try
                {
                    read = await stdoutStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                }
                catch
                {
                    break; // stdout closed - process probably exited
                }

                // A zero-byte read is EOF. The loop waits 50 ms and checks again until the process
                // has exited.
                if (read <= 0)
                {
                    await Task.Delay(50, ct); // brief yield before retry on EOF
                    continue;
                }

                // Push carries incomplete packets over between reads, so tables split across
                // 4096-byte chunks are still assembled.
                foreach (var packet in extractor.Push(buffer.AsSpan(0, read)))
                {
                    var evt = Scte35Parser.TryParse(packet, 0, packet.Length);
                    // Unparseable tables (null) and unknown commands are dropped silently.
                    if (evt is not null && evt.CommandType != Scte35CommandType.Unknown)
                        HandleScte35Event(evt);
                }
            }
        }
        catch (OperationCanceledException) { /* cancelled - expected shutdown path */ }
        catch (Exception ex)
        {
            _logger?.Debug(Model.Name, $"SCTE-35 reader error: {ex.Message}");
        }
    }

    private void HandleScte35Event(Scte35Event evt)
    {
        Model.Scte35EventCount++;
        if (evt.CommandType == Scte35CommandType.SpliceInsert)
        {
            // Only splice_insert changes the in-break state; other command types are counted and
            // logged.
            Model.Scte35InAdBreak = evt.IsAdStart;
            var direction = evt.IsAdStart ? "Ad break STARTED" : "Ad break ENDED";
            var duration = evt.BreakDurationSeconds is { } d ? $" (duration: {d:F1}s)" : "";
            _logger?.Info("SCTE-35", $"[{Model.Name}] {direction}{duration} (event #{evt.SpliceEventId})");
            _eventBus.Publish(new Scte35AdEvent(Model.Id, evt.IsAdStart, evt.SpliceEventId, evt.BreakDurationSeconds));
            _webhookService?.SendNotificationAsync(
                evt.IsAdStart ? "scte35_ad_start" : "scte35_ad_end",
                new
                {
                    id = Model.Id,
                    name = Model.Name,
                    spliceEventId = evt.SpliceEventId,
                    durationSeconds = evt.BreakDurationSeconds
                },
                evt.IsAdStart ? "notifyScte35AdStart" : "notifyScte35AdEnd",
                Model.Name);
            return;
        }

        _logger?.Info("SCTE-35", $"[{Model.Name}] {evt.CommandType} detected");
    }

    private void ProcessStderrLine(string line)
    {
        // Parse all data from the single line once
        var parsedFps = ProcessOutputParser.ParseFps(line);
        // Only positive parsed values replace the stored metric. Stderr lines without progress
        // stats leave the last FPS, drop, speed and uptime in place.
        if (parsedFps > 0) _currentFps = parsedFps;

        var parsedBitrate = ProcessOutputParser.ParseBitrate(line);
        // "0k" marks a line with no bitrate. Otherwise the unit suffix is stripped before parsing
        // with the invariant culture. For example, "2500.3kbits/s" becomes 2500.3.
        if (parsedBitrate != "0k" && double.TryParse(parsedBitrate.Replace("kbits/s", "").Replace("k", ""),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var bv) && bv > 0)
            _currentBitrate = bv;

        var parsedDrop = ProcessOutputParser.ParseDrop(line);
        if (parsedDrop > 0) _currentDrop = parsedDrop;

        var parsedSpeed = ProcessOutputParser.ParseSpeed(line);
        if (parsedSpeed > 0) _currentSpeed = parsedSpeed;

        var parsedUptime = ProcessOutputParser.ParseUptime(line);
        if (parsedUptime != "00:00:00") _currentUptime = parsedUptime;

        // The drop count and check time are passed by ref, so CalculateDropRate advances its own
        // baseline on each line.
        _currentDropRate = ProcessOutputParser.CalculateDropRate(_currentDrop, ref _lastDropCount, ref _lastDropCheckTime);

        BufferOutputLine(line);

        _eventBus.Publish(new ProcessOutputLineEvent(Model.Id, Model.Name, line, DateTime.UtcNow));

        // Error pattern check
        CheckErrorPatterns(line);

        // Discontinuity-flood watcher (opt-in): count lines matching a flood signature;
        // the periodic check restarts the process after a sustained flood.
        if (Model.EnableDiscontinuityCheck && MatchesFloodPattern(line))
            Interlocked.Increment(ref _floodCount);

        if (Model.EnableStreamAnalysis)
        {
            CheckAnalysisDetections(line);
        }

        // Freeze detection - mark that new output arrived (flag set inside lock for thread safety).
        lock (_healthLock)
        {
            // The line is normalized before storing, so CheckFreezes can compare consecutive lines
            // without false differences. The flag is set under the same lock that CheckFreezes
            // reads and clears it under.
            _prevNormalizedLine = ProcessOutputParser.NormalizeLine(line);
            _hasNewOutput = true;
        }
    }

    /// Call this periodically (or from controller/publisher) to copy the current metrics
    /// and flush buffered output lines into the model.
    public void SyncToModel()
    {
        Model.CurrentFps = _currentFps;
        Model.CurrentBitrate = _currentBitrate;
        Model.CurrentUptime = DisplayUptime(DateTime.UtcNow);
        Model.CurrentDrop = _currentDrop;
        Model.CurrentSpeed = _currentSpeed;

        List<string>? toSync = null;
        lock (_outputLock)
        {
            if (_outputBuffer.Count > 0)
            {
                toSync = new List<string>(_outputBuffer);
                _outputBuffer.Clear();
            }
        }

        if (toSync != null)
        {
            foreach (var line in toSync)
            {
                Model.AddProcessOutputLine(line);
            }
        }
    }

    // -- Health check timers --

    private void StartHealthChecks()
    {
        var checkDelay = Model.ErrorCheckStartDelay;
        var freezeStart = Model.FreezesCheckStartDelay;
        var aliveStart = Model.ProcessExistCheckStartDelay;

        // Each check runs once per second after its start delay. For example, MaxNumberOfMinFps =
        // 5 means about 5 consecutive low seconds before an error.
        if (Model.CheckMinFPS)
            _fpsTimer = new(_ => CheckFps(), null, checkDelay, 1000);

        if (Model.CheckSpeed)
            _speedTimer = new(_ => CheckSpeed(), null, checkDelay, 1000);

        if (Model.CheckFreezes)
            _freezeTimer = new(_ => CheckFreezes(), null, freezeStart, 1000);

        if (Model.EnableDiscontinuityCheck)
            _floodTimer = new(_ => CheckDiscontinuityFlood(), null, 10000, 10000);

        // The alive check is created unconditionally; it is the only failure signal for software
        // that writes no progress to stderr.
        _processAliveTimer = new(_ => CheckProcessAlive(), null, aliveStart, 1000);
    }

    private void StopHealthChecks()
    {
        _fpsTimer?.Dispose(); _fpsTimer = null;
        _speedTimer?.Dispose(); _speedTimer = null;
        _freezeTimer?.Dispose(); _freezeTimer = null;
        _floodTimer?.Dispose(); _floodTimer = null;
        _processAliveTimer?.Dispose(); _processAliveTimer = null;
        _stabilityTimer?.Dispose(); _stabilityTimer = null;
    }

    private void CheckFps()
    {
        if (_isProcessError || _isStopping) return;
        // Encode warmup: encoders rarely hit their target FPS in the first seconds. Reset the
        // counter instead of accumulating so only steady-state failures trigger an error.
        if (IsInHealthWarmup(_processStartTime, Model.HealthWarmupSeconds, DateTime.UtcNow))
        {
            _lowFpsCounter = 0;
            return;
        }
        // An FPS of 0 means no progress line has been parsed yet, and it is not counted as low.
        if (_currentFps > 0 && _currentFps <= Model.MinFPS)
        {
            _lowFpsCounter++;
            _logger?.Debug(Model.Name, $"Low FPS: {_currentFps:F0} <= {Model.MinFPS} ({_lowFpsCounter}/{Model.MaxNumberOfMinFps})");
            if (_lowFpsCounter >= Model.MaxNumberOfMinFps)
                TriggerError($"Low FPS: {_currentFps} <= {Model.MinFPS}");
        }
        else
        {
            _lowFpsCounter = 0;
        }
    }

    private void CheckSpeed()
    {
        if (_isProcessError || _isStopping) return;
        if (IsInHealthWarmup(_processStartTime, Model.HealthWarmupSeconds, DateTime.UtcNow))
        {
            _lowSpeedCounter = 0;
            return;
        }
        if (_currentSpeed > 0 && _currentSpeed < Model.MinSpeed)
        {
            _lowSpeedCounter++;
            _logger?.Debug(Model.Name, $"Low speed: {_currentSpeed:F2}x < {Model.MinSpeed:F2}x ({_lowSpeedCounter}/{Model.MaxNumberOfMinSpeed})");
            if (_lowSpeedCounter >= Model.MaxNumberOfMinSpeed)
                TriggerError($"Low speed: {_currentSpeed} < {Model.MinSpeed}");
        }
        else
        {
            _lowSpeedCounter = 0;
        }
    }

    private void CheckFreezes()
    {
        if (_isProcessError || _isStopping) return;
        if (IsInHealthWarmup(_processStartTime, Model.HealthWarmupSeconds, DateTime.UtcNow))
        {
            _noOutputCounter = 0;
            _freezeCounter = 0;
            return;
        }
        // Copy under lock so StderrReader's write and this read observe the same value.
        bool hasNew;
        string currentNormalized;
        lock (_healthLock)
        {
            hasNew = _hasNewOutput;
            currentNormalized = _prevNormalizedLine;
            _hasNewOutput = false;
        }

        if (!hasNew)
        {
            // For other software, silence on stderr is normal, so only the process-alive check can
            // fail it.
            if (!_isFfmpegProcess)
                return; // Non-ffmpeg: only process exit counts as failure
            _noOutputCounter++;
            _logger?.Debug(Model.Name, $"No output: stall counter {_noOutputCounter}/{Model.MaxNumberOfFreezes}");
            if (_noOutputCounter >= Model.MaxNumberOfFreezes)
                TriggerError("No output from process (frozen)");
            return;
        }

        // An empty normalized line never counts as a repeat. Two identical non-empty snapshots in
        // a row increase the freeze counter.
        if (!string.IsNullOrEmpty(currentNormalized) && currentNormalized == _lastCheckedLine)
        {
            _freezeCounter++;
            _logger?.Debug(Model.Name, $"Freeze: identical output {_freezeCounter}/{Model.MaxNumberOfFreezes}");
            if (_freezeCounter >= Model.MaxNumberOfFreezes)
                TriggerError("Process output frozen (same data repeating)");
        }
        else
        {
            _freezeCounter = 0;
            _noOutputCounter = 0;
        }
        _lastCheckedLine = currentNormalized;
    }

    private void CheckDiscontinuityFlood()
    {
        if (_isProcessError || _isStopping) return;
        // Reads and zeroes the bucket in one atomic step. Increments from the stderr reader then
        // land in either this bucket or the next, and none is lost.
        var bucketCount = Interlocked.Exchange(ref _floodCount, 0);

        // Grace window right after start to avoid early corruption drowning out the live signal.
        if ((DateTime.UtcNow - _processStartTime).TotalMilliseconds < 30000)
        {
            _floodSustainedBuckets = 0;
            return;
        }

        // EvaluateFloodBucket owns the threshold and the sustained-bucket counter.
        var (sustained, shouldTrigger) = EvaluateFloodBucket(bucketCount, _floodSustainedBuckets);
        _floodSustainedBuckets = sustained;

        if (_floodSustainedBuckets > 0)
            _logger?.Debug(Model.Name, $"Discontinuity flood: {bucketCount}/bucket, sustained {_floodSustainedBuckets}/6");

        if (shouldTrigger)
            TriggerError(
                "Stream discontinuity flood: ≥10 lines/10s sustained for 6 buckets " +
                "— fps/speed healthy but timestamps corrupt; restarting");
    }

    /// <summary>
    /// Checks whether <paramref name="line"/> matches any known
    /// "stream-discontinuity flood" signature in
    /// <see cref="Constants.StreamFloodPatterns"/> (case-insensitive substrings).
    /// </summary>
    /// <param name="line">A single stderr line from the process.</param>
    /// <returns>
    /// <see langword="true"/> if at least one pattern is contained in the
    /// line (case-insensitively); otherwise <see langword="false"/>.
    /// </returns>
    internal static bool MatchesFloodPattern(string line)
    {
        foreach (var pattern in Constants.StreamFloodPatterns)
        {
            if (line.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Decides whether a flood bucket counts as part of a sustained run AND whether the
    /// watchdog should restart.
    /// </summary>
    /// <param name="bucketCount">Lines matching a flood signature in the bucket under test.</param>
    /// <param name="currentSustained">The sustained counter as it stood before this bucket.</param>
    /// <returns>
    /// <c>IncrementSustained</c> — the new counter (<c>currentSustained + 1</c> when the bucket
    /// holds at least 10 matching lines, <c>0</c> otherwise); <c>ShouldRestart</c> —
    /// <see langword="true"/> when the new counter reaches 6.
    /// </returns>
    internal static (int IncrementSustained, bool ShouldRestart) EvaluateFloodBucket(
        int bucketCount,
        int currentSustained)
    {
        if (bucketCount >= 10)
        {
            var next = currentSustained + 1;
            // Example: six consecutive buckets of 10 or more matches trigger the restart after
            // about 60 s of flooding. A single bucket under 10 resets the run to 0.
            return (next, next >= 6);
        }
        return (0, false);
    }

    internal void CheckProcessAlive()
    {
        if (_isProcessError || _isStopping) return;
        // _process is cleared by StopAsync; null means owning object is already gone
        var p = _process;
        // A null process while not stopping and not already in error is reported as an unexpected
        // exit.
        if (p is null)
        {
            TriggerError("Process exited unexpectedly");
            return;
        }
        if (!p.HasExited)
            return;
        // Enrich the failure with the OS exit code, translated to a readable cause
        // where one is known.
        var exitCode = p.ExitCode;
        var cause = ProcessExitCodeTranslator.Describe(exitCode);
        var reason = cause is not null
            ? $"Process exited unexpectedly — {cause}"
            : $"Process exited unexpectedly (exit code {exitCode})";
        // Buffer the reason as an output line too, so it shows in the module's output.
        BufferOutputLine($"[exit] {reason}");
        TriggerError(reason);
    }

    internal void BufferOutputLine(string line)
    {
        lock (_outputLock)
        {
            _outputBuffer.Add(line);
            // Once the buffer passes 500 lines it is cut to the newest 200. At 501 lines, 301 are
            // removed. Lines that SyncToModel has not yet drained are lost beyond that point.
            if (_outputBuffer.Count > 500)
                _outputBuffer.RemoveRange(0, _outputBuffer.Count - 200);
        }
    }

    /// <summary>
    /// Resolves the executable + arguments to run. While failed over, an operator-configured
    /// backup command replaces the primary one; otherwise the primary command is used.
    /// When failed over with no backup command configured, we fall back to the primary.
    /// </summary>
    private (string Exe, string Args) ResolveCommand()
    {
        if (_onBackup)
        {
            var backup = ResolveBackupCommand(Model.BackupSoftware, Model.BackupConfig, GetExecutablePath());
            if (backup is not null) return backup.Value;
            // No usable backup configured — fall back to the primary command.
            _onBackup = false;
            Model.IsOnBackup = false;
        }
        return (GetExecutablePath(), GenerateArguments());
    }

    // ── STREAM FAILOVER ──
    // Optional backup-input command per module. When the primary input fails
    // repeatedly, the module restarts with the backup command instead of the
    // primary one, and (optionally) returns to the primary after stability.

    /// <summary>
    /// Resolves the backup command to run, or <c>null</c> if none is usable.
    /// When the backup configuration names an existing file, the arguments are read
    /// from that file through the configuration decryptor.
    /// </summary>
    internal static (string Exe, string Args)? ResolveBackupCommand(
        string? backupSoftware, string? backupConfig, string primaryExe)
    {
        var config = (backupConfig ?? "").Trim();
        if (config.Length == 0) return null;

        var exe = (backupSoftware ?? "").Trim();
        // An empty backup software setting reuses the primary executable with the backup
        // arguments.
        if (exe.Length == 0) exe = primaryExe;
        if (string.IsNullOrWhiteSpace(exe)) return null;

        var args = config;
        try
        {
            // A backup config naming an existing file is read as encrypted arguments. Any other
            // non-empty text is used as the arguments itself.
            if (System.IO.File.Exists(config))
                args = LantaNix.Core.Crypto.ConfigDecryptor.ReadConfigFile(config) ?? "";
        }
        catch { return null; }
        return string.IsNullOrWhiteSpace(args) ? null : (exe, args);
    }

    /// <summary>True when the module should switch to its backup command after this restart.</summary>
    internal static bool ShouldFailover(
        bool enableBackup, bool hasBackupCommand, int failoverAfterRestarts, int restartCounter, bool alreadyOnBackup)
    {
        if (!enableBackup || !hasBackupCommand) return false;
        // A threshold of 0 or less turns off automatic failover even when a backup is configured.
        if (failoverAfterRestarts <= 0) return false; // disabled — no automatic failover
        if (alreadyOnBackup) return false;
        return restartCounter >= failoverAfterRestarts;
    }

    /// <summary>True when the module should return to its primary command after sustained stability.</summary>
    internal static bool ShouldReturnToPrimary(
        bool onBackup, bool autoReturnToPrimary, bool isActive, double uptimeMinutes)
    {
        if (!onBackup || !autoReturnToPrimary || !isActive) return false;
        // Five minutes of uptime on the backup is required. isActive is passed as true by the
        // stability check, which has already confirmed the status is active.
        return uptimeMinutes >= 5;
    }

    private void SetFailoverState(bool onBackup, string reason)
    {
        // Repeated calls with the same state are no-ops, so the log, event and webhook fire once
        // per actual switch.
        if (_onBackup == onBackup) return;
        _onBackup = onBackup;
        Model.IsOnBackup = onBackup;
        var msg = onBackup ? "switched to BACKUP command" : "returned to PRIMARY command";
        _logger?.Warning(Model.Name, $"Failover: {msg} — {reason}");
        BufferOutputLine($"[failover] {msg} — {reason}");
        _eventBus.Publish(new ProcessFailoverEvent(Model.Id, onBackup, reason));
        _webhookService?.SendNotificationAsync("input_failover", new
        {
            id = Model.Id,
            name = Model.Name,
            type = Model.Type,
            backup = onBackup,
            reason,
            description = Model.Description
        }, "notifyInputFailover", Model.Name, reason);
    }

    private void CheckErrorPatterns(string line)
    {
        if (_isProcessError || _isStopping) return;
        if (string.IsNullOrWhiteSpace(line)) return;

        // Expire old pattern matches — only count matches within last 2 minutes
        var elapsed = DateTime.UtcNow - _patternWindowStart;
        // The window is fixed, not sliding. Every 120 s the count restarts from 0, so matches
        // spread across a window boundary may never add up to MaxNumberOfErrors.
        if (elapsed.TotalSeconds > Constants.ErrorWindowSeconds)
        {
            _errorPatternCounter = 0;
            _patternWindowStart = DateTime.UtcNow;
        }

        bool matched = false;

        // Check default error patterns
        foreach (var pattern in Constants.DefaultErrorPatterns)
        {
            if (line.Contains(pattern, StringComparison.OrdinalIgnoreCase))
            {
                matched = true;
                break;
            }
        }

        // Check global error patterns (if enabled)
        if (!matched && Model.UseGlobalErrorPatterns && _configStore != null)
        {
            try
            {
                // Settings are loaded for each line that reaches this step. Any exception is
                // swallowed, so a failed load counts as no match instead of stopping the reader.
                var settings = _configStore.LoadSettings();
                foreach (var pattern in settings.ErrorPatterns)
                {
                    if (!string.IsNullOrWhiteSpace(pattern) && line.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                    {
                        matched = true;
                        break;
                    }
                }
            }
            catch { }
        }

        // Check local error patterns
        if (!matched)
        {
            foreach (var pattern in Model.LocalErrorPatterns)
            {
                if (!string.IsNullOrWhiteSpace(pattern) && line.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                {
                    matched = true;
                    break;
                }
            }
        }

        if (matched)
        {
            _errorPatternCounter++;
            _logger?.Debug(Model.Name, $"Error pattern matched ({_errorPatternCounter}/{Model.MaxNumberOfErrors}): {line.Trim()}");
            if (_errorPatternCounter >= Model.MaxNumberOfErrors)
            {
                TriggerError($"Error pattern matched ({_errorPatternCounter}x in 120s): {line.Trim()}");
            }
        }
    }

    /// <summary>
    /// Detect black frames, silence, frozen frames and low volume in FFmpeg stderr output,
    /// increment the model's counters, log them and optionally trigger a restart.
    /// </summary>
    private void CheckAnalysisDetections(string line)
    {
        if (_isProcessError || _isStopping) return;
        // No detections are counted until AnalysisStartDelay has passed since launch.
        if (DateTime.UtcNow < _analysisStartTimeUtc) return; // Analysis grace period

        var detection = StreamAnalysisDetector.Detect(line);

        if (detection.BlackDetected)
        {
            Model.AnalysisBlackCount++;
            _logger?.Debug(Model.Name, $"Black frame detected ({Model.AnalysisBlackCount}/{Model.MaxBlackFrameViolations})");
        }

        if (detection.SilenceDetected)
        {
            Model.AnalysisSilenceCount++;
            _logger?.Debug(Model.Name, $"Silence detected ({Model.AnalysisSilenceCount}/{Model.MaxSilenceViolations})");
        }

        if (detection.FreezeDetected)
        {
            Model.AnalysisFreezeCount++;
            _logger?.Debug(Model.Name, $"Freeze detected ({Model.AnalysisFreezeCount}/{Model.MaxFreezeViolations})");
        }

        // Volume is judged only when a loudness value was parsed and the volume check is on. A
        // level below the minimum counts one violation.
        if (detection.LufsValue != null && Model.AnalysisCheckVolume)
        {
            if (detection.LufsValue.Value < Model.MinVolumeLUFS)
            {
                Model.AnalysisVolumeCount++;
                _logger?.Debug(Model.Name, $"Low volume: {detection.LufsValue.Value:F1} LUFS < {Model.MinVolumeLUFS} LUFS");
            }
        }

        // Optional auto-restart when analysis violations exceed thresholds.
        if (Model.AnalysisRestartOnProblems)
        {
            string? reason = null;
            // Only the first exceeded check in this order becomes the reason, so one line triggers
            // at most one restart.
            if (Model.AnalysisCheckBlackFrames && Model.AnalysisBlackCount >= Model.MaxBlackFrameViolations)
                reason = $"Black frames ({Model.AnalysisBlackCount})";
            else if (Model.AnalysisCheckSilence && Model.AnalysisSilenceCount >= Model.MaxSilenceViolations)
                reason = $"Silence ({Model.AnalysisSilenceCount})";
            else if (Model.AnalysisCheckFreeze && Model.AnalysisFreezeCount >= Model.MaxFreezeViolations)
                reason = $"Frozen frames ({Model.AnalysisFreezeCount})";
            else if (Model.AnalysisCheckVolume && Model.AnalysisVolumeCount >= Model.MaxVolumeViolations)
                reason = $"Low volume ({Model.AnalysisVolumeCount})";

            if (reason != null)
            {
                _logger?.Warning(Model.Name, $"Stream analysis: {reason} — triggering restart");
                TriggerError($"Stream analysis: {reason}");
            }
        }

        // Reset counters after each analysis window (5 minutes)
        if ((DateTime.UtcNow - _analysisWindowStart).TotalSeconds > 300)
        {
            Model.ResetAnalysisCounters();
            _analysisWindowStart = DateTime.UtcNow;
        }
    }

    private void TriggerError(string reason)
    {
        // Prevent double-trigger
        if (_isProcessError) return;
        _isProcessError = true;

        _eventBus.Publish(new ProcessErrorEvent(Model.Id, reason));
        var notificationType = reason.StartsWith("Stream analysis:", StringComparison.OrdinalIgnoreCase)
            ? "stream_analysis_error"
            : "process_error";
        _webhookService?.SendNotificationAsync(notificationType, new
        {
            id = Model.Id,
            name = Model.Name,
            type = Model.Type,
            pid = _process?.Pid ?? 0,
            reason,
            description = Model.Description
        }, "notifyProcessError", Model.Name, reason);

        // Auto-restart if enabled and within retry limit
        if (Model.IsRestart && (Model.MaxNumberOfRestarts == 0 || Model.RestartCounter < Model.MaxNumberOfRestarts))
        {
            FireAndForgetLifecycle(RestartWithBackoffAsync, "Auto-restart");
        }
        else
        {
            // No auto-restart — stop and signal fatal error in one lifecycle call.
            FireAndForgetLifecycle(() => StopAsync(), "Stop after fatal error");
        }
    }

    /// <summary>
    /// Stops the process, waits a jittered backoff, then starts again. Possibly failing over to the
    /// backup on the way. Any operator stop during these steps cancels the relaunch.
    /// </summary>
    private async Task RestartWithBackoffAsync()
    {
        // An operator stop observed up to this point wins over the crash that triggered this
        // restart — never bring a module back up that was just asked to stop.
        var stopGen = Volatile.Read(ref _userStopGen);
        await StopViaGateAsync();
        if (Volatile.Read(ref _userStopGen) != stopGen) return;
        _restartPending = true;
        // Re-check after publishing the flag: a stop that landed in between has already
        // cleared it and must still win.
        if (Volatile.Read(ref _userStopGen) != stopGen) { _restartPending = false; return; }
        // attempt is read before the increment, so the first restart computes the delay for
        // counter 0, which is 2 s.
        var attempt = Model.RestartCounter;
        Model.RestartCounter++;

        // Repeated primary failures → switch to the configured backup input command.
        if (Model.EnableBackup && !_onBackup)
        {
            var backup = ResolveBackupCommand(Model.BackupSoftware, Model.BackupConfig, GetExecutablePath());
            // Uses the counter after the increment. With FailoverAfterRestarts = 3, the third
            // consecutive restart is the one that switches to the backup.
            if (ShouldFailover(Model.EnableBackup, backup is not null,
                Model.FailoverAfterRestarts, Model.RestartCounter, _onBackup))
            {
                SetFailoverState(true, $"{Model.RestartCounter} consecutive restart(s) of the primary command");
            }
        }

        SetStatus("restarting");
        var max = Model.MaxNumberOfRestarts == 0 ? "∞" : Model.MaxNumberOfRestarts.ToString();
        _logger?.Info(Model.Name, $"Restarting (attempt {Model.RestartCounter}/{max})...");

        // Exponential backoff: 2s, 4s, 8s, 16s, 32s, 60s max
        // Jitter prevents multi-module lockstep restart storms.
        //
        // The delay uses its own token so that a user stop during the backoff
        // (StopAsync cancels _restartDelayCts) ends this restart promptly.
        var restartDelay = ApplyRestartJitter(ComputeRestartDelayMs(Model.EnableBackoffDelay, attempt));
        var delayCts = new CancellationTokenSource();
        try
        {
            _restartDelayCts = delayCts;
            try
            {
                await Task.Delay(restartDelay, delayCts.Token);
            }
            catch (OperationCanceledException)
            {
                return; // StopAsync asked us to stand down during the backoff
            }
            finally
            {
                _restartDelayCts = null;
            }
            // A stop that raced the end of the delay clears the flag and bumps the
            // generation; either one suppresses the relaunch.
            if (!_restartPending || Volatile.Read(ref _userStopGen) != stopGen) return;
            _restartPending = false;
            // StartAsync takes the lifecycle gate again. The status is now "restarting", which the
            // early exit in StartCoreAsync does not block.
            await StartAsync();
        }
        finally
        {
            delayCts?.Dispose();
        }
    }

    /// <summary>
    /// Exponential-backoff base delay before a process-crash restart, in milliseconds.
    /// When <paramref name="enableBackoff"/> is <see langword="false"/>,
    /// the flat <c>2000 ms</c> is always returned. When the flag is <c>true</c>, the delay
    /// scales as <c>2000 · 2^min(restartCounter, 5)</c> and caps at <c>60000 ms</c>.
    /// </summary>
    /// <param name="enableBackoff">Caller flag indicating whether to apply exponential backoff.</param>
    /// <param name="restartCounter">
    /// The cumulative restart counter — read BEFORE the increment so attempt #1
    /// reads <c>0</c> and waits <c>2 s</c>.
    /// </param>
    /// <returns>
    /// The computed base delay in milliseconds, before jitter: 2 s, 4 s, 8 s, 16 s, 32 s, 60 s
    /// for restarts 0..5+.
    /// </returns>
    internal static int ComputeRestartDelayMs(bool enableBackoff, int restartCounter)
    {
        if (!enableBackoff) return Constants.BackoffBaseMs;
        var power = Math.Min(restartCounter, Constants.BackoffMaxShift);
        // Example: restartCounter 3 gives 2000 · 8 = 16000 ms. Counter 5 gives 2000 · 32 = 64000,
        // which the outer Min caps to 60000. Capping the shift at 5 keeps 1 << power from growing
        // without bound on long restart runs.
        return Math.Min(Constants.BackoffBaseMs * (1 << power), Constants.BackoffCapMs);
    }

    /// <summary>
    /// Decides whether the process is still inside its health warmup window. While it is,
    /// the low-FPS / low-speed / freeze counters are zeroed instead of accumulated.
    /// </summary>
    /// <param name="processStartTimeUtc">The UTC instant the current process was started.</param>
    /// <param name="warmupSeconds">
    /// The configured warmup window, in seconds. <c>0</c> or negative makes
    /// the predicate always <see langword="false"/>.
    /// </param>
    /// <param name="nowUtc">The current UTC instant.</param>
    /// <returns>
    /// <see langword="true"/> when
    /// <c>warmupSeconds &gt; 0 &amp;&amp; (nowUtc - processStartTimeUtc).TotalSeconds &lt; warmupSeconds</c>;
    /// otherwise <see langword="false"/>.
    /// </returns>
    internal static bool IsInHealthWarmup(
        DateTime processStartTimeUtc, int warmupSeconds, DateTime nowUtc)
    {
        if (warmupSeconds <= 0) return false;
        return (nowUtc - processStartTimeUtc).TotalSeconds < warmupSeconds;
    }

    /// <summary>
    /// ±25% symmetric jitter around <paramref name="delayMs"/> so modules failing
    /// on the same input outage stagger their restarts instead of restarting in lockstep.
    /// </summary>
    /// <param name="delayMs">
    /// The base delay produced by <see cref="ComputeRestartDelayMs"/>.
    /// Negative or zero values are returned unchanged.
    /// </param>
    /// <returns>
    /// <c>delayMs</c> unchanged when <c>delayMs &lt;= 0</c>. Otherwise
    /// <c>delayMs - delayMs/4 + Random.Next(0, 2·(delayMs/4)+1)</c>,
    /// i.e. an integer in <c>[0.75·delayMs, 1.25·delayMs]</c>.
    /// </returns>
    private static int ApplyRestartJitter(int delayMs)
    {
        if (delayMs <= 0)
            return delayMs;
        var jitter = delayMs / 4;
        // Example: 16000 ms gives jitter 4000, so the result is 12000 plus a value from 0 to 8000,
        // which is 12000..20000 ms. The +1 is needed because Random.Next excludes its upper bound.
        return delayMs - jitter + System.Random.Shared.Next(0, (2 * jitter) + 1);
    }

    private void CheckStabilityReset()
    {
        // Only a running process is judged; while stopping or restarting, the counter is left
        // untouched.
        if (Model.Status != "active") return;
        var uptimeMinutes = (DateTime.UtcNow - _processStartTime).TotalMinutes;
        // After 5 minutes of uptime the process is considered stable again.
        if (uptimeMinutes < 5) return;
        // Resetting the counter after 5 stable minutes means the next crash backs off from 2 s
        // again, and FailoverAfterRestarts counts only recent failures.
        Model.RestartCounter = 0;

        // Return to the primary command once the module has run stably for a while
        // on the backup command (Model.AutoReturnToPrimary).
        if (ShouldReturnToPrimary(_onBackup, Model.AutoReturnToPrimary, true, uptimeMinutes))
        {
            SetFailoverState(false, "stable on the backup command for 5 min");
            // Restart on the primary command.
            FireAndForgetLifecycle(SwitchCommandAsync, "Return to primary command");
        }
    }

    /// <summary>Stop and start again so ResolveCommand picks the now-active command (primary ↔ backup).</summary>
    private async Task SwitchCommandAsync()
    {
        // The same generation guard as the restart path: a stop that arrives during the switch
        // keeps the module stopped.
        var stopGen = Volatile.Read(ref _userStopGen);
        await StopViaGateAsync();
        if (Volatile.Read(ref _userStopGen) != stopGen) return;
        await StartAsync();
    }

    private void SetStatus(string newStatus)
    {
        // After Dispose no status change is written or published.
        if (Volatile.Read(ref _disposed) != 0)
            return;
        var oldStatus = Model.Status;
        if (oldStatus != newStatus)
        {
            Model.Status = newStatus;
            _eventBus.Publish(new ModuleStatusChangedEvent(Model.Id, oldStatus, newStatus));
        }
    }

    public virtual void Dispose()
    {
        lock (_resourceGate)
        {
            // Disposing again returns at once; the exchange makes the first call the only one that
            // tears down.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

            // LIFECYCLE: cancel backoff restart before killing process so CheckProcessAlive doesn't trigger restart
            _restartPending = false;
            // The bump makes any restart or command switch in flight give up after its current
            // await.
            Interlocked.Increment(ref _userStopGen);
            try
            {
                // Derived resources are released before the process is killed. The finally still
                // runs the teardown if the hook throws.
                DisposeModuleResources();
            }
            finally
            {
                StopHealthChecks();
                try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
                _cts?.Dispose();
                try { _restartDelayCts?.Cancel(); } catch (ObjectDisposedException) { }

                try
                {
                    // Kill process TREE, but only if PID still ours.
                    if (TrackedPidIsStillOurs())
                        _processManager.KillProcessTree(_processPid);
                }
                finally
                {
                    // Close every handle the module took ownership of.
                    try { _jobHandle?.Dispose(); }
                    finally { _process?.Dispose(); }
                }

                GC.SuppressFinalize(this);
            }
        }
    }
    public int ProcessId => _processPid;

    /// <summary>
    /// Either a handle or a recorded PID counts as owning, so a PID whose handle was already
    /// dropped is still cleaned up.
    /// </summary>
    private bool OwnsProcess =>
        _process is not null || _processPid != 0;

    /// <summary>
    /// The uptime to show. ffmpeg prints its own `time=` figure, so for ffmpeg the parsed
    /// <see cref="_currentUptime"/> is used; for other software the wall-clock age of the
    /// process since it was launched is shown.
    /// </summary>
    /// <param name="nowUtc">Current UTC instant (injected for testability).</param>
    /// <returns>The uptime string to show.</returns>
    internal string DisplayUptime(DateTime nowUtc)
    {
        // ffmpeg uptime comes from its own time= figure. Without a running process or a start
        // time, the last parsed value is also returned.
        if (_isFfmpegProcess || _processPid == 0 || _processStartTime == default)
            return _currentUptime;
        return ProcessOutputParser.FormatUptime(nowUtc - _processStartTime);
    }

    private void ReleaseOwnedProcess(bool reportIfAlive)
    {
        var oldPid = _processPid;
        // A dropped `_process` reference never proves the OS process is gone, and a
        // duplicate process publishing the same outputs must not survive a restart.
        var stillRunning = TrackedPidIsStillOurs();
        if (!stillRunning)
        {
            try { stillRunning = _process is not null && !_process.HasExited; }
            catch (InvalidOperationException)
            {
                stillRunning = false; // already reaped
            }
        }

        if (stillRunning)
        {
            if (reportIfAlive)
                _logger?.Error(Model.Name,
                    $"A previous ffmpeg/process (PID {oldPid}) was still running when the module started again — ended it so two copies never publish at once",
                    null);
            // The identity is checked again right before the kill. Otherwise the handle-based kill
            // is used, which cannot reach a recycled PID.
            if (TrackedPidIsStillOurs())
                _processManager.KillProcessTree(oldPid);
            else
            {
                try { _process?.Kill(true); }
                catch { /* process already gone or not this module's anymore */ }
            }
        }

        // Cancel the old per-attempt token so tasks still running for the replaced
        // process stop.
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }

        // Release the job and process handles.
        try { _jobHandle?.Dispose(); } catch { }
        _jobHandle = null;

        try { _process?.Dispose(); } catch { }
        _process = null;

        if (oldPid != 0)
            _processManager.RemovePid(oldPid);
        _processPid = 0;
        _processOsStartUtc = null;
    }

    private bool TrackedPidIsStillOurs()
    {
        var pid = _processPid;
        
        // Process identity: the PID is only ours while the OS start time of the process
        // behind it matches the one recorded at launch, so a recycled PID is never killed.
        var startTime = _processOsStartUtc;
        // With no PID or no recorded start time, ownership cannot be proven, so callers skip the
        // tree kill.
        if (pid == 0 || startTime is not { } expectedStart)
            return false;
        // No start time for this PID means no process holds it now, so there is nothing of ours to
        // kill.
        if (_processManager.GetProcessStartTimeUtc(pid) is not { } actualStart)
            return false;
        
        // Start times within one second of each other count as the same process.
        return Math.Abs((actualStart - expectedStart).TotalSeconds) < 1;
    }
}
