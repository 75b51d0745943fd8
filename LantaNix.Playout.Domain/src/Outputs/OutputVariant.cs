/*
 * Holds one validated, immutable set of video and audio encoding settings for a channel output.
 * The constructor checks its arguments in turn and throws on the first one out of range, so an
 * instance with bad values cannot be built. Identifier, name and audio layout strings are stored
 * trimmed, and a blank encoder device is stored as null. Revision is only required to be
 * non-negative here.
 */
using System.Linq;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Outputs;

/// <summary>
/// One named, independently modifiable HLS encoding of a channel. Its
/// frame timing is never reinterpreted: a variant may scale and encode the
/// channel timeline, but it cannot alter continuity or clock identity.
/// </summary>
public sealed record OutputVariant
{
    /// <summary>
    /// Checks run in written order, so when several arguments are bad, only the first failing one
    /// is named in the exception.
    /// </summary>
    public OutputVariant(
        string id,
        string channelId,
        string name,
        bool enabled,
        int width,
        int height,
        Rational frameRate,
        VideoScanMode scanMode,
        OutputVideoCodec videoCodec,
        OutputEncoder encoder,
        OutputRateControl rateControl,
        int videoBitRateKbps,
        int maximumVideoBitRateKbps,
        int gopFrames,
        OutputAudioCodec audioCodec,
        int audioBitRateKbps,
        int audioSampleRate,
        string audioLayout,
        long revision = 0,
        string? encoderDevice = null)
    {
        Id = Required(id, 128, nameof(id));
        ChannelId = Required(channelId, 128, nameof(channelId));
        Name = Required(name, 80, nameof(name));
        if (width < 16 || width > 16_384) throw new ArgumentOutOfRangeException(nameof(width));
        if (height < 16 || height > 8_640) throw new ArgumentOutOfRangeException(nameof(height));
        // The rate must lie between 1 and 240 frames per second as a double. For example,
        // 30000/1001 gives about 29.97 and passes, while a zero or negative numerator is refused
        // first.
        if (!frameRate.IsValid || frameRate.Numerator <= 0 || frameRate.AsDouble is < 1 or > 240)
            throw new ArgumentOutOfRangeException(nameof(frameRate));
        if (!Enum.IsDefined(scanMode)) throw new ArgumentOutOfRangeException(nameof(scanMode));
        if (!Enum.IsDefined(videoCodec)) throw new ArgumentOutOfRangeException(nameof(videoCodec));
        if (!Enum.IsDefined(encoder)) throw new ArgumentOutOfRangeException(nameof(encoder));
        // This test reads the raw argument, so a whitespace-only device with the software encoder
        // is allowed and is later stored as null.
        if (encoder == OutputEncoder.Software && !string.IsNullOrWhiteSpace(encoderDevice))
        {
            throw new ArgumentException(
                "A software encoder cannot select a GPU device.",
                nameof(encoderDevice));
        }
        if (!Enum.IsDefined(rateControl)) throw new ArgumentOutOfRangeException(nameof(rateControl));
        if (videoBitRateKbps is < 100 or > 200_000)
            throw new ArgumentOutOfRangeException(nameof(videoBitRateKbps));
        // The ceiling may not sit below the target: with a 5000 kbps target, any maximum from 5000
        // to 400000 is accepted.
        if (maximumVideoBitRateKbps < videoBitRateKbps || maximumVideoBitRateKbps > 400_000)
            throw new ArgumentOutOfRangeException(nameof(maximumVideoBitRateKbps));
        // Constant bitrate has a single rate, so a 5000 kbps CBR variant must also pass 5000 as
        // its maximum.
        if (rateControl == OutputRateControl.Cbr
            && maximumVideoBitRateKbps != videoBitRateKbps)
        {
            throw new ArgumentException(
                "CBR maximum bitrate must equal its target bitrate.",
                nameof(maximumVideoBitRateKbps));
        }
        // The GOP length is counted in frames, not seconds; at 25 frames per second, a value of 50
        // spans two seconds.
        if (gopFrames is < 1 or > 1_000) throw new ArgumentOutOfRangeException(nameof(gopFrames));
        if (!Enum.IsDefined(audioCodec)) throw new ArgumentOutOfRangeException(nameof(audioCodec));
        if (audioBitRateKbps is < 32 or > 1_536)
            throw new ArgumentOutOfRangeException(nameof(audioBitRateKbps));
        if (audioSampleRate is < 8_000 or > 384_000)
            throw new ArgumentOutOfRangeException(nameof(audioSampleRate));
        if (revision < 0) throw new ArgumentOutOfRangeException(nameof(revision));

        Enabled = enabled;
        Width = width;
        Height = height;
        FrameRate = frameRate;
        ScanMode = scanMode;
        VideoCodec = videoCodec;
        Encoder = encoder;
        // Blank device strings become null here, which EncoderDevice treats as the installation
        // default.
        EncoderDevice = OptionalDevice(encoderDevice);
        RateControl = rateControl;
        VideoBitRateKbps = videoBitRateKbps;
        MaximumVideoBitRateKbps = maximumVideoBitRateKbps;
        GopFrames = gopFrames;
        AudioCodec = audioCodec;
        AudioBitRateKbps = audioBitRateKbps;
        AudioSampleRate = audioSampleRate;
        // The audio layout is only trimmed and length-checked, so any non-blank text up to 32
        // characters is kept as given.
        AudioLayout = Required(audioLayout, 32, nameof(audioLayout));
        Revision = revision;
    }

    public string Id { get; }
    public string ChannelId { get; }
    public string Name { get; }
    public bool Enabled { get; }
    public int Width { get; }
    public int Height { get; }
    public Rational FrameRate { get; }
    public VideoScanMode ScanMode { get; }
    public OutputVideoCodec VideoCodec { get; }
    public OutputEncoder Encoder { get; }

    /// <summary>
    /// An operator-selected GPU device on which this one variant should
    /// run. Null means the installation default.
    /// </summary>
    public string? EncoderDevice { get; }
    public OutputRateControl RateControl { get; }
    public int VideoBitRateKbps { get; }
    public int MaximumVideoBitRateKbps { get; }
    public int GopFrames { get; }
    public OutputAudioCodec AudioCodec { get; }
    public int AudioBitRateKbps { get; }
    public int AudioSampleRate { get; }
    public string AudioLayout { get; }

    /// <summary>
    /// A compare-and-set value for coordinating independent configuration
    /// writes. Its lifecycle is owned by the persistence adapter.
    /// </summary>
    public long Revision { get; }

    /// <summary>
    /// Rejects null, empty and whitespace-only input, then measures the length after trimming, so "
    /// abc  " passes a limit of 3 and is stored as "abc".
    /// </summary>
    private static string Required(string value, int maximumLength, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        var trimmed = value.Trim();
        if (trimmed.Length > maximumLength) throw new ArgumentOutOfRangeException(parameterName);
        return trimmed;
    }

    /// <summary>
    /// Unlike Required, blank input is not an error here: it yields null.
    /// </summary>
    private static string? OptionalDevice(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // A control character anywhere in the trimmed value, such as a tab or line break between
        // words, causes rejection, as does a length above 256.
        if (trimmed.Length > 256 || trimmed.Any(char.IsControl))
            throw new ArgumentOutOfRangeException(nameof(value));
        return trimmed;
    }
}
