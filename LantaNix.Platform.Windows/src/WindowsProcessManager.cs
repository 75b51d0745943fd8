using LantaNix.Core.Abstractions;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Platform.Windows.Interop;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LantaNix.Platform.Windows;

/// <summary>
/// Manages all child processes (FFmpeg, go2rtc, mediamtx) on Windows.
/// Features: NUMA affinity, priority classes, process-tree kills and PID tracking
/// for reaping orphans of a previous session.
/// </summary>
public sealed class WindowsProcessManager : IProcessManager
{
    /// <summary>
    /// Every read-modify-write of the PID file goes through _pidLock, so concurrent RecordPid and
    /// RemovePid calls cannot drop each other's entries.
    /// </summary>
    private readonly string _pidFilePath;
    private readonly object _pidLock = new();

    public WindowsProcessManager(string dataPath) => _pidFilePath = Path.Combine(dataPath, "pids.json");

    public IProcessHandle? Start(ProcessStartOptions options)
    {
        var psi = new ProcessStartInfo
        {
            FileName = options.FileName,
            Arguments = options.Arguments,
            WorkingDirectory = options.WorkingDirectory ?? "",
            RedirectStandardInput = options.RedirectStandardInput,
            RedirectStandardOutput = options.RedirectStandardOutput,
            RedirectStandardError = options.RedirectStandardError,
            CreateNoWindow = options.CreateNoWindow,
            UseShellExecute = false,
        };

        // Removal runs on the inherited environment copy in psi, so the child starts without these
        // variables while this process keeps them.
        foreach (var v in options.EnvironmentVariablesToRemove)
            psi.Environment.Remove(v);

        var proc = new Process { StartInfo = psi };
        proc.Start();

        // Priority and affinity are applied only after Start, so for a short window the child runs
        // with default priority on any processor.
        try
        {
            proc.PriorityClass = MapPriority(options.Priority);
        }
        catch { }

        // Node 0 is treated as "no affinity requested", so a caller can never explicitly pin a
        // child to node 0 through Start.
        if (options.NumaNode > 0)
        {
            try { SetAffinityInternal(proc, options.NumaNode); } catch { }
        }

        return new ProcessHandleWrapper(proc);
    }

    /// <summary>
    /// Invoked with a short diagnostic when a managed child process cannot be opened,
    /// cannot be killed, or survives termination. The platform assembly has no logging
    /// dependency, so the host app subscribes this and forwards the outcome to its log.
    /// </summary>
    public static Action<string>? OnKillFailed { get; set; }

    /// <summary>
    /// Terminates the whole child *process tree*. Kill(true) walks the tree; the call then
    /// waits a bounded time for the root to exit so a caller that immediately rebinds a
    /// socket doesn't race the dying tree.
    /// Tolerant of the process already being gone (PID reused or exited first).
    /// </summary>
    public void KillProcessTree(int pid)
    {
        // Reports a failed or incomplete kill. Never throws: a logging sink must not take
        // the caller down.
        void Report(string reason)
        {
            try { OnKillFailed?.Invoke(reason); } catch { }
        }

        // PID 0 is the System Idle Process and is never a managed child.
        if (pid == 0) return;
        Process proc;
        try
        {
            proc = Process.GetProcessById(pid);
        }
        catch (ArgumentException) { return; }          // already gone — nothing to kill
        catch (Exception e)
        {
            Report($"cannot open PID {pid}: {e.Message}");
            return;
        }

        using (proc)
        {
            // The name is read before the kill because ProcessName throws once the process has
            // exited.
            string name = "?"; try { name = proc.ProcessName; } catch { }
            // An InvalidOperationException here means the root already exited, so the method
            // returns without waiting or reporting.
            try { proc.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { return; }  // exited between Get and Kill
            catch (Exception e) { Report($"kill of {name} (PID {pid}) failed: {e.Message}"); }
            try
            {
                // The wait only covers the root; descendants killed by the tree walk are not
                // waited on. With 5000 ms, the message reads "still running 5 s after kill".
                if (!proc.WaitForExit(KillWaitMs)) Report($"{name} (PID {pid}) still running {KillWaitMs / 1000} s after kill");
            }
            // Exited between the kill and this wait, or the handle went stale.
            // The destructive op already happened — not a failure.
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                return;
            }
        }
    }

    // Bounded wait after Kill(true), so a child that fails to die cannot stall
    // shutdown for every child behind it.
    private const int KillWaitMs = 5000;

    public DateTime? GetProcessStartTimeUtc(int pid)
    {
        if (pid == 0) return null;
        // A PID that no longer exists, or one that cannot be opened, yields null rather than an
        // exception.
        try { using var p = Process.GetProcessById(pid); return p.StartTime.ToUniversalTime(); }
        catch { return null; }
    }

    public void SetPriority(IProcessHandle handle, ProcessPriority priority)
    {
        try
        {
            // The process is reopened by PID, so if the PID was reused this sets the priority of
            // whatever process now holds it.
            var proc = Process.GetProcessById(handle.Pid);
            proc.PriorityClass = MapPriority(priority);
        }
        catch { }
    }

    public void SetAffinity(IProcessHandle handle, uint numaNode)
    {
        try { SetAffinityInternal(Process.GetProcessById(handle.Pid), numaNode); } catch { }
    }

    public IReadOnlyList<uint> GetAvailableNumaNodes()
    {
        var nodes = new List<uint>();
        if (Kernel32.GetNumaHighestNodeNumber(out var highest))
        {
            // Node numbers can be sparse, so each index up to the highest is probed and only nodes
            // whose mask query succeeds are listed.
            for (uint i = 0; i <= highest; i++)
            {
                if (Kernel32.GetNumaNodeProcessorMask(i, out _))
                    nodes.Add(i);
            }
        }
        return nodes;
    }

    // ─── PID tracking ─────────────────────────────────────────────────────

    public void RecordPid(int pid)
    {
        lock (_pidLock)
        {
            try
            {
                var pids = LoadPids();
                // Duplicates are skipped, so the file holds each PID at most once.
                if (!pids.Contains(pid)) pids.Add(pid);
                SavePids(pids);
            }
            catch { }
        }
    }

    public void RemovePid(int pid)
    {
        lock (_pidLock)
        {
            try
            {
                var pids = LoadPids();
                // Removing an absent PID is a no-op, but the file is still rewritten.
                pids.Remove(pid);
                SavePids(pids);
            }
            catch { }
        }
    }

    /// <summary>
    /// Kills orphaned child processes from a previous session.
    /// Reads PID list, kills matching processes that match our known names.
    /// Never uses pkill — only targeted PID kills.
    /// </summary>
    public IReadOnlyList<ReapedProcess> KillStalePids(string pidFilePath)
    {
        var reaped = new List<ReapedProcess>();
        lock (_pidLock)
        {
            try
            {
                var pids = LoadPids();
                foreach (var pid in pids)
                {
                    // A zeroed PID entry is skipped, so a corrupt record never targets the idle
                    // process.
                    if (pid == 0) continue;
                    try
                    {
                        using var proc = Process.GetProcessById(pid);
                        var name = proc.ProcessName.ToLowerInvariant();
                        // Only kill if it's one of our known processes
                        if (Constants.ManagedProcessNames.Any(n => name.Contains(n)))
                        {
                            var tag = Describe(proc);
                            proc.Kill(entireProcessTree: true);
                            reaped.Add(tag);
                        }
                    }
                    catch { }
                }
                // The file is cleared after the pass, even for entries that could not be killed,
                // so each stale PID is attempted only once.
                SavePids(new List<int>());
            }
            catch { }
        }
        return reaped;
    }

    /// <summary>Captures identity before the kill — afterwards the handle is dead and <c>MainModule</c> unqueriable.</summary>
    private static ReapedProcess Describe(Process proc)
    {
        string? path = null;
        DateTime? started = null;
        try { path = proc.MainModule?.FileName; } catch { }
        try { started = proc.StartTime.ToUniversalTime(); } catch { }
        return new ReapedProcess(proc.Id, proc.ProcessName, path, started);
    }

    /// <summary>
    /// Kills every running process whose executable path is one of the managed children.
    ///
    /// Unlike <see cref="KillStalePids"/> — which trusts a PID file and so can kill an unrelated
    /// process that merely inherited a recycled PID — this matches on the full executable path.
    /// That identity survives a reboot: PIDs are reassigned, a real running process is
    /// recognisable because it is literally the same binary. It also holds when the PID file is
    /// absent or unreadable, which is exactly the case a crash leaves behind.
    /// </summary>
    public IReadOnlyList<ReapedProcess> KillOrphansByPath(IReadOnlyList<string> executablePaths)
    {
        var reaped = new List<ReapedProcess>();
        if (executablePaths == null || executablePaths.Count == 0) return reaped;

        // Resolve once so a relative path and its absolute form compare equal.
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in executablePaths)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            // If a path cannot be resolved, the raw string is kept so it can still match exactly.
            try { wanted.Add(Path.GetFullPath(p)); }
            catch { wanted.Add(p); }
        }
        if (wanted.Count == 0) return reaped;

        Process[] all;
        try { all = Process.GetProcesses(); } catch { return reaped; }

        foreach (var proc in all)
        {
            try
            {
                // Cheap name filter first — MainModule is comparatively slow,
                // and most of the system's processes are not in our set.
                var name = proc.ProcessName.ToLowerInvariant();
                if (!Constants.ManagedProcessNames.Any(n => name.Contains(n))) continue;

                // MainModule is unavailable for processes we cannot open — those are not ours,
                // skip them.
                string? path = null;
                try { path = proc.MainModule?.FileName; } catch { }
                // The set compares case-insensitively, matching Windows path semantics, so
                // "C:\Tools\FFmpeg.exe" equals "c:\tools\ffmpeg.exe".
                if (path == null || !wanted.Contains(path)) continue;

                var tag = Describe(proc);
                proc.Kill(entireProcessTree: true);
                reaped.Add(tag);
            }
            catch { }
            finally { try { proc.Dispose(); } catch { } }
        }
        return reaped;
    }

    /// <summary>
    /// Lists the live processes with one of the given <paramref name="names"/> that are children
    /// of this process. The parent is read through <c>NtQueryInformationProcess</c>
    /// (<c>InheritedFromUniqueProcessId</c>). Parent == our id alone is not trusted across PID
    /// reuse — the child must also have started at or after us.
    /// </summary>
    public IReadOnlyList<ChildProcessInfo> ListChildProcesses(System.Collections.Generic.IReadOnlyCollection<string> names)
    {
        var found = new List<ChildProcessInfo>();
        int selfPid = Environment.ProcessId;
        DateTime selfStart;
        try
        {
            using var self = Process.GetCurrentProcess();
            selfStart = self.StartTime.ToUniversalTime();
        }
        catch { return found; }                        // can't anchor ownership — report nothing

        foreach (var name in names)
        {
            Process[] candidates;
            try { candidates = Process.GetProcessesByName(name); } catch { continue; }
            foreach (var proc in candidates)
            {
                // Process.GetProcessesByName gives back disposable handles — wrap every one,
                // kept or rejected, so the loop isn't leaking a handle per candidate scanned.
                using (proc)
                {
                    try
                    {
                        // Information class 0 is ProcessBasicInformation; any nonzero NTSTATUS
                        // means the parent cannot be read, so the candidate is skipped.
                        if (Interop.Kernel32.NtQueryInformationProcess(
                                proc.Handle, 0,
                                out var pbi,
                                Marshal.SizeOf<Interop.Kernel32.PROCESS_BASIC_INFORMATION>(),
                                out _) != 0)
                            continue;

                        if ((int)pbi.InheritedFromUniqueProcessId != selfPid) continue;

                        DateTime childStart = proc.StartTime.ToUniversalTime();
                        // When a parent exits and its PID is recycled to this process, old
                        // processes can report our PID as their parent. Requiring a start time at
                        // or after ours filters them out.
                        if (childStart < selfStart) continue;  // belongs to an older, recycled id

                        found.Add(new ChildProcessInfo(proc.Id, proc.ProcessName, childStart));
                    }
                    catch { }
                }
            }
        }
        return found;
    }

    // ─── Private ──────────────────────────────────────────────────────────

    private List<int> LoadPids()
    {
        try
        {
            // A missing, unreadable or malformed file, or one without "oldPids", all load as an
            // empty list.
            if (!File.Exists(_pidFilePath)) return new();
            var json = File.ReadAllText(_pidFilePath);
            var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("oldPids", out var arr))
                return arr.EnumerateArray().Select(e => e.GetInt32()).ToList();
        }
        catch { }
        return new();
    }

    private void SavePids(List<int> pids)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(new { oldPids = pids });
        // Write then replace: a crash (or power loss) mid-write must not leave the
        // file truncated — LoadPids failing returns empty and orphans are never
        // reaped on the next start.
        var dir = Path.GetDirectoryName(_pidFilePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        var tmp = _pidFilePath + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, _pidFilePath, overwrite: true);
    }

    // ─── NUMA helpers ─────────────────────────────────────────────────────

    private static void SetAffinityInternal(Process process, uint numaNode)
    {
        if (Kernel32.GetNumaNodeProcessorMask(numaNode, out var mask) && mask != 0)
        {
            // The node mask must be nonzero, because a zero affinity mask is invalid. The return
            // value of SetProcessAffinityMask is ignored.
            Kernel32.SetProcessAffinityMask(process.Handle, (IntPtr)mask);
        }
    }

    /// <summary>
    /// Unknown enum values fall back to Normal instead of throwing.
    /// </summary>
    private static ProcessPriorityClass MapPriority(ProcessPriority priority) => priority switch
    {
        ProcessPriority.Idle        => ProcessPriorityClass.Idle,
        ProcessPriority.BelowNormal => ProcessPriorityClass.BelowNormal,
        ProcessPriority.Normal      => ProcessPriorityClass.Normal,
        ProcessPriority.AboveNormal => ProcessPriorityClass.AboveNormal,
        ProcessPriority.High        => ProcessPriorityClass.High,
        ProcessPriority.RealTime    => ProcessPriorityClass.RealTime,
        _                           => ProcessPriorityClass.Normal,
    };
}
