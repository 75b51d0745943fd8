/*
 * Exercises live-input plumbing with real network endpoints. It covers a TLS proxy that verifies
 * an rtsps origin against a stored private root, ffmpeg decoding a UDP MPEG-TS stream into
 * fixed-size frames, and the SCTE monitor keeping a mark when a frame is written twice.
 * PrivateAuthority builds a root and a loopback server certificate, and the output tests reuse
 * them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Inputs;
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Infrastructure.Tests;

public sealed class LiveSourceTests
{
    /// <summary>
    /// Binding to port 0 lets the OS pick a port, but the socket closes on return, so the port is
    /// only likely to stay free.
    /// </summary>
    private static int FreeUdpPort()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    /// <summary>A private root authority and a loopback server certificate it signed.</summary>
    internal static (X509Certificate2 Authority, X509Certificate2 Server) PrivateAuthority()
    {
        using var rootKey = RSA.Create(2048);
        var rootRequest = new CertificateRequest("CN=Private Test Root", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the root as a certificate authority with no path-length limit, and marks the
        // extension critical.
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // Allows the root to sign certificates and revocation lists only.
        rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        // Valid from an hour ago to an hour ahead, so small clock differences cannot make it
        // not-yet-valid.
        var authority = rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1));
        using var serverKey = RSA.Create(2048);
        var serverRequest = new CertificateRequest("CN=127.0.0.1", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        serverRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        // OID 1.3.6.1.5.5.7.3.1 is the TLS server-authentication usage.
        serverRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        serverRequest.CertificateExtensions.Add(names.Build());
        // The server validity of plus or minus 30 minutes sits inside the root's window, and
        // 1,2,3,4 is the serial number.
        using var signed = serverRequest.Create(authority, DateTimeOffset.UtcNow.AddMinutes(-30), DateTimeOffset.UtcNow.AddMinutes(30), [1, 2, 3, 4]);
        using var withKey = signed.CopyWithPrivateKey(serverKey);
        // Round-trips through PKCS#12, so the returned server certificate is a loaded certificate
        // with its private key that SslStream can present.
        return (authority, X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null));
    }

    [Fact]
    public async Task A_secure_source_signed_by_its_stored_private_authority_is_verified()
    {
        var certificates = PrivateAuthority();
        using var authority = certificates.Authority;
        using var server = certificates.Server;
        using var origin = new TcpListener(IPAddress.Loopback, 0);
        origin.Start();
        var port = ((IPEndPoint)origin.LocalEndpoint).Port;
        // The origin accepts one client, completes the TLS handshake with the signed certificate,
        // and then blocks on a one-byte read so the connection stays open.
        var serving = Task.Run(async () =>
        {
            using var accepted = await origin.AcceptTcpClientAsync();
            await using var tls = new SslStream(accepted.GetStream());
            await tls.AuthenticateAsServerAsync(server);
            await tls.ReadAsync(new byte[1]);
        });
        var input = new LiveInput("live-1", "channel-1", "Studio", true, LiveInputProtocol.Rtsp, $"rtsps://127.0.0.1:{port}/live",
            LiveInputAudioMode.Source, 10000, 10000, 0, LiveInputReturnPolicy.Manual, rtspTransport: LiveInputRtspTransport.Tcp);
        // The transport is given only the root's PEM, so it can verify the origin's chain only
        // through that private authority.
        await using var transport = new ManagedLiveInputTlsTransport(LiveInputExecutionDescriptor.From(input),
            new LiveInputCertificateAuthorities(authority.ExportCertificatePem()));

        using var decoder = new TcpClient();
        await decoder.ConnectAsync(IPAddress.Loopback, transport.ProxyUri.Port);
        var stream = decoder.GetStream();
        // The decoder side asks the local proxy to tunnel to the origin with an HTTP CONNECT
        // request.
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT 127.0.0.1:{port} HTTP/1.1\r\n\r\n"));
        var reply = new byte[64];
        var read = await stream.ReadAsync(reply);

        // A 200 reply means the proxy reached the origin and accepted its certificate.
        Assert.StartsWith("HTTP/1.1 200", Encoding.ASCII.GetString(reply, 0, read));
        // Exactly one verified upstream connection and no recorded failure.
        Assert.Equal((1, null), (transport.VerifiedRemoteConnections, transport.Failure?.Code));
        // Closing the decoder side should end the tunnel, letting the origin's read return so the
        // serving task completes within the 10-second wait.
        decoder.Dispose();
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A_udp_live_input_is_decoded_into_normalised_frames()
    {
        var port = FreeUdpPort();
        var input = new LiveInput("live-1", "channel-1", "Studio", true, LiveInputProtocol.Udp, $"udp://127.0.0.1:{port}",
            LiveInputAudioMode.Source, 10000, 10000, 0, LiveInputReturnPolicy.Manual);
        var format = new FfmpegRawInputFormat(320, 180, new Rational(25, 1), VideoScanMode.Progressive, 48000, "stereo");
        // ffmpeg sends 40 seconds of a 320x180, 25 fps test pattern with a sine tone as MPEG-2/MP2
        // in MPEG-TS, in real time. pkt_size 1316 is seven 188-byte TS packets.
        using var sender = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg",
            $"-nostdin -v error -re -f lavfi -i testsrc=size=320x180:rate=25 -f lavfi -i sine=sample_rate=48000 -t 40 " +
            $"-c:v mpeg2video -c:a mp2 -f mpegts udp://127.0.0.1:{port}?pkt_size=1316") { RedirectStandardError = true })!;
        try
        {
            await using var source = await FfmpegPreparedLiveSource.PrepareAsync("/usr/bin/ffmpeg",
                LiveInputExecutionDescriptor.From(input), format, 10, TimeSpan.FromSeconds(30), null, CancellationToken.None,
                captureCueAudio: true, captureScte: true);

            // Reads exactly ten frames, and a further read is then expected to throw.
            for (var index = 0; index < 10; index++)
            {
                var frame = await source.ReadFrameAsync();
                // Frame indices count up from 0, and the audio per frame is 48000/25 = 1920
                // samples × 2 channels × 2 bytes = 7680 bytes.
                Assert.Equal((index, source.VideoFrameBytes, 48000 / 25 * 2 * 2), ((int)frame.SourceFrameIndex, frame.Video.Length, frame.Audio.Length));
                // The cue copy of the audio and the SCTE-35 reader ride along without marks in this origin.
                Assert.Equal((frame.Audio.Length, 0), (frame.CueAudio.Length, frame.CueScte.Count));
            }
            // After the tenth frame the source still reports Reading, yet an eleventh read throws
            // InvalidOperationException.
            Assert.Equal(PreparedMediaSourceState.Reading, source.GetSnapshot().State);
            await Assert.ThrowsAsync<InvalidOperationException>(() => source.ReadFrameAsync());
        }
        finally
        {
            // Killing the sender in finally stops the ffmpeg stream even when an assertion fails.
            sender.Kill();
        }
    }

    [Fact]
    public async Task A_live_frame_written_twice_keeps_the_scte_mark_it_carried()
    {
        // A plain object serves only as the identity of the source feeding the monitor.
        var source = new object();
        var heard = new List<AdMark>();
        await using var monitor = new ProgrammeScteMonitor();
        // The first selection of frame 0 from this source returns true.
        Assert.True(monitor.SelectBeforeWrite(source, 0));
        // Feeds mark 7, an ad start with a 30-second break, for frame 0.
        monitor.FeedSelected(source, 0, [new Scte35Mark(7, IsAdStart: true, IsImmediate: false, BreakDurationSeconds: 30)]);
        // The frame is held and written again before the mark it carried has been delivered.
        Assert.False(monitor.SelectBeforeWrite(source, 0));

        // Marks reach the first callback, which collects them, only after Start.
        monitor.Start((mark, _) => { heard.Add(mark); return Task.CompletedTask; }, _ => Task.CompletedTask, _ => { });
        // Completing the monitor lets any pending marks be delivered before the assertions run.
        await monitor.CompleteAsync();

        // Although frame 0 was written twice, its mark arrives exactly once, with its start flag
        // and duration intact.
        var delivered = Assert.Single(heard);
        Assert.True(delivered.IsStart);
        Assert.Equal(30, delivered.BreakDurationSeconds);
    }
}
