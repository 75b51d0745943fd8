/*
 * Accepts IPC connections over two transports and runs a request loop for each one. Named pipes
 * limited to the current user go straight to HandleClientAsync with the user from
 * ReadAuthenticatedUser. TCP connections on the redundancy listener must first complete TLS and a
 * shared-key challenge in HandleRemoteClientAsync, then enter the same loop marked remote with no
 * user. Track adds every connection task to the caller's set and removes it when the task
 * finishes. The loop reads framed requests, dispatches them, records the actor after a successful
 * Authenticate and audits some refusals. The channel handlers at the end parse a payload, call the
 * channel runtime and wrap the result.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Installation;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    private async Task AcceptPipeClientsAsync(HashSet<Task> clients, CancellationToken cancellationToken)
    {
        // MaxAllowedServerInstances lets many clients stay connected at once, each on its own
        // instance. CurrentUserOnly restricts connections to the account the host runs as.
        // Asynchronous lets WaitForConnectionAsync wait without blocking a thread.
        NamedPipeServerStream CreatePipe() => new(
            _pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        var pipe = CreatePipe();
        // The waiting pipe has no owner yet and is disposed here. Once connected, HandleClientAsync
        // owns it and disposes it.
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation throws out of this await and leaves the method; the finally still
                // disposes the instance that was waiting.
                await pipe.WaitForConnectionAsync(cancellationToken);
                // The next instance waits before the connected one is handed over: on Unix the
                // listening socket lives only while an instance does, so a client that leaves at
                // once would otherwise close it and reset the connections queued behind it.
                var connected = pipe;
                pipe = CreatePipe();
                // The handler is not awaited, so accepting continues at once; Track keeps the
                // running task in the shared set.
                Track(clients, HandleClientAsync(
                    connected, ReadAuthenticatedUser(connected), isRemote: false, cancellationToken));
            }
        }
        finally
        {
            // Only the unconnected instance is disposed here; each connected instance belongs to
            // its own handler.
            await pipe.DisposeAsync();
        }
    }

    /// <summary>
    /// Keeps a TCP listener in line with the current redundancy settings and hands each accepted
    /// socket to HandleRemoteClientAsync. Binding failures and accept failures are retried inside
    /// the loop. Only cancellation ends it, and that exit is silent.
    /// </summary>
    private async Task AcceptRemoteClientsAsync(HashSet<Task> clients, CancellationToken cancellationToken)
    {
        TcpListener? listener = null;
        (string Address, int Port)? bound = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The settings are read again on every pass. A changed address, port or enabled
                // flag is only seen after the pending accept returns.
                var config = _redundancy;
                var wanted = (config.ListenerAddress, config.ListenerPort);

                if (listener is not null && (!config.ListenerEnabled || bound != wanted))
                {
                    listener.Stop();
                    listener.Dispose();
                    listener = null;
                    bound = null;
                }

                if (!config.ListenerEnabled)
                {
                    // While the listener is disabled, the settings are checked again every 2
                    // seconds.
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                    continue;
                }

                if (listener is null)
                {
                    try
                    {
                        // An address that does not parse falls back to loopback. bound still
                        // records the configured string, so the next pass sees no change and does
                        // not rebind.
                        listener = new TcpListener(
                            System.Net.IPAddress.TryParse(config.ListenerAddress, out var address)
                                ? address : System.Net.IPAddress.Loopback,
                            config.ListenerPort);
                        listener.Start();
                        bound = wanted;
                        // Clears the error reported from a previous failed bind once the port is
                        // open.
                        _redundancyListenerError = null;
                        _logger.Information(
                            "Redundancy listener open on {Address}:{Port}",
                            config.ListenerAddress, config.ListenerPort);
                    }
                    catch (SocketException failure)
                    {
                        listener?.Dispose();
                        listener = null;
                        // The error code stays set until a later bind succeeds. Binding is retried
                        // after 10 seconds.
                        _redundancyListenerError = "redundancy.listener.unavailable";
                        _logger.Warning(failure,
                            "Redundancy listener could not open {Address}:{Port}",
                            config.ListenerAddress, config.ListenerPort);
                        await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                        continue;
                    }
                }

                System.Net.Sockets.TcpClient accepted;
                try
                {
                    accepted = await listener.AcceptTcpClientAsync(cancellationToken);
                }
                catch (SocketException)
                {
                    // A failed accept discards the listener; the next pass binds it again without
                    // waiting.
                    listener.Dispose();
                    listener = null;
                    bound = null;
                    continue;
                }

                // Disables Nagle batching so that small request and response frames are sent
                // without delay.
                accepted.NoDelay = true;
                Track(clients, HandleRemoteClientAsync(accepted, cancellationToken));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            listener?.Dispose();
        }
    }

    /// <summary>
    /// Authenticates one redundancy peer and then serves it as a remote client. The steps run in
    /// order: TLS as server, a challenge frame, the peer's answer frame, then a verdict frame. Only
    /// an accepted verdict leads into HandleClientAsync. The TLS stream is disposed here unless it
    /// was handed over, and the socket is always disposed.
    /// </summary>
    private async Task HandleRemoteClientAsync(TcpClient socket, CancellationToken cancellationToken)
    {
        SslStream? tls = null;
        try
        {
            // The host holds one certificate; it is loaded once, and only when
            // a reserve actually connects.
            _listenerCertificate ??= HostTlsCertificate.LoadOrCreate(_dataDirectory);
            var certificate = _listenerCertificate;
            // With leaveInnerStreamOpen false, disposing the TLS stream also closes the network
            // stream.
            tls = new SslStream(socket.GetStream(), leaveInnerStreamOpen: false);
            using var handshakeTimeout = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            // This 15-second budget covers the TLS handshake, the challenge write, the answer read
            // and the verdict write, but not the key lookup. When it runs out, an
            // OperationCanceledException is thrown and ends the connection without a log entry.
            handshakeTimeout.CancelAfter(TimeSpan.FromSeconds(15));

            // No client certificate is requested; the peer proves who it is only through the
            // shared-key exchange below.
            await tls.AuthenticateAsServerAsync(
                new SslServerAuthenticationOptions
                {
                    ServerCertificate = certificate,
                    ClientCertificateRequired = false,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                },
                handshakeTimeout.Token);

            var localHostId = VerifiedLocalHostId();
            // A fresh server nonce is created for each connection and goes into both proof forms
            // below.
            var serverNonce = PlayoutTransportAuthentication.CreateNonce();
            // The thumbprint, protocol version 49 and local host id sent here are the same values
            // the version 2 proofs are computed over, so the peer has to use exactly these values.
            var challenge = new PlayoutTransportChallenge(
                ServerNonce: serverNonce,
                CertificateThumbprint: certificate.Thumbprint,
                ProtocolVersion: 49,
                HostId: localHostId,
                AuthenticationVersion: 2);
            await IpcFrameCodec.WriteAsync(
                tls, challenge, PlayoutContractsJsonContext.Default.PlayoutTransportChallenge,
                handshakeTimeout.Token);

            // A null answer means the stream ended before a full frame arrived.
            var answer = await IpcFrameCodec.ReadAsync(
                tls, PlayoutContractsJsonContext.Default.PlayoutTransportResponse, handshakeTimeout.Token);

            // The secret is read solely to verify the pair's identity.
            var (presharedKey, keyFailure) = await _database.ResolveAsync(
                "redundancy:default:preshared-key", cancellationToken);
            PlayoutTransportVerdict verdict;
            if (answer is null)
            {
                // The peer left before answering, so no verdict is written.
                return;
            }
            if (presharedKey is null)
            {
                // Without a key, no proof can be checked. The code tells apart a key that could
                // not be decrypted from one that is missing.
                verdict = new PlayoutTransportVerdict(
                    Accepted: false,
                    ServerProof: null,
                    Code: keyFailure == PlayoutSecretFailure.ProtectionUnavailable
                        ? "secret.protection_unavailable"
                        : "redundancy.key.missing",
                    Detail: "This installation has no shared key, so it cannot recognise a reserve.");
            }
            else if ((answer.AuthenticationVersion is not 1 and not 2) ||
                     (answer.AuthenticationVersion == 1 && answer.HostId is not null) ||
                     (answer.AuthenticationVersion == 2 &&
                      (!PlayoutTransportAuthentication.IsHostId(answer.HostId) ||
                       answer.HostId == localHostId)))
            {
                // Only two shapes pass this check: version 1 with no host id, or version 2 with a
                // valid host id that differs from this host's. For example, a version 2 peer that
                // reports this host's own id is refused here.
                verdict = new PlayoutTransportVerdict(
                    Accepted: false,
                    ServerProof: null,
                    Code: "redundancy.peer.identity_mismatch",
                    Detail: "The remote identity or authentication version is invalid. No commands were accepted.");
            }
            else
            {
                // Both proof forms are kept so that new and legacy pairs interoperate.
                var clientProofMatches = PlayoutTransportAuthentication.ProofMatches(
                    answer.AuthenticationVersion == 2
                        ? PlayoutTransportAuthentication.ProveIdentityBoundClient(
                            presharedKey, serverNonce, answer.ClientNonce,
                            certificate.Thumbprint, 49, localHostId,
                            answer.HostId!)
                        : PlayoutTransportAuthentication.ProveClient(
                            presharedKey, serverNonce, certificate.Thumbprint),
                    answer.ClientProof);
                // The version 2 proof covers both nonces, the thumbprint, protocol 49 and both
                // host ids. The version 1 proof covers only the key, the server nonce and the
                // thumbprint.
                if (!clientProofMatches)
                {
                    verdict = new PlayoutTransportVerdict(
                        Accepted: false,
                        ServerProof: null,
                        Code: "redundancy.peer.unauthenticated",
                        Detail: "The shared key did not match.");
                    _logger.Warning(
                        "Rejected a redundancy connection that could not prove the shared key");
                }
                else
                {
                    // A server proof is returned only on acceptance so that the peer can check
                    // that this host holds the same key. The version 1 server proof is built from
                    // the client nonce.
                    verdict = new PlayoutTransportVerdict(
                        Accepted: true,
                        ServerProof: answer.AuthenticationVersion == 2
                            ? PlayoutTransportAuthentication.ProveIdentityBoundServer(
                                presharedKey, serverNonce, answer.ClientNonce,
                                certificate.Thumbprint, 49, localHostId,
                                answer.HostId!)
                            : PlayoutTransportAuthentication.ProveServer(
                                presharedKey, answer.ClientNonce, certificate.Thumbprint),
                        Code: "redundancy.peer.accepted",
                        Detail: null);
                }
            }
            // A verdict is sent for refusals as well, so the peer receives the refusal code before
            // the connection closes.
            await IpcFrameCodec.WriteAsync(
                tls, verdict, PlayoutContractsJsonContext.Default.PlayoutTransportVerdict,
                handshakeTimeout.Token);
            if (!verdict.Accepted)
            {
                return;
            }
            // Clearing tls moves ownership to HandleClientAsync, which disposes the stream, so the
            // finally below does not dispose it a second time.
            var authenticatedTransport = tls;
            tls = null;
            // Records when a peer was last accepted.
            _lastRemotePeerAt = DateTimeOffset.UtcNow;
            // Only version 2 carries a peer host id, so version 1 sessions have none.
            await HandleClientAsync(
                authenticatedTransport, authenticatedUser: null,
                isRemote: true, cancellationToken,
                peerHostId: answer.AuthenticationVersion == 2 ? answer.HostId : null);
        }
        catch (Exception failure) when (
            failure is IOException or AuthenticationException or SocketException
            or JsonException or InvalidDataException or ArgumentException
            or Microsoft.Data.Sqlite.SqliteException or UnauthorizedAccessException)
        {
            // Only the listed I/O, TLS, parsing, database and access errors are logged.
            // Cancellation, including the handshake timeout, ends the connection silently in the
            // next catch.
            _logger.Warning(failure, "A redundancy connection ended before it was established");
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (tls is not null)
            {
                await tls.DisposeAsync();
            }
            // The socket is disposed on every path, including after a handed-over session has
            // ended.
            socket.Dispose();
        }
    }

    /// <summary>
    /// Allow-list for commands that arrive over the redundancy link. null means the command may go
    /// ahead. Every other kind, including any kind added later, gets a
    /// redundancy.command.not_allowed failure that names the kind.
    /// </summary>
    internal static IpcResponseEnvelope? RefuseRemoteCommand(IpcRequestEnvelope request) => request.Kind switch
    {
        IpcRequestKind.Authenticate
            or IpcRequestKind.GetHostStatus
            or IpcRequestKind.GetSnapshot
            or IpcRequestKind.GetCapabilities
            or IpcRequestKind.ListChannels
            or IpcRequestKind.ListSchedules
            or IpcRequestKind.GetPlayoutLog
            or IpcRequestKind.GetDiagnostics
            or IpcRequestKind.GetAuditLog
            or IpcRequestKind.GetRedundancyStatus
            or IpcRequestKind.GetLicenseStatus
            or IpcRequestKind.ListWorkers
            or IpcRequestKind.GetChannelRuntime
            or IpcRequestKind.ListChannelRuntimes
            or IpcRequestKind.GetAudioMeters
            or IpcRequestKind.GetMultiViewerPresets
            or IpcRequestKind.GetOutputRouting
            or IpcRequestKind.GetRemotePeerStatus
            or IpcRequestKind.GetEntitlements
            or IpcRequestKind.RequestLiveTransfer
            or IpcRequestKind.AcceptLiveTransfer
            or IpcRequestKind.ReleaseLiveTransfer
            or IpcRequestKind.GetDirectorBoards
            or IpcRequestKind.GetOperatorMessages
            or IpcRequestKind.AcknowledgeOperatorMessage
            or IpcRequestKind.ValidateChannel
            or IpcRequestKind.StartChannel
            or IpcRequestKind.StopChannel
            or IpcRequestKind.HoldChannel
            or IpcRequestKind.ResumeChannel => null,
        _ => Failure(
            request.RequestId,
            "redundancy.command.not_allowed",
            $"{request.Kind} may only be issued from a workstation, not across the redundancy link."),
    };

    /// <summary>
    /// Adds a connection task to the shared set under a lock on that set and removes it again when
    /// the task ends, whatever its outcome.
    /// </summary>
    private static void Track(ICollection<Task> clients, Task client)
    {
        lock (clients)
        {
            clients.Add(client);
        }
        // The continuation is registered after the Add, so a task that has already finished is
        // still removed only after it was added.
        _ = client.ContinueWith(
            completed =>
            {
                lock (clients)
                {
                    clients.Remove(completed);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Runs the request loop for one connection, over a pipe or an authenticated TLS stream. It
    /// owns the transport and disposes it on every exit. The loop ends on end of stream,
    /// disconnect, host cancellation, an accepted shutdown or a broken frame. On exit it also
    /// removes any live-transfer grant held by this connection.
    /// </summary>
    private async Task HandleClientAsync(
        Stream transport, string? authenticatedUser, bool isRemote, CancellationToken hostCancellation,
        string? peerHostId = null)
    {
        try
        {
        // A peer host id is kept only for remote sessions.
        var session = new ClientSession
        {
            AuthenticatedUser = authenticatedUser,
            IsRemote = isRemote,
            PeerHostId = isRemote ? peerHostId : null,
        };
        // Holds a read of the next frame that was started while an earlier command was running. It
        // is consumed at the top of the next pass instead of starting a second read.
        Task<IpcRequestEnvelope?>? readAhead = null;
        try
        {
            // IsStillConnected only reports a disconnect for pipes; TLS sessions end when a read
            // returns null or throws.
            while (IsStillConnected(transport) && !hostCancellation.IsCancellationRequested)
            {
                var read = readAhead
                    ?? IpcFrameCodec.ReadAsync(
                        transport, PlayoutContractsJsonContext.Default.IpcRequestEnvelope, hostCancellation);
                readAhead = null;
                var request = await read;
                if (request is null)
                {
                    return;
                }
                IpcResponseEnvelope response;
                try
                {
                    // For these commands, the next frame is read while the command runs, so that a
                    // client that disconnects cancels its own command.
                    if (IsCancelledByDisconnect(request.Kind))
                    {
                        using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(hostCancellation);
                        var handling = HandleRequestAsync(request, session, requestCancellation.Token);
                        readAhead = IpcFrameCodec.ReadAsync(
                            transport, PlayoutContractsJsonContext.Default.IpcRequestEnvelope, hostCancellation);
                        var first = await Task.WhenAny(handling, readAhead);
                        // If the read finishes first and has failed, was cancelled or hit end of
                        // stream, the client is gone. If it delivered a real request instead, that
                        // request waits in readAhead while this command's response is awaited and
                        // sent.
                        if (first == readAhead
                            && (!readAhead.IsCompletedSuccessfully || readAhead.Result is null))
                        {
                            _logger.Information(
                                "IPC client {Actor} went away during {RequestKind}; the command is cancelled",
                                session.Actor, request.Kind);
                            await requestCancellation.CancelAsync();
                            // The cancelled command's result and any exception it throws are
                            // discarded, because no client is left to receive them.
                            try { await handling; } catch (Exception ignored) when (ignored is OperationCanceledException or { }) { }
                            return;
                        }
                        response = await handling;
                    }
                    else
                    {
                        response = await HandleRequestAsync(request, session, hostCancellation);
                    }
                }
                catch (Exception failure) when (failure is not OperationCanceledException)
                {
                    // Any handler failure other than cancellation becomes a host.command.failed
                    // response that carries the exception message, so the session stays open.
                    _logger.Error(failure, "Unhandled failure in {RequestKind}", request.Kind);
                    response = Failure(
                        request.RequestId,
                        "host.command.failed",
                        $"{request.Kind} could not be completed: {failure.Message}");
                }

                if (request.Kind == IpcRequestKind.Authenticate && response.Succeeded)
                {
                    // After a successful Authenticate, later requests in this session carry the
                    // actor built from the user and payload.
                    session.Actor = ComposeActor(session.AuthenticatedUser, request.Payload);
                }
                else if (IsConfigurationCommand(request.Kind) && !response.Succeeded &&
                        _snapshots.Get().DatabaseReady &&
                        _refusalAudit.ShouldRecord(session.Actor, request.Kind, response.Code, DateTimeOffset.UtcNow))
                {
                    // Refused configuration commands are audited only when the database is ready
                    // and _refusalAudit accepts this actor, kind, code and time.
                    await _database.AppendAuditAsync(
                        Audit(session.Actor, request.Kind.ToString(), null, request.RequestId, "Rejected", response.Code),
                        hostCancellation);
                }
                if (request.Kind is IpcRequestKind.Shutdown or IpcRequestKind.ShutdownHost && response.Succeeded)
                {
                    // An accepted shutdown gets its reply through the dedicated writer, and the
                    // session then ends without reading again.
                    await WriteAcceptedShutdownReplyAsync(transport, response, session.Actor, hostCancellation);
                    return;
                }
                await IpcFrameCodec.WriteAsync(
                    transport, response,
                    PlayoutContractsJsonContext.Default.IpcResponseEnvelope,
                    hostCancellation);
            }
        }
        catch (Exception failure) when (failure is IOException or JsonException or InvalidDataException)
        {
            // A broken stream or a malformed frame ends only this session, with a warning.
            _logger.Warning(failure, "IPC client {Actor} disconnected after a malformed or broken exchange", session.Actor);
        }
        catch (OperationCanceledException) when (hostCancellation.IsCancellationRequested)
        {
        }
        finally
        {
            // Removes any live-transfer grant held by this connection so it does not outlive the
            // session.
            _liveTransferGrants.TryRemove(session.ConnectionId, out _);
            // A read-ahead may still be pending when the loop exits; its eventual failure is
            // observed here.
            ObserveAbandonedRead(readAhead);
        }
        }
        finally
        {
            if (transport is not null)
            {
                // The transport is disposed on every exit, including the case where creating the
                // session or reading throws.
                await transport.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Reads the Exception of a read that ends faulted, so the abandoned task's failure counts as
    /// observed. Reads that succeed or are cancelled are ignored, and a null task is skipped.
    /// </summary>
    private static void ObserveAbandonedRead(Task? read)
    {
        _ = read?.ContinueWith(
            faulted => faulted.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Only pipe transports can report a disconnect here; every other stream is taken as connected.
    /// </summary>
    private static bool IsStillConnected(Stream transport) => transport is not NamedPipeServerStream stream || stream.IsConnected;

    /// <summary>
    /// Commands that run long enough that a vanished client should cancel them.
    /// </summary>
    private static bool IsCancelledByDisconnect(IpcRequestKind kind) => kind is
        IpcRequestKind.StartScheduleRun
        or IpcRequestKind.StartChannel
        or IpcRequestKind.StopChannel;

    /// <summary>
    /// Runs a channel preflight without starting anything. A JSON null payload throws a
    /// JsonException. Both the ready and the blocked outcome are returned through Success with the
    /// full validation result, and only the code differs.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleValidateChannelAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }
        try
        {
            var payload = JsonSerializer.Deserialize(
                    request.Payload, PlayoutContractsJsonContext.Default.ValidatePlayoutChannelRequest)
                ?? throw new JsonException("Validate channel payload is required.");
            var validation = await RequireChannelRuntime().ValidateAsync(
                payload.ChannelId, actor, request.RequestId, cancellationToken,
                new ChannelStartOptions(payload.SlateUntilPublished));
            return Success(
                request.RequestId,
                validation.CanStart ? "channel.preflight.ready" : "channel.preflight.blocked",
                JsonSerializer.SerializeToElement(
                    validation, PlayoutContractsJsonContext.Default.ValidatePlayoutChannelResponse));
        }
        catch (Exception failure) when (IsRuntimeRequestError(failure))
        {
            return RuntimeFailure(request.RequestId, failure);
        }
    }

    /// <summary>
    /// Starts a channel from the already submitted start and returns the channel state. The payload
    /// supplies the channel id for the licence check and the slate option.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleStartChannelAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken, PendingChannelStart submitted)
    {
        var unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }
        try
        {
            var payload = JsonSerializer.Deserialize(
                    request.Payload, PlayoutContractsJsonContext.Default.StartPlayoutChannelRequest)
                ?? throw new JsonException("Start channel payload is required.");
            var onAirChannelIds = RequireChannelRuntime().OnAirChannelIds;
            // ChannelOnAirLimit.Refuses decides from the current on-air ids, the channel id and
            // the licensed maximum; the message quotes that maximum.
            if (ChannelOnAirLimit.Refuses(onAirChannelIds, payload.ChannelId, MaximumChannels.Value))
            {
                return Failure(
                    request.RequestId,
                    "channel.limit.on_air",
                    $"The license permits {MaximumChannels.Value} channel(s) on air at once.");
            }
            // The start itself uses submitted, not the payload's channel id.
            var channel = await RequireChannelRuntime().StartSubmittedAsync(
                submitted, actor, request.RequestId, cancellationToken,
                new ChannelStartOptions(payload.SlateUntilPublished));
            return Success(
                request.RequestId,
                "channel.started",
                JsonSerializer.SerializeToElement(
                    new StartPlayoutChannelResponse(channel),
                    PlayoutContractsJsonContext.Default.StartPlayoutChannelResponse));
        }
        catch (Exception failure) when (IsRuntimeRequestError(failure))
        {
            return RuntimeFailure(request.RequestId, failure);
        }
    }

    /// <summary>
    /// Requests a stop and, if the payload asks for it, waits until the outputs have stopped before
    /// replying. The code is channel.stop.requested either way, and the response says whether it
    /// waited.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleStopChannelAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }
        try
        {
            var payload = JsonSerializer.Deserialize(
                    request.Payload, PlayoutContractsJsonContext.Default.StopPlayoutChannelRequest)
                ?? throw new JsonException("Stop channel payload is required.");
            var channel = await RequireChannelRuntime().StopAsync(
                payload.ChannelId, actor, request.RequestId, cancellationToken);
            if (payload.WaitForOutputs)
            {
                // After waiting, the response reports the channel state once the outputs have
                // stopped instead of the state right after the request.
                channel = await RequireChannelRuntime().WaitForOutputsStoppedAsync(
                    payload.ChannelId, cancellationToken);
            }
            return Success(
                request.RequestId,
                "channel.stop.requested",
                JsonSerializer.SerializeToElement(
                    new StopPlayoutChannelResponse(channel, payload.WaitForOutputs),
                    PlayoutContractsJsonContext.Default.StopPlayoutChannelResponse));
        }
        catch (Exception failure) when (IsRuntimeRequestError(failure))
        {
            return RuntimeFailure(request.RequestId, failure);
        }
    }

    /// <summary>
    /// Holds a channel after the same availability check and payload parsing as the other channel
    /// commands, and returns the resulting channel.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleHoldChannelAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }
        try
        {
            var payload = JsonSerializer.Deserialize(
                    request.Payload, PlayoutContractsJsonContext.Default.HoldPlayoutChannelRequest)
                ?? throw new JsonException("Hold channel payload is required.");
            var channel = await RequireChannelRuntime().HoldAsync(
                payload.ChannelId, actor, request.RequestId, cancellationToken);
            return Success(
                request.RequestId,
                "channel.held",
                JsonSerializer.SerializeToElement(
                    new HoldPlayoutChannelResponse(channel),
                    PlayoutContractsJsonContext.Default.HoldPlayoutChannelResponse));
        }
        catch (Exception failure) when (IsRuntimeRequestError(failure))
        {
            return RuntimeFailure(request.RequestId, failure);
        }
    }

    /// <summary>
    /// Resumes a held channel in the same way as hold, and returns the resulting channel.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleResumeChannelAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        var unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }
        try
        {
            var payload = JsonSerializer.Deserialize(
                    request.Payload, PlayoutContractsJsonContext.Default.ResumePlayoutChannelRequest)
                ?? throw new JsonException("Resume channel payload is required.");
            var channel = await RequireChannelRuntime().ResumeAsync(
                payload.ChannelId, actor, request.RequestId, cancellationToken);
            return Success(
                request.RequestId,
                "channel.resumed",
                JsonSerializer.SerializeToElement(
                    new ResumePlayoutChannelResponse(channel),
                    PlayoutContractsJsonContext.Default.ResumePlayoutChannelResponse));
        }
        catch (Exception failure) when (IsRuntimeRequestError(failure))
        {
            return RuntimeFailure(request.RequestId, failure);
        }
    }
}
