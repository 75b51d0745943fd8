/*
 * Builds FFmpeg argument lists for two kinds of process. A variant encoder reads raw yuv420p video
 * and s16le audio from two pipe paths, filters and encodes them, and writes MPEG-TS to stdout. An
 * endpoint relay reads MPEG-TS on stdin and copy-remuxes it to a segmented recording, UDP, SRT,
 * HLS or FLV output. Each builder validates its input, then appends arguments in FFmpeg's
 * positional order: global options, inputs, filters and codecs, output format, destination.
 * Command turns the list into an FfmpegOutputCommand whose display string has the destination
 * redacted. A small query parser and builder is shared by destination building and redaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// Holds no mutable state, only a constant, so every builder returns a fresh command and calls may
/// come in any order.
/// </summary>
public static class FfmpegOutputArguments
{
    /// <summary>
    /// FFmpeg's own local clock, in escaped drawtext form: date, then hours:minutes:seconds.
    /// Rendered inside the encode, so it reads the clock of this machine exactly.
    /// </summary>
    internal const string BurnInClock = @"%{localtime\:%Y-%m-%d %H\\\:%M\\\:%S}";

    /// <summary>
    /// Derives the raw input format from the variant itself. Input and output then match, so
    /// AddVideoEncoder adds no fps or scale filter, and no burn-in is requested.
    /// </summary>
    public static FfmpegOutputCommand BuildVariantEncoder(OutputVariant variant, string videoPipePath, string audioPipePath)
        => BuildVariantEncoder(variant, new FfmpegRawInputFormat(
            variant.Width,
            variant.Height,
            variant.FrameRate,
            variant.ScanMode,
            variant.AudioSampleRate,
            variant.AudioLayout), videoPipePath, audioPipePath);

    /// <summary>
    /// The input format describes what arrives on the pipes and the variant describes what is
    /// encoded. Where they differ, AddVideoEncoder inserts fps and scale filters.
    /// </summary>
    public static FfmpegOutputCommand BuildVariantEncoder(
        OutputVariant variant,
        FfmpegRawInputFormat inputFormat,
        string videoPipePath,
        string audioPipePath,
        FfmpegBurnIn? burnIn = null)
    {
        ArgumentNullException.ThrowIfNull(variant);
        ArgumentNullException.ThrowIfNull(inputFormat);
        ArgumentException.ThrowIfNullOrWhiteSpace(videoPipePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(audioPipePath);

        // Bounds are inclusive: a width of 16 to 16384 and a height of 16 to 8640 pass; for
        // example, 8 or 20000 throws.
        if (inputFormat.Width is < 16 or > 16384
            || inputFormat.Height is < 16 or > 8640)
            throw new ArgumentOutOfRangeException(nameof(inputFormat), "Raw input dimensions are invalid.");
        // Checks validity, a positive numerator and the decimal value. For example, 30000/1001 is
        // about 29.97 and passes, while 300/1 fails the 240 upper bound.
        if (!inputFormat.FrameRate.IsValid
            || inputFormat.FrameRate.Numerator <= 0
            || inputFormat.FrameRate.AsDouble is < 1 or > 240)
            throw new ArgumentOutOfRangeException(nameof(inputFormat), "Raw input frame rate is invalid.");
        // Rejects integers cast to VideoScanMode that name no member, which the scale and setfield
        // choices would otherwise mis-handle.
        if (!Enum.IsDefined(inputFormat.ScanMode))
            throw new ArgumentOutOfRangeException(nameof(inputFormat), "Raw input scan mode is invalid.");
        if (inputFormat.AudioSampleRate is < 8000 or > 384000)
            throw new ArgumentOutOfRangeException(nameof(inputFormat), "Raw input audio sample rate is invalid.");
        // Called only for its exception, so an unsupported audio layout fails before any argument
        // is built.
        _ = AudioChannelCount(inputFormat.AudioLayout);

        var args = new List<string> { "-nostdin", "-hide_banner", "-loglevel", "warning" };
        // AMF reports device/session initialisation at INFO. A modest stderr
        // tail is the real diagnostic surface for hardware-encoder startup.
        if (variant.Encoder == OutputEncoder.Amf && variant.EncoderDevice is not null)
        {
            // Relies on the list just built: its last element is the loglevel value, so "warning"
            // becomes "info" for AMF with an explicit device.
            args[^1] = "info";
            args.Add("-nostats");
        }
        // Hardware device options are global and must precede the first -i to be bound before
        // inputs open.
        AddHardwareDevice(args, variant);
        // Both inputs are fully described by -f, size, rate and channel options, so probing is cut
        // to the minimum to start without delay. Input 0 is video and input 1 is audio, and
        // exactly one stream is mapped from each.
        args.AddRange(new[] { "-thread_queue_size", "4", "-analyzeduration", "0", "-probesize", "32",
            "-f", "rawvideo", "-pixel_format", "yuv420p", "-video_size",
            $"{inputFormat.Width}x{inputFormat.Height}", "-framerate",
            inputFormat.FrameRate.ToString(), "-i", videoPipePath,
            "-thread_queue_size", "4", "-analyzeduration", "0", "-probesize", "32",
            "-f", "s16le", "-ar", Invariant(inputFormat.AudioSampleRate),
            "-ac", AudioChannelCount(inputFormat.AudioLayout).ToString(CultureInfo.InvariantCulture),
            "-i", audioPipePath, "-map", "0:v:0", "-map", "1:a:0" });
        AddVideoEncoder(args, variant, inputFormat, burnIn);
        AddAudioEncoder(args, variant);
        // Keeps input timestamps as they are, repeats PAT and SDT every 0.1 s and 0.5 s with
        // headers resent, and flushes each packet. A reader of pipe:1 can then join and decode at
        // any point.
        args.AddRange(new[] { "-fps_mode:v", "passthrough", "-mpegts_flags",
            "+resend_headers", "-pat_period", "0.1", "-sdt_period", "0.5",
            "-muxdelay", "0", "-flush_packets", "1", "-f", "mpegts", "pipe:1" });
        return Command(args);
    }

    public static FfmpegOutputCommand BuildEndpointRelay(
        OutputEndpoint endpoint,
        string? passphrase = null,
        string? hlsFolder = null,
        string? hlsSegmentNamespace = null)
        => BuildEndpointRelayCore(endpoint, passphrase, hlsFolder, hlsSegmentNamespace, managedSrt: false);

    /// <summary>
    /// Same relay as an HLS endpoint, except the playlist goes to the publication's working path
    /// instead of the folder's default playlist path. No passphrase is passed.
    /// </summary>
    internal static FfmpegOutputCommand BuildHlsWorkingRelay(
        OutputEndpoint endpoint,
        string folder,
        string namespaceId,
        HlsManifestPublication publication)
    {
        if (endpoint.Protocol != OutputProtocol.Hls)
            throw new ArgumentException("An HLS working relay requires an HLS endpoint.", nameof(endpoint));

        return BuildEndpointRelayCore(endpoint, null, folder, namespaceId, managedSrt: false, publication.WorkingPath);
    }

    /// <summary>
    /// Builds the SRT relay with stdout as its output. Because managedSrt is true, the
    /// secret-reference passphrase check is skipped.
    /// </summary>
    internal static FfmpegOutputCommand BuildSrtEndpointRemux(OutputEndpoint endpoint)
    {
        if (endpoint.Protocol != OutputProtocol.Srt)
            throw new ArgumentException("The managed SRT remux requires an SRT endpoint.");

        return BuildEndpointRelayCore(endpoint, null, null, null, managedSrt: true);
    }

    private static FfmpegOutputCommand BuildEndpointRelayCore(
        OutputEndpoint endpoint,
        string? passphrase,
        string? hlsFolder,
        string? hlsSegmentNamespace,
        bool managedSrt,
        string? hlsWorkingPath = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // The parsed result is discarded; parsing only makes a malformed RTMP destination throw
        // before the relay is built.
        if (endpoint.Protocol == OutputProtocol.Rtmp)
            _ = RtmpEndpointIdentity.Parse(endpoint.Destination);
        // A configured secret reference with no resolved passphrase fails here, rather than
        // connecting without encryption.
        if (!managedSrt && !string.IsNullOrWhiteSpace(endpoint.PassphraseSecretReference)
            && string.IsNullOrEmpty(passphrase))
            throw new InvalidOperationException(
                "The endpoint requires a passphrase, but none was resolved for this run.");
        // Any non-empty passphrase is allowed only for SRT, the one branch that places it into the
        // destination query.
        if (!string.IsNullOrEmpty(passphrase) && endpoint.Protocol != OutputProtocol.Srt)
            throw new InvalidOperationException("Only SRT destinations accept a passphrase.");

        // The relay copies streams without re-encoding. Missing timestamps are regenerated and
        // corrupt packets dropped. The trailing "?" on the audio map lets video-only input pass
        // instead of failing.
        var args = new List<string>
        {
            "-nostdin", "-hide_banner", "-loglevel", "info", "-nostats",
            "-fflags", "+genpts+discardcorrupt",
            "-analyzeduration", "500000", "-probesize", "32768",
            "-f", "mpegts", "-i", "pipe:0",
            "-map", "0:v:0", "-map", "0:a:0?",
            "-c", "copy", "-flush_packets", "1"
        };

        // SCTE-35 markers cannot be emitted through this re-mux: the data is
        // carried in separate packets, so a copy-codec relay would drop them.
        // A destination that needs splice insertion is sent directly, not
        // silently weakened here.
        if (endpoint.Scte35Enabled)
            throw new InvalidOperationException(
                "A destination with SCTE-35 marks is sent directly, not through an FFmpeg re-mux.");

        string destination;
        // Metadata options must come after the input and before the output, which is why each
        // branch adds them at this point.
        if (endpoint.Protocol == OutputProtocol.Segment)
        {
            AddMpegTsMetadata(args, endpoint);
            // With strftime enabled, time fields in the pattern are expanded per segment. The
            // one-hour segment_time combined with atclocktime cuts files on wall-clock hour
            // boundaries, and each file restarts at timestamp zero.
            destination = RecordingSegments.FfmpegPathPattern(
                endpoint.RecordingFolder, RecordingSegments.Prefix(endpoint.Name));
            args.AddRange(new[]
            {
                "-f", "segment", "-segment_format", "mpegts",
                "-segment_time", "3600", "-segment_atclocktime", "1",
                "-strftime", "1", "-reset_timestamps", "1",
                destination
            });
        }
        else if (endpoint.Protocol is OutputProtocol.Udp or OutputProtocol.Srt)
        {
            AddMpegTsMetadata(args, endpoint);
            // WithQuery drops null values, so pkt_size is appended only when the endpoint sets
            // one. For SRT, the managed path writes to stdout instead of building a URL.
            destination = endpoint.Protocol == OutputProtocol.Udp
                ? WithQuery(endpoint.Destination, new Dictionary<string, string?>
                {
                    ["pkt_size"] = endpoint.UdpPacketSize?.ToString(CultureInfo.InvariantCulture)
                })
                : managedSrt ? "pipe:1" : BuildSrtDestination(endpoint, passphrase);
            args.AddRange(new[] { "-muxdelay", "0", "-f", "mpegts", destination });
        }
        else if (endpoint.Protocol == OutputProtocol.Hls)
        {
            AddMpegTsMetadata(args, endpoint);
            // An explicit folder wins over the endpoint's recording folder. The same folder is
            // used for both the playlist and the segment file pattern.
            var folder = hlsFolder ?? endpoint.RecordingFolder;
            destination = hlsWorkingPath ?? HlsSegments.PlaylistPath(folder);
            // Six-second segments with a rolling list of HlsPlaylistSegments entries. Old segments
            // are deleted, an existing playlist is appended to, and program date times are
            // written. temp_file makes files appear only once complete.
            args.AddRange(new[]
            {
                "-f", "hls",
                "-hls_time", Invariant(6),
                "-hls_list_size", Invariant(endpoint.HlsPlaylistSegments),
                "-hls_flags", "delete_segments+append_list+program_date_time+temp_file",
                "-hls_segment_type", "mpegts",
                "-hls_segment_options", "mpegts_flags=+initial_discontinuity",
                "-hls_segment_filename", HlsSegments.SegmentPath(folder, hlsSegmentNamespace),
                destination
            });
        }
        else
        {
            // Every other protocol, RTMP included, is sent as FLV to the destination string
            // unchanged.
            destination = endpoint.Destination;
            args.AddRange(new[] { "-flvflags", "no_duration_filesize", "-f", "flv", destination });
        }
        // Passing the destination lets Command show it redacted in the display string; the real
        // argument list keeps it intact.
        return Command(args, destination);
    }

    /// <summary>
    /// Removes user info from an absolute URI and replaces values of sensitive query keys with
    /// "***", keeping the keys. For example, passphrase=abc&amp;latency=200000 becomes
    /// passphrase=***&amp;latency=200000. A string that does not parse as an absolute URI yields
    /// the fixed placeholder instead.
    /// </summary>
    public static string RedactDestination(string destination)
    {
        if (!Uri.TryCreate(destination, UriKind.Absolute, out var uri))
            return "<invalid-destination>";
        var builder = new UriBuilder(uri) { UserName = string.Empty, Password = string.Empty };
        var query = ParseQuery(builder.Query);
        // Iterates over a snapshot of the keys so values can be overwritten during the loop.
        foreach (var key in query.Keys.ToArray())
            if (IsSensitiveQueryKey(key)) query[key] = "***";
        builder.Query = BuildQuery(query);
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Builds one comma-joined -vf chain in this order: rate change, scale, field flag, burn-in,
    /// pixel format, then upload for Vaapi only. Codec-specific options follow, then bit rate and
    /// GOP.
    /// </summary>
    private static void AddVideoEncoder(List<string> args, OutputVariant variant, FfmpegRawInputFormat inputFormat, FfmpegBurnIn? burnIn = null)
    {
        var filters = new List<string>();
        // For example, a 50 fps input with a 25 fps variant adds fps=25/1 or its ToString form;
        // equal rates add nothing.
        if (inputFormat.FrameRate != variant.FrameRate) filters.Add($"fps={variant.FrameRate}");
        if (inputFormat.Width != variant.Width || inputFormat.Height != variant.Height)
        {
            // When the source is not progressive, interl=1 makes the scaler handle the two fields
            // separately instead of blending lines across them.
            var interlaced = inputFormat.ScanMode == VideoScanMode.Progressive ? string.Empty : ":interl=1";
            filters.Add($"scale={variant.Width}:{variant.Height}:flags=lanczos{interlaced}");
        }
        // Only tags the frames with a field order for the encoder; no pixels are moved.
        if (variant.ScanMode == VideoScanMode.TopFieldFirst) filters.Add("setfield=tff");
        else if (variant.ScanMode == VideoScanMode.BottomFieldFirst) filters.Add("setfield=bff");
        // Burned in before the encoder, on the very pixels a viewer sees, and at
        // the ladder rung's own dimensions so it never blurs on an upscaled rung.
        // It runs on host frames, ahead of the pixel-format conversion and any upload.
        if (burnIn is not null)
            filters.Add(BuildBurnIn(burnIn, variant.Height));
        // Vaapi needs nv12 surfaces, while every other encoder here takes yuv420p.
        filters.Add(variant.Encoder == OutputEncoder.Vaapi ? "format=nv12" : "format=yuv420p");
        // Vaapi encodes from a device surface: upload what "format=nv12" made
        // resident on the host. The other encoders take host frames directly.
        if (variant.Encoder == OutputEncoder.Vaapi) filters.Add("hwupload");
        args.AddRange(new[] { "-vf", string.Join(',', filters) });

        // Each supported encoder pairs with H264 or H265. Any other combination, such as an
        // undefined enum value, throws instead of emitting an unknown codec.
        var codec = (variant.Encoder, variant.VideoCodec) switch
        {
            (OutputEncoder.Software, OutputVideoCodec.H264) => "libx264",
            (OutputEncoder.Software, OutputVideoCodec.H265) => "libx265",
            (OutputEncoder.Nvenc, OutputVideoCodec.H264) => "h264_nvenc",
            (OutputEncoder.Nvenc, OutputVideoCodec.H265) => "hevc_nvenc",
            (OutputEncoder.Qsv, OutputVideoCodec.H264) => "h264_qsv",
            (OutputEncoder.Qsv, OutputVideoCodec.H265) => "hevc_qsv",
            (OutputEncoder.Vaapi, OutputVideoCodec.H264) => "h264_vaapi",
            (OutputEncoder.Vaapi, OutputVideoCodec.H265) => "hevc_vaapi",
            (OutputEncoder.Amf, OutputVideoCodec.H264) => "h264_amf",
            (OutputEncoder.Amf, OutputVideoCodec.H265) => "hevc_amf",
            (OutputEncoder.VideoToolbox, OutputVideoCodec.H264) => "h264_videotoolbox",
            (OutputEncoder.VideoToolbox, OutputVideoCodec.H265) => "hevc_videotoolbox",
            _ => throw new ArgumentOutOfRangeException(nameof(variant))
        };
        args.AddRange(new[] { "-c:v", codec });
        // Each vendor spells its low-latency intent differently, and a flag
        // another encoder owns would abort the run, so each gets only its own.
        if (variant.Encoder == OutputEncoder.Nvenc)
        {
            // The device id is passed as given to -gpu. Rate control is cbr for Cbr and vbr for
            // anything else.
            args.AddRange(new[] { "-preset", "p4", "-tune", "ll" });
            if (variant.EncoderDevice is not null)
                args.AddRange(new[] { "-gpu", variant.EncoderDevice });
            args.AddRange(new[] { "-rc", variant.RateControl == OutputRateControl.Cbr ? "cbr" : "vbr" });
        }
        else if (variant.Encoder == OutputEncoder.Qsv)
            args.AddRange(new[] { "-preset", "medium", "-look_ahead", "0" });
        else if (variant.Encoder == OutputEncoder.Software)
        {
            args.AddRange(new[] { "-preset", "veryfast", "-tune", "zerolatency" });
            // repeat-headers puts stream headers before every keyframe so a late joiner can
            // decode; force-cfr applies only to x264.
            args.AddRange(variant.VideoCodec == OutputVideoCodec.H264
                ? new[] { "-x264-params", "repeat-headers=1:force-cfr=1" }
                : new[] { "-x265-params", "repeat-headers=1" });
        }
        else if (variant.Encoder == OutputEncoder.Vaapi)
        {
            // Vaapi's only rate control is cbr/vbr; without it the encoder picks
            // one, which for a capped stream is not what "maximum bit rate" means.
            args.AddRange(new[] { "-rc_mode", variant.RateControl == OutputRateControl.Cbr ? "CBR" : "VBR" });
        }
        else if (variant.Encoder == OutputEncoder.Amf)
        {
            // AMF names its peak-constrained variable rate "vbr_peak"; a value it
            // does not know aborts the run before it starts.
            args.AddRange(new[] { "-quality", "speed",
                "-rc", variant.RateControl == OutputRateControl.Cbr ? "cbr" : "vbr_peak" });
            // The -bf 0 option is added only for AMF H264, not for AMF H265.
            if (variant.VideoCodec == OutputVideoCodec.H264)
                args.AddRange(new[] { "-bf", "0" });
        }
        else if (variant.Encoder == OutputEncoder.VideoToolbox)
        {
            // VideoToolbox is realtime-oriented and rejects unsupported expensive
            // features rather than silently changing the output contract.
            args.AddRange(new[] { "-realtime", "1" });
            if (variant.RateControl == OutputRateControl.Cbr)
                args.AddRange(new[] { "-constant_bit_rate", "1" });
        }
        // The buffer is twice the peak rate. For example, a maximum of 6000 kbps gives -bufsize
        // 12000k, and an int overflow in the doubling throws instead of wrapping.
        args.AddRange(new[]
        {
            "-b:v", $"{variant.VideoBitRateKbps}k",
            "-maxrate", $"{variant.MaximumVideoBitRateKbps}k",
            "-bufsize", $"{checked(variant.MaximumVideoBitRateKbps * 2)}k",
            "-g", Invariant(variant.GopFrames)
        });
        // For the software encoders, the minimum keyframe interval equals the GOP and scene-cut
        // detection is off, so keyframes fall at a fixed GopFrames interval.
        if (variant.Encoder == OutputEncoder.Software)
            args.AddRange(new[] { "-keyint_min", Invariant(variant.GopFrames), "-sc_threshold", "0" });
        args.AddRange(new[] { "-pix_fmt", variant.Encoder == OutputEncoder.Vaapi ? "nv12" : "yuv420p" });
    }

    /// <summary>
    /// Font size is height / 20, clamped to 12 to 96. For example, 1080 lines gives 54 with a
    /// 27-pixel margin and a 13-pixel box border; 2160 clamps to 96; and 144 gives 7, raised to 12.
    /// </summary>
    private static string BuildBurnIn(FfmpegBurnIn burnIn, int height)
    {
        // glyph height and outline scale with the frame, so the clock occupies the
        // same relative corner at every ladder rung instead of dominating the
        // low ones and vanishing into the high ones
        var fontSize = Math.Clamp(height / 20, 12, 96);
        var text = new StringBuilder("drawtext=");
        // The font file is escaped like caption text because it sits inside the same quoted filter
        // value.
        if (burnIn.FontFile is { Length: > 0 })
            text.Append("fontfile='").Append(EscapeBurnIn(burnIn.FontFile)).Append("':");
        // The clock constant is appended raw because it is already escaped; only the channel name
        // passes through EscapeBurnIn. Two spaces separate them.
        text.Append("text='").Append(BurnInClock)
            .Append("  ").Append(EscapeBurnIn(burnIn.ChannelName)).Append('\'')
            .Append(":fontcolor=white:fontsize=").Append(Invariant(fontSize))
            .Append(":x=").Append(Invariant(Math.Max(4, fontSize / 2)))
            .Append(":y=h-th-").Append(Invariant(Math.Max(4, fontSize / 2)))
            .Append(":box=1:boxcolor=0x000000@0.55:boxborderw=")
            .Append(Invariant(Math.Max(2, fontSize / 4)));
        return text.ToString();
    }

    /// <summary>
    /// Prepares drawtext text for the filter *graph*, which is the layer that
    /// trips people up: ':' ends an option, '%' and braces expand, and brackets,
    /// commas and semicolons split the graph. Owner-chosen, so the worst outcome
    /// is an odd caption -- but it must never end the run.
    /// </summary>
    internal static string EscapeBurnIn(string value)
    {
        // Starts with a little spare capacity because several characters expand to two or more.
        var result = new StringBuilder(value.Length + 8);
        foreach (var ch in value)
        {
            switch (ch)
            {
                // The backslash is escaped first within each character's case, so the escapes
                // added for other characters are never escaped again.
                case '\\': result.Append(@"\\"); break;
                case ':': result.Append(@"\:"); break;
                // A quote would close the single-quoted text value, so the quoting is closed, the
                // quote is escaped for both the graph layer and the option layer, and it reopens.
                case '\'': result.Append(@"'\\\''"); break;
                // These would start a text expansion or brace group, so each becomes a space
                // instead of being escaped.
                case '%' or '{' or '}': result.Append(' '); break;
                case '[': result.Append(@"\["); break;
                case ']': result.Append(@"\]"); break;
                case ',': result.Append(@"\,"); break;
                case ';': result.Append(@"\;"); break;
                // Line breaks become spaces to keep a one-line caption; other control characters
                // are dropped entirely.
                case '\n' or '\r': result.Append(' '); break;
                default: if (!char.IsControl(ch)) result.Append(ch); break;
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// QSV and Vaapi get a device option only when a device is named, and AMF is handled
    /// separately. Nvenc instead passes its device later as -gpu.
    /// </summary>
    private static void AddHardwareDevice(List<string> args, OutputVariant variant)
    {
        if (variant.Encoder == OutputEncoder.Qsv && variant.EncoderDevice is not null)
            args.AddRange(new[] { "-qsv_device", variant.EncoderDevice });
        if (variant.Encoder == OutputEncoder.Vaapi && variant.EncoderDevice is not null)
            args.AddRange(new[] { "-vaapi_device", variant.EncoderDevice });
        if (variant.Encoder == OutputEncoder.Amf)
            AddAmfHardwareDevice(args, variant.EncoderDevice);
    }

    /// <summary>
    /// A blank id adds nothing. Otherwise the id must be plain digits: NumberStyles.None rejects
    /// signs, spaces and separators, so "1" passes while "-1" and " 1" throw. The original string
    /// is then used as the adapter index.
    /// </summary>
    internal static void AddAmfHardwareDevice(List<string> args, string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        if (!int.TryParse(deviceId, NumberStyles.None, CultureInfo.InvariantCulture, out var adapter) || adapter < 0)
            throw new ArgumentException("An AMF device must be a non-negative DXGI adapter index.", nameof(deviceId));
        // The D3D11 device is created first and named, the AMF device is derived from it, and that
        // derived device is set for filters.
        args.AddRange(new[]
        {
            // Explicitly chain D3D11 device selection into the AMF derived
            // device. On multi-adapter systems AMF otherwise has ambiguous
            // D3D11 parent-device semantics and can initialise the wrong GPU.
            "-init_hw_device", "d3d11va=ec_amf_dx:" + deviceId,
            "-init_hw_device", "amf=ec_amf@ec_amf_dx",
            "-filter_hw_device", "ec_amf"
        });
    }

    /// <summary>
    /// The output -ar and -ac resample and remix from the raw input's rate and layout to the
    /// variant's own. Only AAC and MP2 are mapped; anything else throws.
    /// </summary>
    private static void AddAudioEncoder(List<string> args, OutputVariant variant)
    {
        var encoder = variant.AudioCodec switch
        {
            OutputAudioCodec.Aac => "aac",
            OutputAudioCodec.Mp2 => "mp2",
            _ => throw new ArgumentOutOfRangeException(nameof(variant))
        };
        args.AddRange(new[] { "-c:a", encoder, "-b:a", $"{variant.AudioBitRateKbps}k",
            "-ar", Invariant(variant.AudioSampleRate), "-ac",
            AudioChannelCount(variant.AudioLayout).ToString(CultureInfo.InvariantCulture) });
    }

    /// <summary>
    /// Each field is optional and is emitted only when set. For example, a mux rate of 8000 becomes
    /// -muxrate 8000k.
    /// </summary>
    private static void AddMpegTsMetadata(List<string> args, OutputEndpoint endpoint)
    {
        if (!string.IsNullOrWhiteSpace(endpoint.MpegTsServiceName))
            args.AddRange(new[] { "-metadata", "service_name=" + endpoint.MpegTsServiceName });
        if (!string.IsNullOrWhiteSpace(endpoint.MpegTsProviderName))
            args.AddRange(new[] { "-metadata", "service_provider=" + endpoint.MpegTsProviderName });
        if (endpoint.MpegTsServiceId is { } serviceId)
            args.AddRange(new[] { "-mpegts_service_id", Invariant(serviceId) });
        if (endpoint.MpegTsMuxRateKbps is { } muxRate)
            args.AddRange(new[] { "-muxrate", $"{muxRate}k" });
    }

    /// <summary>
    /// Latency is given in milliseconds and converted to microseconds, so 200 becomes 200000.
    /// Linger for 200 ms is (200+999)/1000+2 = 3 seconds, and 12000 ms gives 14, clamped to 12. A
    /// listener's timeout is widened to long before multiplying. Null entries are skipped by
    /// WithQuery, so values already in the URL stay.
    /// </summary>
    private static string BuildSrtDestination(OutputEndpoint endpoint, string? passphrase = null)
    {
        var destination = endpoint.Destination;
        var query = new Dictionary<string, string?>
        {
            // A per-run passphrase overrides any inline one already in the URL; an
            // empty resolution leaves whatever the destination itself carries.
            ["passphrase"] = string.IsNullOrEmpty(passphrase) ? null : passphrase,
            ["mode"] = endpoint.SrtMode?.ToString().ToLowerInvariant(),
            ["latency"] = endpoint.SrtLatencyMilliseconds is { } latency
                ? checked(latency * 1000).ToString(CultureInfo.InvariantCulture)
                : null,
            // An outgoing connection is bounded in milliseconds; a listener's wait
            // for its peer is bounded by the same span, given in microseconds.
            ["connect_timeout"] = endpoint.SrtMode is SrtConnectionMode.Caller or SrtConnectionMode.Rendezvous
                ? endpoint.ReconnectMaximumMilliseconds.ToString(CultureInfo.InvariantCulture)
                : null,
            ["listen_timeout"] = endpoint.SrtMode == SrtConnectionMode.Listener
                ? checked(endpoint.ReconnectMaximumMilliseconds * 1000L).ToString(CultureInfo.InvariantCulture)
                : null,
            // Linger lets the socket drain for the latency plus two seconds,
            // bounded to 3-12 s, so close still returns in bounded time.
            ["linger"] = endpoint.SrtLatencyMilliseconds is { } latencyForLinger
                ? Math.Clamp((latencyForLinger + 999) / 1000 + 2, 3, 12).ToString(CultureInfo.InvariantCulture)
                : "3",
            ["transtype"] = "live",
            ["pkt_size"] = "1316",
            ["streamid"] = endpoint.SrtStreamId
        };
        // Keys already present in the destination query are overwritten case-insensitively by
        // non-null entries here, because ParseQuery uses an ignore-case comparer.
        return WithQuery(destination, query);
    }

    /// <summary>
    /// Only non-blank additions are applied; a blank or null value leaves any existing key and its
    /// value as they were.
    /// </summary>
    private static string WithQuery(string destination, IReadOnlyDictionary<string, string?> additions)
    {
        var builder = new UriBuilder(destination);
        var query = ParseQuery(builder.Query);
        foreach (var (key, value) in additions)
            if (!string.IsNullOrWhiteSpace(value)) query[key] = value;
        builder.Query = BuildQuery(query);
        return builder.Uri.AbsoluteUri;
    }

    private static Dictionary<string, string?> ParseQuery(string query)
    {
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // A parameter without '=' is stored with a null value, so BuildQuery writes it back bare.
        // Duplicate keys keep the last value.
        foreach (var parameter in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = parameter.IndexOf('=');
            var key = Uri.UnescapeDataString(separator < 0 ? parameter : parameter[..separator]);
            var value = separator < 0 ? null : Uri.UnescapeDataString(parameter[(separator + 1)..]);
            result[key] = value;
        }
        return result;
    }

    /// <summary>
    /// Keys and values are percent-escaped on the way out; for example, "a b" becomes "a%20b".
    /// </summary>
    private static string BuildQuery(IReadOnlyDictionary<string, string?> query)
        => string.Join("&", query.Select(item => Uri.EscapeDataString(item.Key) + (item.Value is null ? string.Empty : "=" + Uri.EscapeDataString(item.Value))));

    /// <summary>
    /// Keys containing these words match anywhere in the key, in any case, such as
    /// "srt_passphrase". Stream id keys match only exactly.
    /// </summary>
    private static bool IsSensitiveQueryKey(string key)
        => key.Contains("passphrase", StringComparison.OrdinalIgnoreCase)
            || key.Contains("password", StringComparison.OrdinalIgnoreCase)
            || key.Contains("token", StringComparison.OrdinalIgnoreCase)
            || key.Contains("secret", StringComparison.OrdinalIgnoreCase)
            || key.Equals("streamid", StringComparison.OrdinalIgnoreCase)
            || key.Equals("srt_streamid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trimmed and case-insensitive, so " Stereo " gives 2. Any other layout throws an
    /// ArgumentException.
    /// </summary>
    private static int AudioChannelCount(string layout)
        => layout.Trim().ToLowerInvariant() switch
        {
            "mono" => 1,
            "stereo" => 2,
            "5.1" => 6,
            "7.1" => 8,
            _ => throw new ArgumentException(
                $"Unsupported output audio layout '{layout}'.", nameof(layout))
        };

    private static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the display string is redacted. The argument array returned is a copy of the real
    /// arguments, so FFmpeg still receives the true destination.
    /// </summary>
    private static FfmpegOutputCommand Command(IReadOnlyList<string> arguments, string? destination = null)
    {
        var redacted = destination is null ? null : RedactDestination(destination);
        var display = new StringBuilder("ffmpeg");
        foreach (var argument in arguments)
        {
            // Redaction applies to any argument equal to the destination. The null-forgiving
            // operator holds because redacted is set whenever destination is set.
            var displayArgument = destination is not null && argument == destination ? redacted! : argument;
            display.Append(' ').Append(Quote(displayArgument));
        }
        return new FfmpegOutputCommand(arguments.ToArray(), display.ToString());
    }

    /// <summary>
    /// For display only: empty or whitespace-containing values are wrapped in double quotes with
    /// inner quotes backslash-escaped.
    /// </summary>
    private static string Quote(string value)
        => value.Length == 0 || value.Any(char.IsWhiteSpace) ? "\"" + value.Replace("\"", "\\\"") + "\"" : value;
}
