/*
 * Starts a playout channel over a local companion connection while letting a stop request race it.
 * StartAsync connects, then under _gate records the client and submits the start. RequestStopAsync
 * either cancels a connection that is still pending or runs a stop over a second connection, which
 * keeps stopping the channel until the start settles and the host confirms the channel is idle.
 * StartAsync waits for any such stop before returning or rethrowing, and DisposeAsync awaits it
 * before disposing the client.
 */
using System.Runtime.ExceptionServices;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

internal sealed class PlayoutChannelStartOperation : IAsyncDisposable
{
    private readonly PlayoutHostClient _workspace;
    private readonly StartPlayoutChannelRequest _request;
    /// <summary>
    /// Guards _startingClient, _submitted, _stopping and _stopRequested, so a stop request sees
    /// either no submission at all or the submitted start task.
    /// </summary>
    private readonly object _gate = new();
    private readonly CancellationTokenSource _connectionCancellation = new();
    private PlayoutHostClient? _startingClient;
    private Task<StartPlayoutChannelResponse>? _submitted;
    private Task<StopPlayoutChannelResponse>? _stopping;
    private bool _stopRequested;

    public PlayoutChannelStartOperation(
        PlayoutHostClient workspace,
        StartPlayoutChannelRequest request)
    {
        _workspace = workspace;
        _request = request;
    }

    internal bool StopRequested
    {
        get
        {
            lock (_gate)
                return _stopRequested;
        }
    }
    internal bool WasSubmitted
    {
        get
        {
            lock (_gate)
                return _submitted is not null;
        }
    }
    internal StopPlayoutChannelResponse? ConfirmedStop { get; private set; }

    internal async Task<StartPlayoutChannelResponse> StartAsync()
    {
        PlayoutHostClient? client = null;
        StartPlayoutChannelResponse? response = null;
        Exception? startFailure = null;
        try
        {
            client = await _workspace
                .ConnectLocalCompanionAsync(TimeSpan.FromSeconds(10), _connectionCancellation.Token)
                .ConfigureAwait(false);
            lock (_gate)
            {
                _startingClient = client;
                // This check runs under the lock after the client is recorded. A stop that
                // cancelled the connection first prevents the submission, and a later stop finds
                // _submitted set and stops the running start instead.
                _connectionCancellation.Token.ThrowIfCancellationRequested();
                _submitted = client.StartChannelAsync(_request);
            }

            response = await _submitted.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            startFailure = exception;
        }

        Task<StopPlayoutChannelResponse>? cleanup;
        // Awaiting the stop task means the caller sees the start result only after cleanup
        // finishes; a faulted stop raises its own exception here instead.
        lock (_gate)
            cleanup = _stopping;
        if (cleanup is not null)
            await cleanup.ConfigureAwait(false);
        if (startFailure is not null)
            ExceptionDispatchInfo.Capture(startFailure).Throw();
        return response!;
    }

    internal Task<StopPlayoutChannelResponse> RequestStopAsync()
    {
        lock (_gate)
        {
            _stopRequested = true;
            if (_submitted is null)
                return _stopping ?? (_stopping = CancelConnectionAsync());

            if (_startingClient is null)
                throw new InvalidOperationException("This channel start operation has already ended.");
            // An earlier stop that faulted or was cancelled is dropped so this call tries again,
            // while a successful one is reused.
            if (_stopping is { IsCompleted: true, IsCompletedSuccessfully: false })
                _stopping = null;
            return _stopping ?? (_stopping = StopSubmittedAsync(_startingClient, _submitted));
        }
    }

    private async Task<StopPlayoutChannelResponse> CancelConnectionAsync()
    {
        await _connectionCancellation.CancelAsync().ConfigureAwait(false);
        return null!;
    }

    private async Task<StopPlayoutChannelResponse> StopSubmittedAsync(
        PlayoutHostClient starting,
        Task<StartPlayoutChannelResponse> start)
    {
        // One ten-second deadline bounds the second connection, every stop command and the polling
        // loop.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var control = await starting
            .ConnectLocalCompanionAsync(TimeSpan.FromSeconds(5), deadline.Token)
            .ConfigureAwait(false);
        await using var ownedControl = control;
        var response = await control.StopChannelAsync(
            new StopPlayoutChannelRequest(_request.ChannelId, WaitForOutputs: true),
            deadline.Token).ConfigureAwait(false);
        // While the start is still running, the state is polled every 25 ms, and stop is sent
        // again whenever the channel is in one of the listed active states.
        while (!start.IsCompleted)
        {
            var runtime = await control.GetChannelRuntimeAsync(
                new GetPlayoutChannelRuntimeRequest(_request.ChannelId),
                deadline.Token).ConfigureAwait(false);
            if (runtime.Runtime.State is "Validating" or "Arming" or "Recovering" or "OnAir" or "Degraded")
                response = await control.StopChannelAsync(
                    new StopPlayoutChannelRequest(_request.ChannelId, WaitForOutputs: true),
                    deadline.Token).ConfigureAwait(false);
            await Task.Delay(25, deadline.Token).ConfigureAwait(false);
        }

        try
        {
            // A start that ends with channel.start.cancelled is the expected result of stopping;
            // any other start failure escapes this method.
            await start.ConfigureAwait(false);
        }
        catch (PlayoutHostCommandException exception) when (exception.Code == "channel.start.cancelled")
        {
        }

        response = await control.StopChannelAsync(
            new StopPlayoutChannelRequest(_request.ChannelId, WaitForOutputs: true),
            deadline.Token).ConfigureAwait(false);
        // ConfirmedStop is set only when the final stop reports outputs stopped and an Idle state.
        if (response is not { OutputsStopped: true, Runtime.State: "Idle" })
            throw new InvalidOperationException("The host has not confirmed that the channel stopped.");
        ConfirmedStop = response;
        return response;
    }

    public async ValueTask DisposeAsync()
    {
        PlayoutHostClient? client;
        Task<StopPlayoutChannelResponse>? stopping;
        lock (_gate)
        {
            client = _startingClient;
            // Clearing the client makes any later stop request after submission throw.
            _startingClient = null;
            stopping = _stopping;
        }
        try
        {
            if (stopping is not null)
                try { await stopping.ConfigureAwait(false); }
                catch { }
            if (client is not null)
                await client.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _connectionCancellation.Dispose();
        }
    }
}
