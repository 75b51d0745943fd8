/*
 * Polls a connection-state reader every 100 ms and throws IOException as soon as it returns
 * anything other than 5; otherwise it loops until the token is cancelled.
 */
namespace LantaNix.Playout.Infrastructure.Outputs;

internal static class SrtConnectionMonitor
{
    internal static async Task RunAsync(
        Func<int> state,
        CancellationToken token,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        delay ??= static (duration, cancellationToken) => Task.Delay(
            duration,
            cancellationToken);
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var connectionState = state();
            // Checked again after the read so that a cancellation during the read wins over a
            // state failure.
            token.ThrowIfCancellationRequested();

            if (connectionState != 5)
            {
                throw new IOException(
                    "The SRT peer connection is no longer established.");
            }
            await delay(TimeSpan.FromMilliseconds(100), token);
        }
    }
}
