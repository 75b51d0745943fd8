using LantaNix.Core.Abstractions.Platform;
using LantaNix.Platform.Windows.Interop;
using System.Runtime.InteropServices;

namespace LantaNix.Platform.Windows;

/// <summary>
/// Binds each child process to a Job Object with KILL_ON_JOB_CLOSE, so the OS kills the child when
/// this process dies without stopping it (crash, kill from Task Manager): the orphan crash-net.
/// When no job can be made the child keeps running without the net and <see cref="OnDegraded"/>
/// is told why.
/// </summary>
public sealed class WindowsJobManager : IJobManager
{
    /// <summary>
    /// Invoked with a short reason whenever a process is left without its job. The platform
    /// assembly has no logging dependency, so the host app subscribes this.
    /// </summary>
    public static Action<string>? OnDegraded { get; set; }

    public IDisposable CreateJob(IProcessHandle process)
    {
        if (!OperatingSystem.IsWindows())
            return Degraded($"job objects are not available on {RuntimeInformation.OSDescription} (PID {process.Pid})");

        IntPtr job = Kernel32.CreateJobObject(IntPtr.Zero, null);
        if (job == IntPtr.Zero)
            return Degraded($"CreateJobObject failed, error {Marshal.GetLastWin32Error()} (PID {process.Pid})");

        var info = new Kernel32.JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
        info.BasicLimitInformation.LimitFlags = Kernel32.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
        if (!Kernel32.SetInformationJobObject(job, Kernel32.JobObjectExtendedLimitInformation, ref info,
                (uint)Marshal.SizeOf<Kernel32.JOBOBJECT_EXTENDED_LIMIT_INFORMATION>()))
        {
            var error = Marshal.GetLastWin32Error();
            Kernel32.CloseHandle(job);
            return Degraded($"SetInformationJobObject failed, error {error} (PID {process.Pid})");
        }

        IntPtr proc = Kernel32.OpenProcess(Kernel32.PROCESS_SET_QUOTA | Kernel32.PROCESS_TERMINATE, false, process.Pid);
        bool assigned = proc != IntPtr.Zero && Kernel32.AssignProcessToJobObject(job, proc);
        var assignError = Marshal.GetLastWin32Error();
        if (proc != IntPtr.Zero) Kernel32.CloseHandle(proc);
        if (!assigned)
        {
            Kernel32.CloseHandle(job);
            return Degraded($"AssignProcessToJobObject failed, error {assignError} (PID {process.Pid})");
        }
        return new JobHandle(job);
    }

    /// <summary>Reports the reason (never throws) and hands back a handle that owns no job.</summary>
    private static IDisposable Degraded(string reason)
    {
        try { OnDegraded?.Invoke(reason); } catch { }
        return new JobHandle(IntPtr.Zero);
    }

    /// <summary>Owns the job handle; closing it ends the job and, with it, the processes inside.</summary>
    private sealed class JobHandle : IDisposable
    {
        private IntPtr _job;

        public JobHandle(IntPtr job) => _job = job;

        public void Dispose()
        {
            var job = Interlocked.Exchange(ref _job, IntPtr.Zero);
            if (job != IntPtr.Zero && OperatingSystem.IsWindows()) Kernel32.CloseHandle(job);
        }
    }
}
