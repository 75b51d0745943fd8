/*
 * Integration tests for the services registered by AddWindowsPlatform, driven through /bin/sh and
 * /proc, so they need a Unix-like host with procfs. They cover starting a child with a filtered
 * environment and redirected output, killing a whole process tree, the PID file of managed
 * processes, the job manager when job objects are unavailable, and a system monitor that must not
 * hang on a stuck GPU query tool. The static hooks and the PATH variable are process-wide. The
 * collection therefore runs serially, the hooks are cleared on dispose, and PATH is restored in a
 * finally block.
 */
using System.Diagnostics;
using LantaNix.Core.Abstractions.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.Platform.Windows.Tests;

// The static OnKillFailed / OnDegraded hooks are shared, so these tests do not run in parallel.
[CollectionDefinition("platform", DisableParallelization = true)]
public sealed class PlatformCollection;

[Collection("platform")]
public sealed class PlatformTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lantanix-platform-").FullName;

    public void Dispose()
    {
        WindowsProcessManager.OnKillFailed = null;
        WindowsJobManager.OnDegraded = null;
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Wraps a script as sh -c inside double quotes, so the script itself must not contain double
    /// quotes.
    /// </summary>
    private static ProcessStartOptions Sh(string script) => new() { FileName = "/bin/sh", Arguments = $"-c \"{script}\"" };

    /// <summary>
    /// Treats a PID as gone when its /proc stat file can't be read or when the third
    /// space-separated field, the process state, is Z.
    /// </summary>
    private static bool IsGone(int pid)
    {
        // A killed grandchild may linger as a zombie until its new parent reaps it.
        try { return File.ReadAllText($"/proc/{pid}/stat").Split(' ')[2] == "Z"; }
        catch (IOException) { return true; }
    }

    [Fact]
    public async Task StartedChild_ReadsOutput_AndKillProcessTreeEndsTheWholeTree()
    {
        // Sets a variable in this process that the child is told to drop. The script prints the
        // fallback word only when the variable really is missing from the child.
        Environment.SetEnvironmentVariable("LANTANIX_TEST_SECRET", "leaked");
        var pm = new WindowsProcessManager(_dir);
        var reports = new List<string>();
        WindowsProcessManager.OnKillFailed = reports.Add;

        // The script prints the variable, then the PID of a backgrounded sleep, then waits. The
        // child therefore stays alive with a grandchild until it is killed.
        using var handle = pm.Start(new ProcessStartOptions
        {
            FileName = "/bin/sh",
            Arguments = "-c \"echo ${LANTANIX_TEST_SECRET:-removed}; sleep 60 & echo $!; wait\"",
            EnvironmentVariablesToRemove = ["LANTANIX_TEST_SECRET"],
        })!;
        var exited = new TaskCompletionSource();
        handle.Exited += (_, _) => exited.TrySetResult();

        Assert.Equal("removed", await handle.StandardOutput.ReadLineAsync());
        int grandchild = int.Parse((await handle.StandardOutput.ReadLineAsync())!);
        Assert.False(handle.HasExited);
        // The start time read for the live child must fall within the last minute, with one second
        // of slack after now.
        Assert.InRange(pm.GetProcessStartTimeUtc(handle.Pid)!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddSeconds(1));

        // Killing by the child's PID must also reach the backgrounded grandchild, and no failure
        // may arrive through OnKillFailed.
        pm.KillProcessTree(handle.Pid);

        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(handle.HasExited);
        Assert.True(SpinWait.SpinUntil(() => IsGone(grandchild), TimeSpan.FromSeconds(5)));
        Assert.Empty(reports);

        // A PID that is already gone is tolerated: nothing to kill, nothing reported.
        pm.KillProcessTree(handle.Pid);
        Assert.Empty(reports);
        // Once the process is gone, no start time can be read and the result is null.
        Assert.Null(pm.GetProcessStartTimeUtc(handle.Pid));
    }

    [Fact]
    public async Task KillStalePids_ReapsOnlyManagedNames_AndClearsThePidFile()
    {
        var pm = new WindowsProcessManager(_dir);
        using var ffmpeg = pm.Start(new ProcessStartOptions
        {
            FileName = "ffmpeg",
            Arguments = "-hide_banner -nostdin -f lavfi -i anullsrc -f null -",
        })!;
        using var sleeper = pm.Start(Sh("exec sleep 60"))!;
        try
        {
            // The repeated PID is stored once and the removed PID is dropped, so the file lists
            // only the two live PIDs, in recording order.
            pm.RecordPid(ffmpeg.Pid);
            pm.RecordPid(ffmpeg.Pid);
            pm.RecordPid(sleeper.Pid);
            pm.RecordPid(424242);
            pm.RemovePid(424242);
            Assert.Equal($"{{\"oldPids\":[{ffmpeg.Pid},{sleeper.Pid}]}}", File.ReadAllText(Path.Combine(_dir, "pids.json")));

            // Only a PID whose process name is a managed one is killed and returned. The sleeping
            // shell is left running, and the file is rewritten with an empty list.
            var reaped = pm.KillStalePids(Path.Combine(_dir, "pids.json"));

            Assert.Equal(ffmpeg.Pid, Assert.Single(reaped).Pid);
            await ffmpeg.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(sleeper.HasExited);
            Assert.Equal("{\"oldPids\":[]}", File.ReadAllText(Path.Combine(_dir, "pids.json")));
        }
        finally
        {
            // Killing both in finally means a failed assertion leaves no process behind.
            sleeper.Kill(entireProcessTree: true);
            ffmpeg.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public void JobManager_WithoutJobObjects_ReportsDegraded_AndTheProcessKeepsRunning()
    {
        var pm = new WindowsProcessManager(_dir);
        using var handle = pm.Start(Sh("exec sleep 60"))!;
        var reasons = new List<string>();
        WindowsJobManager.OnDegraded = reasons.Add;
        try
        {
            // Without job objects, CreateJob reports exactly one degraded reason that names the
            // PID and does not throw. Disposing the job leaves the process running.
            var job = new WindowsJobManager().CreateJob(handle);

            Assert.Contains($"PID {handle.Pid}", Assert.Single(reasons));
            job.Dispose();
            Assert.False(handle.HasExited);

            // A failing subscriber must not break the start path.
            WindowsJobManager.OnDegraded = _ => throw new InvalidOperationException();
            // The throwing hook is absorbed: CreateJob and Dispose both complete and the process
            // keeps running.
            new WindowsJobManager().CreateJob(handle).Dispose();
            Assert.False(handle.HasExited);
        }
        finally { handle.Kill(entireProcessTree: true); }
    }

    [Fact]
    public async Task GpuTemperature_AHungNvidiaSmi_IsKilled_AndTheCallReturns()
    {
        var pidFile = Path.Combine(_dir, "nvidia-smi.pid");
        var tool = Path.Combine(_dir, "nvidia-smi");
        // Writes an executable script named like the GPU query tool that saves its own PID and
        // then sleeps, so any query through it hangs.
        File.WriteAllText(tool, $"#!/bin/sh\necho $$ > '{pidFile}'\nexec sleep 30\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the temporary directory first on PATH makes the monitor find this script before
        // any other tool of that name.
        Environment.SetEnvironmentVariable("PATH", _dir + Path.PathSeparator + path);
        try
        {
            using var sp = new ServiceCollection().AddWindowsPlatform(_dir).BuildServiceProvider();
            var monitor = sp.GetRequiredService<ISystemMonitor>();

            // The 15 s outer wait is shorter than the script's 30 s sleep, so the monitor must
            // give up on its own, return -1 and end the tool's process.
            var temperature = await Task.Run(monitor.GetGpuTemperatureAsync).WaitAsync(TimeSpan.FromSeconds(15));

            Assert.Equal(-1, temperature);
            Assert.True(SpinWait.SpinUntil(() => IsGone(int.Parse(File.ReadAllText(pidFile).Trim())), TimeSpan.FromSeconds(5)));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task AddWindowsPlatform_ResolvesTheDesktopsPlatformServices_AndTheMonitorReportsWhatItCan()
    {
        // Each platform interface must resolve to its concrete class from this assembly.
        using var sp = new ServiceCollection().AddWindowsPlatform(_dir).BuildServiceProvider();

        Assert.IsType<WindowsProcessManager>(sp.GetRequiredService<IProcessManager>());
        Assert.IsType<WindowsJobManager>(sp.GetRequiredService<IJobManager>());
        Assert.IsType<WindowsAutostart>(sp.GetRequiredService<IAutostart>());
        Assert.IsType<WindowsDeviceEnumerator>(sp.GetRequiredService<IDeviceEnumerator>());
        var monitor = sp.GetRequiredService<ISystemMonitor>();

        // CPU and RAM usage are percentages held in a byte, from 0 to 100.
        Assert.InRange(await monitor.GetCpuUsageAsync(), (byte)0, (byte)100);
        Assert.InRange(await monitor.GetRamUsageAsync(), (byte)0, (byte)100);
        var (down, up) = await monitor.GetNetworkThroughputAsync();
        Assert.True(down >= 0 && up >= 0);
        // On a host where the query yields no temperature, the monitor returns -1.
        Assert.Equal(-1, await monitor.GetGpuTemperatureAsync());
    }
}
