using System.Globalization;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

/// <summary>
/// Bounded, ordered staging area for terminal history. Queued rows belong to a
/// single channel and may wait across a storage outage without affecting
/// another channel.
/// </summary>
internal sealed class AsRunBacklog {
    /// <summary>
    /// Guards the queue, the id index, the loss counters and the failure; never held across an
    /// await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Held only by one flush worker at a time. Enqueue deliberately does not
    /// take this lock.
    /// </summary>
    private readonly SemaphoreSlim _writer = new(1, 1);
    private readonly Queue<PlayoutAsRunEntry> _entries = [];
    /// <summary>
    /// Mirrors the queue by row id so a retried row is recognised without scanning; both change
    /// together under _gate.
    /// </summary>
    private readonly Dictionary<string, PlayoutAsRunEntry> _ids = new(StringComparer.Ordinal);
    /// <summary>
    /// One correlation per backlog instance, so every loss alert from it updates the same alert
    /// key.
    /// </summary>
    private readonly string _correlation = Guid.NewGuid().ToString("N");
    /// <summary>
    /// _dropped counts refused rows; _reported is how many of them an alert already covers.
    /// Reported never exceeds dropped.
    /// </summary>
    private long _dropped;
    private long _reported;
    private readonly int _capacity;
    private JournalWriteFailure? _failure;
    /// <summary>Stable journal identity; no media rows or event text belong here.</summary>
    private string _channelId;

    public AsRunBacklog(string channelId, int capacity = 4096) {
        _channelId = channelId;
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _capacity = capacity;
    }

    /// <summary>
    /// Places a terminal row behind all pending history while the database is
    /// unavailable. A full queue refuses the row and explicitly records the
    /// loss cardinality instead.
    /// </summary>
    internal bool Enqueue(PlayoutAsRunEntry row) {
        if (row.ChannelId != _channelId)
            throw new ArgumentException("Wrong channel for journal backlog.", nameof(row));
        lock (_gate) {
            if (_ids.TryGetValue(row.Id, out var pending)) {
                // A retry is idempotent, but the stable identity may not place
                // a second or different interval behind the writer.
                if (pending with { OperatorNote = null } != row with { OperatorNote = null })
                    throw new InvalidDataException(
                        "A queued history entry conflicts with its original interval.");
                return true;
            }
            // A full queue keeps the oldest history and refuses the newest row, so the order of
            // what is kept stays intact.
            if (_entries.Count == _capacity) {
                DropLocked(1);
                return false;
            }
            _entries.Enqueue(row);
            _ids.Add(row.Id, row);
            return true;
        }
    }

    /// <summary>Remembers known loss before a faulted actor is recreated.</summary>
    internal void AddKnownLoss(long count) {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        lock (_gate)
            if (count > 0)
                DropLocked(count);
    }

    internal (int Backlog, long Dropped, long Retained, JournalWriteFailure? OperationalFailure) Read() {
        lock (_gate)
            return (_entries.Count, _dropped, _reported, _failure);
    }

    internal void NoteFailure(string detail, DateTimeOffset? since = null)
    {
        // Keeps the first Since across repeated failures, so the outage start survives new detail
        // text.
        lock (_gate) _failure = new JournalWriteFailure(_failure?.Since ?? since ?? DateTimeOffset.UtcNow, detail);
    }

    private void DropLocked(long count) {
        // Checked so an overflowing loss count throws instead of wrapping below the reported
        // cursor.
        _dropped = checked(_dropped + count);
        _failure ??= new JournalWriteFailure(
            DateTimeOffset.UtcNow,
            "History entries are waiting for journal storage recovery.");
    }

    /// <summary>
    /// Drains whenever rows exist. Success clears the failure; recovery does
    /// not wait for another terminal event. The caller still bounds this task,
    /// and the semaphore serialises concurrent flushes.
    /// </summary>
    internal async Task FlushAsync(SqlitePlayoutDatabase database,
        CancellationToken token = default, int maximumRows = 256) {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumRows, 1);
        await _writer.WaitAsync(token);
        try {
            for (var i = 0; i < maximumRows; ++i) {
                PlayoutAsRunEntry? row;
                // Peek, not dequeue: the row stays queued until the write succeeds, so a failed
                // write is retried in order.
                lock (_gate) row = _entries.TryPeek(out var head) ? head : null;
                if (row is null)
                    break;
                // Reading first makes a replay after a write that landed but was not acknowledged
                // harmless instead of a duplicate.
                var stored = await database.GetAsRunAsync(row.Id, token);
                if (stored is null)
                    await database.AppendAsRunAsync(row, token);
                else if (stored with { OperatorNote = null } != row with { OperatorNote = null })
                    throw new InvalidDataException(
                        "A stored history entry conflicts with its pending interval.");
                // Enqueue may run meanwhile, but only this worker dequeues, so the head is still
                // the row just written.
                lock (_gate) {
                    _entries.Dequeue();
                    _ids.Remove(row.Id);
                }
            }
            long loss, reported;
            lock (_gate) {
                // Snapshot taken under the lock; drops recorded after this are left for the next
                // flush.
                loss = _dropped;
                reported = _reported;
            }
            if (loss > reported) {
                // Alerts are journal rows. A failed database write leaves the
                // reporting cursor for the next tick.
                await database.RaiseAlertAsync(_channelId + ":history-backlog:" + _correlation,
                    _channelId, "Warning", "channel.journal.entries_lost",
                    "playoutAlertJournalEntriesLost",
                    loss.ToString(CultureInfo.InvariantCulture), _correlation,
                    DateTimeOffset.UtcNow, token);
                // Set to the snapshot, not to _dropped, so losses added during the alert write
                // stay unreported. For example, 5 dropped, alert sent with 5, 2 more dropped
                // meanwhile: _reported becomes 5 and the next tick reports 7.
                lock (_gate) _reported = loss;
            }
            // Clears only when nothing is pending and every loss is reported; otherwise the
            // failure stays visible.
            lock (_gate)
                if (_entries.Count == 0 && _dropped == _reported)
                    _failure = null;
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            throw;
        } catch (Exception exception) {
            NoteFailure(exception.Message);
            throw new AsRunBacklogWriteException(exception);
        } finally { _writer.Release(); }
    }
}

/// <summary>Preserves a secret-free database write outcome across the actor boundary.</summary>
internal sealed class AsRunBacklogWriteException(Exception inner)
    : IOException("Pending history could not be saved.", inner);
