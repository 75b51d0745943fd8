/*
 * Projects a playout position forward from a timed snapshot and turns it into frame counts, a
 * percentage and timecode text. Read projects the current frame through ProjectPlanFrame, clamps
 * it into the item's start and end range, and formats remaining, elapsed and total with
 * FormatClock. A held position does not advance. A frame rate below 1 is treated as 1 throughout.
 */
namespace LantaNix.UI.ViewModels;

public sealed record PlayoutPositionBase(long PlanFrame, DateTimeOffset SnapshotAt, long StartFrame, long EndFrameExclusive, int FramesPerSecond, bool IsHeld);

public sealed record PlayoutPositionReading(long PositionFrames, long RemainingFrames, double ProgressPercent, string RemainingClock, string PositionClock, string DurationClock);

public static class PlayoutPositionClock
{
    public static long ProjectPlanFrame(PlayoutPositionBase position, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(position);
        if (position.IsHeld) return position.PlanFrame;
        // Negative elapsed time, from a clock earlier than the snapshot, counts as zero, so the
        // projection never moves backwards.
        var elapsed = Math.Max(0, (now - position.SnapshotAt).TotalSeconds);
        // The frame is capped at the end frame but never below the snapshot frame. Example: plan
        // 100, 1.5 s later at 25 fps gives 100 + floor(37.5) = 137.
        return Math.Min(position.PlanFrame + (long)Math.Floor(elapsed * Math.Max(1, position.FramesPerSecond)), Math.Max(position.PlanFrame, position.EndFrameExclusive));
    }

    public static PlayoutPositionReading Read(PlayoutPositionBase position, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(position);
        var fps = Math.Max(1, position.FramesPerSecond);
        var current = ProjectPlanFrame(position, now);
        var total = Math.Max(0, position.EndFrameExclusive - position.StartFrame);
        // Frames before the start read as 0 and frames past the end read as the full length, so
        // progress stays between 0 and 100.
        var local = Math.Clamp(current - position.StartFrame, 0, total);
        var remaining = Math.Max(0, position.EndFrameExclusive - current);
        return new(local, remaining, total == 0 ? 0 : local * 100.0 / total, FormatClock(remaining, fps), FormatClock(local, fps), FormatClock(total, fps));
    }

    public static string FormatClock(long frames, int framesPerSecond)
    {
        var fps = Math.Max(1, framesPerSecond);
        var total = Math.Max(0, frames);
        var seconds = total / fps;
        // Output is hours:minutes:seconds:frames. Example: 3730 frames at 25 fps is 149 s plus 5
        // frames, which gives "00:02:29:05".
        return $"{seconds / 3600:00}:{seconds % 3600 / 60:00}:{seconds % 60:00}:{total % fps:00}";
    }
}
