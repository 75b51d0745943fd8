/*
 * Two monitors turn programme input into ad marks: one detects DTMF tones in interleaved 16-bit
 * little-endian PCM, the other accepts SCTE-35 marks and diagnostic codes that arrive already
 * parsed. Both are fed frame by frame by the writer and queue notifications on a bounded
 * single-reader channel. A worker started by Start drains that channel and calls onMark or
 * diagnostic. A generation counter is bumped on every reset, so anything queued under an older
 * generation is dropped. Callers call Start, then feed frames, then finish with CompleteAsync or
 * DisposeAsync.
 */
using System.Threading.Channels;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Inputs;

internal sealed class ProgrammeDtmfMonitor : IAsyncDisposable
{
    /// <summary>
    /// Sample rate, used to build each detector and to size the cross-channel duplicate window.
    /// </summary>
    private readonly int _rate;
    private readonly int _channels;
    private readonly DtmfDetector[] _detectors;
    /// <summary>
    /// Holds one channel de-interleaved from the current chunk, so PCM is processed in blocks of at
    /// most 4096 frames.
    /// </summary>
    private readonly short[] _mono = new short[4096];
    /// <summary>
    /// Per channel: the last tone heard and the running sample position at the end of the chunk
    /// where it was heard.
    /// </summary>
    private readonly string?[] _lastCues;
    private readonly long[] _lastCueSamples;
    /// <summary>
    /// Writes use TryWrite, so a full queue does not block the audio path; TryWrite returns false
    /// and the overflow flag is raised instead.
    /// </summary>
    private readonly Channel<Notification> _pending = Channel.CreateBounded<Notification>(new BoundedChannelOptions(32)
    {
        SingleReader = true,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.Wait,
        AllowSynchronousContinuations = false
    });
    private readonly CancellationTokenSource _lifetime = new();
    private object? _source;
    /// <summary>
    /// Running count of frames processed since the last Reset; tone timing for duplicate
    /// suppression is measured against it.
    /// </summary>
    private long _samples;
    /// <summary>
    /// Bumped by Reset and on dispose; each queued notification carries the value current when it
    /// was written.
    /// </summary>
    private long _generation;
    private long _sourceFrame = -1;
    /// <summary>
    /// Set to 1 when a write is dropped; the worker reports it once as trigger.queue_full and
    /// clears it.
    /// </summary>
    private int _overflow;
    private int _started;
    private Task? _worker;
    private Task? _disposal;
    private readonly object _disposeGate = new();

    internal ProgramTimingTrace? Timing { get; set; }

    internal ProgrammeDtmfMonitor(int rate, string layout)
    {
        _rate = rate;
        // Only these four layouts are accepted; any other string throws.
        _channels = layout switch
        {
            "mono" => 1,
            "stereo" => 2,
            "5.1" => 6,
            "7.1" => 8,
            _ => throw new ArgumentOutOfRangeException(nameof(layout))
        };
        _detectors = Enumerable.Range(0, _channels).Select(_ => new DtmfDetector(rate)).ToArray();
        _lastCues = new string?[_channels];
        _lastCueSamples = new long[_channels];
    }

    internal void Start(
        Func<AdMark, Func<bool>, Task> onMark,
        Func<string, Task> diagnostic,
        Action<Exception> onError)
    {
        // Start may run only once; a second call throws rather than creating a second reader on a
        // single-reader channel.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            throw new InvalidOperationException("Cue dispatch already started.");
        }
        _worker = Task.Run(async () =>
        {
            try
            {
                await foreach (var item in _pending.Reader.ReadAllAsync(_lifetime.Token))
                {
                    try
                    {
                        // True while the item's generation is still current. It is also passed to
                        // onMark, so the handler can re-check after its own awaits whether the
                        // source has since changed.
                        bool Selected() => !_lifetime.IsCancellationRequested
                            && item.Generation == Interlocked.Read(in _generation);
                        if (!Selected()) { continue; }
                        if (Interlocked.Exchange(ref _overflow, 0) != 0)
                        {
                            await diagnostic("trigger.queue_full");
                        }
                        if (item.Cue is { } cue)
                        {
                            await onMark(new AdMark("dtmf", true, cue, null), Selected);
                        }
                        else
                        {
                            await diagnostic("trigger.audio_missing");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from onError itself are swallowed, so one failing item does not
                        // stop the worker from handling later ones.
                        try { onError(ex); } catch { }
                    }
                }
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
        });
    }

    /// <summary>
    /// Forgets the current source so the next Feed sees a change. Calling it when no source is set
    /// does nothing.
    /// </summary>
    internal void Suspend()
    {
        if (_source is not null)
        {
            _source = null;
            _sourceFrame = -1;
            Reset();
        }
    }

    /// <summary>
    /// If the same frame of the same source is written again, detection restarts from scratch. A
    /// frame that does not follow the last one (any frame other than last + 1) suspends the monitor
    /// instead.
    /// </summary>
    internal void SelectBeforeWrite(object source, long sourceFrame)
    {
        if (source == _source && sourceFrame == _sourceFrame)
        {
            Reset();
        }
        else if (source != _source || sourceFrame != _sourceFrame + 1)
        {
            Suspend();
        }
    }

    private void Reset()
    {
        Interlocked.Increment(ref _generation);
        foreach (var detector in _detectors) { detector.Reset(); }
        Array.Clear(_lastCues);
        Array.Clear(_lastCueSamples);
        _samples = 0;
    }

    /// <summary>
    /// A change of source object or a frame that is not last + 1 resets detector state before
    /// decoding. With hasAudio false and a new source, a null cue is queued, which the worker
    /// reports as trigger.audio_missing.
    /// </summary>
    internal void Feed(
        object source,
        long sourceFrame,
        ReadOnlySpan<byte> pcm,
        bool hasAudio = true)
    {
        if (_lifetime.IsCancellationRequested)
        {
            return;
        }

        var changed = source != _source;
        if (changed || sourceFrame != _sourceFrame + 1)
        {
            Reset();
            _source = source;
            Timing?.Record(
                "mark-dtmf:primary-pcm",
                -1,
                sourceFrame,
                0);
            if (!hasAudio && changed)
            {
                Enqueue(null);
            }
        }
        _sourceFrame = sourceFrame;

        // Empty PCM with hasAudio true resets the detectors; empty PCM with hasAudio false only
        // records the frame number.
        if (pcm.IsEmpty)
        {
            if (hasAudio)
            {
                Reset();
            }
            return;
        }
        // Non-empty PCM is rejected when flagged as having no audio or when it is not a whole
        // number of frames (channels × 2 bytes).
        if (!hasAudio || pcm.Length % (_channels * 2) != 0)
        {
            throw new InvalidDataException("Invalid programme cue PCM.");
        }
        var frames = pcm.Length / (_channels * 2);
        var frame = 0;
        while (frame < frames)
        {
            // For example, 10000 frames are processed as chunks of 4096, 4096 and 1808.
            var count = Math.Min(_mono.Length, frames - frame);
            for (var channel = 0; channel < _channels; channel++)
            {
                // 5.1 LFE is not a defined programme cue source.
                if (_channels >= 6 && channel == 3) { continue; }
                for (var offset = 0; offset < count; offset++)
                {
                    // Index into interleaved samples: in stereo, frame 5 of channel 1 starts at
                    // ((5 × 2) + 1) × 2 = 22.
                    var byteOffset = (((frame + offset) * _channels) + channel) * 2;
                    _mono[offset] = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(
                        pcm.Slice(byteOffset, 2));
                }
                foreach (var tone in _detectors[channel]
                    .Feed(_mono.AsSpan(0, count)))
                {
                    // Every tone in a chunk gets the chunk's end position, so timing is accurate
                    // only to chunk size.
                    var end = _samples + count;
                    var sameCueHeardOnAnotherChannel = false;
                    for (var other = 0; other < _channels; other++)
                    {
                        // A tone is suppressed when another channel heard the same tone within
                        // rate/10 samples, e.g. 4800 samples at 48000 Hz, so audio copied across
                        // channels yields one cue.
                        if (other != channel && _lastCues[other] == tone
                            && end - _lastCueSamples[other] <= _rate / 10)
                        {
                            sameCueHeardOnAnotherChannel = true;
                        }
                    }
                    _lastCues[channel] = tone;
                    _lastCueSamples[channel] = end;
                    if (!sameCueHeardOnAnotherChannel) { Enqueue(tone); }
                }
            }
            _samples += count;
            frame += count;
        }
    }

    /// <summary>
    /// A null cue means the source has no audio. Only real tones are timed as heard.
    /// </summary>
    private void Enqueue(string? cue)
    {
        if (cue is not null)
        {
            Timing?.Record(
                "mark-dtmf:heard",
                -1,
                _sourceFrame,
                0);
        }
        if (!_pending.Writer.TryWrite(new Notification(
            Interlocked.Read(in _generation),
            cue)))
        {
            Interlocked.Exchange(ref _overflow, 1);
        }
    }

    /// <summary>
    /// Completing the writer lets the worker finish the items already queued and exit; if Start was
    /// never called there is no worker and a completed task is returned.
    /// </summary>
    internal Task CompleteAsync()
    {
        _pending.Writer.TryComplete();
        return _worker ?? Task.CompletedTask;
    }

    public ValueTask DisposeAsync() =>
        AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, DisposeCoreAsync);

    private async Task DisposeCoreAsync()
    {
        // The generation is bumped before cancelling, so items still queued fail Selected and are
        // not dispatched during shutdown.
        Interlocked.Increment(ref _generation);
        await _lifetime.CancelAsync();
        _pending.Writer.TryComplete();
        if (_worker is not null)
        {
            await _worker;
        }
        _lifetime.Dispose();
    }

    private sealed record Notification(long Generation, string? Cue);
}

internal sealed class ProgrammeScteMonitor : IAsyncDisposable
{
    private readonly Channel<Notification> _pending = Channel.CreateBounded<Notification>(new BoundedChannelOptions(32)
    {
        SingleReader = true,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.Wait,
        AllowSynchronousContinuations = false
    });
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Diagnostic codes already queued for the current source; each code is reported once until the
    /// next Reset.
    /// </summary>
    private readonly HashSet<string> _diagnosed = new(StringComparer.Ordinal);
    private object? _source;
    private long _frame = -1;
    private long _generation;
    /// <summary>
    /// True while the current frame's marks may still be accepted; FeedSelected clears it after the
    /// first call.
    /// </summary>
    private bool _selected;
    private int _started;
    private int _overflow;
    private Task? _worker;
    private Task? _disposal;
    private readonly object _disposeGate = new();

    internal ProgramTimingTrace? Timing { get; set; }

    internal void Start(
        Func<AdMark, Func<bool>, Task> onMark,
        Func<string, Task> diagnostic,
        Action<Exception> onError)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            throw new InvalidOperationException("Cue dispatch already started.");
        }
        _worker = Task.Run(async () =>
        {
            try
            {
                await foreach (var item in _pending.Reader.ReadAllAsync(_lifetime.Token))
                {
                    try
                    {
                        bool Selected() => !_lifetime.IsCancellationRequested
                            && item.Generation == Interlocked.Read(in _generation);
                        if (!Selected()) { continue; }
                        if (Interlocked.Exchange(ref _overflow, 0) != 0)
                        {
                            await diagnostic("trigger.queue_full");
                        }
                        // Checked again because awaiting the overflow diagnostic may let a reset
                        // happen in the meantime.
                        if (!Selected()) { continue; }
                        if (item.Mark is { } mark)
                        {
                            await onMark(
                                new AdMark("scte35", mark.IsAdStart, null, mark.BreakDurationSeconds),
                                Selected);
                        }
                        else
                        {
                            await diagnostic(item.Problem!);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Keep the worker authoritative for later pulses.
                        try { onError(ex); } catch { }
                    }
                }
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
        });
    }

    /// <summary>
    /// Returns true only for a new source or a new frame, so a repeated frame is not fed twice.
    /// State is reset on a new source or when frames are skipped or go back; a repeat of the
    /// current frame keeps it. Returns false after disposal; negative frames throw.
    /// </summary>
    internal bool SelectBeforeWrite(object source, long sourceFrame)
    {
        if (_lifetime.IsCancellationRequested)
        {
            return false;
        }
        if (sourceFrame < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceFrame));
        }
        var sameSource = source == _source;
        if (!sameSource || (sourceFrame != _frame + 1 && sourceFrame != _frame))
        {
            Reset();
        }
        _selected = !sameSource || sourceFrame != _frame;
        if (!sameSource)
        {
            Timing?.Record(
                "mark-scte35:primary-transport",
                -1,
                sourceFrame,
                0);
        }
        _source = source;
        _frame = sourceFrame;
        return _selected;
    }

    /// <summary>
    /// Accepts marks for the frame just selected, once only. Calls for a different source or frame
    /// are ignored.
    /// </summary>
    internal void FeedSelected(
        object source,
        long sourceFrame,
        IReadOnlyList<Scte35Mark> marks,
        string? problem = null)
    {
        if (!_selected || source != _source || sourceFrame != _frame
            || _lifetime.IsCancellationRequested)
        {
            return;
        }
        _selected = false;
        if (marks.Count > 64)
        {
            throw new InvalidDataException("Too many primary SCTE cues.");
        }
        // Only these diagnostic codes are accepted; any other non-null value throws.
        if (problem is not (null or "trigger.stream_absent" or "trigger.clock_failed"
            or "trigger.listener_failed" or "trigger.queue_full"))
        {
            throw new InvalidDataException("Invalid primary SCTE diagnostic.");
        }
        if (problem is not null && _diagnosed.Add(problem))
        {
            Enqueue(null, problem);
        }
        // Marks are queued in order, so if a null entry throws, the marks before it have already
        // been queued.
        foreach (var mark in marks)
        {
            if (mark is null)
            {
                throw new InvalidDataException("Invalid primary SCTE cue.");
            }
            Timing?.Record(
                "mark-scte35:heard",
                -1,
                sourceFrame,
                0);
            Enqueue(mark, null);
        }
    }

    internal void Suspend()
    {
        if (_source is not null)
        {
            _source = null;
            _frame = -1;
            _selected = false;
            Reset();
        }
    }

    /// <summary>
    /// Unlike the DTMF monitor, a reset here also clears any pending overflow flag, so the old
    /// source's queue-full state is not reported for the new one.
    /// </summary>
    private void Reset()
    {
        Interlocked.Increment(ref _generation);
        Interlocked.Exchange(ref _overflow, 0);
        _diagnosed.Clear();
    }

    private void Enqueue(Scte35Mark? mark, string? problem)
    {
        if (!_pending.Writer.TryWrite(new Notification(
            Interlocked.Read(in _generation),
            mark,
            problem)))
        {
            Interlocked.Exchange(ref _overflow, 1);
        }
    }

    internal Task CompleteAsync()
    {
        _pending.Writer.TryComplete();
        return _worker ?? Task.CompletedTask;
    }

    public ValueTask DisposeAsync() =>
        AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, DisposeCoreAsync);

    private async Task DisposeCoreAsync()
    {
        Interlocked.Increment(ref _generation);
        await _lifetime.CancelAsync();
        _pending.Writer.TryComplete();
        if (_worker is not null)
        {
            await OwnedProcessShutdown.DrainAsync(_worker, false);
        }
        _lifetime.Dispose();
    }

    private sealed record Notification(long Generation, Scte35Mark? Mark, string? Problem);
}
