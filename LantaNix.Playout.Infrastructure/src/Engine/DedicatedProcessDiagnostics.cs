namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>
/// Reads a child process's diagnostics on a thread of its own: a redirected pipe read can block
/// synchronously, and many such readers would otherwise hold thread-pool threads for the whole
/// life of their processes.
/// </summary>
internal static class DedicatedProcessDiagnostics
{
    internal static Task<T> RunAsync<T>(TextReader reader, Func<TextReader, CancellationToken, Task<T>> read,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(read);
        return Task.Factory.StartNew(() => read(reader, cancellationToken).GetAwaiter().GetResult(),
            cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    internal static Task RunAsync(TextReader reader, Func<TextReader, CancellationToken, Task> read,
        CancellationToken cancellationToken) =>
        RunAsync(reader, async (input, token) => { await read(input, token).ConfigureAwait(false); return true; },
            cancellationToken);
}
