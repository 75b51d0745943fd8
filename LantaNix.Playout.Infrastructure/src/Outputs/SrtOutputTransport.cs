/*
 * Opens an SRT connection for an output and wraps it for sending, receiving, state monitoring and
 * waiting for acknowledgement. ConnectAsync verifies and loads the native runtime, then either
 * accepts one peer on a listening socket or races one caller or rendezvous attempt per resolved
 * address. Each path applies the pre-connect options, runs the blocking native calls on the thread
 * pool under a token limited by the connection budget, and passes the connected socket to
 * Connected for the post-connect options. Every blocking call goes through BlockingAsync, whose
 * cancellation closes the socket, so a cancelled or timed-out call leaves the transport unusable.
 */
using System.Net;
using System.Net.Sockets;
using LantaNix.Playout.Domain.Outputs;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// An SRT link through the verified native runtime: caller (racing every resolved address),
/// listener (one peer) or rendezvous. Options are applied before and after the connection as
/// SrtOutputOptions lists them; blocking native calls run on the thread pool and a cancelled
/// call is abandoned by closing its socket.
/// </summary>
internal sealed class SrtOutputTransport : IDisposable
{
    /// <summary>
    /// The connected peer socket; every send, receive and state read uses it.
    /// </summary>
    private readonly SrtNativeSocket _socket;
    /// <summary>
    /// Set only in listener mode, so that the listening socket is closed together with the
    /// transport.
    /// </summary>
    private readonly SrtNativeSocket? _listener;
    private readonly SrtOutputOptions _options;

    private SrtOutputTransport(SrtNativeSocket socket, SrtNativeSocket? listener, SrtOutputOptions options)
    {
        _socket = socket;
        _listener = listener;
        _options = options;
    }

    internal static async Task<SrtOutputTransport> ConnectAsync(string runtimeDirectory, SrtOutputOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        var library = await SrtNativeRuntime.VerifyDirectoryAsync(runtimeDirectory, cancellationToken).ConfigureAwait(false);
        SrtNativeSocket.EnsureLoaded(library);
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A zero or negative budget leaves only the caller's token in force.
        if (options.ConnectionBudget > TimeSpan.Zero) budget.CancelAfter(options.ConnectionBudget);
        var token = budget.Token;
        if (options.Mode == SrtConnectionMode.Listener)
        {
            var listener = SrtNativeSocket.Create();
            try
            {
                options.Apply(listener, post: false, token);
                // With no local address, the listener binds every IPv4 interface on the configured
                // port.
                var local = new IPEndPoint(options.LocalAddress is { } bind ? IPAddress.Parse(bind) : IPAddress.Any, options.Port);
                // Bind and accept run as one blocking call; cancelling closes the listener, which
                // ends the wait in accept.
                var peer = await BlockingAsync(listener, () =>
                {
                    listener.Bind(local);
                    return listener.AcceptOne();
                }, token).ConfigureAwait(false);
                // On success the listener moves into the transport; if Connected fails, it has
                // already closed the peer, and the catch below closes the listener.
                return Connected(peer, listener, options, token);
            }
            catch
            {
                listener.Dispose();
                throw;
            }
        }
        // A literal address skips DNS, so the race then has exactly one attempt.
        var addresses = await ResolveAsync(options.Host, token).ConfigureAwait(false);
        // Each attempt gets its own socket and token; the callback after the attempt disposes a
        // transport that is handed to it.
        return await SrtConnectionRace.ConnectAsync(addresses.Length, async (index, attemptToken) =>
        {
            var socket = SrtNativeSocket.Create();
            try
            {
                options.Apply(socket, post: false, attemptToken);
                var remote = new IPEndPoint(addresses[index], options.Port);
                // Without a local address the wildcard matches the remote's family. Without a
                // local port, a rendezvous reuses the remote port so both sides meet on one number
                // (remote 9000 binds local 9000), and a caller uses 0 for any free port.
                var local = new IPEndPoint(options.LocalAddress is { } bind ? IPAddress.Parse(bind)
                    : remote.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any,
                    options.LocalPort ?? (options.Mode == SrtConnectionMode.Rendezvous ? options.Port : 0));
                await BlockingAsync(socket, () =>
                {
                    if (options.Mode == SrtConnectionMode.Rendezvous)
                    {
                        socket.Rendezvous(local, remote);
                        return socket;
                    }
                    // A caller binds only when the address asks for a local address or port.
                    if (options.LocalAddress is not null || options.LocalPort is not null) socket.Bind(local);
                    socket.Connect(remote);
                    return socket;
                }, attemptToken).ConfigureAwait(false);
                // Post-connect options use the attempt's token, not the shared budget token.
                return Connected(socket, null, options, attemptToken);
            }
            catch
            {
                // A failed attempt closes its own socket before the error goes back to the race.
                socket.Dispose();
                throw;
            }
        }, transport => { transport.Dispose(); return ValueTask.CompletedTask; }, token).ConfigureAwait(false);
    }

    private static SrtOutputTransport Connected(SrtNativeSocket socket, SrtNativeSocket? listener, SrtOutputOptions options,
        CancellationToken token)
    {
        try
        {
            // Options marked as post-connect go onto the connected socket; if they fail, only this
            // socket is closed, and a listener is left to the caller.
            options.Apply(socket, post: true, token);
            return new SrtOutputTransport(socket, listener, options);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static async Task<IPAddress[]> ResolveAsync(string host, CancellationToken token)
    {
        if (IPAddress.TryParse(host, out var literal)) return [literal];
        var addresses = await Dns.GetHostAddressesAsync(host, token).ConfigureAwait(false);
        // An empty DNS answer is an error instead of a race with no attempts.
        return addresses.Length == 0 ? throw new IOException("The SRT host did not resolve.") : addresses;
    }

    /// <summary>Runs a blocking native call; cancellation closes the socket so the call returns.</summary>
    private static async Task<T> BlockingAsync<T>(SrtNativeSocket socket, Func<T> call, CancellationToken token)
    {
        // Checked first because registering on an already cancelled token would close the socket
        // at once.
        token.ThrowIfCancellationRequested();
        // The registration is disposed once the call returns, so a later cancellation no longer
        // closes a socket still in use.
        using (token.Register(socket.Dispose))
        {
            // Closing the socket mid-call surfaces as IOException from the library or
            // ObjectDisposedException from the handle check; with the token cancelled these are
            // reported as cancellation, and other errors pass through unchanged.
            try
            {
                // CancellationToken.None lets the delegate always start; the blocking call is
                // ended by closing the socket, not by skipping it.
                return await Task.Run(call, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception error) when (token.IsCancellationRequested && error is IOException or ObjectDisposedException)
            {
                throw new OperationCanceledException(token);
            }
        }
    }

    /// <summary>Fails once the peer connection leaves the connected state.</summary>
    internal Task MonitorAsync(CancellationToken cancellationToken) =>
        SrtConnectionMonitor.RunAsync(() => _socket.State, cancellationToken);

    internal async Task SendAsync(byte[] buffer, int length, CancellationToken cancellationToken)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Each send gets its own budget; when it runs out the socket is closed and the send ends
        // as cancelled.
        if (_options.SendBudget > TimeSpan.Zero) budget.CancelAfter(_options.SendBudget);
        await BlockingAsync(_socket, () => { _socket.Send(buffer, length); return 0; }, budget.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Receives have no budget, so only the caller's token ends a blocked receive.
    /// </summary>
    internal Task<int> ReceiveAsync(byte[] buffer, CancellationToken cancellationToken) =>
        BlockingAsync(_socket, () => _socket.Receive(buffer), cancellationToken);

    /// <summary>Returns once the peer acknowledged everything sent, within the send budget.</summary>
    internal Task CompleteAsync(CancellationToken cancellationToken) =>
        new SrtCompletionBarrier().WaitAsync(
            () => new SrtCompletionState(_socket.State == SrtNativeSocket.ConnectedState, _socket.PendingPackets(), 0, 0),
            _options.SendBudget > TimeSpan.Zero ? _options.SendBudget : TimeSpan.FromSeconds(30),
            cancellationToken);

    public void Dispose()
    {
        // Closes the peer first, then any listener; both disposals are idempotent.
        _socket.Dispose();
        _listener?.Dispose();
    }
}
