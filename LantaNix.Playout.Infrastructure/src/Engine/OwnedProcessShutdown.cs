using System.Diagnostics;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>
/// Bounded release of what a runtime owns: a child process must be seen to exit, and a background
/// task must be seen to finish, within Timeout; otherwise the release is unconfirmed and says so.
/// </summary>
internal static class OwnedProcessShutdown
{
    internal static TimeSpan Timeout { get; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Waits for the task to finish. Its cancellation is a normal end; any other failure is
    /// rethrown only when observeFailure or requireCancellation asks for it. With
    /// confirmClaimedProcess false, a task still running at the timeout is left to finish alone.
    /// </summary>
    internal static async ValueTask DrainAsync(Task task, bool observeFailure = false, bool requireCancellation = false,
        bool confirmClaimedProcess = true)
    {
        ArgumentNullException.ThrowIfNull(task);
        try
        {
            await task.WaitAsync(Timeout).ConfigureAwait(false);
        }
        catch (TimeoutException) when (!task.IsCompleted && !confirmClaimedProcess)
        {
        }
        catch (TimeoutException timedOut) when (!task.IsCompleted)
        {
            throw new RuntimeResourceReleaseException(timedOut,
                new IOException("An owned background operation did not finish; its release cannot be confirmed."));
        }
        catch (OperationCanceledException) when (task.IsCanceled || task.IsFaulted)
        {
        }
        catch (Exception) when (!observeFailure && !requireCancellation && task.IsFaulted)
        {
        }
    }

    /// <summary>Kills the process tree unless it already exited, and waits for the exit.</summary>
    internal static async ValueTask TerminateAsync(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // The process never started or already went away: nothing is left to stop.
            return;
        }
        try
        {
            await process.WaitForExitAsync().WaitAsync(Timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new OwnedProcessExitUnconfirmedException(process.Id);
        }
    }
}

/// <summary>A killed child process that was not seen to exit; whatever it held may still be live.</summary>
internal sealed class OwnedProcessExitUnconfirmedException(int processId)
    : IOException($"Process {processId} was told to stop but its exit could not be confirmed.");
