/*
 * Validates and holds a channel's output format. The ChannelFormat constructor checks everything
 * before storing anything: out-of-range size, frame rate or audio sample rate, undefined enum
 * values and blank strings all throw. Text values are kept trimmed. ChannelColorProfile reduces
 * its four color descriptors to short lowercase tokens. Both are records, so instances built from
 * equivalent input, such as " BT709 " and "bt709", compare equal.
 */
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Channels;

/// <summary>
/// A channel's output format selection.
/// </summary>
public sealed record ChannelFormat
{
    public ChannelFormat(
        int width,
        int height,
        Rational frameRate,
        VideoScanModeSetting scanMode,
        string pixelFormat,
        ChannelColorProfile colorProfile,
        ChannelHdrMode hdrMode,
        int audioSampleRate,
        string audioLayout)
    {
        // Both limits are inclusive: width runs from 16 to 16384 and height from 16 to 8640, so
        // 3840x2160 passes and 8x8 throws.
        if (width is < 16 or > 16384) throw new ArgumentOutOfRangeException(nameof(width));
        if (height is < 16 or > 8640) throw new ArgumentOutOfRangeException(nameof(height));
        // The rational is checked for validity and a positive numerator before its double value is
        // read. 30000/1001 gives about 29.97 and passes, while 1/2 gives 0.5 and throws.
        if (!frameRate.IsValid || frameRate.Numerator <= 0 || frameRate.AsDouble is < 1 or > 240)
            throw new ArgumentOutOfRangeException(nameof(frameRate), "Frame rate must be between 1 and 240 fps.");
        // Enum.IsDefined rejects integers cast to the enum that match no named member.
        if (!Enum.IsDefined(scanMode)) throw new ArgumentOutOfRangeException(nameof(scanMode));
        if (string.IsNullOrWhiteSpace(pixelFormat)) throw new ArgumentException("Pixel format is required.", nameof(pixelFormat));
        ArgumentNullException.ThrowIfNull(colorProfile);
        if (!Enum.IsDefined(hdrMode)) throw new ArgumentOutOfRangeException(nameof(hdrMode));
        if (audioSampleRate is < 8000 or > 384000) throw new ArgumentOutOfRangeException(nameof(audioSampleRate));
        if (string.IsNullOrWhiteSpace(audioLayout)) throw new ArgumentException("Audio layout is required.", nameof(audioLayout));
        Width = width;
        Height = height;
        FrameRate = frameRate;
        ScanMode = scanMode;
        PixelFormat = pixelFormat.Trim();
        ColorProfile = colorProfile;
        HdrMode = hdrMode;
        AudioSampleRate = audioSampleRate;
        AudioLayout = audioLayout.Trim();
    }

    public int Width { get; }
    public int Height { get; }
    public Rational FrameRate { get; }
    public VideoScanModeSetting ScanMode { get; }
    public string PixelFormat { get; }
    public ChannelColorProfile ColorProfile { get; }
    public ChannelHdrMode HdrMode { get; }
    public int AudioSampleRate { get; }
    public string AudioLayout { get; }
}

public sealed record ChannelColorProfile
{
    /// <summary>
    /// Its arguments are already in normalized form, so they pass Normalize unchanged.
    /// </summary>
    public static ChannelColorProfile SdrRec709 { get; } = new("bt709", "bt709", "bt709", "tv");

    public ChannelColorProfile(string primaries, string transfer, string matrix, string range)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(primaries);
        ArgumentException.ThrowIfNullOrWhiteSpace(transfer);
        ArgumentException.ThrowIfNullOrWhiteSpace(matrix);
        ArgumentException.ThrowIfNullOrWhiteSpace(range);
        Primaries = Normalize(primaries);
        Transfer = Normalize(transfer);
        Matrix = Normalize(matrix);
        Range = Normalize(range);
    }

    public string Primaries { get; }
    public string Transfer { get; }
    public string Matrix { get; }
    public string Range { get; }

    private static string Normalize(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        // The length and character checks run on the trimmed, lowercased value, so " BT2020NC "
        // becomes "bt2020nc", while a space or dot inside the value throws. The error message
        // quotes the raw input.
        if (normalized.Length > 32 || normalized.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_' && character != '-'))
            throw new ArgumentException($"Color profile value '{value}' is invalid.", nameof(value));
        return normalized;
    }
}
