/*
 * Turns desktop shutdown requests into one asynchronous cleanup run. Every request is cancelled
 * and only the first starts cleanup. The finish action runs afterwards even if cleanup throws, and
 * cleanup errors go to the reporter. Completion resolves after finish, or faults if finish throws.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LantaNix.UI.Desktop;

internal sealed class DesktopShutdownBarrier
{
    private readonly Func<Task> _cleanup;
    private readonly Action _finish;
    private readonly Action<Exception> _reportError;
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _started;

    public DesktopShutdownBarrier(Func<Task> cleanup, Action finish, Action<Exception> reportError)
    {
        _cleanup = cleanup;
        _finish = finish;
        _reportError = reportError;
    }

    internal Task Completion => _completion.Task;

    internal void Request(ShutdownRequestedEventArgs args)
    {
        // Cancelling every request, repeats included, keeps the host open until _finish runs.
        args.Cancel = true;
        // Only the first caller sees 0 here, so later requests never start cleanup again.
        if (Interlocked.Exchange(ref _started, 1) != 0)
            return;

        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            await _cleanup();
        }
        catch (Exception exception)
        {
            _reportError(exception);
        }
        finally
        {
            try
            {
                _finish();
                // With asynchronous continuations, awaiters of Completion do not resume inside
                // this finally block.
                _completion.TrySetResult();
            }
            catch (Exception exception)
            {
                _completion.TrySetException(exception);
            }
        }
    }
}
