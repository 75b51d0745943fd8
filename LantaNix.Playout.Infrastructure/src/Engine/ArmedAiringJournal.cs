/*
 * Records the on-air outcome of each action in one armed advertising break, as a queue of numbered
 * records that a reader drains. Begin opens a break and End closes it, which makes blocks strictly
 * one at a time. Between them, Written is called once per delivered frame of the current action,
 * and FinishAction closes that action. When End runs, it finalises the open action and writes
 * every action never attempted as Skipped. All state is guarded by one lock, and Read and
 * Acknowledge let a consumer copy the records and then trim them.
 */
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Infrastructure.Engine;

internal sealed record ArmedAiringRecord(
    long Sequence,
    ExecutionPlanAction Action,
    long PlannedStartFrame,
    long PlannedEndFrame,
    long ActualStartFrame,
    long ActualEndFrame,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    string Result,
    string? ErrorCode);

internal sealed class ArmedAiringJournal
{
    private readonly object _gate = new();
    private readonly Queue<ArmedAiringRecord> _completed = new();
    /// <summary>
    /// Ids of actions already closed in the current block; it makes closing idempotent and stops an
    /// action from being reopened.
    /// </summary>
    private readonly HashSet<string> _attempted = new(StringComparer.Ordinal);
    private readonly int _capacity;
    private ExecutionPlanArmedBreak? _block;
    private long _cueFrame;
    /// <summary>
    /// Incremented before each record is built, so sequences start at 1 and keep rising across
    /// blocks.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Counts records lost because the queue was full; such records still consumed a sequence
    /// number.
    /// </summary>
    private long _dropped;
    private Active? _active;

    public ArmedAiringJournal(int capacity = 4096)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _capacity = capacity;
    }

    internal void Begin(ExecutionPlanArmedBreak block, long onAirFrame)
    {
        ArgumentNullException.ThrowIfNull(block);
        ArgumentOutOfRangeException.ThrowIfNegative(onAirFrame);
        lock (_gate)
        {
            // End must clear the previous block first, because the cue frame and the attempted set
            // belong to a single block.
            if (_block is not null) throw new InvalidOperationException("An advertising journal block is already active.");
            _block = block;
            _cueFrame = onAirFrame;
            _attempted.Clear();
        }
    }

    internal void Written(ExecutionPlanAction action, long onAirFrame, DateTimeOffset at, TimeSpan frameDuration, bool slate)
    {
        lock (_gate)
        {
            RequireAction(action);
            // On the first frame, EndFrame starts equal to onAirFrame, so the contiguity check
            // below passes.
            if (_active is null)
            {
                if (_attempted.Contains(action.Id)) throw new InvalidOperationException("An advertising action was already closed.");
                _active = new Active(action, onAirFrame, at);
            }
            // This also throws when a frame arrives for a different action while another is still
            // open.
            if (_active.Action.Id != action.Id || _active.EndFrame != onAirFrame) throw new InvalidOperationException("Advertising delivery frames are not contiguous.");
            _active.EndFrame = checked(onAirFrame + 1);
            var ended = at + frameDuration;
            // Keeps EndedAt from going before StartedAt, for example when the frame duration is
            // negative.
            _active.EndedAt = ended < _active.StartedAt ? _active.StartedAt : ended;
            // Slate is sticky: one slate frame marks the whole action.
            _active.Slate |= slate;
        }
    }

    internal void FinishAction(ExecutionPlanAction action, long onAirFrame, DateTimeOffset at, string? reason = null, bool failed = false)
    {
        lock (_gate)
        {
            RequireAction(action);
            FinishLocked(action, onAirFrame, at, reason, failed);
        }
    }

    internal void End(long onAirFrame, DateTimeOffset at, string reason, bool failed = false)
    {
        lock (_gate)
        {
            // With no open block this is a no-op, so End can be called more than once.
            if (_block is null) return;
            var active = _active;
            if (active is not null) FinishLocked(active.Action, onAirFrame, at, reason, failed);
            // The open action was just closed and added to the attempted set, so the actions left
            // over are recorded with no delivery, as Skipped.
            foreach (var action in _block.Actions) if (!_attempted.Contains(action.Id)) FinishLocked(action, onAirFrame, at, reason, false);
            _block = null;
            _attempted.Clear();
        }
    }

    internal (IReadOnlyList<ArmedAiringRecord> Records, long Dropped) Read()
    {
        // Returns a copy, so the caller can enumerate it while new records are queued.
        lock (_gate) return (_completed.ToArray(), _dropped);
    }

    /// <summary>
    /// Removes every leading record whose sequence is at or below the given one; records queue in
    /// sequence order.
    /// </summary>
    internal void Acknowledge(long sequence)
    {
        lock (_gate)
        {
            while (_completed.TryPeek(out var record) && record.Sequence <= sequence) _completed.Dequeue();
        }
    }

    private void RequireAction(ExecutionPlanAction action)
    {
        if (_block is null || !_block.Actions.Any(item => item.Id == action.Id)) throw new InvalidOperationException("Advertising action does not belong to the active block.");
    }

    private void FinishLocked(ExecutionPlanAction action, long frame, DateTimeOffset at, string? reason, bool failed)
    {
        // A second close of the same action is ignored rather than writing a duplicate record.
        if (_attempted.Contains(action.Id)) return;
        if (_active is not null && _active.Action.Id != action.Id) throw new InvalidOperationException("The previous advertising action is still active.");
        var active = _active;
        var start = active?.StartFrame ?? frame;
        var end = active?.EndFrame ?? frame;
        // Counts delivered frames, since EndFrame is one past the last frame. For example, frames
        // 100 to 349 give 250, which is short of a 300-frame action.
        var completed = end - start >= action.DurationFrames;
        var result = active is null ? "Skipped" : failed ? "Failed" : active.Slate ? "Slate" : completed ? "Completed" : "Interrupted";
        // A Failed action that also showed slate gets the slate error code instead of the given
        // reason.
        var error = result is "Completed" ? null : active?.Slate == true ? "engine.output.slate" : reason ?? "source.early_eof";
        // Places the action relative to the cue frame, offset from the block's first action. With
        // cue 1000, a first action starting at 50 and this one at 350, planned is 1300, and
        // planned end is 1600 for a 300-frame duration.
        var planned = checked(_cueFrame + action.StartFrame - _block!.Actions[0].StartFrame);
        var record = new ArmedAiringRecord(++_sequence, action, planned, checked(planned + action.DurationFrames), start, end,
            active?.StartedAt ?? at, active?.EndedAt ?? at, result, error);
        // When the queue is full the new record is dropped, not the oldest one.
        if (_completed.Count == _capacity) _dropped++;
        else _completed.Enqueue(record);
        _attempted.Add(action.Id);
        _active = null;
    }

    private sealed class Active(ExecutionPlanAction action, long frame, DateTimeOffset at)
    {
        internal ExecutionPlanAction Action { get; } = action;
        internal long StartFrame { get; } = frame;
        internal long EndFrame { get; set; } = frame;
        internal DateTimeOffset StartedAt { get; } = at;
        internal DateTimeOffset EndedAt { get; set; } = at;
        internal bool Slate { get; set; }
    }
}
