/*
 * Holds which output encoders, protocols and audio codecs were found usable at one check time, and
 * answers availability queries over them. Partial builds a fallback snapshot in which every known
 * encoder and every protocol value is unavailable with a timeout status code, there are no audio
 * codecs, and IsPartial is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LantaNix.Playout.Domain.Outputs;

namespace LantaNix.Playout.Infrastructure.Outputs;

public sealed record OutputEncoderCapability(
    OutputEncoder Encoder,
    OutputVideoCodec VideoCodec,
    string? DeviceId,
    string DeviceName,
    bool Available,
    string StatusCode);

public sealed record OutputProtocolCapability(
    OutputProtocol Protocol,
    bool Available,
    string StatusCode);

public sealed record OutputCapabilitySnapshot(
    IReadOnlyList<OutputEncoderCapability> Encoders,
    IReadOnlyList<OutputProtocolCapability> Protocols,
    IReadOnlyList<OutputAudioCodec> AudioCodecs,
    DateTimeOffset CheckedAt,
    bool IsPartial = false)
{
    public const string ProbeTimeoutCode = "output.encoder.probe_timeout";
    public const string ProtocolProbeTimeoutCode = "output.protocol.probe_timeout";

    public static OutputCapabilitySnapshot Partial(DateTimeOffset checkedAt)
    {
        var encoders = new List<OutputEncoderCapability>();
        // Entries have no device id and use the default device name, so a generic query can still
        // find each encoder.
        encoders.AddRange(FfmpegOutputCapabilityProbe.KnownEncoders.Select(item => new OutputEncoderCapability(
            item.Encoder,
            item.VideoCodec,
            null,
            FfmpegOutputCapabilityProbe.DefaultDeviceName(item.Encoder),
            false,
            ProbeTimeoutCode)));
        var protocols = new List<OutputProtocolCapability>();
        // Enum.GetValues covers every OutputProtocol member, so new protocols appear here without
        // changes.
        protocols.AddRange(Enum.GetValues<OutputProtocol>().Select(protocol => new OutputProtocolCapability(
            protocol,
            false,
            ProtocolProbeTimeoutCode)));
        return new OutputCapabilitySnapshot(
            encoders.AsReadOnly(),
            protocols.AsReadOnly(),
            Array.Empty<OutputAudioCodec>(),
            checkedAt,
            IsPartial: true);
    }

    /// <summary>
    /// With a null deviceId, a Quick Sync H.264 entry matches only if its own DeviceId is null, so
    /// an entry tied to a device "a" does not count. Other encoders match any device. A given
    /// deviceId must match exactly and case-sensitively.
    /// </summary>
    public bool IsEncoderAvailable(OutputEncoder encoder, OutputVideoCodec codec, string? deviceId = null)
        => Encoders.Any(item =>
            item.Encoder == encoder
            && item.VideoCodec == codec
            && item.Available
            && (deviceId is null
                ? encoder != OutputEncoder.IntelQuickSyncH264 || item.DeviceId is null
                : string.Equals(item.DeviceId, deviceId, StringComparison.Ordinal)));

    public bool IsProtocolAvailable(OutputProtocol protocol)
        => Protocols.Any(item => item.Protocol == protocol && item.Available);
}
