namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Request the encoders + output protocols that the daemon's runtime
/// probe found available on this host.
/// </summary>
public sealed record GetPlayoutOutputCapabilitiesRequest;

/// <summary>
/// Per-encoder availability row. <c>Encoder</c> is the encoder
/// identifier (libx264, h264_qsv, h264_nvenc, h264_amf, ...).
/// <c>VideoCodec</c> is the codec the encoder produces.
/// <c>Available</c> is true when the daemon's encoder probe
/// confirmed the encoder is runnable on this machine; <c>StatusCode</c>
/// carries a reason code on the unavailable path.
/// </summary>
public sealed record PlayoutOutputEncoderCapabilityDto(
    string Encoder,
    string VideoCodec,
    string DeviceId,
    string DeviceName,
    bool Available,
    string StatusCode);

/// <summary>
/// Per-protocol availability row. <c>Available</c> is true when the
/// protocol is usable on this host; <c>StatusCode</c> carries a reason
/// code on the unavailable path.
/// </summary>
public sealed record PlayoutOutputProtocolCapabilityDto(
    string Protocol,
    bool Available,
    string StatusCode);
