/*
 * Checks OutputPreflightValidator, which takes output variants, endpoints keyed by variant id, a
 * capability snapshot and the current time. It returns severity-tagged issues and a CanStart flag.
 * The helpers build a snapshot in which only the software H.264 encoder is available and SRT can
 * be marked unavailable, a 1080p25 CBR variant, and UDP endpoints with adjustable packet size and
 * mux rate. The tests show that any Blocking issue clears CanStart while Warning issues leave it
 * set, and that each blocking rule reports its own code.
 */
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Infrastructure.Tests;

public sealed class OutputPreflightTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// NVENC is listed but unavailable. The SRT entry counts as available only when its status
    /// string is the "available" one, so passing any other status makes SRT unavailable.
    /// </summary>
    private static OutputCapabilitySnapshot Capabilities(DateTimeOffset checkedAt, string srtStatus = "output.protocol.available") => new(
        [new OutputEncoderCapability(OutputEncoder.Software, OutputVideoCodec.H264, null, "CPU", true, "output.encoder.available"),
         new OutputEncoderCapability(OutputEncoder.Nvenc, OutputVideoCodec.H264, null, "NVIDIA GPU", false, "output.encoder.probe_failed")],
        [new OutputProtocolCapability(OutputProtocol.Udp, true, "output.protocol.available"),
         new OutputProtocolCapability(OutputProtocol.Rtmp, true, "output.protocol.available"),
         new OutputProtocolCapability(OutputProtocol.Srt, srtStatus == "output.protocol.available", srtStatus)],
        [OutputAudioCodec.Aac], checkedAt);

    /// <summary>
    /// The video bitrate is 5000 with a 5000 maximum, plus 128 for audio; the blocking test's UDP
    /// mux rate of 5000 is no higher than the video rate alone.
    /// </summary>
    private static OutputVariant Variant(string id, OutputEncoder encoder = OutputEncoder.Software,
        OutputVideoCodec codec = OutputVideoCodec.H264) =>
        new(id, "channel", id, true, 1920, 1080, new Rational(25, 1), VideoScanMode.Progressive, codec, encoder,
            OutputRateControl.Cbr, 5000, 5000, 50, OutputAudioCodec.Aac, 128, 48000, "stereo");

    /// <summary>
    /// The default packet size is 1316, seven 188-byte MPEG-TS packets, which the first test
    /// accepts without issue; the warning test's 1504 draws a nonstandard-size warning.
    /// </summary>
    private static OutputEndpoint Udp(string id, string variantId, string destination, bool required = true,
        int packetSize = 1316, int? muxRate = null) =>
        new(id, variantId, id, true, required, OutputProtocol.Udp, destination, 500, 5000, OutputFailurePolicy.Continue,
            udpPacketSize: packetSize, mpegTsMuxRateKbps: muxRate);

    /// <summary>
    /// Collects the codes of one severity in issue order and keeps duplicates, so callers add
    /// Distinct or Order where count or order is not fixed.
    /// </summary>
    private static IReadOnlyList<string> Codes(OutputPreflightResult result, OutputPreflightSeverity severity) =>
        [.. result.Issues.Where(item => item.Severity == severity).Select(item => item.Code)];

    [Fact]
    public void A_sound_variant_with_a_required_standard_udp_endpoint_may_start()
    {
        var result = OutputPreflightValidator.Validate([Variant("main")],
            new Dictionary<string, IReadOnlyList<OutputEndpoint>> { ["main"] = [Udp("udp", "main", "udp://239.0.0.1:5000")] },
            Capabilities(Now), Now);

        Assert.True(result.CanStart);
        Assert.Empty(result.Issues);
    }

    [Fact]
    public void Blocking_rules_each_report_their_own_issue()
    {
        // Each endpoint provokes one rule. "same" repeats the gpu endpoint's destination with the
        // scheme in capitals, so destinations must match regardless of case. "tight" has the low
        // mux rate. The SRT endpoint meets an unavailable runtime and carries a passphrase
        // reference. The RTMP endpoint on the H.265 variant is codec-incompatible.
        var endpoints = new Dictionary<string, IReadOnlyList<OutputEndpoint>>
        {
            ["gpu"] = [Udp("first", "gpu", "udp://239.0.0.1:5000")],
            ["main"] =
            [
                Udp("same", "main", "UDP://239.0.0.1:5000"),
                Udp("tight", "main", "udp://239.0.0.2:5000", muxRate: 5000),
                new OutputEndpoint("rtmp", "main", "rtmp", true, true, OutputProtocol.Rtmp, "rtmp://127.0.0.1/live/key",
                    500, 5000, OutputFailurePolicy.Continue),
                new OutputEndpoint("srt", "main", "srt", true, true, OutputProtocol.Srt, "srt://127.0.0.1:9000", 500, 5000,
                    OutputFailurePolicy.Continue, SrtConnectionMode.Caller, 120, passphraseSecretReference: "secret-ref")
            ],
            ["hevc"] = [new OutputEndpoint("rtmp-hevc", "hevc", "rtmp-hevc", true, true, OutputProtocol.Rtmp,
                "rtmp://127.0.0.1/live/other", 500, 5000, OutputFailurePolicy.Continue)]
        };

        // The gpu variant asks for NVENC, which the snapshot marks unavailable, so
        // encoder_unavailable is expected on that variant id.
        var result = OutputPreflightValidator.Validate(
            [Variant("gpu", OutputEncoder.Nvenc), Variant("main"), Variant("hevc", codec: OutputVideoCodec.H265)],
            endpoints, Capabilities(Now, "output.protocol.srt_runtime_unavailable"), Now);

        Assert.False(result.CanStart);
        // Distinct and Order are applied because the assertion is about which codes appear, not
        // how often or in what order the validator emits them.
        Assert.Equal(
            ["output.preflight.duplicate_destination", "output.preflight.encoder_unavailable",
             "output.preflight.mpegts_muxrate_too_low", "output.preflight.passphrase_unavailable",
             "output.preflight.rtmp_codec_incompatible", "output.preflight.srt_runtime_unavailable"],
            Codes(result, OutputPreflightSeverity.Blocking).Distinct().Order());
        // The duplicate is reported on "same", the later of the two endpoints sharing a
        // destination, not on "first".
        Assert.Contains(result.Issues, item => item.Code == "output.preflight.duplicate_destination" && item.EndpointId == "same");
        Assert.Contains(result.Issues, item => item.Code == "output.preflight.encoder_unavailable" && item.VariantId == "gpu");
    }

    [Fact]
    public void Warnings_leave_the_start_allowed()
    {
        // Three warnings at once: the only endpoint is not required, its packet size is 1504, and
        // the snapshot was taken two days before Now.
        var result = OutputPreflightValidator.Validate([Variant("main")],
            new Dictionary<string, IReadOnlyList<OutputEndpoint>>
            {
                ["main"] = [Udp("udp", "main", "udp://239.0.0.1:5000", required: false, packetSize: 1504)]
            },
            Capabilities(Now - TimeSpan.FromDays(2)), Now);

        Assert.True(result.CanStart);
        Assert.Equal(
            ["output.preflight.capabilities_stale", "output.preflight.no_required_endpoint",
             "output.preflight.udp_packet_size_nonstandard"],
            Codes(result, OutputPreflightSeverity.Warning).Order());
    }

    [Fact]
    public void No_enabled_variant_or_endpoint_blocks_the_start()
    {
        // With a variant but no endpoints, only no_enabled_endpoint blocks. With neither variants
        // nor endpoints, only no_enabled_variant is blocking, so the endpoint rule does not fire
        // as well.
        var withoutEndpoints = OutputPreflightValidator.Validate([Variant("main")],
            new Dictionary<string, IReadOnlyList<OutputEndpoint>>(), Capabilities(Now), Now);
        var withoutVariants = OutputPreflightValidator.Validate([],
            new Dictionary<string, IReadOnlyList<OutputEndpoint>>(), Capabilities(Now), Now);

        Assert.Equal(["output.preflight.no_enabled_endpoint"], Codes(withoutEndpoints, OutputPreflightSeverity.Blocking));
        Assert.Equal(["output.preflight.no_enabled_variant"], Codes(withoutVariants, OutputPreflightSeverity.Blocking));
    }
}
