/*
 * Checks the schedule-editing helpers directly, with no host: timecode parsing and formatting, the
 * undo stack, and the date resolution behind copying a day. The undo test follows one history from
 * recording an edit through undo, redo, a fresh edit and a switch to another draft. Each step must
 * be prepared against the draft revision the stack expects, then committed with the revision the
 * save produced. The Draft helper varies only the draft id, the revision and the first block's
 * name, which is all these tests read back.
 */
using LantaNix.Playout.Contracts.Host;
using LantaNix.UI.Services.ScheduleImport;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Playout.Tests;

public class ScheduleEditingTests
{
    [Fact]
    public void TimecodesParseWithinTheFrameRateAndRejectMalformedText()
    {
        // At 25 frames per second, 00:01:02:05 is 62 s × 25 = 1550 frames plus 5, giving 1555.
        Assert.True(PlayoutScheduleTimecode.TryParseDuration("00:01:02:05", 25, out var frames));
        Assert.Equal(1555, frames);
        // A zero-length duration is rejected, while the same text is accepted as a position.
        Assert.False(PlayoutScheduleTimecode.TryParseDuration("00:00:00:00", 25, out _));
        Assert.True(PlayoutScheduleTimecode.TryParsePosition("00:00:00:00", 25, out _));
        // Frame numbers run from 0 to 24 at 25 fps, so a frame field of 25 fails. In the same way,
        // minutes stop at 59 and a negative hour fails.
        Assert.False(PlayoutScheduleTimecode.TryParseDuration("00:00:01:25", 25, out _));
        Assert.False(PlayoutScheduleTimecode.TryParseDuration("00:60:00:00", 25, out _));
        Assert.False(PlayoutScheduleTimecode.TryParseDuration("-1:00:00:00", 25, out _));
        Assert.Equal("00:01:02:05", PlayoutScheduleTimecode.FormatDuration(1555, 25));

        // The frame field is dropped here: the result holds whole seconds only.
        Assert.True(ScheduleImportValues.TryParseTimeOfDay("20:15:30:12", out var time));
        Assert.Equal(new TimeOnly(20, 15, 30), time);
        // With a frame rate given, the last field counts frames: 1 s + 12 / 25 s = 1.48 s.
        Assert.True(ScheduleImportValues.TryParseSeconds("00:00:01:12", out var seconds, 25));
        Assert.Equal(1.48, seconds, 3);
        // Two fields are read as minutes and seconds: 1 × 60 + 30 = 90.
        Assert.True(ScheduleImportValues.TryParseSeconds("1:30", out seconds));
        Assert.Equal(90, seconds);
    }

    [Fact]
    public void UndoStackStepsBackAndForwardOnlyOnTheSameDraftRevision()
    {
        var stack = new PlayoutScheduleUndoStack();
        var v1 = Draft(1, "a");
        var v2 = Draft(2, "b");
        // Records an edit from revision 1 to revision 2. Undo is then only possible while the open
        // draft is revision 2.
        stack.Record(v1, v2);
        Assert.True(stack.CanUndo);
        // Preparing against the older revision 1 yields nothing, because the stack's step expects
        // revision 2.
        Assert.Null(stack.Prepare(v1, redo: false));

        // Undo prepares the content from before the edit, block "a", for the caller to save.
        var undo = stack.Prepare(v2, redo: false)!;
        Assert.Equal("a", undo.Blocks[0].Name);
        // A save that did not land on the next revision is refused and leaves the step in place.
        Assert.False(stack.Commit(undo, v2 with { Revision = 5 }));
        // Revision 3 directly follows 2, so the commit is accepted and the step moves to the redo
        // side.
        Assert.True(stack.Commit(undo, Draft(3, "a")));
        Assert.False(stack.CanUndo);
        Assert.True(stack.CanRedo);

        // Redo must be prepared against revision 3, the revision the undo commit produced.
        var redo = stack.Prepare(Draft(3, "a"), redo: true)!;
        Assert.Equal("b", redo.Blocks[0].Name);
        Assert.True(stack.Commit(redo, Draft(4, "b")));

        // A fresh edit drops the redo side; another draft starts a new history.
        stack.Record(Draft(4, "b"), Draft(5, "c"));
        Assert.False(stack.CanRedo);
        // Recording for a different draft id clears the history, so preparing against draft 5
        // below yields nothing.
        stack.Record(Draft(1, "x", id: "other"), Draft(2, "y", id: "other"));
        Assert.Null(stack.Prepare(Draft(5, "c"), redo: false));
    }

    [Fact]
    public void CopyDayResolvesEachSourceAndNeverTheTargetItself()
    {
        // 2026-01-05 is a Monday and 2026-01-07 the Wednesday after it.
        var wednesday = new DateOnly(2026, 1, 7);
        var monday = new DateOnly(2026, 1, 5);
        Assert.Equal(new DateOnly(2026, 1, 6), PlayoutScheduleCopyDates.Resolve(PlayoutScheduleCopySource.Yesterday, wednesday, null));
        Assert.Equal(new DateOnly(2025, 12, 31), PlayoutScheduleCopyDates.Resolve(PlayoutScheduleCopySource.SameWeekdayLastWeek, wednesday, null));
        Assert.Equal(monday, PlayoutScheduleCopyDates.Resolve(PlayoutScheduleCopySource.LastMonday, wednesday, null));
        // On a Monday, LastMonday goes back a full week and never returns the target day itself.
        Assert.Equal(new DateOnly(2025, 12, 29), PlayoutScheduleCopyDates.Resolve(PlayoutScheduleCopySource.LastMonday, monday, null));
        // Picks the one source outside the three above, which uses the explicitly given date.
        // Single also fails the test if there is not exactly one such source.
        var other = Enum.GetValues<PlayoutScheduleCopySource>().Single(source => source is not (PlayoutScheduleCopySource.Yesterday or PlayoutScheduleCopySource.SameWeekdayLastWeek or PlayoutScheduleCopySource.LastMonday));
        Assert.Equal(monday, PlayoutScheduleCopyDates.Resolve(other, wednesday, monday));
        // A given date equal to the target yields null, as does no date at all.
        Assert.Null(PlayoutScheduleCopyDates.Resolve(other, wednesday, wednesday));
        Assert.Null(PlayoutScheduleCopyDates.Resolve(other, wednesday, null));
    }

    /// <summary>
    /// Only id, revision and the first block's name vary; the other arguments are fixed.
    /// </summary>
    private static PlayoutRundownVersionDto Draft(long revision, string blockName, string id = "draft") =>
        new(id, "rundown", 1, "", "Draft", "", "", "", "", "", revision,
            [new PlayoutScheduleBlockDto("block", blockName, "0/1", null!, null!, null, "None", null!, 0, [])]);
}
