/*
 * A fallback launcher shared through one Instance with a private constructor. Each
 * EnsureStartedAsync call completes at once with a failed result and a fixed error code. It starts
 * no process and ignores the token.
 */
using LantaNix.UI.Services;

namespace LantaNix.UI.Services;

public sealed class UnavailablePlayoutHostLauncher : IPlayoutHostLauncher
{
    public static readonly UnavailablePlayoutHostLauncher Instance = new();

    private UnavailablePlayoutHostLauncher()
    {
    }

    public Task<PlayoutHostLaunchResult> EnsureStartedAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new PlayoutHostLaunchResult(
            Succeeded: false,
            AlreadyRunning: false,
            ExecutablePath: null,
            ProcessId: null,
            ErrorCode: "host.launcher.unavailable",
            ErrorMessage: "The current platform did not register a Playout host launcher."));
}
