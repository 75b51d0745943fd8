/*
 * Keeps bounded undo and redo histories of rundown versions for a single draft, checked against
 * the draft's id, state and last known revision. Prepare takes the top entry of one list and
 * stamps it with the current generation. The caller saves that content, then passes the result to
 * Commit, which moves the snapshot across only if nothing changed in between. Record pushes the
 * prior version after an edit and empties redo. Retarget and Clear reset both lists. Every change
 * bumps the generation, which voids outstanding pending changes.
 */
using System.Collections.Generic;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

internal sealed class PlayoutScheduleUndoStack
{
    public const int MaximumDepth = 100;
    private const string DraftState = "Draft";
    private string? _draftId;
    private long? _expectedRevision;
    private long _generation;
    private readonly List<PlayoutRundownVersionDto> _undo = [];
    private readonly List<PlayoutRundownVersionDto> _redo = [];

    public PendingChange? Prepare(PlayoutRundownVersionDto current, bool redo)
    {
        var source = redo ? _redo : _undo;
        // Returns null unless current is the tracked draft at the expected revision and the chosen
        // list has an entry.
        if (current.State != DraftState || current.Id != _draftId || current.Revision != _expectedRevision || source.Count == 0) return null;
        return new(_generation, redo, current, source[^1]);
    }

    public bool Commit(PendingChange pending, PlayoutRundownVersionDto saved)
    {
        var source = pending.IsRedo ? _redo : _undo;
        // The generation and reference checks reject a pending change made stale by any call since
        // Prepare. The save must raise the revision by exactly one, e.g. 7 to 8. Checked
        // arithmetic throws on overflow.
        if (_generation != pending.Generation || _draftId != pending.Before.Id || source.Count == 0 || !ReferenceEquals(source[^1], pending.Content) || saved.Id != pending.Before.Id || saved.State != DraftState || saved.Revision != checked(pending.Before.Revision + 1)) return false;
        Take(source);
        // An undo moves Before onto redo, and a redo moves it onto undo.
        Push(pending.IsRedo ? _undo : _redo, pending.Before);
        _expectedRevision = saved.Revision; _generation++; return true;
    }

    public bool CanUndo => _undo.Count > 0; public bool CanRedo => _redo.Count > 0;
    public void Record(PlayoutRundownVersionDto before, PlayoutRundownVersionDto after)
    {
        ArgumentNullException.ThrowIfNull(before);
        if (before.State != DraftState || after.State != DraftState || before.Id != after.Id) return;
        Retarget(before.Id);
        // A revision gap means untracked edits happened, so older undo entries no longer chain and
        // are dropped.
        if (_expectedRevision is { } latest && latest != before.Revision) _undo.Clear();
        Push(_undo, before); _expectedRevision = after.Revision; _redo.Clear(); _generation++;
    }
    public void Clear() { _undo.Clear(); _redo.Clear(); _draftId = null; _expectedRevision = null; _generation++; }
    public void Retarget(string draftId) { if (_draftId != draftId) { _undo.Clear(); _redo.Clear(); _draftId = draftId; _expectedRevision = null; _generation++; } }
    /// <summary>
    /// Past MaximumDepth, the oldest entry at index 0 is discarded.
    /// </summary>
    private static void Push(List<PlayoutRundownVersionDto> stack, PlayoutRundownVersionDto blocks) { stack.Add(blocks); if (stack.Count > MaximumDepth) stack.RemoveAt(0); }
    private static PlayoutRundownVersionDto Take(List<PlayoutRundownVersionDto> stack) { var value = stack[^1]; stack.RemoveAt(stack.Count - 1); return value; }
    internal sealed record PendingChange(long Generation, bool IsRedo, PlayoutRundownVersionDto Before, PlayoutRundownVersionDto Content) { public PlayoutScheduleBlockDto[] Blocks => Content.Blocks; }
}
