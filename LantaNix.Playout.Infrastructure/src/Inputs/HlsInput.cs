/*
 * Keeps the latest HLS relay failure, so readers on any thread see a matching sequence-and-failure
 * pair, and declares a record of playlist facts.
 */
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Inputs;

/// <summary>Monotonic latest-failure state shared by an HLS relay.
/// An observation with an older sequence never replaces a newer one.</summary>
internal sealed class HlsRelayFailureState
{
    internal HlsRelayFailure? Failure => System.Threading.Volatile.Read(in _current).Failure;
    internal (long Sequence, HlsRelayFailure Failure) Snapshot
    {
        get
        {
            var current = System.Threading.Volatile.Read(in _current);
            return (current.Sequence, current.Failure);
        }
    }

    /// <summary>
    /// Swaps the whole observation by compare-and-swap and retries if another thread changed it
    /// first. A lower sequence is ignored, while an equal one replaces the current entry. Sequences
    /// must be positive because the initial state uses 0.
    /// </summary>
    internal void Observe(long sequence, HlsRelayFailure? failure)
    {
        if (sequence <= 0)
            throw new System.ArgumentOutOfRangeException(nameof(sequence));
        var candidate = new Observation(sequence, failure);
        while (true)
        {
            var current = System.Threading.Volatile.Read(in _current);
            if (current.Sequence > sequence)
                return;
            if (ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref _current, candidate, current), current))
                return;
        }
    }

    private Observation _current = new(0, null);
    private sealed record Observation(long Sequence, HlsRelayFailure? Failure);
}

internal sealed record HlsRelayPlaylistInfo(
    bool Immutable,
    bool Master,
    System.TimeSpan WindowDuration,
    System.TimeSpan LongestSegment);
