namespace LantaNix.Playout.Host;

/// <summary>
/// A channel start admitted by the supervisor and not yet finished. A stop requested before the run
/// is committed cancels <see cref="StopToken"/>; shutdown and Stop wait until the start releases.
/// </summary>
internal sealed class PendingChannelStart(
    ChannelRuntimeSupervisor owner,
    string channelId,
    CancellationToken hostToken,
    Func<PendingChannelStart, ValueTask> release) : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource _released = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _gate = new();
    private bool _committed;
    private int _disposed;

    public ChannelRuntimeSupervisor Owner { get; } = owner;
    public string ChannelId { get; } = channelId;
    public CancellationToken HostToken { get; } = hostToken;
    public CancellationToken StopToken => _stop.Token;
    public bool IsStopRequested => _stop.IsCancellationRequested;

    /// <summary>Cancels the start unless its run was already committed.</summary>
    public void RequestStop()
    {
        lock (_gate)
        {
            if (_committed) return;
            _stop.Cancel();
        }
    }

    /// <summary>Requests the stop and completes when the start has released.</summary>
    public Task RequestStopAsync()
    {
        RequestStop();
        return WaitForCompletionAsync();
    }

    /// <summary>Completes when the start has released.</summary>
    public Task WaitForCompletionAsync() => _released.Task;

    /// <summary>Commits the run; false when a stop came first.</summary>
    public bool TryCommitRun()
    {
        lock (_gate)
        {
            if (_stop.IsCancellationRequested) return false;
            _committed = true;
            return true;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { await release(this); }
        finally { _released.TrySetResult(); }
    }
}
