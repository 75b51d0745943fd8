/*
 * Runs a loopback HTTP endpoint on an OS-chosen port, where only paths under a random 64-digit hex
 * prefix are accepted. ReadRequestAsync parses each request head under strict limits and returns
 * null for anything to refuse. ReadBoundedAsync buffers upstream bodies up to a cap under a
 * sliding deadline, and WriteHeadersAsync and RejectAsync write minimal responses that close the
 * connection. A route catalog keeps routes for a bounded time and count, and its last failure is
 * reported unless the relay recorded one itself. The serving task starts at the end of
 * construction; disposal awaits it and the tracked client tasks before releasing the catalog,
 * upstream client, semaphores and cancellation source.
 */
using System.Buffers.Binary;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Inputs;

// Local loopback HLS proxy that keeps the origin credential away from the
// engine. The engine fetches a 127.0.0.1 playlist below a random path prefix;
// this relay forwards each request upstream through AuthenticatedHlsHttpClient.
internal sealed partial class AuthenticatedHlsRelay : IAsyncDisposable
{
    /// <summary>
    /// Upper bound on request-head bytes including the terminator; a head that fills all 16,384
    /// bytes is refused.
    /// </summary>
    private const int MaximumHeaders = 16_384;
    /// <summary>
    /// 128 MiB, which is 134,217,728 bytes.
    /// </summary>
    private const long MaximumMediaBytes = 128L << 20;
    private readonly AuthenticatedHlsHttpClient _upstream;
    /// <summary>
    /// Admits at most maximumClients clients at once.
    /// </summary>
    private readonly SemaphoreSlim _connections;
    private readonly HlsRelayRouteCatalog _catalog;
    private readonly TimeSpan _deadline;
    private readonly TimeSpan _lossDeadline;
    private readonly TimeSpan _consumerDeadline;
    private readonly Task _serving;
    private readonly Func<CancellationToken, ValueTask<TcpClient>> _acceptClient;
    private long _nextClient;
    /// <summary>
    /// Set once under _disposeGate, so every DisposeAsync call shares a single disposal.
    /// </summary>
    private Task? _disposeTask;
    private HlsRelayFailure? _unexpectedFailure;
    private long _failureSequence;

    internal AuthenticatedHlsRelay(LiveInput input, LiveInputAuthenticationCredentials? credentials)
        : this(input, new AuthenticatedHlsHttpClient(input, credentials))
    {
    }

    internal AuthenticatedHlsRelay(
        LiveInput input,
        LiveInputAuthenticationCredentials? credentials,
        LiveInputCertificateAuthorities? authorities)
        : this(input, new AuthenticatedHlsHttpClient(input, credentials, authorities))
    {
    }

    /// <summary>
    /// Port 0 lets the OS pick a free loopback port, which is read back for LocalPlaylistUri.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Each of these three gates admits at most eight holders at once.
    /// </summary>
    private readonly SemaphoreSlim _fetches = new(8, 8);
    private readonly SemaphoreSlim _mediaReads = new(8, 8);
    private readonly SemaphoreSlim _metadataBuffers = new(8, 8);
    /// <summary>
    /// Client tasks keyed by number, all awaited during disposal.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _clients = new();
    /// <summary>
    /// 32 random bytes become 64 uppercase hex digits between slashes, so a local client must know
    /// the playlist URI to reach any route.
    /// </summary>
    private readonly string _prefix = "/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) + "/";
    private readonly object _disposeGate = new();

    internal AuthenticatedHlsRelay(
        LiveInput input,
        AuthenticatedHlsHttpClient upstream,
        TimeProvider? clock = null,
        int maximumRoutes = 65_536,
        Func<CancellationToken, ValueTask<TcpClient>>? acceptClient = null,
        int maximumClients = 128)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(upstream);
        // Bad limits are refused before the listener starts.
        if (maximumRoutes < 2) throw new ArgumentOutOfRangeException(nameof(maximumRoutes));
        if (maximumClients is < 1 or > 128) throw new ArgumentOutOfRangeException(nameof(maximumClients));
        _connections = new(maximumClients, maximumClients);
        _upstream = upstream;
        _deadline = TimeSpan.FromMilliseconds(input.ConnectTimeoutMilliseconds);
        // The consumer deadline covers whichever of the connect and loss
        // timeouts is longer.
        _lossDeadline = TimeSpan.FromMilliseconds(input.LossTimeoutMilliseconds);
        // For example, a 5,000 ms connect timeout and an 8,000 ms loss timeout give 8,000 ms.
        _consumerDeadline = _deadline >= _lossDeadline ? _deadline : _lossDeadline;
        // If Start fails, the relay disposes everything it owns, including the upstream client
        // passed in, because no caller receives an instance to dispose.
        try { _listener.Start(backlog: 16); }
        catch
        {
            _upstream.Dispose();
            _lifetime.Dispose();
            _connections.Dispose();
            _fetches.Dispose();
            _mediaReads.Dispose();
            _metadataBuffers.Dispose();
            throw;
        }
        // The port is only known after Start, so the playlist URI is built here.
        LocalPlaylistUri = new($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{_prefix}index.m3u8");
        // For example, 10,000 ms plus 15,000 ms is 25,000 ms, raised to 30 s, while 20,000 ms plus
        // 15,000 ms keeps 35 s.
        _catalog = new(
            upstream.SourceUri,
            LocalPlaylistUri,
            clock,
            // Routes are kept at least 30 s, or longer than the connect and
            // loss timeouts together.
            TimeSpan.FromMilliseconds(Math.Max(
                30_000, input.ConnectTimeoutMilliseconds + input.LossTimeoutMilliseconds)),
            maximum: maximumRoutes);
        // A supplied delegate replaces the listener as the source of connections.
        _acceptClient = acceptClient ?? (token => _listener.AcceptTcpClientAsync(token));
        // Started last, once every field is assigned.
        _serving = ServeAsync();
    }

    internal System.Uri LocalPlaylistUri { get; }

    /// <summary>
    /// The relay's own failure takes precedence over the catalog's, and Volatile.Read sees a value
    /// written on another thread.
    /// </summary>
    internal HlsRelayFailure? LastFailure =>
        Volatile.Read(ref _unexpectedFailure) ?? _catalog.LastFailure;

    internal string? LastFailureCode => LastFailure?.Code;

    internal int RouteCount => _catalog.Count;

    internal int ActiveClientCount => _clients.Count;

    public override string ToString()
        => "AuthenticatedHlsRelay ([redacted])";

    private async Task HandleClientAsync(TcpClient client)
    {
        // The connection slot is returned even when serving the client throws.
        try { await ServeClientAsync(client); }
        finally { _connections.Release(); }
    }

    private async Task<(string Uri, RangeHeaderValue? Range)?> ReadRequestAsync(
        Stream stream,
        CancellationToken token)
    {
        var buffer = new byte[MaximumHeaders];
        var count = 0;
        while (count < buffer.Length)
        {
            // Reading one byte at a time stops exactly after the blank line, so no bytes beyond
            // the head are taken from the stream.
            var read = await stream.ReadAsync(buffer.AsMemory(count, 1), token);
            if (read == 0) return null;
            if (buffer[count++] == '\n' && count >= 4 &&
                buffer[count - 4] == '\r' &&
                buffer[count - 3] == '\n' &&
                buffer[count - 2] == '\r')
            {
                break;
            }
        }
        // A full buffer means the terminator did not fit or ended on the last byte, and either way
        // the request is refused. Bytes outside printable ASCII other than CR and LF are also
        // refused, so tabs and UTF-8 fail.
        if (count == buffer.Length || buffer.Take(count).Any(b => (b < 32 || b > 126) && b != '\r' && b != '\n'))
        {
            return null;
        }
        var lines = Encoding.ASCII.GetString(buffer, 0, count).Split("\r\n");
        var request = lines[0].Split(' ');
        // The request line must be exactly GET, a target under the prefix, and HTTP/1.1 or
        // HTTP/1.0, separated by single spaces.
        if (request.Length != 3 ||
            request[0] != "GET" ||
            request[2] is not "HTTP/1.1" and not "HTTP/1.0" ||
            !request[1].StartsWith(_prefix, StringComparison.Ordinal))
        {
            return null;
        }
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Empty lines left by the final CRLFCRLF are skipped.
        foreach (var line in lines.Skip(1).Where(line => line.Length != 0))
        {
            var split = line.IndexOf(':');
            // A line with no colon, an empty name, or a name repeated in any letter case refuses
            // the whole request.
            if (split <= 0 || !headers.TryAdd(line[..split], line[(split + 1)..].Trim()))
            {
                return null;
            }
        }
        // Host must equal the authority of LocalPlaylistUri exactly. Any body-framing header is
        // refused, since no request body is read.
        if (!headers.TryGetValue("Host", out var host) ||
            host != LocalPlaylistUri.Authority ||
            headers.ContainsKey("Transfer-Encoding") ||
            headers.ContainsKey("Content-Length"))
        {
            return null;
        }
        RangeHeaderValue? range = null;
        // Only a single bytes range passes: bytes=0-99 is kept and bytes=0-9,20-29 is refused.
        if (headers.TryGetValue("Range", out var rawRange) &&
            (!RangeHeaderValue.TryParse(rawRange, out range) ||
                range.Unit != "bytes" || range.Ranges.Count != 1))
        {
            return null;
        }
        return (request[1], range);
    }

    private async Task<byte[]> ReadBoundedAsync(
        HttpContent content, int limit, CancellationTokenSource deadline)
    {
        var token = deadline.Token;
        // A declared length over the limit fails before reading, and the loop still enforces the
        // limit when no length is declared.
        if (content.Headers.ContentLength > limit)
        {
            throw Failure("engine.live.authentication.body_limit");
        }
        await using var source = await content.ReadAsStreamAsync(token);
        using var body = new MemoryStream();
        var buffer = new byte[16_384];
        while (true)
        {
            var count = await source.ReadAsync(buffer, token);
            if (count == 0) break;
            // For example, with a limit of 20,000, a 16,384-byte chunk followed by a 4,000-byte
            // chunk totals 20,384 and throws.
            if (body.Length + count > limit)
            {
                throw Failure("engine.live.authentication.body_limit");
            }
            body.Write(buffer, 0, count);
            // Each chunk moves cancellation out by the loss timeout, so the deadline bounds stalls
            // between chunks rather than the total time.
            deadline.CancelAfter(_lossDeadline);
        }
        return body.ToArray();
    }

    private static Task WriteHeadersAsync(
        Stream stream, int status, string contentType,
        long? length, ContentRangeHeaderValue? range, CancellationToken token)
    {
        // Every status other than 206 gets the reason OK, and every response closes the connection
        // and forbids caching.
        var text = $"HTTP/1.1 {status} {(status == 206 ? "Partial Content" : "OK")}\r\n" +
            "Connection: close\r\nCache-Control: no-store\r\n" +
            $"Content-Type: {contentType}\r\n";
        // Without a length, the body ends when the connection closes.
        if (length is not null) text += $"Content-Length: {length}\r\n";
        if (range is not null) text += $"Content-Range: {range}\r\n";
        text += "\r\n";
        return stream.WriteAsync(Encoding.ASCII.GetBytes(text), token).AsTask();
    }

    /// <summary>
    /// Every status gets the reason Refused and an empty body.
    /// </summary>
    private static Task RejectAsync(Stream stream, int status, CancellationToken token) =>
        stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} Refused\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), token).AsTask();

    private static PreparedMediaSourceException Failure(string code) =>
        new(code, "The protected HLS relay refused the request.");

    public ValueTask DisposeAsync()
    {
        // The lock makes concurrent and repeated calls share one disposal task.
        lock (_disposeGate) return new(_disposeTask ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        _lifetime.Cancel();
        _listener.Stop();
        // The nested finally blocks release every resource even if the serving task or a client
        // task faults, and that fault still reaches the caller.
        try { await _serving; }
        finally
        {
            try { await Task.WhenAll(_clients.Values); }
            finally
            {
                // Resources are released only after all client tasks end, so no client is left
                // using a disposed gate or upstream client.
                _catalog.Clear();
                _upstream.Dispose();
                _connections.Dispose();
                _fetches.Dispose();
                _mediaReads.Dispose();
                _metadataBuffers.Dispose();
                _lifetime.Dispose();
            }
        }
    }
}
