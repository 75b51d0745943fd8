using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.UI.Services;

/// <summary>
/// Finds processes the app once owned that kept running after their owner let go of them
/// (a module that lost track of its ffmpeg, say) and ends them once they have been orphaned for
/// the grace period. Processes started outside modules (the player's audio analyser) are claimed
/// while they run, so a sweep counts them as owned.
/// </summary>
public sealed class PhantomProcessSweeper
{
    private static readonly ConcurrentDictionary<int, byte> Claimed = new();

    private readonly ILoggerService _logger;
    private readonly TimeSpan _grace;
    private readonly Dictionary<int, DateTime> _tracked = new();
    private readonly Dictionary<int, DateTime> _orphanSince = new();
    private readonly object _gate = new();

    public PhantomProcessSweeper(ILoggerService logger, TimeSpan? grace = null)
    {
        _logger = logger;
        _grace = grace ?? TimeSpan.FromSeconds(30);
    }

    public static void Claim(int pid) => Claimed[pid] = 0;

    public static void Release(int pid) => Claimed.TryRemove(pid, out _);

    /// <summary>Returns how many orphaned processes were ended by this sweep.</summary>
    public int Sweep(IReadOnlyCollection<int> knownPids, DateTime nowUtc)
    {
        lock (_gate)
        {
            var owned = new HashSet<int>(knownPids.Where(pid => pid != 0));
            owned.UnionWith(Claimed.Keys);

            foreach (var pid in owned)
            {
                _orphanSince.Remove(pid);
                if (!_tracked.ContainsKey(pid) && TryGetStart(pid, out var start))
                    _tracked[pid] = start;
            }

            var killed = 0;
            foreach (var (pid, start) in _tracked.Where(t => !owned.Contains(t.Key)).ToList())
            {
                // Gone, or the id now belongs to another process: nothing to end.
                if (!TryGetStart(pid, out var current) || current != start)
                {
                    _tracked.Remove(pid);
                    _orphanSince.Remove(pid);
                    continue;
                }

                if (!_orphanSince.TryGetValue(pid, out var since))
                {
                    _orphanSince[pid] = nowUtc;
                    continue;
                }

                if (nowUtc - since < _grace)
                    continue;

                try
                {
                    using var process = Process.GetProcessById(pid);
                    process.Kill(entireProcessTree: true);
                    killed++;
                    _logger.Warning("PhantomProcess", $"Ended orphaned process {pid} ({process.ProcessName})");
                }
                catch (Exception ex)
                {
                    _logger.Warning("PhantomProcess", $"Could not end orphaned process {pid}: {ex.Message}");
                }
                _tracked.Remove(pid);
                _orphanSince.Remove(pid);
            }
            return killed;
        }
    }

    private static bool TryGetStart(int pid, out DateTime start)
    {
        start = default;
        try
        {
            using var process = Process.GetProcessById(pid);
            if (process.HasExited) return false;
            start = process.StartTime;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
