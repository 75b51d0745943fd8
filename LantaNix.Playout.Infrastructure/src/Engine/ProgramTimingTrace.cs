/*
 * Keeps a fixed-size ring of stage timing events, each with a sequence number and Stopwatch start
 * and end ticks, guarded by one lock. Record appends and evicts the oldest entry when full,
 * counting drops. Measure brackets a stage with ":begin" and ":end" events through its disposable
 * struct. Drain copies the ring out oldest first and empties it.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>Bounded lifecycle timings for long-running live-timing analysis.</summary>
internal sealed class ProgramTimingTrace
{
	private readonly ProgramTimingEvent[] _events;
	private readonly object _gate = new();
	private int _first, _count;
	private long _sequence, _dropped;

	internal ProgramTimingTrace(int capacity = 512)
	{
		if (capacity is < 1 or > 4096) throw new ArgumentOutOfRangeException(nameof(capacity));
		_events = new ProgramTimingEvent[capacity];
	}

	internal void Record(string stage, long frame = -1, long sourceFrame = -1, long started = 0)
	{
		long ended = Stopwatch.GetTimestamp();
		lock (_gate)
		{
			// When full, the oldest slot is skipped before writing. With capacity 4, six records
			// keep sequences 3 to 6 and report two dropped.
			if (_count == _events.Length) { _first = (_first + 1) % _events.Length; _count--; _dropped++; }
			_events[(_first + _count++) % _events.Length] = new(++_sequence, stage, frame, sourceFrame, started == 0 ? ended : started, ended);
		}
	}

	internal void Slow(string stage, long started, long frame = -1, long sourceFrame = -1)
	{
		// Only stages lasting at least 100 ms are recorded, using the caller's start tick so the
		// event spans the whole stage.
		if (Stopwatch.GetElapsedTime(started) >= TimeSpan.FromMilliseconds(100)) Record(stage, frame, sourceFrame, started);
	}

	internal Measurement Measure(string stage, long frame = -1)
	{
		long started = Stopwatch.GetTimestamp();
		Record(stage + ":begin", frame, started: started);
		return new Measurement(this, stage, frame, started);
	}

	internal async ValueTask ReleaseAsync(string stage, Func<ValueTask> release, long frame = -1)
	{
		using var _ = Measure(stage, frame);
		await release();
	}

	internal ProgramTimingBatch Drain()
	{
		lock (_gate)
		{
			var events = new ProgramTimingEvent[_count];
			for (int i = 0; i < _count; i++) events[i] = _events[(_first + i) % _events.Length];
			// Drained slots are cleared so the array holds no stage strings. The sequence counter
			// is not reset, so numbering continues across batches.
			Array.Clear(_events);
			var batch = new ProgramTimingBatch(_dropped, events);
			_first = _count = 0;
			_dropped = 0;
			return batch;
		}
	}

	internal readonly struct Measurement(ProgramTimingTrace trace, string stage, long frame, long started) : IDisposable
	{
		public void Dispose() => trace.Record(stage + ":end", frame, started: started);
	}
}
