using System.Diagnostics.CodeAnalysis;
using System.Buffers;
using System.Buffers.Binary;
using System.Text.Json;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>Ownership wrapper while a decoder's first frame is still outstanding.</summary>
internal sealed class PendingAdvertSource : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop;
    private readonly Func<CancellationToken, Task>? _admission;
    private Task<IPreparedProgramSource> _preparation;
    private bool _admissionRequested;
    private Task? _disposal;
    private bool _taken;

    internal PendingAdvertSource(
        Func<CancellationToken, Task<IPreparedProgramSource>> prepare,
        CancellationToken token,
        Func<CancellationToken, Task>? admission = null)
    {
        // Linking lets the caller's token and this instance's own disposal both cancel
        // preparation; disposal cancels through this source rather than the caller's.
        _stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        _admission = admission;
        var preparationToken = _stop.Token;
        // Preparation starts at once on the thread pool, so the constructor never blocks on
        // decoder start-up.
        _preparation = Task.Run(async () =>
        {
            preparationToken.ThrowIfCancellationRequested();
            return await prepare(preparationToken);
        });
    }

    internal bool IsCompleted
    {
        get
        {
            lock (_gate)
            {
                // With an admission gate, a finished decode still counts as incomplete until
                // admission has been requested and chained onto it.
                return (_admission is null || _admissionRequested) &&
                    _preparation.IsCompleted;
            }
        }
    }

    internal void ThrowIfCleanupFailed()
    {
        lock (_gate)
        {
            // Only faulted preparations are inspected; running or successful ones return without
            // observing anything.
            if (!_preparation.IsFaulted) return;
            // Surface unconfirmed cleanup immediately instead of waiting for a replacement
            // offer/frame; ordinary failures remain replaceable.
            try
            {
                _preparation.GetAwaiter().GetResult();
            }
            catch (Exception exception) when (
                !AsyncResourceRelease.IsUnconfirmed(exception))
            { return; }
        }
    }

    internal void RequestAdmission()
    {
        Task<IPreparedProgramSource> decoder;
        CancellationToken token;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposal is not null, this);
            if (_admission is null || _admissionRequested) return;
            _admissionRequested = true;
            decoder = _preparation;
            token = _stop.Token;
            // Ownership cannot transfer to the caller until capacity is admitted. This
            // race-free continuation also covers offers that complete before the episode
            // has its first audio frame, without sleeping or starting the clock early.
            _preparation = Task.Run(async () =>
            {
                // Awaiting the earlier decode first means admission only runs for a decoder that
                // actually exists, and a decode failure propagates without admission.
                var source = await decoder;
                try
                {
                    token.ThrowIfCancellationRequested();
                    await _admission(token);
                    return source;
                }
                catch (Exception admissionFailure)
                {
                    // A rejected or cancelled admission still owns the opened decoder, so it is
                    // released here before the failure is rethrown.
                    await AsyncResourceRelease.AfterFailureAsync(admissionFailure,
                        source.DisposeAsync);
                    throw;
                }
            });
        }
    }

    internal async Task<bool> WaitUntilReadyAsync(TimeSpan budget, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Task<IPreparedProgramSource> preparation;
        lock (_gate)
        {
            // A budget instead means "provisionally play the programme if decode loses";
            // admission must never be granted behind its back. Callers request admission
            // before waiting for an uninterrupted source switch.
            if (_admission is not null && !_admissionRequested)
                throw new InvalidOperationException("Admission has not been requested.");
            preparation = _preparation;
        }
        // A zero or negative budget only polls and never waits.
        if (budget <= TimeSpan.Zero) return preparation.IsCompleted;
        try
        {
            // Ownership remains with this instance. Only a winning branch of the caller's
            // race may take it; a timeout or cancellation leaves cleanup intact.
            await preparation.WaitAsync(budget, token);
        }
        catch (Exception exception) when (
            exception is TimeoutException || preparation.IsCompleted)
        {
            // A completed failed preparation must surface at the caller's cue handoff,
            // preserving which release failure, if any, must become fatal there.
            token.ThrowIfCancellationRequested();
        }
        token.ThrowIfCancellationRequested();
        return preparation.IsCompleted;
    }

    internal IPreparedProgramSource Take()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposal is not null, this);
            // Take is guarded by _taken so a source is handed out at most once; a faulted
            // preparation rethrows from the result below.
            if (_taken || !IsCompleted)
                throw new InvalidOperationException(
                    "Only a completed, unclaimed preparation can be taken.");
            var source = _preparation.GetAwaiter().GetResult();
            _taken = true;
            return source;
        }
    }

    public ValueTask DisposeAsync() => AsyncResourceRelease.OnceAsync(_gate,
        ref _disposal, async () =>
    {
        try
        {
            // Once taken, the caller owns the source and disposal must not touch it.
            if (_taken) return;
            // Cancellation is drained before releasing the prepared source, so an in-flight decode
            // cannot finish after its result has been released.
            await AsyncResourceRelease.RunAsync(
                () => OwnedProcessShutdown.DrainAsync(_stop.CancelAsync(),
                    confirmClaimedProcess: false),
                () => AsyncResourceRelease.ReleasePreparedAsync(_preparation,
                    source => source.DisposeAsync()));
        }
        finally { _stop.Dispose(); }
    });
}
