using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace LantaNix.UI.Desktop.Services;

/// <summary>
/// Keeps one desktop copy per user session: a named mutex is held from start to exit. A second
/// start finds it taken, brings the running copy's window to the front and exits.
/// </summary>
internal static class SingleInstanceGuard
{
    private const string MutexName = "LantaNix.UI.Desktop.SingleInstance";
    private static Mutex? _mutex;

    public static bool TryAcquire()
    {
        try
        {
            var mutex = new Mutex(true, MutexName, out var createdNew);
            if (!createdNew)
            {
                // A mutex left by a copy that died without releasing it is taken over.
                try
                {
                    if (!mutex.WaitOne(0))
                    {
                        mutex.Dispose();
                        return false;
                    }
                }
                catch (AbandonedMutexException) { }
            }
            _mutex = mutex;
            return true;
        }
        catch (Exception)
        {
            // Where named mutexes are not available the lock is skipped rather than blocking start.
            return true;
        }
    }

    /// <summary>
    /// Brings the running copy's main window to the front. Window activation across processes
    /// exists on Windows only; elsewhere the second start just exits.
    /// </summary>
    public static void TryActivateExistingInstance()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var current = Process.GetCurrentProcess();
            foreach (var other in Process.GetProcessesByName(current.ProcessName))
            {
                using (other)
                {
                    if (other.Id == current.Id || other.MainWindowHandle == IntPtr.Zero) continue;
                    ShowWindow(other.MainWindowHandle, SW_RESTORE);
                    SetForegroundWindow(other.MainWindowHandle);
                    return;
                }
            }
        }
        catch (Exception) { }
    }

    public static void Release()
    {
        var mutex = Interlocked.Exchange(ref _mutex, null);
        if (mutex is null) return;
        try { mutex.ReleaseMutex(); } catch (Exception) { }
        mutex.Dispose();
    }

    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
