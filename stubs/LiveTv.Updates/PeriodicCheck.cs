// Stand-in for the outside LiveTv.Updates library: runs the check now and then at a fixed interval
// until disposed; a failing run is reported and the loop goes on.
namespace LiveTv.Updates;

public sealed class PeriodicCheck : IDisposable
{
    private readonly Func<CancellationToken, Task> _work;
    private readonly Action<string, Exception> _onError;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _stop = new();

    public PeriodicCheck(Func<CancellationToken, Task> work, Action<string, Exception> onError, TimeSpan? interval = null)
    {
        _work = work;
        _onError = onError;
        _interval = interval ?? TimeSpan.FromHours(4);
    }

    public void Start() => _ = Task.Run(LoopAsync);

    private async Task LoopAsync()
    {
        var ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _work(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _onError("Periodic update check failed", ex);
            }
            try
            {
                await Task.Delay(_interval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
