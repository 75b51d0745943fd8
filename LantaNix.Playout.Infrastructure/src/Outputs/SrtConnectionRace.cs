/*
 * Races staggered connection attempts, one per index, and returns the first that succeeds while
 * releasing every other connection that was opened. Each attempt captures its own result or
 * exception, so neither the collection loop nor Task.WhenAll throws. The loop stops on a success
 * or a terminal error, then cancels the shared linked token and waits for all attempts to settle.
 * Errors are then ranked: unconfirmed releases first, then other terminal errors, then caller
 * cancellation, then the last failure when nothing won. If one applies, every obtained connection
 * is released and that error is rethrown with its original stack.
 */
using System.Runtime.ExceptionServices;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Outputs;

internal static class SrtConnectionRace
{
    internal static async Task<T> ConnectAsync<T>(
        int count,
        Func<int, CancellationToken, Task<T>> connect,
        Func<T, ValueTask> release,
        CancellationToken token,
        TimeSpan? stagger = null)
        where T : class
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        TimeSpan spacing = stagger ?? TimeSpan.FromMilliseconds(250);
        ArgumentOutOfRangeException.ThrowIfLessThan(
            spacing,
            TimeSpan.Zero);
        token.ThrowIfCancellationRequested();

        using var lifetime = CancellationTokenSource
            .CreateLinkedTokenSource(token);

        var attempts = Enumerable.Range(0, count).Select(async index =>
        {
            try
            {
                if (index != 0 && spacing > TimeSpan.Zero)
                {
                    // Attempt i starts i * spacing later: with the default 250 ms and three
                    // attempts, the delays are 0, 250 and 500 ms. An overflowing product throws
                    // OverflowException inside the try, and it becomes that attempt's terminal
                    // error.
                    await Task.Delay(
                        TimeSpan.FromTicks(
                            checked(spacing.Ticks * index)),
                        lifetime.Token);
                }
                lifetime.Token.ThrowIfCancellationRequested();
                return new Attempt<T>(
                    await connect(index, lifetime.Token),
                    null);
            }
            catch (Exception exception)
            {
                return new Attempt<T>(null, exception);
            }
        }).ToArray();

        var pending = attempts.ToList();
        T? winner = null;
        Exception? failure = null;
        while (pending.Count != 0)
        {
            var completed = await Task.WhenAny(pending);
            pending.Remove(completed);
            var result = await completed;
            if (result.Value is not null)
            {
                winner = result.Value;
                break;
            }

            failure = result.Error;
            // An IOException or a cancellation from one address is tolerated so that the others
            // can still win; any other error stops the wait.
            if (Terminal(result.Error!))
            {
                break;
            }
        }

        // Cancelling the linked source stops attempts that are still delaying or connecting; any
        // that finish with a connection anyway show up in results and are released below.
        await lifetime.CancelAsync();
        var results = await Task.WhenAll(attempts);
        Exception? rejected =
            results
                .Select(result => result.Error)
                .FirstOrDefault(error =>
                    error is not null && ReleaseFailed(error))
            ?? results
                .Select(result => result.Error)
                .FirstOrDefault(error =>
                    error is not null && Terminal(error));
        rejected ??= token.IsCancellationRequested
            ? new OperationCanceledException(token)
            : winner is null
                ? failure
                : null;
        if (rejected is not null)
        {
            await AsyncResourceRelease.AfterFailureAsync(
                rejected,
                results
                    .Where(result => result.Value is not null)
                    .Select(result => (Func<ValueTask>)(() =>
                        release(result.Value!))));
            ExceptionDispatchInfo.Capture(rejected).Throw();
        }
        if (winner is null)
        {
            throw new IOException(
                "No SRT DNS address could be connected.");
        }

        try
        {
            try
            {
                // Only the losers are released here. A release failure is wrapped so the caller
                // learns that the winner was dropped, and the outer catch then releases the winner
                // as well.
                await AsyncResourceRelease.RunAsync(
                    results
                        .Where(result =>
                            result.Value is not null
                            && result.Value != winner)
                        .Select(result => (Func<ValueTask>)(() =>
                            release(result.Value!))));
            }
            catch (Exception exception)
            {
                throw new RuntimeResourceReleaseException(
                    new IOException(
                        "The SRT DNS winner was not adopted because a losing connection could not be released."),
                    exception);
            }
            // A cancellation seen after the losers are released still discards the winner through
            // the catch below.
            token.ThrowIfCancellationRequested();
            return winner;
        }
        catch (Exception exception)
        {
            await AsyncResourceRelease.AfterFailureAsync(
                exception,
                new Func<ValueTask>(() => release(winner)));
            throw;
        }
    }

    private static bool ReleaseFailed(Exception error) =>
        AsyncResourceRelease.IsUnconfirmed(error);

    /// <summary>
    /// For example, an ArgumentException from connect is terminal, while an IOException lets the
    /// race continue.
    /// </summary>
    private static bool Terminal(Exception error) =>
        ReleaseFailed(error)
        || error is not (IOException or OperationCanceledException);

    private sealed record Attempt<T>(T? Value, Exception? Error)
        where T : class;
}
