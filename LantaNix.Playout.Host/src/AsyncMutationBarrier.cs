/*
 * Coordinates async access so shared leases can overlap while an exclusive lease waits until none
 * remain, and separately tracks per-writer journal failures. Readers pass the turnstile only
 * briefly, but a writer holds it until its lease is disposed, so new readers queue behind a
 * waiting writer. The first reader takes the empty semaphore for the whole group and the last
 * reader returns it.
 */
namespace LantaNix.Playout.Host;

/// <summary>
/// A tiny async reader/writer gate. Shared leases cover long decode reads; an
/// exclusive pending writer blocks new shared leases so a save or Advance
/// cannot be starved by continuous observers.
/// </summary>
internal sealed class AsyncMutationBarrier {
    private readonly SemaphoreSlim _turnstile = new(1, 1);
    private readonly SemaphoreSlim _readerGate = new(1, 1);
    private readonly SemaphoreSlim _empty = new(1, 1);
    private int _readers;

    internal async Task<IDisposable> EnterSharedAsync(CancellationToken token) {
        await _turnstile.WaitAsync(token);
        // Released at once, so readers pass freely unless a writer is holding the turnstile.
        _turnstile.Release();
        await _readerGate.WaitAsync(token);
        try {
            // Only the first reader claims _empty. If that wait is cancelled, the count stays zero
            // and the finally block still frees the gate.
            if (_readers == 0)
                await _empty.WaitAsync(token);
            ++_readers;
            return new Lease(ExitShared);
        } finally { _readerGate.Release(); }
    }

    internal async Task<IDisposable> EnterExclusiveAsync(CancellationToken token) {
        await _turnstile.WaitAsync(token);
        try {
            // With the turnstile held, no new reader can enter, so this wait ends once the last
            // reader frees _empty.
            await _empty.WaitAsync(token);
            return new Lease(() => {
                _empty.Release();
                _turnstile.Release();
            });
        } catch { _turnstile.Release(); throw; }
    }

    private void ExitShared() {
        _readerGate.Wait();
        try {
            // The last reader out returns _empty, which lets a waiting writer proceed.
            if (--_readers == 0)
                _empty.Release();
        } finally { _readerGate.Release(); }
    }

    internal sealed class Lease(Action release) : IDisposable {
        private Action? _release = release;
        /// <summary>
        /// Exchange makes a second Dispose a no-op, so locks are never released twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
internal sealed record JournalWriteFailure(DateTimeOffset Since, string Detail);

/// <summary>Per-writer health for the actor-owned SQLite connection.</summary>
internal sealed class ChannelJournalHealth {
    private JournalWriteFailure? _operations, _checkpoint;
    private readonly object _gate = new();
    /// <summary>
    /// Repeated failures keep the first Since but take the newest detail. For example, failures at
    /// 10:00 and then 10:05 give Since 10:00.
    /// </summary>
    internal void Fail(JournalWriter writer, string detail, DateTimeOffset at) {
        lock (_gate)
            if (writer == JournalWriter.Operations)
                _operations = new JournalWriteFailure(_operations?.Since ?? at, detail);
            else if (writer == JournalWriter.Checkpoint)
                _checkpoint = new JournalWriteFailure(_checkpoint?.Since ?? at, detail);
            else throw new ArgumentOutOfRangeException(nameof(writer));
    }

    internal void Recover(JournalWriter writer) {
        lock (_gate)
            if (writer == JournalWriter.Operations) _operations = null;
            else if (writer == JournalWriter.Checkpoint) _checkpoint = null;
            else throw new ArgumentOutOfRangeException(nameof(writer));
    }

    /// <summary>
    /// Reports the older of the two failures. When both have the same Since, the operations failure
    /// wins.
    /// </summary>
    internal JournalWriteFailure? Read() {
        lock (_gate)
            return _operations is null ? _checkpoint :
                _checkpoint is null || _operations.Since <= _checkpoint.Since ?
                    _operations : _checkpoint;
    }
}
