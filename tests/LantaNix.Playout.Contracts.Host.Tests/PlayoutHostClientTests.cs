/*
 * Tests the host client over local named pipes and over a TLS redundancy link. ServePipe and
 * SessionAsync stand in for the host: they accept a set number of connections and answer each
 * request frame with one response frame produced by Answer or a handshake builder, recording every
 * request seen. The pipe tests cover typed commands, host refusals, a rejected handshake and the
 * companion connection. ServePeerAsync plays a peer host that issues a challenge, checks the
 * client's proof, and returns its own proof and verdict, before falling back to the same session
 * loop.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.Playout.Contracts.Host.Tests;

public class PlayoutHostClientTests
{
    private static readonly PlayoutContractsJsonContext Json = PlayoutContractsJsonContext.Default;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>Answers every connection on a fresh pipe with the given handler, as the host's
    /// session loop does: one request frame in, one response frame out.</summary>
    private static (string Pipe, List<IpcRequestEnvelope> Seen, Task Serving) ServePipe(
        Func<IpcRequestEnvelope, IpcResponseEnvelope> answer, int connections = 1)
    {
        // A fresh GUID gives every test its own pipe name, so tests running side by side do not
        // meet each other's server.
        string name = "lantanix-test-" + Guid.NewGuid().ToString("N");
        var seen = new List<IpcRequestEnvelope>();
        async Task ServeAsync()
        {
            var sessions = new List<Task>();
            for (int i = 0; i < connections; i++)
            {
                // The instance limit equals the connection count, so the next instance can be
                // created while earlier sessions are still open.
                var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, connections,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Connections are accepted one after another, but each session runs on its own
                // task, so a companion can connect while the first client stays open.
                await pipe.WaitForConnectionAsync();
                sessions.Add(Task.Run(async () => { await using (pipe) await SessionAsync(pipe, answer, seen); }));
            }
            await Task.WhenAll(sessions);
        }
        // Returns at once; the serving task ends only when every session has seen a clean end of
        // stream.
        return (name, seen, Task.Run(ServeAsync));
    }

    private static async Task SessionAsync(Stream stream, Func<IpcRequestEnvelope, IpcResponseEnvelope> answer, List<IpcRequestEnvelope> seen)
    {
        // Requests are answered strictly one at a time, in the order they arrive on this
        // connection.
        while (await IpcFrameCodec.ReadAsync(stream, Json.IpcRequestEnvelope) is { } request)
        {
            // Sessions on different connections add to the same list at the same time, hence the
            // lock.
            lock (seen) seen.Add(request);
            await IpcFrameCodec.WriteAsync(stream, answer(request), Json.IpcResponseEnvelope);
        }
    }

    private static IpcResponseEnvelope Handshake(IpcRequestEnvelope request, bool accepted) => new(request.RequestId, true, "host.handshake", null,
        JsonSerializer.SerializeToElement(new HostHandshakeResponse(accepted, 49, 1, accepted ? null : "Request envelope protocol cannot carry commands.", null, true), Json.HostHandshakeResponse));

    /// <summary>
    /// A handshake is accepted, a font listing returns one font, and every other kind is refused
    /// with channel.not_found; Clone detaches the empty-object payload from the parsed document.
    /// </summary>
    private static IpcResponseEnvelope Answer(IpcRequestEnvelope request) => request.Kind switch
    {
        IpcRequestKind.Handshake => Handshake(request, accepted: true),
        IpcRequestKind.ListSystemFonts => new(request.RequestId, true, "fonts.listed", null,
            JsonSerializer.SerializeToElement(new ListSystemFontsResponse([new PlayoutFontDto("DejaVu Sans", true)]), Json.ListSystemFontsResponse)),
        _ => new(request.RequestId, false, "channel.not_found", "No such channel.", JsonDocument.Parse("{}").RootElement.Clone()),
    };

    [Fact]
    public async Task Commands_travel_as_typed_frames_and_a_host_refusal_keeps_its_code()
    {
        var (pipe, seen, serving) = ServePipe(Answer);
        await using (var client = new PlayoutHostClient(pipe))
        {
            await client.ConnectAsync("Tests", "1.0", Timeout);
            var fonts = await client.ListSystemFontsAsync(new ListSystemFontsRequest("DejaVu Sans"));
            // A failure envelope from the host becomes PlayoutHostCommandException carrying the
            // host's code and message, and the connection stays usable.
            var refused = await Assert.ThrowsAsync<PlayoutHostCommandException>(() =>
                client.TakeNextAsync(new TakeNextPlayoutChannelRequest("missing")));

            Assert.True(client.IsConnected);
            Assert.True(fonts.Fonts.Single().SupportsCyrillic);
            Assert.Equal(("channel.not_found", "No such channel."), (refused.Code, refused.HostMessage));
        }
        await serving;

        var handshake = seen[0].Payload.Deserialize(Json.HostHandshakeRequest)!;
        // The first frame is the handshake, sent at protocol 49 and asking for exactly 49 as both
        // minimum and maximum.
        Assert.Equal((IpcRequestKind.Handshake, 49, 49, 49), (seen[0].Kind, seen[0].ProtocolVersion, handshake.MinimumProtocolVersion, handshake.MaximumProtocolVersion));
        Assert.Equal([IpcRequestKind.ListSystemFonts, IpcRequestKind.TakeNext], seen.Skip(1).Select(request => request.Kind));
        // The handshake and the two commands each carry their own request id: three in all.
        Assert.Equal(3, seen.Select(request => request.RequestId).Distinct().Count());
    }

    [Fact]
    public async Task A_host_that_refuses_commands_leaves_the_client_unconnected()
    {
        var (pipe, _, serving) = ServePipe(request => Handshake(request, accepted: false));
        await using var client = new PlayoutHostClient(pipe);

        // A handshake whose response says accepted false is turned into PlayoutHostClientException
        // with a fixed code, while the host's reason is kept in SafeDetail.
        var refused = await Assert.ThrowsAsync<PlayoutHostClientException>(() => client.ConnectAsync("Tests", "1.0", Timeout));

        Assert.Equal("host.handshake.rejected", refused.Code);
        Assert.Contains("cannot carry commands", refused.SafeDetail);
        Assert.False(client.IsConnected);
        // Once the handshake has failed, commands are refused on the client side with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetWorkspaceAsync());
        // Disposing explicitly closes the pipe so the server session reaches its end; otherwise
        // the disposal from the using declaration would only run after the await below, which
        // would then never finish.
        await client.DisposeAsync();
        await serving;
    }

    [Fact]
    public async Task A_companion_connects_to_the_same_host_as_the_same_client()
    {
        var (pipe, seen, serving) = ServePipe(Answer, connections: 2);
        await using var client = new PlayoutHostClient(pipe);
        // Two connections are expected here: this one and the companion's.
        await client.ConnectAsync("Desk", "2.0", Timeout);

        await using (var companion = await client.ConnectLocalCompanionAsync(Timeout))
            Assert.True(companion.IsConnected);
        // Disposed explicitly for the same reason as in the previous test: the serving task ends
        // only after both pipes are closed.
        await client.DisposeAsync();
        await serving;

        // Both handshakes carry the name "Desk", so the companion reuses the parent client's
        // identity; a count of two shows it sent nothing but its handshake.
        Assert.All(seen, request => Assert.Equal("Desk", request.Payload.Deserialize(Json.HostHandshakeRequest)!.ClientName));
        Assert.Equal(2, seen.Count);
    }

    [Theory]
    [InlineData(typeof(TimeoutException))]
    [InlineData(typeof(SocketException))]
    [InlineData(typeof(EndOfStreamException))]
    [InlineData(typeof(AuthenticationException))]
    [InlineData(typeof(InvalidDataException))]
    public void Transport_failures_classify_as_an_unreachable_peer_without_their_message(Type failure)
    {
        // Each exception type is created with its parameterless constructor, so its message is the
        // framework default text.
        var exception = (Exception)Activator.CreateInstance(failure)!;

        var classified = PlayoutHostClientException.ClassifyTransport(exception);

        Assert.Equal("redundancy.peer.unreachable", classified!.Code);
        // The classified error must not echo the raw exception message into SafeDetail.
        Assert.DoesNotContain(exception.Message, classified.SafeDetail);
    }

    [Fact]
    public void Host_refusals_and_programming_errors_are_not_transport_failures()
    {
        // A refusal by the host or an argument error gives null, meaning it is not a transport
        // failure.
        Assert.Null(PlayoutHostClientException.ClassifyTransport(new PlayoutHostCommandException("channel.not_found", "x")));
        Assert.Null(PlayoutHostClientException.ClassifyTransport(new ArgumentException("x")));
    }

    /// <summary>A redundancy listener that challenges and judges the client the way the host does.</summary>
    private static async Task<(int Port, Task Serving)> ServePeerAsync(string key, string hostId, bool proveWithWrongKey)
    {
        // A throwaway self-signed certificate, valid from a day before now to a day after, serves
        // as the TLS identity; its thumbprint is also bound into both proofs.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=lantanix-test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var certificate = X509CertificateLoader.LoadPkcs12(request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)).Export(X509ContentType.Pfx), null);
        // Port 0 lets the system pick a free loopback port, which is returned to the test.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        async Task ServeAsync()
        {
            using var socket = await listener.AcceptTcpClientAsync();
            // Only one connection is expected, so the listener stops as soon as it is accepted.
            listener.Stop();
            await using var tls = new SslStream(socket.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            string serverNonce = PlayoutTransportAuthentication.CreateNonce();
            await IpcFrameCodec.WriteAsync(tls, new PlayoutTransportChallenge(serverNonce, certificate.Thumbprint, 49, hostId, 2), Json.PlayoutTransportChallenge);
            var answer = (await IpcFrameCodec.ReadAsync(tls, Json.PlayoutTransportResponse))!;
            // The client proof is recomputed from the shared key, both nonces, the certificate
            // thumbprint, 49, this host's id and the id the client claims, then compared with the
            // proof the client sent.
            bool proven = PlayoutTransportAuthentication.ProofMatches(PlayoutTransportAuthentication.ProveIdentityBoundClient(
                key, serverNonce, answer.ClientNonce, certificate.Thumbprint, 49, hostId, answer.HostId!), answer.ClientProof);
            // With proveWithWrongKey the server signs with a different key, so its own proof
            // cannot match what the client computes.
            string serverProof = PlayoutTransportAuthentication.ProveIdentityBoundServer(
                proveWithWrongKey ? key + "-other" : key, serverNonce, answer.ClientNonce, certificate.Thumbprint, 49, hostId, answer.HostId!);
            await IpcFrameCodec.WriteAsync(tls, new PlayoutTransportVerdict(proven, serverProof,
                proven ? "redundancy.peer.accepted" : "redundancy.peer.unauthenticated", "verdict"), Json.PlayoutTransportVerdict);
            // Only a proven client moves on to the normal request loop, where its handshake is
            // answered.
            if (proven)
                await SessionAsync(tls, Answer, []);
        }
        return (((IPEndPoint)listener.LocalEndpoint).Port, Task.Run(ServeAsync));
    }

    [Fact]
    public async Task The_redundancy_link_proves_the_shared_key_both_ways_before_the_handshake()
    {
        string peerId = Guid.NewGuid().ToString("D"), localId = Guid.NewGuid().ToString("D");
        var (port, serving) = await ServePeerAsync("shared-key", peerId, proveWithWrongKey: false);
        await using (var client = new PlayoutHostClient())
        {
            // The last two arguments are this side's host id and the peer id the client expects in
            // the challenge.
            await client.ConnectOverTcpAsync("127.0.0.1", port, "shared-key", "Standby", "1.0", Timeout, null, default, localId, peerId);
            Assert.True(client.IsConnected);
        }
        await serving;

        var (wrongPort, wrongServing) = await ServePeerAsync("shared-key", peerId, proveWithWrongKey: true);
        await using var impostorClient = new PlayoutHostClient();
        // Here the client's proof is accepted by the server, but the server's proof fails, so the
        // client refuses with redundancy.peer.unauthenticated.
        var impostor = await Assert.ThrowsAsync<PlayoutHostCommandException>(() => impostorClient.ConnectOverTcpAsync(
            "127.0.0.1", wrongPort, "shared-key", "Standby", "1.0", Timeout, null, default, localId, peerId));
        Assert.Equal("redundancy.peer.unauthenticated", impostor.Code);
        await impostorClient.DisposeAsync();
        // The server task may end in an error or not finish in time after the client drops the
        // link; ContinueWith swallows either outcome so only the client's error is asserted.
        await wrongServing.WaitAsync(Timeout).ContinueWith(_ => { });

        // This peer proves the right key but announces a random host id instead of peerId.
        var (otherPort, otherServing) = await ServePeerAsync("shared-key", Guid.NewGuid().ToString("D"), proveWithWrongKey: false);
        await using var misdirected = new PlayoutHostClient();
        var mismatch = await Assert.ThrowsAsync<PlayoutHostCommandException>(() => misdirected.ConnectOverTcpAsync(
            "127.0.0.1", otherPort, "shared-key", "Standby", "1.0", Timeout, null, default, localId, peerId));
        // The mismatch between the announced host id and the expected one gets its own code,
        // distinct from a failed proof.
        Assert.Equal("redundancy.peer.identity_mismatch", mismatch.Code);
        await misdirected.DisposeAsync();
        await otherServing.WaitAsync(Timeout).ContinueWith(_ => { });
    }
}
