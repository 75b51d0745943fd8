using System.Threading;
using System.Threading.Tasks;

namespace LantaNix.UI.Services;

/// <summary>
/// Ensures the local Playout host is running before the UI asks it for state or control.
///
/// An interface so the rail's one state query has a double in tests: spawning the real host from a view-model
/// test would start a process.
/// </summary>
public interface IPlayoutHostLauncher
{
    /// <summary>
    /// Starts the Playout host and waits for it to answer, or returns the existing one when it is already
    /// running.
    /// </summary>
    Task<PlayoutHostLaunchResult> EnsureStartedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether this install has Playout data to show at all; the rail's panel exists only where there is
    /// data to read.
    /// </summary>
    bool HasPlayoutData => true;
}
