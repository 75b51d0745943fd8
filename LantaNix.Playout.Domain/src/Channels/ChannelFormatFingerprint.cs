using System.Security.Cryptography;
using System.Text;

namespace LantaNix.Playout.Domain.Channels;

/// <summary>
/// Детерминированный отпечаток формата: SHA-256 от канонической строки полей.
/// Канонизация: фиксированный порядок полей (Width, Height, FrameRate, ScanMode, PixelFormat,
/// ColorPrimaries, ColorTransfer, ColorMatrix, ColorRange, HdrMode, AudioSampleRate, AudioLayout),
/// разделитель '|', кодировка UTF-8, итог в нижнем регистре шестнадцатеричный 64 символа.
/// </summary>
public static class ChannelFormatFingerprint
{
    public static string Compute(ChannelFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);

        // The field order and the '|' separator are part of the fingerprint. Reordering fields or
        // changing their text form changes every stored hash. Values are joined by their default
        // string form.
        var material = string.Join(
            '|',
            format.Width,
            format.Height,
            format.FrameRate,
            format.ScanMode,
            format.PixelFormat,
            format.ColorProfile.Primaries,
            format.ColorProfile.Transfer,
            format.ColorProfile.Matrix,
            format.ColorProfile.Range,
            format.HdrMode,
            format.AudioSampleRate,
            format.AudioLayout);

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // Lower case is used so that every caller compares the same text.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
