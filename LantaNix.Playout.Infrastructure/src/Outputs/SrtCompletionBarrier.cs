/*
 * Waits until an SRT sender reports that no packets are pending, then holds for the peer's
 * latency, polling a caller-supplied snapshot every 5 ms within an overall time budget. The clock
 * and the delay can be injected, so a fake TimeProvider can drive the loop. A disconnect, a
 * negative counter, a dropped packet or an expired budget ends the wait with
 * SrtCompletionException, and cancellation ends it with OperationCanceledException.
 */
namespace LantaNix.Playout.Infrastructure.Outputs;

internal sealed class SrtCompletionBarrier
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(5);

    private readonly TimeProvider _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    internal SrtCompletionBarrier(
        TimeProvider? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _clock = clock ?? TimeProvider.System;
        // The default delay runs on the same clock used for the elapsed-time checks, so a
        // substituted TimeProvider controls both.
        _delay = delay ?? ((duration, token) => Task.Delay(duration, _clock, token));
    }

    internal async Task WaitAsync(
        Func<SrtCompletionState> snapshot,
        TimeSpan budget,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (budget <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(budget));
        }

        long started = _clock.GetTimestamp();
        long? acknowledgedAt = null;
        int peerDelay = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_clock.GetElapsedTime(started) >= budget)
            {
                throw new SrtCompletionException(
                    "The SRT completion deadline expired.");
            }

            var state = snapshot();
            cancellationToken.ThrowIfCancellationRequested();
            // Checked again after the snapshot because reading it can take time; a state read
            // after the budget ran out is not accepted as completion.
            if (_clock.GetElapsedTime(started) >= budget)
            {
                throw new SrtCompletionException(
                    "The SRT completion deadline expired.");
            }
            if (!state.Connected)
            {
                throw new SrtCompletionException(
                    "The SRT peer disconnected before completion.");
            }
            if (state.PendingPackets < 0
                || state.DroppedPackets < 0
                || state.PeerDelayMilliseconds < 0)
            {
                throw new SrtCompletionException(
                    "The SRT completion state is invalid.");
            }
            if (state.DroppedPackets != 0)
            {
                throw new SrtCompletionException(
                    "The SRT sender dropped transport packets.");
            }

            if (state.PendingPackets == 0)
            {
                // The quiet period starts at the first poll with zero pending packets and keeps
                // that start while the count stays zero. peerDelay only grows, so readings of 80
                // ms then 120 ms require 120 ms since that first zero.
                acknowledgedAt ??= _clock.GetTimestamp();
                peerDelay = Math.Max(
                    peerDelay,
                    state.PeerDelayMilliseconds);
                if (_clock.GetElapsedTime(acknowledgedAt.Value)
                    >= TimeSpan.FromMilliseconds(peerDelay))
                {
                    return;
                }
            }
            else
            {
                // When packets reappear, the quiet period restarts, but the largest peer delay
                // seen so far is kept.
                acknowledgedAt = null;
            }

            var remaining = budget - _clock.GetElapsedTime(started);
            if (remaining <= TimeSpan.Zero)
            {
                throw new SrtCompletionException(
                    "The SRT completion deadline expired.");
            }
            // The last sleep is trimmed to the time left: with a 1 s budget and 997 ms elapsed, it
            // waits 3 ms instead of 5.
            var wait = remaining < PollInterval
                ? remaining
                : PollInterval;
            await _delay(wait, cancellationToken);
        }
    }
}

internal sealed class SrtCompletionException(string message) : IOException(message);
