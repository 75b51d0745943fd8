/*
 * Runs a preflight check over an output configuration and returns a list of blocking issues and
 * warnings instead of throwing. Each enabled encode variant is checked against a probed capability
 * snapshot, and so is each of its enabled delivery endpoints. Protocol-specific checks follow per
 * endpoint, with file and HLS endpoints handed to helper methods. The endpoint loop records
 * destinations in two dictionaries that live across all variants, so duplicates are caught even
 * between different variants. Inputs are never mutated, but the HLS check creates its output
 * folder on disk.
 */
namespace LantaNix.Playout.Infrastructure.Outputs;

using System.Globalization;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;

public static class OutputPreflightValidator
{
    /// <summary>
    /// The optional secret set and recording-target callback widen the checks. Without the secret
    /// set, every SRT passphrase is reported unreadable. Without the callback, recording folders
    /// and free space go unchecked.
    /// </summary>
    public static OutputPreflightResult Validate(
        IReadOnlyList<OutputVariant> variants,
        IReadOnlyDictionary<string, IReadOnlyList<OutputEndpoint>> endpointsByVariant,
        OutputCapabilitySnapshot capabilities,
        DateTimeOffset now,
        IReadOnlySet<string>? resolvableSecretReferences = null,
        Func<string, RecordingTargetState>? recordingTarget = null)
    {
        ArgumentNullException.ThrowIfNull(variants);
        ArgumentNullException.ThrowIfNull(endpointsByVariant);
        ArgumentNullException.ThrowIfNull(capabilities);

        var issues = new List<OutputPreflightIssue>();
        var enabledVariants = variants.Where(item => item.Enabled).ToArray();
        if (enabledVariants.Length == 0)
            issues.Add(Block("output.preflight.no_enabled_variant", null, null, "At least one output encode variant must be enabled."));
        // A snapshot more than one minute ahead of now is reported as a clock problem, and the
        // staleness check is skipped for it. Otherwise a snapshot older than 24 hours draws the
        // stale warning.
        if (capabilities.CheckedAt > now + TimeSpan.FromMinutes(1))
            issues.Add(Warn("output.preflight.capabilities_clock_invalid", null, null, "The output capability snapshot is dated in the future."));
        else if (now - capabilities.CheckedAt > TimeSpan.FromHours(24))
            issues.Add(Warn("output.preflight.capabilities_stale", null, null, "Output capabilities are older than 24 hours; probe again before planned maintenance or a hardware change."));

        // Non-RTMP destinations are compared case-insensitively on top of the lowercasing in
        // CanonicalDestination. RTMP keys are compared exactly, because the identity key already
        // lowercases the host.
        var seenDestinations = new Dictionary<string, OutputEndpoint>(StringComparer.OrdinalIgnoreCase);
        var seenRtmpDestinations = new Dictionary<string, OutputEndpoint>(StringComparer.Ordinal);
        foreach (var variant in enabledVariants)
        {
            if (!capabilities.IsEncoderAvailable(variant.Encoder, variant.VideoCodec, variant.EncoderDevice))
                issues.Add(Block("output.preflight.encoder_unavailable", variant.Id, null, $"{variant.Encoder}/{variant.VideoCodec} on the selected device did not pass the real encode probe."));
            if (!capabilities.AudioCodecs.Contains(variant.AudioCodec))
                issues.Add(Block("output.preflight.audio_encoder_unavailable", variant.Id, null, $"The {variant.AudioCodec} audio encoder is unavailable in the pinned runtime."));
            // The divisor is 1920×1080×25. For example, 3840×2160 at 50 fps gives 414,720,000 /
            // 51,840,000 = 8.0×.
            if (variant.Width >= 3840)
            {
                // Cost scales with the compositing surface, which beyond the
                // threshold is what the CPU and GPU actually pay for per frame.
                double workMultiple = (double)variant.Width * variant.Height
                    * variant.FrameRate.AsDouble / 51_840_000d;
                issues.Add(Warn("output.preflight.format_beyond_measured_budget", variant.Id, null,
                    $"{variant.Width}×{variant.Height} at {variant.FrameRate.AsDouble:0.##} is about {workMultiple:0.#}× the compositing "
                    + $"work of 1080p25, which is the last format measured on a broadcast machine. Watch the late-frame counter for the first hour."));
            }

            var endpoints = (endpointsByVariant.GetValueOrDefault(variant.Id) ?? Array.Empty<OutputEndpoint>())
                .Where(item => item.Enabled)
                .ToArray();
            // The variant-level checks above have already run, so a variant with no endpoint can
            // report encoder problems as well as this block.
            if (endpoints.Length == 0)
            {
                issues.Add(Block("output.preflight.no_enabled_endpoint", variant.Id, null, "The enabled encode variant has no enabled delivery endpoint."));
                continue;
            }
            if (!endpoints.Any(item => item.IsRequired))
                issues.Add(Warn("output.preflight.no_required_endpoint", variant.Id, null, "No endpoint is marked required, so delivery loss cannot make the channel degraded."));

            foreach (var endpoint in endpoints)
            {
                // A mismatched endpoint skips every later check, including duplicate detection, so
                // it never claims a destination key.
                if (endpoint.VariantId != variant.Id)
                {
                    issues.Add(Block("output.preflight.endpoint_variant_mismatch", variant.Id, endpoint.Id, "The endpoint belongs to another encode variant."));
                    continue;
                }
                if (!capabilities.IsProtocolAvailable(endpoint.Protocol))
                {
                    var srtRuntimeBroken = endpoint.Protocol == OutputProtocol.Srt
                        && capabilities.Protocols.Any(item => item.Protocol == OutputProtocol.Srt && item.StatusCode == "output.protocol.srt_runtime_unavailable");
                    issues.Add(Block(srtRuntimeBroken ? "output.preflight.srt_runtime_unavailable" : "output.preflight.protocol_unavailable",
                        variant.Id, endpoint.Id,
                        srtRuntimeBroken
                            ? "The SRT runtime is missing, damaged or incompatible with this computer."
                            : $"The {endpoint.Protocol} protocol/muxer is unavailable in the pinned runtime."));
                }
                if (endpoint.Protocol == OutputProtocol.Srt)
                {
                    // The destination's SRT parameters are written straight into an
                    // FFmpeg string whose key=value layout cannot itself be escaped,
                    // so catch a character that would corrupt what FFmpeg parses
                    // here rather than only when the engine later refuses to start.
                    try { using var _ = SrtOutputOptions.Create(endpoint, null, false); }
                    catch (InvalidDataException) { issues.Add(Block("output.preflight.srt_options_invalid", variant.Id, endpoint.Id, "Check the parameters in the SRT destination address.")); }
                }
                RtmpEndpointIdentity? rtmpIdentity = null;
                if (endpoint.Protocol == OutputProtocol.Rtmp)
                {
                    try { rtmpIdentity = RtmpEndpointIdentity.Parse(endpoint.Destination); }
                    catch (ArgumentException) { issues.Add(Block("output.preflight.rtmp_address_invalid", variant.Id, endpoint.Id, "Check the RTMP address length and unsupported characters.")); }
                }
                if (endpoint.Protocol == OutputProtocol.Rtmp
                    && (variant.VideoCodec != OutputVideoCodec.H264 || variant.AudioCodec != OutputAudioCodec.Aac))
                {
                    issues.Add(Block("output.preflight.rtmp_codec_incompatible", variant.Id, endpoint.Id, "RTMP delivery requires H.264 video and AAC audio."));
                }
                if (!string.IsNullOrWhiteSpace(endpoint.PassphraseSecretReference))
                {
                    if (endpoint.Protocol != OutputProtocol.Srt)
                        issues.Add(Block("output.preflight.passphrase_not_supported", variant.Id, endpoint.Id, "Only SRT destinations accept a passphrase."));
                    else if (resolvableSecretReferences is null || !resolvableSecretReferences.Contains(endpoint.PassphraseSecretReference))
                        issues.Add(Block("output.preflight.passphrase_unavailable", variant.Id, endpoint.Id, "The passphrase for this destination cannot be read on this machine."));
                }
                if (endpoint.Protocol == OutputProtocol.Udp && endpoint.UdpPacketSize != 1316)
                {
                    issues.Add(Warn("output.preflight.udp_packet_size_nonstandard", variant.Id, endpoint.Id,
                        "1316 bytes is the interoperable live MPEG-TS/UDP packet size; verify the receiver before using another value."));
                }
                if (endpoint.MpegTsMuxRateKbps is { } configuredRate)
                {
                    // The payload budget is the peak video rate plus the audio rate, with 5% added
                    // and rounded up. For example, (6000 + 192) × 1.05 = 6501.6, which gives 6502
                    // kbps. The checked conversion throws rather than wrapping if the result
                    // exceeds int.
                    var payloadBudget = checked((int)Math.Ceiling((variant.MaximumVideoBitRateKbps + variant.AudioBitRateKbps) * 1.05));
                    if (configuredRate < payloadBudget)
                        issues.Add(Block("output.preflight.mpegts_muxrate_too_low", variant.Id, endpoint.Id,
                            $"MPEG-TS mux rate {configuredRate} kbps is below the encoded payload budget {payloadBudget} kbps."));
                }
                // This check is independent of the mux-rate check above, so one endpoint can get
                // both blocks.
                if (endpoint.Scte35Enabled && endpoint.MpegTsMuxRateKbps is not null)
                {
                    issues.Add(Block("output.preflight.scte35_requires_variable_muxrate", variant.Id, endpoint.Id,
                        "SCTE-35 insertion needs a variable mux rate; clear the mux rate or turn the marks off."));
                }
                if (endpoint.Protocol == OutputProtocol.File)
                    ValidateRecording(variant, endpoint, recordingTarget, issues);
                if (endpoint.Protocol == OutputProtocol.Hls)
                    ValidateHls(variant, endpoint, issues);

                // An RTMP endpoint whose address failed to parse has no key and is left out of
                // duplicate detection. Its parse failure is already reported.
                if (endpoint.Protocol != OutputProtocol.Rtmp || rtmpIdentity is not null)
                {
                    // RTMP endpoints use the parsed connection identity. An explicit default port
                    // and an omitted port therefore count as the same destination.
                    var dedupeKey = rtmpIdentity?.DestinationKey
                        ?? CanonicalDestination(endpoint);
                    var dedupeMap = rtmpIdentity is null ? seenDestinations : seenRtmpDestinations;
                    if (dedupeMap.TryGetValue(dedupeKey, out var previous))
                        issues.Add(Block("output.preflight.duplicate_destination", variant.Id, endpoint.Id,
                            $"The same destination is already used by endpoint '{previous.Id}'."));
                    else
                        dedupeMap.Add(dedupeKey, endpoint);
                }
            }
        }

        return new OutputPreflightResult(issues, now);
    }

    private static void ValidateRecording(
        OutputVariant variant,
        OutputEndpoint endpoint,
        Func<string, RecordingTargetState>? recordingTarget,
        ICollection<OutputPreflightIssue> issues)
    {
        // The retention warning does not depend on the callback, so it appears even when the
        // folder is never inspected.
        if (endpoint.RetentionDays is null)
            issues.Add(Warn("output.preflight.recording_keeps_everything", variant.Id, endpoint.Id,
                "This recording has no retention window, so the folder grows until the disk is full."));

        if (recordingTarget is null) return;
        var target = recordingTarget(endpoint.RecordingFolder);
        // An unwritable folder stops here, because a free-space figure would not matter.
        if (!target.Writable)
        {
            issues.Add(Block("output.preflight.recording_folder_unwritable", variant.Id, endpoint.Id,
                target.ErrorDetail ?? "The recording folder cannot be written to."));
            return;
        }
        // Unknown free space gives no disk warning at all.
        if (target.FreeBytes is not { } free) return;

        // Bytes per hour are computed as (kbps × 1000 / 8) × 3600. For 6000 + 192 kbps, that is
        // 774,000 B/s, or 2,786,400,000 B/h. Less than a quarter of that (696,600,000 B, about
        // fifteen minutes) blocks, and less than twice that warns.
        var hourlyBytes = checked((variant.MaximumVideoBitRateKbps + variant.AudioBitRateKbps) * 1000L / 8 * 3600);
        if (free < hourlyBytes / 4)
            issues.Add(Block("output.preflight.recording_disk_full", variant.Id, endpoint.Id,
                $"{Gigabytes(free)} GB free is under fifteen minutes of this variant."));
        else if (free < hourlyBytes * 2)
            issues.Add(Warn("output.preflight.recording_disk_low", variant.Id, endpoint.Id,
                $"{Gigabytes(free)} GB free is under two hours of this variant."));
    }

    /// <summary>
    /// Uses binary gigabytes (2^30 bytes) and a fixed one-decimal invariant format.
    /// </summary>
    private static string Gigabytes(long bytes) => (bytes / 1_073_741_824.0).ToString("0.0", CultureInfo.InvariantCulture);

    // A key-frame interval longer than the segments themselves means segments
    // no longer begin on a key frame, and players stall at every boundary.
    private static void ValidateHls(OutputVariant variant, OutputEndpoint endpoint, ICollection<OutputPreflightIssue> issues)
    {
        try
        {
            // Creating the folder is the writability probe, so running preflight leaves the folder
            // in place. A failure returns early and skips the key-frame check.
            Directory.CreateDirectory(endpoint.RecordingFolder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            issues.Add(Block("output.preflight.hls_folder_unwritable", variant.Id, endpoint.Id,
                "The HLS folder cannot be written: " + exception.Message));
            return;
        }
        // For example, 150 frames at 25 fps is exactly 6.0 s, which passes. 180 frames at 25 fps
        // is 7.2 s, which warns.
        var keyFrameSeconds = variant.GopFrames / variant.FrameRate.AsDouble;
        if (keyFrameSeconds > 6d)
            issues.Add(Warn("output.preflight.hls_gop_longer_than_segment", variant.Id, endpoint.Id,
                $"The key-frame interval is {keyFrameSeconds:0.0} s and a segment is 6 s, "
                + "so segments will not start on a key frame and players will stall at each one."));
    }

    /// <summary>
    /// Builds the key for non-RTMP duplicate detection. HLS endpoints compare by their comparison
    /// folder. File recordings compare by lowercased folder plus the segment prefix from the
    /// endpoint name, so two recordings can share a folder when their prefixes differ. Other
    /// protocols compare by the destination URI with lowercased scheme and host.
    /// </summary>
    private static string CanonicalDestination(OutputEndpoint endpoint)
    {
        if (endpoint.Protocol == OutputProtocol.Hls)
            return string.Create(CultureInfo.InvariantCulture, $"hls|{HlsDestinationConflicts.ComparisonFolder(endpoint.RecordingFolder)}");
        if (endpoint.Protocol == OutputProtocol.File)
            return string.Create(
                CultureInfo.InvariantCulture,
                $"file-recording|{endpoint.RecordingFolder.ToLowerInvariant()}|{RecordingSegments.Prefix(endpoint.Name)}");

        var original = endpoint.Destination;
        var uri = new Uri(original);
        return new UriBuilder(original)
        {
            Scheme = uri.Scheme.ToLowerInvariant(),
            Host = uri.Host.ToLowerInvariant()
        }
            .Uri.AbsoluteUri;
    }

    /// <summary>
    /// The two factories differ only in severity. Issues keep the order in which checks run.
    /// </summary>
    private static OutputPreflightIssue Block(string code, string? variantId, string? endpointId, string detail)
        => new(OutputPreflightSeverity.Blocking, code, variantId, endpointId, detail);

    private static OutputPreflightIssue Warn(string code, string? variantId, string? endpointId, string detail)
        => new(OutputPreflightSeverity.Warning, code, variantId, endpointId, detail);
}
