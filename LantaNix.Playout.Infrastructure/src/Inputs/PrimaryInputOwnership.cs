/*
 * Opens a uniquely named inbound pipe for one writer and pumps its bytes through a clock-aware
 * SCTE-35 transport reader, which publishes cue marks from CuePid into a bounded timeline.
 * Consumers call ReadFrameAsync to take the marks up to a process timestamp. The timeline waits
 * until its source watermark reaches that time or it completes. Clock errors, listener I/O errors,
 * queue overflow and a stream reported absent are all surfaced through Problem. Disposal cancels
 * the connection and lifetime tokens, disposes the pipe, and drains both tasks before it disposes
 * the token sources.
 */
namespace LantaNix.Playout.Infrastructure.Inputs;

using LantaNix.Playout.Infrastructure.Engine;
using System.Buffers.Binary;
using System.IO.Pipes;

/// <summary>Owns the no-copy trigger pipe and the independent primary clock pump.</summary>
internal sealed class PrimaryScteCapture : IAsyncDisposable
{
    internal const int VideoPid = 501, CuePid = 502;
    private readonly NamedPipeServerStream _pipe;
    private readonly Task _pump;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationTokenSource _connection = new();
    private readonly PrimaryScteTimeline _timeline = new();
    private readonly object _disposeGate = new();
    private Task? _disposal;
    /// <summary>
    /// -1 means not yet known, 0 means absent and 1 means available. Problem reports absence only
    /// for 0, and ReadFrameAsync returns no marks unless the value is 1.
    /// </summary>
    private int _available = -1;

    internal PrimaryScteCapture()
    {
        // The GUID in "N" format adds 32 hex digits, giving each capture its own pipe name.
        PipeName = "LantaNix-Playout-Scte-" + Guid.NewGuid().ToString("N");
        // The pipe is inbound only and allows a single server instance restricted to the current
        // user, with 1 MiB buffers.
        _pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly, 1048576, 1048576);
        // The connection wait starts at construction and can be abandoned through
        // CancelPendingConnection.
        Connected = _pipe.WaitForConnectionAsync(_connection.Token);
        _pump = PumpAsync();
    }

    internal string PipeName { get; }
    internal Task Connected { get; }
    internal string? Problem => _timeline.Problem ?? (Volatile.Read(ref _available) == 0 ? "trigger.stream_absent" : null);
    internal void SetAvailable(bool value) => Volatile.Write(ref _available, value ? 1 : 0);
    internal void CancelPendingConnection() => _connection.Cancel();
    internal void Disable(string problem) => _timeline.Complete(problem);
    internal Task<IReadOnlyList<Scte35Mark>> ReadFrameAsync(TimeSpan startup, TimeSpan through, CancellationToken token)
        => Volatile.Read(ref _available) == 1 ? _timeline.ReadThroughAsync(startup, through, token) : Task.FromResult<IReadOnlyList<Scte35Mark>>(Array.Empty<Scte35Mark>());

    private async Task PumpAsync()
    {
        // The first Complete call wins, so the final Complete in finally keeps any problem
        // recorded earlier and only unblocks waiting readers.
        try
        {
            await Connected;
            // After a clock error the rest of the pipe is read and discarded, so the writing side
            // does not stall on a full pipe. Publish raises InvalidDataException when timestamps
            // go backwards.
            try { await Scte35ClockedTransportReader.ReadAheadAsync(_pipe, CuePid, _timeline.Publish, _lifetime.Token); _timeline.Complete(); }
            catch (InvalidDataException) { _timeline.Complete("trigger.clock_failed"); await _pipe.CopyToAsync(Stream.Null, _lifetime.Token); }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested || _connection.IsCancellationRequested) { }
        catch (Exception) when (_lifetime.IsCancellationRequested) { }
        catch (IOException) { _timeline.Complete("trigger.listener_failed"); }
        finally { _timeline.Complete(); }
    }

    public ValueTask DisposeAsync() => AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, DisposeCoreAsync);
    /// <summary>
    /// Order matters: both tokens are cancelled and the pipe is disposed first, which ends the
    /// pending connection and the reads. The tasks are drained next, and the token sources are
    /// disposed only after both tasks are done.
    /// </summary>
    private async Task DisposeCoreAsync()
        => await AsyncResourceRelease.RunAsync(
            () => OwnedProcessShutdown.DrainAsync(_connection.CancelAsync()),
            () => OwnedProcessShutdown.DrainAsync(_lifetime.CancelAsync()),
            _pipe.DisposeAsync,
            () => OwnedProcessShutdown.DrainAsync(Connected, requireCancellation: true),
            () => OwnedProcessShutdown.DrainAsync(_pump, requireCancellation: true),
            () => { _connection.Dispose(); _lifetime.Dispose(); return ValueTask.CompletedTask; });
}

/// <summary>Small ordered set of source timestamps waiting for process clocks.</summary>
internal sealed class PrimaryScteTimeline
{
    /// <summary>
    /// When the queue is full, further marks are dropped and "trigger.queue_full" is recorded,
    /// while the watermark still advances.
    /// </summary>
    internal const int Capacity = 64;
    private readonly object _gate = new();
    private readonly Queue<(TimeSpan At, Scte35Mark Mark)> _marks = [];
    /// <summary>
    /// The latest published timestamp, null until the first Publish.
    /// </summary>
    private TimeSpan? _watermark;
    /// <summary>
    /// Readers create this lazily. Wake completes it and clears it, so each wait gets a fresh
    /// signal.
    /// </summary>
    private TaskCompletionSource? _changed;
    private bool _completed;
    private string? _problem;
    internal string? Problem { get { lock (_gate) return _problem; } }
    internal int PendingCount { get { lock (_gate) return _marks.Count; } }

    internal void Publish(TimeSpan at, IReadOnlyList<Scte35Mark> marks)
    {
        lock (_gate)
        {
            if (_completed) return;
            // Equal timestamps are accepted; only a strictly earlier one is rejected.
            if (_watermark is { } previous && at < previous) throw new InvalidDataException("Primary SCTE clock moved backwards.");
            foreach (var mark in marks)
                if (_marks.Count == Capacity) _problem = "trigger.queue_full";
                else _marks.Enqueue((at, mark));
            _watermark = at;
            Wake();
        }
    }

    internal async Task<IReadOnlyList<Scte35Mark>> ReadThroughAsync(TimeSpan startup, TimeSpan through, CancellationToken token)
    {
        if (through < startup) throw new ArgumentOutOfRangeException(nameof(through));
        for (;;)
        {
            token.ThrowIfCancellationRequested();
            Task wait;
            lock (_gate)
            {
                // Example: marks at 1s, 2s and 5s, startup 1.5s, through 3s, watermark 4s. The 1s
                // mark is dequeued and dropped, the 2s mark is returned, and the 5s mark stays for
                // a later read.
                if (_completed || _watermark is { } watermark && watermark >= through)
                {
                    List<Scte35Mark>? ready = null;
                    while (_marks.TryPeek(out var pending) && pending.At <= through)
                    {
                        _marks.Dequeue();
                        if (pending.At >= startup) (ready ??= []).Add(pending.Mark);
                    }
                    return ready?.ToArray() ?? Array.Empty<Scte35Mark>();
                }
                // With asynchronous continuations, a woken reader does not run inline on the
                // thread that called Publish or Complete while it holds the lock.
                wait = (_changed ??= new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }
            // After a wake the loop checks the condition again under the lock.
            await wait.WaitAsync(token);
        }
    }

    internal void Complete(string? problem = null)
    {
        lock (_gate)
        {
            if (_completed) return;
            // A problem discards the pending marks, so later reads return none. A plain completion
            // keeps them readable.
            if (problem is not null) { _problem = problem; _marks.Clear(); }
            _completed = true;
            Wake();
        }
    }

    private void Wake() { _changed?.TrySetResult(); _changed = null; }
}
