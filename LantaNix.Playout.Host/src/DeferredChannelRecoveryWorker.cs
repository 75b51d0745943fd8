/*
 * Repeatedly retries recovery of deferred channels. Each pass checks a readiness gate, reads the
 * candidate list and runs the recover callback for every candidate, with at most four in flight
 * and each bounded by its own time budget. A failed read or a failed attempt is logged by
 * exception type name, and the pass goes on. RunAsync repeats passes separated by the retry
 * interval until its token is cancelled.
 */
using Serilog;
namespace LantaNix.Playout.Host;

internal sealed class DeferredChannelRecoveryWorker
{
    internal const int MaximumConcurrentAttempts = 4;
    private readonly Func<bool> _ready;
    private readonly Func<ChannelRecoveryCandidate[]> _readCandidates;
    private readonly Func<ChannelRecoveryCandidate, CancellationToken, Task> _recover;
    private readonly ILogger _logger;
    private readonly TimeSpan _retryInterval;
    private readonly TimeSpan _attemptBudget;

    public DeferredChannelRecoveryWorker(Func<bool> ready, Func<ChannelRecoveryCandidate[]> readCandidates,
        Func<ChannelRecoveryCandidate, CancellationToken, Task> recover, ILogger logger,
        TimeSpan? retryInterval = null, TimeSpan? attemptBudget = null)
    {
        _ready = ready;
        _readCandidates = readCandidates;
        _recover = recover;
        _logger = logger;
        // The defaults are 2 s and 60 s. Positive rejects zero, negative values and values above
        // 4294967294 ms, which keeps them within what Task.Delay and CancelAfter accept.
        _retryInterval = Positive(retryInterval ?? TimeSpan.FromSeconds(2));
        _attemptBudget = Positive(attemptBudget ?? TimeSpan.FromSeconds(60));
    }

    internal async Task RunAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await RunOnceAsync(token);
                // Cancellation during the delay throws, and the filter below swallows it, so
                // shutdown ends RunAsync normally.
                await Task.Delay(_retryInterval, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    internal async Task RunOnceAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // When not ready, the pass is skipped and retried after the next interval.
        if (!_ready()) return;
        ChannelRecoveryCandidate[] candidates;
        try
        {
            candidates = _readCandidates();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.Warning("Deferred recovery queue unavailable ({FailureType})", exception.GetType().Name);
            return;
        }

        // Every candidate task starts at once, and the semaphore holds the extras. For example,
        // with 10 candidates, 4 run and 6 wait at WaitAsync.
        using var slots = new SemaphoreSlim(MaximumConcurrentAttempts);
        await Task.WhenAll(candidates.Select(async candidate =>
        {
            // The wait sits outside the try, so a cancelled wait never releases a slot it did not
            // take.
            await slots.WaitAsync(token);
            try
            {
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
                // A budget timeout raises OperationCanceledException while the outer token is
                // uncancelled. It therefore skips the rethrow filter and is logged like any other
                // failure.
                attempt.CancelAfter(_attemptBudget);
                await _recover(candidate, attempt.Token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Outer cancellation propagates so that WhenAll ends the pass.
                throw;
            }
            catch (Exception exception)
            {
                _logger.Warning("Deferred recovery attempt ended ({FailureType})",
                    exception.GetType().Name);
            }
            finally
            {
                slots.Release();
            }
        }));
    }

    private static TimeSpan Positive(TimeSpan value)
    {
        if (value <= TimeSpan.Zero || value.TotalMilliseconds > 4294967294d) throw new ArgumentOutOfRangeException(nameof(value));
        return value;
    }
}
