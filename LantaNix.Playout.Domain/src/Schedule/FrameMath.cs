/*
 * Converts between frame numbers and time for a frame rate of Numerator/Denominator frames per
 * second. Products are formed in BigInteger so intermediates cannot overflow, and CheckedLong
 * narrows the final result to Int64, throwing OverflowException when it does not fit. Time
 * computed from frames rounds to the nearest tick, while frames computed from time round up or
 * down depending on the method.
 */
using System.Numerics;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Schedule;

public static class FrameMath
{
    /// <summary>
    /// At 30000/1001 one frame is 1001 × 10,000,000 / 30000 = 333,666.67 ticks, which rounds to
    /// 333,667; at 25/1 it is exactly 400,000 ticks.
    /// </summary>
    public static TimeSpan Duration(long frameCount, Rational frameRate)
    {
        if (frameCount < 0)
            throw new ArgumentOutOfRangeException(nameof(frameCount));
        ValidateRate(frameRate);

        var ticks = RoundNearest(
            (BigInteger)frameCount * frameRate.Denominator * TimeSpan.TicksPerSecond,
            frameRate.Numerator);
        return TimeSpan.FromTicks(CheckedLong(ticks));
    }

    /// <summary>
    /// Unlike Duration, this accepts a negative frame index and returns a time before the origin.
    /// </summary>
    public static DateTimeOffset TimestampAtFrame(
        DateTimeOffset origin,
        long frameIndex,
        Rational frameRate)
    {
        ValidateRate(frameRate);
        var ticks = CheckedLong(RoundNearest(
            (BigInteger)frameIndex * frameRate.Denominator * TimeSpan.TicksPerSecond,
            frameRate.Numerator));
        return origin.AddTicks(ticks);
    }

    /// <summary>
    /// At 25/1, an instant 50 ms after the origin is 500,000 × 25 / 10,000,000 = 1.25 frames, so
    /// this returns 2 and FrameAtOrBefore returns 1.
    /// </summary>
    public static long FrameAtOrAfter(
        DateTimeOffset origin,
        DateTimeOffset instant,
        Rational frameRate)
    {
        ValidateRate(frameRate);
        var elapsed = (BigInteger)(instant - origin).Ticks * frameRate.Numerator;
        var denominator = (BigInteger)frameRate.Denominator * TimeSpan.TicksPerSecond;
        return CheckedLong(Ceiling(elapsed, denominator));
    }

    public static long FrameAtOrBefore(
        DateTimeOffset origin,
        DateTimeOffset instant,
        Rational frameRate)
    {
        ValidateRate(frameRate);
        var elapsed = (BigInteger)(instant - origin).Ticks * frameRate.Numerator;
        var denominator = (BigInteger)frameRate.Denominator * TimeSpan.TicksPerSecond;
        return CheckedLong(Floor(elapsed, denominator));
    }

    private static void ValidateRate(Rational frameRate)
    {
        if (!frameRate.IsValid || frameRate.Numerator <= 0 || frameRate.Denominator <= 0)
            throw new ArgumentOutOfRangeException(nameof(frameRate), "A positive frame rate is required.");
    }

    /// <summary>
    /// Rounds the magnitude and then restores the sign, so halves go away from zero: 2.5 becomes 3
    /// and -2.5 becomes -3.
    /// </summary>
    private static BigInteger RoundNearest(BigInteger numerator, BigInteger denominator)
    {
        var negative = numerator.Sign < 0;
        var value = BigInteger.DivRem(BigInteger.Abs(numerator), denominator, out var remainder);
        if (remainder * 2 >= denominator)
            value++;
        return negative ? -value : value;
    }

    /// <summary>
    /// DivRem truncates toward zero, and its remainder takes the numerator's sign; with the
    /// positive denominators used here, only a positive remainder needs the extra one, because
    /// -1.25 already truncates to its ceiling of -1.
    /// </summary>
    private static BigInteger Ceiling(BigInteger numerator, BigInteger denominator)
    {
        var value = BigInteger.DivRem(numerator, denominator, out var remainder);
        return remainder.Sign > 0 ? value + 1 : value;
    }

    /// <summary>
    /// This mirrors Ceiling: -1.25 truncates to -1 with a negative remainder and is lowered to -2,
    /// while positive values are already floored by truncation.
    /// </summary>
    private static BigInteger Floor(BigInteger numerator, BigInteger denominator)
    {
        var value = BigInteger.DivRem(numerator, denominator, out var remainder);
        return remainder.Sign < 0 ? value - 1 : value;
    }

    private static long CheckedLong(BigInteger value)
    {
        if (value < long.MinValue || value > long.MaxValue)
            throw new OverflowException("The frame calculation is outside its Int64 representation.");
        return (long)value;
    }
}
