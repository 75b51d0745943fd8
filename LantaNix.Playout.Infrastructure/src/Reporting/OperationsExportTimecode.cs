using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Infrastructure.Reporting;

/// <summary>Frame counts of the export as durations at the channel's frame rate.</summary>
public static class OperationsExportTimecode
{
    /// <summary>Whole ticks, rounded down: 50 frames at 25/1 is 2 s, 1 frame at 30000/1001 is 33.366 ms.</summary>
    public static TimeSpan Frames(long frames, Rational frameRate)
    {
        if (!frameRate.IsValid || frameRate.Numerator <= 0) throw new ArgumentOutOfRangeException(nameof(frameRate));
        return TimeSpan.FromTicks((long)((Int128)frames * frameRate.Denominator * TimeSpan.TicksPerSecond / frameRate.Numerator));
    }
}
