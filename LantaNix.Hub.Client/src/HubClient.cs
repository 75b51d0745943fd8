/*
 * Keeps one bidirectional gRPC stream open to a hub for this instance. ConnectAsync opens a
 * channel, writes a Hello and reads one reply. It then starts a receive loop that raises
 * CommandReceived and a heartbeat loop that sends module data every second. A failure in
 * connecting, in a heartbeat or in the receive loop goes to FireAndForgetReconnect, whose
 * ReconnectAsync tears down the stream and calls ConnectAsync again after each policy delay.
 * Retrying ends once connected, on manual disconnect or on Dispose. The per-connection token
 * source is linked to a lifetime source, so cancelling either one stops that connection's loops.
 */
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Abstractions.Events;
using Grpc.Core;
using Grpc.Net.Client;

namespace LantaNix.Hub.Client;

public sealed class HubClient : IHubClient, IDisposable
{
    private readonly IEventBus _eventBus;
    private readonly ILoggerService _logger;
    private readonly Func<IReadOnlyList<ModuleSummary>> _heartbeatDataProvider;
    private readonly Func<string> _statusStringProvider;
    /// <summary>
    /// Takes effect only for https addresses; see ShouldAcceptAnyCertificate.
    /// </summary>
    private readonly bool _allowInsecureTls;
    private string _hubAddress;
    private string _secret;
    private string _displayName;
    private string _version;
    private string _hostname;

    private GrpcChannel? _channel;
    private LantaNixHub.LantaNixHubClient? _client;
    /// <summary>
    /// The one duplex stream used by the handshake, heartbeats, acks and the receive loop; each
    /// ConnectAsync replaces it and teardown sets it to null.
    /// </summary>
    private Grpc.Core.AsyncDuplexStreamingCall<ClientMessage, HubMessage>? _call;
    private string _appName = "LantaNix Transcoder";
    /// <summary>
    /// Recreated by each ConnectAsync and linked to both the caller's token and _lifetimeCts;
    /// cancelling it stops that connection's receive and heartbeat loops.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Only Dispose cancels this source, which ends a pending reconnect delay and the retry loop.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// DisconnectAsync and Dispose set it and ConnectAsync clears it; ReconnectAsync checks it
    /// before and after each delay, so a manual disconnect stops retries.
    /// </summary>
    private volatile bool _manualDisconnect;
    /// <summary>
    /// Switched with Interlocked.Exchange so only one ReconnectAsync runs, even when several loops
    /// fail at the same moment.
    /// </summary>
    private int _isReconnecting;  // 0=idle, 1=reconnecting
    /// <summary>
    /// Counts retries since the last successful connect; it feeds HubReconnectPolicy.GetDelay and
    /// goes back to 0 on success.
    /// </summary>
    private int _reconnectAttempt;

    public bool IsConnected { get; private set; }
    public string InstanceId { get; private set; }

    public HubClient(IEventBus eventBus, ILoggerService logger,
        Func<IReadOnlyList<ModuleSummary>> heartbeatDataProvider,
        string hubAddress, string secret, string instanceId, string version,
        string displayName = "", Func<string>? statusStringProvider = null,
        bool allowInsecureTls = false)
    {
        _eventBus = eventBus;
        _logger = logger;
        _heartbeatDataProvider = heartbeatDataProvider;
        _hubAddress = hubAddress;
        _secret = secret;
        InstanceId = instanceId;
        _version = version;
        // Read once here and sent in every Hello.
        _hostname = Environment.MachineName;
        _displayName = displayName;
        // Can be null; SendHeartbeatAsync then builds the status string itself.
        _statusStringProvider = statusStringProvider!;
        _allowInsecureTls = allowInsecureTls;
    }

    internal static bool ShouldAcceptAnyCertificate(string hubAddress, bool allowInsecureTls)
    {
        return allowInsecureTls &&
               Uri.TryCreate(hubAddress, UriKind.Absolute, out Uri? uri) &&
               uri.Scheme == Uri.UriSchemeHttps;
    }

    internal static System.Net.Http.HttpClientHandler CreateHttpHandler(string hubAddress, bool allowInsecureTls)
    {
        var handler = new System.Net.Http.HttpClientHandler();

        if (ShouldAcceptAnyCertificate(hubAddress, allowInsecureTls))
        {
            // Replaces server certificate validation with a callback that accepts any certificate.
            handler.ServerCertificateCustomValidationCallback = System.Net.Http.HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        }

        return handler;
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Cleared so a later failure can start a reconnect again after an earlier manual
        // disconnect.
        _manualDisconnect = false;
        _cts?.Dispose();
        // The previous connection's source is disposed and replaced; linking to _lifetimeCts lets
        // Dispose cancel this connection as well as the caller's token.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetimeCts.Token);

        try
        {
            var httpHandler = CreateHttpHandler(_hubAddress, _allowInsecureTls);

            _channel = GrpcChannel.ForAddress(_hubAddress, new GrpcChannelOptions
            {
                HttpHandler = httpHandler
            });

            _client = new LantaNixHub.LantaNixHubClient(_channel);
            // Opens the stream; the Hello below is its first write.
            _call = _client.Connect(cancellationToken: _cts.Token);

            // Send Hello
            var hello = new ClientMessage
            {
                Hello = new ClientHello
                {
                    AppName = _appName,
                    Version = _version,
                    InstanceId = InstanceId,
                    Secret = _secret,
                    Hostname = _hostname
                }
            };
            await _call.RequestStream.WriteAsync(hello, _cts.Token);

            // Read initial response — normally Config, but may be Command
            if (await _call.ResponseStream.MoveNext(_cts.Token))
            {
                var response = _call.ResponseStream.Current;
                if (response.PayloadCase == HubMessage.PayloadOneofCase.Config)
                {
                    _logger.Info("Hub", "Hub config received");
                }
                else if (response.PayloadCase == HubMessage.PayloadOneofCase.Command)
                {
                    var cmd = response.Command;
                    _logger.Debug("Hub", $"Command received during handshake: {cmd.Command}");
                    CommandReceived?.Invoke(cmd.Command, cmd.Argument);
                }
            }

            // Set before the loops start because SendHeartbeatAsync returns early while
            // IsConnected is false.
            IsConnected = true;
            _reconnectAttempt = 0;
            _eventBus.Publish(new HubConnectionChangedEvent(true));
            _logger.Info("Hub", $"Connected to {_hubAddress}");

            _ = Task.Run(() => ReceiveLoopAsync(_cts.Token), _cts.Token);
            _ = Task.Run(() => HeartbeatLoopAsync(_cts.Token), _cts.Token);
        }
        catch (global::Grpc.Core.RpcException ex) when (ex.StatusCode == global::Grpc.Core.StatusCode.Unauthenticated)
        {
            // An authentication failure is only logged and schedules no reconnect. From a direct
            // call the client stays disconnected, but inside ReconnectAsync it leaves IsConnected
            // false, so retrying goes on.
            _logger.Error("Hub", $"Authentication failed: {ex.Status.Detail}");
        }
        catch (Exception ex)
        {
            LogConnectionFailure("Connection failed", ex);
            // If ReconnectAsync is already running, the new call returns at once and the running
            // loop does the retry.
            FireAndForgetReconnect();
        }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // Set before cancelling so loops that fail from the cancel, and any pending reconnect, see
        // a manual disconnect and stop retrying.
        _manualDisconnect = true;
        _cts?.Cancel();
        IsConnected = false;
        _eventBus.Publish(new HubConnectionChangedEvent(false));
        // Completing the request stream is best effort; errors from a broken stream are ignored so
        // teardown goes on.
        try
        {
            if (_call != null)
            {
                await _call.RequestStream.CompleteAsync();
            }
        }
        catch { }
        _call?.Dispose();
        _call = null;

        // After ReconnectAsync the channel may already be null, so shutdown runs only when one is
        // present.
        if (_channel != null)
        {
            await _channel.ShutdownAsync();
            _channel.Dispose();
            _channel = null;
        }

        _logger.Info("Hub", "Disconnected");
    }

    public async Task SendHeartbeatAsync(CancellationToken ct = default)
    {
        // Skipped without error while there is no stream or no connection, for example during a
        // reconnect.
        if (_call == null || !IsConnected) return;

        try
        {
            // Uses the injected provider when given; otherwise the status is built from false and
            // the display name.
            var statusStr = _statusStringProvider?.Invoke() ?? HubHeartbeatBuilder.BuildStatusString(false, _displayName);

            var heartbeat = new Heartbeat
            {
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Status = statusStr
            };

            // The provider is called on every heartbeat, which is once per second from the loop.
            var modules = _heartbeatDataProvider();
            heartbeat.Modules.AddRange(modules);

            var msg = new ClientMessage { Heartbeat = heartbeat };
            await _call.RequestStream.WriteAsync(msg, ct);
        }
        catch (Exception ex)
        {
            // A failed heartbeat write counts as a lost connection.
            LogConnectionFailure("Heartbeat failed", ex);
            FireAndForgetReconnect();
        }
    }

    public async Task SendAckAsync(string payload, CancellationToken ct = default)
    {
        if (_call == null || !IsConnected) return;

        try
        {
            var msg = new ClientMessage
            {
                Ack = new Ack { Received = payload }
            };
            await _call.RequestStream.WriteAsync(msg, ct);
        }
        catch (Exception ex)
        {
            // Unlike a heartbeat failure, a failed ack is only logged and starts no reconnect.
            _logger.Error("Hub", "Failed to send Ack: " + ex.Message);
        }
    }

    /// <summary>
    /// Raised with (command, argument) from the handshake reply and from the receive loop, on
    /// thread-pool threads.
    /// </summary>
    public event Action<string, string>? CommandReceived;

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        try
        {
            // SendHeartbeatAsync catches its own errors, so the catch below mainly sees
            // cancellation during the one-second delay, which ends the loop quietly.
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                await SendHeartbeatAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            LogConnectionFailure("Heartbeat loop error", ex);
            FireAndForgetReconnect();
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        try
        {
            // Reads until the hub completes the stream; a normal end leaves the loop without
            // scheduling a reconnect.
            if (_call == null) return;
            await foreach (var msg in _call.ResponseStream.ReadAllAsync(ct))
            {
                if (msg.PayloadCase == HubMessage.PayloadOneofCase.Command)
                {
                    var cmd = msg.Command;
                    _logger.Debug("Hub", $"Command received: {cmd.Command} ({cmd.Argument})");
                    CommandReceived?.Invoke(cmd.Command, cmd.Argument);
                }
                else if (msg.PayloadCase == HubMessage.PayloadOneofCase.Config)
                {
                    _logger.Info("Hub", "Hub config received");
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (global::Grpc.Core.RpcException ex) when (ex.StatusCode == global::Grpc.Core.StatusCode.Cancelled) { }
        catch (Exception ex)
        {
            // Cancellation, either as OperationCanceledException or as an RpcException with status
            // Cancelled, counts as a deliberate stop; any other error schedules a reconnect.
            LogConnectionFailure("Receive loop error", ex);
            FireAndForgetReconnect();
        }
    }

    private void LogConnectionFailure(string source, Exception ex)
    {
        // Expected network failures are logged as warnings with just the message; anything else is
        // logged as an error with the full exception.
        if (IsExpectedConnectionFailure(ex))
        {
            _logger.Warning("Hub", $"{source}: {ex.Message}");
            return;
        }

        _logger.Error("Hub", source, ex);
    }

    internal static bool IsExpectedConnectionFailure(Exception ex)
    {
        // Checks each exception in the InnerException chain; an IOException whose inner
        // SocketException has ConnectionReset returns true at the second level.
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (current is global::Grpc.Core.RpcException rpc &&
                rpc.StatusCode == global::Grpc.Core.StatusCode.Unavailable)
            {
                return true;
            }

            if (current is HttpRequestException)
            {
                return true;
            }

            // Other socket error codes fall through to the next inner exception.
            if (current is System.Net.Sockets.SocketException socket)
            {
                switch (socket.SocketErrorCode)
                {
                    case System.Net.Sockets.SocketError.NetworkUnreachable:
                    case System.Net.Sockets.SocketError.ConnectionAborted:
                    case System.Net.Sockets.SocketError.ConnectionReset:
                    case System.Net.Sockets.SocketError.TimedOut:
                    case System.Net.Sockets.SocketError.ConnectionRefused:
                    case System.Net.Sockets.SocketError.HostUnreachable:
                    case System.Net.Sockets.SocketError.HostNotFound:
                        return true;
                }
            }
        }

        return false;
    }

    private void FireAndForgetReconnect()
    {
        // Runs on the thread pool so the failing caller returns at once; anything escaping
        // ReconnectAsync is logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await ReconnectAsync();
            }
            catch (Exception ex)
            {
                _logger.Error("Hub", "Reconnect loop crashed", ex);
            }
        });
    }

    private async Task ReconnectAsync()
    {
        // A second caller arriving while a reconnect is under way returns immediately.
        if (Interlocked.Exchange(ref _isReconnecting, 1) == 1) return;
        try
        {
        // Cancel both old CTS and old channel to stop loops
        IsConnected = false;
        // Tears down the old connection before the first delay; publishing false lets subscribers
        // see the outage at once.
        _eventBus.Publish(new HubConnectionChangedEvent(false));
        try { _cts?.Cancel(); } catch { }
        try { _call?.Dispose(); } catch { }
        _call = null;
        try { _channel?.Dispose(); } catch { }
        _channel = null;

        while (!_lifetimeCts.IsCancellationRequested && !_manualDisconnect)
        {
            _reconnectAttempt++;
            // The attempt number keeps rising across iterations until a connect succeeds, and the
            // delay for each attempt comes from HubReconnectPolicy.
            var delay = HubReconnectPolicy.GetDelay(_reconnectAttempt);
            _logger.Info("Hub", $"Reconnecting in {delay.TotalSeconds}s (attempt {_reconnectAttempt})...");

            try
            {
                // Waits only on _lifetimeCts, so Dispose ends the wait, while a manual disconnect
                // is caught by the check after it.
                await Task.Delay(delay, _lifetimeCts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (_manualDisconnect) break;

            try
            {
                // ConnectAsync catches its own errors, so success is read from IsConnected; a
                // failed attempt leaves it false and the loop runs again.
                await ConnectAsync();
                if (IsConnected) return;
            }
            catch (Exception ex)
            {
                _logger.Debug("Hub", $"Reconnect attempt {_reconnectAttempt} failed: {ex.Message}");
            }
        }
        }
        finally
        {
            // Released in finally so a later failure can start a new reconnect.
            Interlocked.Exchange(ref _isReconnecting, 0);
        }
    }

    public void Dispose()
    {
        // Cancels the lifetime token so the reconnect loop and both connection loops stop; unlike
        // DisconnectAsync, the stream is disposed without being completed and no event is
        // published.
        _manualDisconnect = true;
        _lifetimeCts.Cancel();
        _cts?.Cancel();
        _cts?.Dispose();
        _lifetimeCts.Dispose();
        _call?.Dispose();
        _channel?.Dispose();
    }
}
