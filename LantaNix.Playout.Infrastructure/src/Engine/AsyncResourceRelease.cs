/*
 * Releases owned runtime resources asynchronously and tracks whether each release actually
 * finished. RunAsync runs a set of releases and collects their failures. AfterFailureAsync pairs a
 * triggering failure with any release failure in a RuntimeResourceReleaseException. IsUnconfirmed
 * searches an exception tree for the marker types that mean a release was not confirmed.
 * AdoptAfterReleaseAsync and ReleasePreparedAsync build on these helpers, and OnceAsync makes a
 * release run a single time per caller-held task field.
 */
namespace LantaNix.Playout.Infrastructure.Engine;

internal static class AsyncResourceRelease
{
    /// <summary>
    /// Walks the exception tree depth-first with an explicit stack. It follows every inner
    /// exception of an AggregateException and the single InnerException of any other exception, and
    /// returns true at the first marker type it finds. A null failure yields false.
    /// </summary>
    internal static bool IsUnconfirmed(Exception failure)
    {
        if (failure is null) return false;
        var pending = new Stack<Exception>();
        pending.Push(failure);
        while (pending.TryPop(out var item))
        {
            if (item is RuntimeResourceReleaseException or OwnedProcessExitUnconfirmedException
                    or Outputs.SrtNativeReleaseException)
                return true;
            if (item is AggregateException aggregate)
                foreach (var inner in aggregate.InnerExceptions)
                    pending.Push(inner);
            else if (item.InnerException is { } inner)
                pending.Push(inner);
        }

        return false;
    }

    internal static async ValueTask<T> AdoptAfterReleaseAsync<T>(
        T candidate,
        Func<ValueTask> releasePrevious,
        Func<T, ValueTask> releaseCandidate)
    {
        try
        {
            await releasePrevious();
        }
        catch (Exception releaseFailure)
        {
            // The candidate is released too, so a failed swap leaves neither resource owned. If
            // that release also fails, AfterFailureAsync throws a RuntimeResourceReleaseException,
            // and the lines below are never reached.
            await AfterFailureAsync(releaseFailure, [() => releaseCandidate(candidate)]);
            // An unconfirmed failure is rethrown unchanged so its marker type survives. Any other
            // failure is wrapped, and the wrapper type itself makes IsUnconfirmed return true.
            if (IsUnconfirmed(releaseFailure)) throw;
            throw new RuntimeResourceReleaseException(
                new IOException("The replacement source was not adopted because the previous source could not be released."),
                releaseFailure);
        }

        return candidate;
    }

    /// <summary>
    /// Because pending is passed by ref, the caller's own field records that a release has begun.
    /// Under the lock only the first caller starts the release. Every later caller gets the same
    /// task, including one that has already completed or faulted.
    /// </summary>
    internal static ValueTask OnceAsync(object gate, ref Task? pending, Func<Task> release)
    {
        TaskCompletionSource completion;
        lock (gate)
        {
            if (pending is not null) return new(pending);

            // RunContinuationsAsynchronously keeps awaiters' continuations off the thread that
            // completes the release.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            pending = completion.Task;
            // The discarded task never faults, because ReleaseAsync routes any failure into
            // completion, which every caller awaits.
            _ = ReleaseAsync();
            return new(pending);
        }

        async Task ReleaseAsync()
        {
            try
            {
                await release();
                completion.SetResult();
            }
            catch (Exception failure)
            {
                completion.SetException(failure);
            }
        }
    }

    internal static async ValueTask ReleasePreparedAsync<T>(
        Task<T> preparation,
        Func<T, ValueTask> release,
        TimeSpan? timeout = null)
    {
        // A null timeout falls back to OwnedProcessShutdown.Timeout, and a zero or negative value
        // is rejected.
        var shutdownTimeout = timeout ?? OwnedProcessShutdown.Timeout;
        if (shutdownTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));

        try
        {
            await preparation.WaitAsync(shutdownTimeout);
        }
        catch (TimeoutException timedOut) when (!preparation.IsCompleted)
        {
            // The preparation is still running, so its late result is still released when it
            // arrives. This continuation runs only if that late release faults, and reading
            // completed.Exception marks the fault as observed.
            _ = ObservePreparationAsync().ContinueWith(
                static completed => completed.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // The caller learns the release is unconfirmed, and IsUnconfirmed recognises this
            // through the wrapper type.
            throw new RuntimeResourceReleaseException(
                timedOut,
                new IOException("Prepared resource is still pending; its release cannot be confirmed."));
        }
        catch (Exception) when (preparation.IsCompleted)
        {
        }

        T prepared;
        try
        {
            prepared = await preparation;
        }
        catch (Exception failure) when (!IsUnconfirmed(failure))
        {
            return;
        }

        await release(prepared);

        // Applies the same rule as above to a result that arrives after the timeout.
        async Task ObservePreparationAsync()
        {
            T late;
            try
            {
                late = await preparation;
            }
            catch (Exception failure) when (!IsUnconfirmed(failure))
            {
                return;
            }

            await release(late);
        }
    }

    /// <summary>
    /// Runs every release. If any fail, it throws a RuntimeResourceReleaseException holding both
    /// the original failure and the release failure. If all succeed it returns normally, and the
    /// caller decides what to throw.
    /// </summary>
    internal static async ValueTask AfterFailureAsync(
        Exception originalFailure,
        params IEnumerable<Func<ValueTask>> releases)
    {
        try
        {
            await RunAsync(releases);
        }
        catch (Exception releaseFailure)
        {
            throw new RuntimeResourceReleaseException(originalFailure, releaseFailure);
        }
    }

    /// <summary>
    /// Each release runs in order even after earlier ones fail. A single failure is rethrown with
    /// its original stack trace. Two or more are grouped: three failing releases become one
    /// AggregateException with three inner exceptions.
    /// </summary>
    internal static async ValueTask RunAsync(params IEnumerable<Func<ValueTask>> releases)
    {
        List<Exception>? failures = null;
        foreach (var release in releases)
        {
            try { await release(); }
            catch (Exception failure) { (failures ??= []).Add(failure); }
        }

        if (failures is { Count: 1 }) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures is { Count: > 1 })
            throw new AggregateException("One or more owned runtime resources could not be released.", failures);
    }
}

/// <summary>
/// Both failures are nested in one AggregateException under an IOException, so callers can catch it
/// as an I/O failure and IsUnconfirmed matches the type directly.
/// </summary>
internal sealed class RuntimeResourceReleaseException(
    Exception originalFailure,
    Exception releaseFailure)
    : IOException(
        "Runtime preparation failed and resource cleanup could not be confirmed.",
        new AggregateException(originalFailure, releaseFailure));
