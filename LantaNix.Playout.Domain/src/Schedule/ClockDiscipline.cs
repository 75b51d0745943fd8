/*
 * Classifies drift between wall-clock and frame-paced elapsed time as none, a one-frame smooth
 * step, or a full jump.
 */
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Schedule;

public static class ClockDiscipline
{
    public enum Kind { None, Smooth, Jump }

    public readonly record struct Decision(Kind Kind, TimeSpan Drift, TimeSpan Adjustment);

    public static readonly TimeSpan JumpThreshold = TimeSpan.FromSeconds(2);

    public static Decision Evaluate(TimeSpan wallElapsed, TimeSpan pacedElapsed, Rational frameRate)
    {
        if (!frameRate.IsValid || frameRate.Numerator <= 0 || frameRate.Denominator <= 0)
            throw new ArgumentOutOfRangeException(nameof(frameRate), "A positive frame rate is required.");

        var drift = wallElapsed - pacedElapsed;
        var oneFrame = FrameMath.Duration(1, frameRate);
        var magnitude = drift.Duration();
        // Beyond two seconds the whole drift is applied at once; between one frame and two seconds
        // the step is one frame's duration with the drift's sign, and at or below one frame
        // nothing changes.
        if (magnitude > JumpThreshold) return new Decision(Kind.Jump, drift, drift);
        if (magnitude > oneFrame) return new Decision(Kind.Smooth, drift, drift < TimeSpan.Zero ? -oneFrame : oneFrame);
        return new Decision(Kind.None, drift, TimeSpan.Zero);
    }
}
