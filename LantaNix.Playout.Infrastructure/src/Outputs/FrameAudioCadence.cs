namespace LantaNix.Playout.Infrastructure.Outputs;

using LantaNix.Playout.Domain.Media;

/// <summary>
/// Sizes per-frame audio blocks to the video rate.
/// </summary>
internal static class FrameAudioCadence
{
    /// <summary>
    /// Computes an interleaved signed 16-bit block for one video frame.
    /// </summary>
    public static int BlockBytes(int sampleRate, Rational frameRate, int channelCount, long frameIndex)
    {
        // Frame index and rate are validated first so the checked arithmetic below only overflows
        // on genuinely huge inputs.
        Validate(sampleRate, frameRate, channelCount, frameIndex);
        var numeratorStep = checked(sampleRate * frameRate.Denominator);
        // Sample boundaries come from the cumulative count floored at each frame edge, so blocks
        // differ by at most one sample and never drift. At 48000 Hz and 30000/1001, frames 0 and 1
        // get 1601 and 1602 samples.
        var before = checked(frameIndex * numeratorStep) / frameRate.Numerator;
        var after = checked((frameIndex + 1) * numeratorStep) / frameRate.Numerator;
        // Bytes are samples times channels times two, for interleaved 16-bit samples.
        return checked((int)((after - before) * channelCount * sizeof(short)));
    }

    /// <summary>
    /// Returns the largest block needed by any frame in the current cadence cycle.
    /// </summary>
    public static int MaximumBlockBytes(int sampleRate, Rational frameRate, int channelCount)
    {
        Validate(sampleRate, frameRate, channelCount, 0);
        var exactSamples = checked(sampleRate * frameRate.Denominator);
        // Ceiling division gives the largest per-frame sample count. 48000 * 1001 / 30000 rounds
        // up to 1602 samples.
        var largestSamples = checked(exactSamples + frameRate.Numerator - 1) / frameRate.Numerator;
        return checked((int)(largestSamples * channelCount * sizeof(short)));
    }

    private static void Validate(int sampleRate, Rational frameRate, int channelCount, long frameIndex)
    {
        if (sampleRate is < 8_000 or > 384_000)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        if (!frameRate.IsValid || frameRate.Numerator <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameRate));
        }

        if (channelCount is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(channelCount));
        }

        if (frameIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameIndex));
        }
    }
}
