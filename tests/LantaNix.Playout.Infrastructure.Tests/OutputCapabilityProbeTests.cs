/*
 * Tests the ffmpeg output side against the real /usr/bin/ffmpeg. It covers parsing ffmpeg's
 * encoder and protocol listings, a full capability probe and one over its time budget, a burn-in
 * filter graph built from a channel name with apostrophes, and an RTMPS relay. The relay takes TLS
 * from a local encoder, pins it by fingerprint, and forwards to an origin verified against the
 * private authority from LiveSourceTests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Infrastructure.Tests;

public sealed class OutputCapabilityProbeTests
{
    /// <summary>
    /// Throws with an install hint when ffmpeg is absent, so failures name the cause instead of a
    /// process-start error.
    /// </summary>
    private static string Ffmpeg => File.Exists("/usr/bin/ffmpeg") ? "/usr/bin/ffmpeg"
        : throw new InvalidOperationException("ffmpeg is not installed (apt-get install ffmpeg).");

    private static string Run(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(Ffmpeg, arguments) { RedirectStandardOutput = true })!;
        // Reads all of standard output before WaitForExit, so a full pipe cannot leave ffmpeg
        // blocked while this waits for it to exit.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void Parses_the_encoder_and_protocol_lists_that_ffmpeg_prints()
    {
        var encoders = FfmpegOutputCapabilityProbe.ParseEncoderNames(Run("-hide_banner -encoders"));
        Assert.Contains("libx264", encoders);
        Assert.Contains("aac", encoders);
        // The legend printed above ffmpeg's encoder list contains "=", and it must not be read as
        // an encoder name.
        Assert.DoesNotContain("=", encoders);

        var outputs = FfmpegOutputCapabilityProbe.ParseOutputProtocols(Run("-hide_banner -protocols"));
        Assert.Contains("udp", outputs);
        Assert.Contains("file", outputs);
        // Input-only protocols are not output capabilities.
        Assert.DoesNotContain("hls", outputs);
        Assert.DoesNotContain("concat", outputs);
    }

    [Fact]
    public async Task Probe_reports_what_this_machine_can_encode_and_send()
    {
        // Gives the probe two minutes, which is enough for its test encodes here to finish.
        var snapshot = await new FfmpegOutputCapabilityProbe(Ffmpeg).ProbeAsync(TimeSpan.FromMinutes(2));

        Assert.False(snapshot.IsPartial);
        Assert.True(snapshot.IsEncoderAvailable(OutputEncoder.Software, OutputVideoCodec.H264));
        Assert.True(snapshot.IsProtocolAvailable(OutputProtocol.Udp));
        Assert.Contains(OutputAudioCodec.Aac, snapshot.AudioCodecs);
        // NVENC is compiled in but this machine has no card for the test encode; SRT output needs
        // the pinned native runtime beside ffmpeg.
        Assert.Equal("output.encoder.probe_failed",
            snapshot.Encoders.First(item => item.Encoder == OutputEncoder.Nvenc).StatusCode);
        Assert.Equal("output.protocol.srt_runtime_unavailable",
            snapshot.Protocols.Single(item => item.Protocol == OutputProtocol.Srt).StatusCode);
    }

    [Fact]
    public async Task A_probe_over_its_budget_is_partial_and_offers_nothing()
    {
        // A 1 ms budget cannot finish, so the snapshot must be partial, offer no encoder, and
        // stamp every encoder with the timeout code.
        var snapshot = await new FfmpegOutputCapabilityProbe(Ffmpeg).ProbeAsync(TimeSpan.FromMilliseconds(1));

        Assert.True(snapshot.IsPartial);
        Assert.False(snapshot.IsEncoderAvailable(OutputEncoder.Software, OutputVideoCodec.H264));
        Assert.All(snapshot.Encoders, item => Assert.Equal(OutputCapabilitySnapshot.ProbeTimeoutCode, item.StatusCode));
    }

    [Fact]
    public void A_burn_in_naming_a_channel_with_an_apostrophe_is_a_filter_graph_ffmpeg_runs()
    {
        var variant = new OutputVariant("main", "channel", "main", true, 320, 180, new Rational(25, 1), VideoScanMode.Progressive,
            OutputVideoCodec.H264, OutputEncoder.Software, OutputRateControl.Cbr, 1000, 1000, 50, OutputAudioCodec.Aac, 128, 48000, "stereo");
        // The channel name carries two apostrophes, which the burn-in filter text must escape for
        // ffmpeg's filter parser.
        var command = FfmpegOutputArguments.BuildVariantEncoder(variant,
            new FfmpegRawInputFormat(320, 180, new Rational(25, 1), VideoScanMode.Progressive, 48000, "stereo"),
            "video.pipe", "audio.pipe", new FfmpegBurnIn("Rock 'n' Roll TV", ""));
        // Takes the argument after -vf, which is the filter graph as built.
        var filters = command.Arguments[command.Arguments.ToList().IndexOf("-vf") + 1];

        var start = new ProcessStartInfo(Ffmpeg) { RedirectStandardError = true };
        // Runs that filter on one frame of a lavfi colour source with null output. ArgumentList
        // passes the filter string to ffmpeg exactly as built, without further quoting.
        foreach (var argument in new[] { "-nostdin", "-v", "error", "-f", "lavfi", "-i", "color=size=320x180:rate=25",
            "-vf", filters, "-frames:v", "1", "-f", "null", "-" }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();

        // Exit code 0 means ffmpeg parsed and ran the graph, and stderr becomes the failure
        // message otherwise.
        Assert.True(process.ExitCode == 0, errors);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task An_rtmps_endpoint_is_relayed_to_an_upstream_signed_by_its_private_authority(bool defaultPort)
    {
        var certificates = LiveSourceTests.PrivateAuthority();
        using var authority = certificates.Authority;
        using var server = certificates.Server;
        // Without a port in the destination the upstream is reached on the rtmps default, 443.
        using var origin = new TcpListener(IPAddress.Loopback, defaultPort ? 443 : 0);
        origin.Start();
        var port = ((IPEndPoint)origin.LocalEndpoint).Port;
        // The origin presents the private-authority server certificate and collects every byte
        // until the relay closes the TLS stream.
        var received = Task.Run(async () =>
        {
            using var accepted = await origin.AcceptTcpClientAsync();
            await using var tls = new SslStream(accepted.GetStream());
            await tls.AuthenticateAsServerAsync(server);
            using var bytes = new MemoryStream();
            await tls.CopyToAsync(bytes);
            return bytes.ToArray();
        });
        // An RTMP endpoint with an rtmps destination is the secure output the relay hands to this transport.
        var endpoint = new OutputEndpoint("rtmps", "main", "rtmps", true, true, OutputProtocol.Rtmp,
            defaultPort ? "rtmps://127.0.0.1/live/key" : $"rtmps://127.0.0.1:{port}/live/key", 500, 5000, OutputFailurePolicy.Continue);
        // The transport trusts only the private root's PEM when it connects upstream.
        await using var transport = new RtmpsOutputTransport(endpoint, CancellationToken.None,
            new LiveInputCertificateAuthorities(authority.ExportCertificatePem()));

        using (var encoder = new TcpClient())
        {
            await encoder.ConnectAsync(IPAddress.Loopback, transport.LocalUri.Port);
            // The local listener's certificate is accepted only when its hash equals the
            // fingerprint the transport publishes.
            await using var local = new SslStream(encoder.GetStream(), false,
                (_, certificate, _, _) => certificate?.GetCertHashString() == transport.LocalCertificateFingerprint);
            await local.AuthenticateAsClientAsync("127.0.0.1");
            // Readiness is confirmed after the local handshake and before any payload is written.
            transport.ConfirmPublicationReady();
            await local.WriteAsync("publish"u8.ToArray());
            // Shutting down sends the TLS close, so the relay sees the end of the stream and the
            // origin's copy can finish.
            await local.ShutdownAsync();
        }
        // Transmission must be confirmed within ten seconds.
        await transport.ConfirmTransmissionAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(1, transport.VerifiedRemoteConnections);
        // The origin receives the encoder's bytes unchanged, over exactly one verified upstream
        // connection.
        Assert.Equal("publish"u8.ToArray(), await received.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
