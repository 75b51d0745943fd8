using System.Net.Sockets;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Inputs;

internal sealed partial class AuthenticatedHlsRelay
{
    /// <summary>
    /// Accepts loopback clients until disposal, each holding one connection slot while it is
    /// served; an accept failure outside disposal is recorded as the relay's own failure.
    /// </summary>
    private async Task ServeAsync()
    {
        var token = _lifetime.Token;
        while (true)
        {
            TcpClient client;
            try
            {
                await _connections.WaitAsync(token);
                try { client = await _acceptClient(token); }
                catch { _connections.Release(); throw; }
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception) when (exception is SocketException or IOException or ObjectDisposedException)
            {
                Volatile.Write(ref _unexpectedFailure, new HlsRelayFailure("engine.live.hls_relay_failed",
                    "The protected HLS relay stopped accepting requests."));
                return;
            }
            var id = Interlocked.Increment(ref _nextClient);
            var serving = HandleClientAsync(client);
            _clients[id] = serving;
            _ = serving.ContinueWith(_ => _clients.TryRemove(id, out Task? _), CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Serves one GET: the route must be a live lease of the catalog; playlists are fetched whole
    /// and rewritten to relay paths, keys and data are fetched whole, and media is streamed with
    /// its range. The outcome is recorded on the route's failure state.
    /// </summary>
    private async Task ServeClientAsync(TcpClient client)
    {
        using var owned = client;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        deadline.CancelAfter(_consumerDeadline);
        var token = deadline.Token;
        HlsRelayRouteCatalog.Lease? lease = null;
        try
        {
            var stream = client.GetStream();
            var request = await ReadRequestAsync(stream, token);
            if (request is not { } accepted)
            {
                await RejectAsync(stream, 400, token);
                return;
            }
            lease = _catalog.Acquire(accepted.Uri);
            if (lease is null)
            {
                await RejectAsync(stream, 404, token);
                return;
            }
            var resource = lease.Resource;
            await _fetches.WaitAsync(token);
            try
            {
                deadline.CancelAfter(_deadline);
                using var response = await _upstream.SendAsync(resource.Uri, token,
                    resource.Kind == HlsRelayResourceKind.Media ? accepted.Range : null);
                deadline.CancelAfter(_lossDeadline);
                if (resource.Kind == HlsRelayResourceKind.Media)
                {
                    await StreamMediaAsync(stream, response, deadline);
                }
                else
                {
                    await _metadataBuffers.WaitAsync(token);
                    try
                    {
                        var body = await ReadBoundedAsync(response.Content, HlsRelayPlaylist.MaximumBytes, deadline);
                        if (resource.Kind == HlsRelayResourceKind.Playlist)
                            body = _catalog.Rewrite(lease, body, response.EffectiveUri,
                                uri => _upstream.ValidateResource(uri, response.EffectiveUri));
                        var type = resource.Kind == HlsRelayResourceKind.Playlist ? "application/vnd.apple.mpegurl"
                            : response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
                        await WriteHeadersAsync(stream, 200, type, body.Length, null, token);
                        await stream.WriteAsync(body, token);
                    }
                    finally { _metadataBuffers.Release(); }
                }
            }
            finally { _fetches.Release(); }
            lease.Failures.Observe(Interlocked.Increment(ref _failureSequence), null);
        }
        catch (Exception) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is PreparedMediaSourceException or IOException
            or HttpRequestException or OperationCanceledException or InvalidDataException)
        {
            var failure = exception is PreparedMediaSourceException prepared
                ? new HlsRelayFailure(prepared.Code, prepared.Message)
                : new HlsRelayFailure("engine.live.read_failed", "The HLS origin could not be read through the relay.");
            lease?.Failures.Observe(Interlocked.Increment(ref _failureSequence), failure);
        }
        finally
        {
            lease?.Dispose();
        }
    }

    private async Task StreamMediaAsync(Stream stream, AuthenticatedHlsResponse response, CancellationTokenSource deadline)
    {
        var token = deadline.Token;
        await _mediaReads.WaitAsync(token);
        try
        {
            var headers = response.Content.Headers;
            if (headers.ContentLength > MaximumMediaBytes) throw Failure("engine.live.authentication.body_limit");
            var partial = (int)response.Response.StatusCode == 206;
            await WriteHeadersAsync(stream, partial ? 206 : 200, headers.ContentType?.MediaType ?? "video/mp2t",
                headers.ContentLength, partial ? headers.ContentRange : null, token);
            await using var source = await response.Content.ReadAsStreamAsync(token);
            var buffer = new byte[65_536];
            long total = 0;
            int count;
            while ((count = await source.ReadAsync(buffer, token)) > 0)
            {
                if ((total += count) > MaximumMediaBytes) throw Failure("engine.live.authentication.body_limit");
                await stream.WriteAsync(buffer.AsMemory(0, count), token);
                // A steady stream keeps the loss deadline moving.
                deadline.CancelAfter(_lossDeadline);
            }
        }
        finally { _mediaReads.Release(); }
    }
}
