/*
 * Places one overlay on the plan's frame grid over a half-open frame range and gives each frame an
 * integer alpha scale built from optional linear fade-in and fade-out ramps.
 */
namespace LantaNix.Playout.Domain.Schedule;

/// <summary>
/// An independent overlay layer scheduled on the execution-plan frame grid. This model
/// carries explicit start/end frames.
/// </summary>
public sealed record ExecutionPlanGraphicsLayer(
    string Id,
    string EventId,
    SecondaryEventKind Kind,
    int Layer,
    long StartFrame,
    long EndFrameExclusive,
    SecondaryEventData Data,
    SecondaryFailurePolicy FailurePolicy,
    ResolvedScheduleSource Source,
    int FadeInFrames = 0,
    int FadeOutFrames = 0)
{
    public long DurationFrames => EndFrameExclusive - StartFrame;
    public bool IsActiveAt(long planFrame) => planFrame >= StartFrame && planFrame < EndFrameExclusive;

    /// <summary>Alpha scale: 0..256, integer-exact.</summary>
    public int FadeScaleAt(long planFrame)
    {
        if (FadeInFrames == 0 && FadeOutFrames == 0) return 256;
        int scale = 256;
        if (FadeInFrames > 0)
        {
            long into = planFrame - StartFrame;
            if (into < FadeInFrames)
                scale = (int)((into + 1L) * 256L / FadeInFrames);
        }
        if (FadeOutFrames > 0)
        {
            long untilEnd = EndFrameExclusive - planFrame;
            // Fade-out measures the distance to the exclusive end, so with 4 fade frames the last
            // frame gets 64; where both ramps overlap, the smaller scale wins.
            if (untilEnd <= FadeOutFrames)
                scale = Math.Min(scale, (int)(untilEnd * 256L / FadeOutFrames));
        }
        // Frames before StartFrame give a negative fade-in scale, and the clamp raises it to 0.
        return Math.Clamp(scale, 0, 256);
    }
}
