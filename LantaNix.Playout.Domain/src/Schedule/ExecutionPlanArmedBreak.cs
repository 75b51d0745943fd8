namespace LantaNix.Playout.Domain.Schedule;

/// <summary>
/// Pre-compiled replacement for one planned program pause. The replaced material remains staged so a live break never asks
/// playout to schedule anonymous work at a traffic-provided frame boundary.
/// </summary>
public sealed record ExecutionPlanArmedBreak(
    string BlockId,
    string Name,
    string TriggerName,
    IReadOnlyList<ExecutionPlanAction> Actions)
{
    /// <summary>
    /// Spans from the first action's start to the last action's end, so gaps between actions count;
    /// actions at 100–150 and 200–250 give 150 frames. An empty break lasts zero frames.
    /// </summary>
    public long DurationFrames => Actions.Count is 0 ? 0 : Actions[^1].EndFrameExclusive - Actions[0].StartFrame;

    public bool Answers(string markName) => TriggerName is null ||
        string.Equals(TriggerName, markName, StringComparison.CurrentCultureIgnoreCase);
}
