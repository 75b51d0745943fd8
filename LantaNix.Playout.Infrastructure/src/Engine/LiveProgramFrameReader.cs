/*
 * Connects a live prepared source to a frame-clocked consumer through a jitter buffer. A
 * background pump, started by the constructor, copies each source frame into a pooled FrameBuffer
 * taken from the free channel and queues it on the bounded ready channel. ReadAsync takes queued
 * frames, re-blocks their audio to each output frame's block size, and returns the replaced buffer
 * to the pool. When no frame arrives before the caller's deadline, ReadAsync repeats the last
 * video with silent audio. Pump failures reach the reader by completing the ready channel with the
 * exception, and disposal cancels the shared lifetime token before draining the pump and any
 * pending read.
 */
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Infrastructure.Inputs;
using LantaNix.Playout.Infrastructure.Outputs;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;

namespace LantaNix.Playout.Infrastructure.Engine;

internal sealed class LiveProgramFrameReader : IAsyncDisposable
{
    private readonly IPreparedProgramSource _source;
    private readonly ProgramTimingTrace? _timing;
    private readonly FfmpegRawInputFormat _format;
    /// <summary>
    /// Frames filled by the pump and waiting for ReadAsync, at most Capacity of them.
    /// </summary>
    private readonly Channel<FrameBuffer> _ready;
    /// <summary>
    /// Pool of empty buffers. Capacity + 2 exist in all: up to Capacity queued, one held as
    /// _current by the reader and one being filled by the pump, so returning a buffer here always
    /// fits.
    /// </summary>
    private readonly Channel<FrameBuffer> _free;
    private readonly CancellationTokenSource _lifetime;
    private readonly Task _pump;
    private readonly TaskCompletionSource _prefilled = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _disposeGate = new();
    private Task? _disposal;
    /// <summary>
    /// Buffer whose video was last returned. It stays out of the pool until a newer frame replaces
    /// it, so the pump cannot overwrite memory the caller still holds.
    /// </summary>
    private FrameBuffer? _current;
    /// <summary>
    /// Outstanding read on _ready, kept across calls so that a read which misses one deadline is
    /// awaited again on the next call rather than abandoned.
    /// </summary>
    private Task<FrameBuffer>? _pending;
    private readonly byte[] _audioOutput;
    /// <summary>
    /// Source audio not yet emitted. It is two blocks long so that a leftover plus one new block
    /// fit.
    /// </summary>
    private readonly byte[] _audioCarry;
    private readonly byte[]? _cueOutput;
    private readonly byte[]? _cueCarry;
    private int _cueCarryBytes;
    private int _carryBytes;
    private Exception? _failure;
    private long _heldFrames;
    private int _disposed;
    private readonly bool _captureScte;

    internal LiveProgramFrameReader(
        IPreparedProgramSource source,
        FfmpegRawInputFormat format,
        CancellationToken lifetime = default,
        int? capacity = null,
        ProgramTimingTrace? timing = null,
        bool captureCueAudio = false,
        bool captureScte = false)
    {
        _source = source;
        _timing = timing;
        _format = format;
        _captureScte = captureScte;
        // Defaults to 120 ms of frames, at least two: 25 fps gives ceil(3.0) = 3, and 30000/1001
        // gives ceil(3.597) = 4.
        Capacity = capacity ?? Math.Max(2,
            checked((int)Math.Ceiling(0.12 * format.FrameRate.Numerator / format.FrameRate.Denominator)));
        // Checks both explicit and computed values; 120 is also the cap HlsCapacity returns.
        if (Capacity < 1 || Capacity > 120) throw new ArgumentOutOfRangeException(nameof(capacity));
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        _ready = Channel.CreateBounded<FrameBuffer>(
            new BoundedChannelOptions(Capacity)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });
        _free = Channel.CreateBounded<FrameBuffer>(
            new BoundedChannelOptions(Capacity + 2)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });
        // TryWrite cannot fail here because the channel's bound equals the number of buffers.
        for (int slot = 0; slot < Capacity + 2; slot++)
            _free.Writer.TryWrite(new FrameBuffer(source.VideoFrameBytes, source.AudioBlockBytes, captureCueAudio, captureScte));
        _audioOutput = new byte[source.AudioBlockBytes];
        _audioCarry = new byte[checked(source.AudioBlockBytes * 2)];
        if (captureCueAudio)
        {
            _cueOutput = new byte[source.AudioBlockBytes];
            _cueCarry = new byte[checked(source.AudioBlockBytes * 2)];
        }
        // Started last, because the pump uses every field assigned above.
        _pump = PumpAsync();
    }

    internal int Capacity { get; }
    /// <summary>
    /// Counts every pooled buffer with its video, one or two audio blocks and the fixed per-slot
    /// metadata allowance, plus the reader's own output and carry arrays.
    /// </summary>
    internal long BufferedBytes =>
        (Capacity + 2) * (_source.VideoFrameBytes
            + (long)_source.AudioBlockBytes * (_cueOutput is null ? 1 : 2)
            + (_captureScte ? ScteMetadataBytes : 0))
        + _audioOutput.Length + _audioCarry.Length + (_cueOutput?.Length ?? 0) + (_cueCarry?.Length ?? 0);
    internal long HeldFrames => Interlocked.Read(ref _heldFrames);
    internal const int ScteMetadataBytes = 4224;
    /// <summary>
    /// Sizes the HLS jitter buffer to two seconds of frames, limited by a 192 MiB budget and by
    /// 120. Example without cue audio or SCTE: videoBytes 4,000,000 and audioBytes 7,680 give a
    /// frame of 4,007,680. The budget is 201,326,592 − 23,040 = 201,303,552; dividing gives 50, and
    /// subtracting 2 gives 48. At 25 fps the target is 50, so the result is 48.
    /// </summary>
    internal static int HlsCapacity(FfmpegRawInputFormat format, int videoBytes,
        int audioBytes, bool captureCueAudio = false, bool captureScte = false)
    {
        long audio = (long)audioBytes * (captureCueAudio ? 2 : 1);
        long metadata = captureScte ? ScteMetadataBytes : 0;
        long frame = checked(videoBytes + audio + metadata);
        if (videoBytes <= 0 || audioBytes <= 0) throw new ArgumentOutOfRangeException(nameof(videoBytes));
        int target = checked((int)Math.Ceiling(2d * format.FrameRate.Numerator / format.FrameRate.Denominator));
        // Reserves the output block and the double-size carry, three blocks in all, doubled when
        // cue audio is captured.
        long budget = (192L << 20) - 3 * audio;
        // Subtracts the two pooled buffers the constructor allocates beyond Capacity.
        long memory = (budget / frame) - 2;
        if (memory < 1) throw new InvalidDataException("The live input's normalized frame exceeds the jitter-buffer memory limit.");
        return checked((int)Math.Min(120, Math.Min(target, memory)));
    }

    /// <summary>
    /// Completes once Capacity frames are queued or the source is exhausted, and faults with the
    /// pump's exception.
    /// </summary>
    internal Task WarmAsync(CancellationToken cancellationToken) => _prefilled.Task.WaitAsync(cancellationToken);

    /// <summary>
    /// The returned memory is reused: audio by the next call, and video once a later fresh frame
    /// sends its buffer back to the pool.
    /// </summary>
    internal async Task<PreparedProgramFrame> ReadAsync(TimeSpan untilDeadline, long outputFrame,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        cancellationToken.ThrowIfCancellationRequested();
        _pending ??= _ready.Reader.ReadAsync(_lifetime.Token).AsTask();
        if (!_pending.IsCompleted)
        {
            // Before any frame has been delivered there is nothing to repeat, so the first read
            // waits without a deadline.
            if (_current is null) await ObserveReadyAsync(_pending, cancellationToken);
            else if (untilDeadline > TimeSpan.Zero) try
                {
                    // A timeout leaves _pending running and falls through to the held path. A zero
                    // or negative deadline skips waiting altogether.
                    await _pending.WaitAsync(untilDeadline, cancellationToken);
                }
                catch (TimeoutException)
                {
                }
                catch (ChannelClosedException)
                {
                    await ObserveReadyAsync(_pending, cancellationToken);
                }
        }
        if (_pending.IsCompleted)
        {
            FrameBuffer next = await ObserveReadyAsync(_pending, cancellationToken);
            _pending = null;
            // The previous buffer is recycled only now, because the caller's last frame referenced
            // its video until this call.
            if (_current is not null && !_free.Writer.TryWrite(_current)) throw new InvalidOperationException("The live frame buffer pool is inconsistent.");
            _current = next;
            int outputBytes = FfmpegPreparedMediaSource.CalculateAudioBlockBytes(_format, outputFrame);
            // Source blocks are sized for the source frame index and output blocks for
            // outputFrame, so their sizes can differ. Example: 4 carried bytes plus a 3,200-byte
            // block against a 3,200-byte output emits 3,200 bytes and carries 4. A shorter total
            // is padded with zeros.
            next.Audio.AsSpan(0, next.AudioBytes).CopyTo(_audioCarry.AsSpan(_carryBytes));
            _carryBytes += next.AudioBytes;
            _audioOutput.AsSpan(0, outputBytes).Clear();
            int copied = Math.Min(outputBytes, _carryBytes);
            _audioCarry.AsSpan(0, copied).CopyTo(_audioOutput);
            _carryBytes -= copied;
            // Moves the leftover bytes to the front for the next call.
            _audioCarry.AsSpan(copied, _carryBytes).CopyTo(_audioCarry);
            ReadOnlyMemory<byte> cue = default;
            if (_cueOutput is not null && next.CueBytes > 0)
            {
                next.Cue.AsSpan(0, next.CueBytes).CopyTo(_cueCarry!.AsSpan(_cueCarryBytes));
                _cueCarryBytes += next.CueBytes;
                _cueOutput.AsSpan(0, outputBytes).Clear();
                int cueCopied = Math.Min(outputBytes, _cueCarryBytes);
                _cueCarry!.AsSpan(0, cueCopied).CopyTo(_cueOutput);
                _cueCarryBytes -= cueCopied;
                _cueCarry.AsSpan(cueCopied, _cueCarryBytes).CopyTo(_cueCarry);
                cue = _cueOutput.AsMemory(0, outputBytes);
            }
            else _cueCarryBytes = 0;
            return new(next.Video, _audioOutput.AsMemory(0, outputBytes), next.SourceFrame)
            {
                CueAudio = cue,
                CueScte = next.CueCount == 0 ? [] : next.Cues!.AsSpan(0, next.CueCount).ToArray(),
                CueScteProblem = next.CueProblem
            };
        }
        // Held path: the previous video is repeated with a silent block and no cue data.
        Interlocked.Increment(ref _heldFrames);
        _timing?.Record("live-held", outputFrame, _current.SourceFrame, 0);
        // Dropping the carries means the next fresh frame starts its audio from its own block, not
        // from samples queued before the gap.
        _carryBytes = 0;
        _cueCarryBytes = 0;
        int heldBytes = FfmpegPreparedMediaSource.CalculateAudioBlockBytes(_format, outputFrame);
        _audioOutput.AsSpan(0, heldBytes).Clear();
        return new(_current.Video, _audioOutput.AsMemory(0, heldBytes), _current.SourceFrame);
    }

    /// <summary>
    /// Turns channel completion into the pump's original exception or an end-of-stream error.
    /// Cancellation passes through unchanged.
    /// </summary>
    private static async Task<FrameBuffer> ObserveReadyAsync(Task<FrameBuffer> pending, CancellationToken token)
    {
        try
        {
            return await pending.WaitAsync(token);
        }
        catch (ChannelClosedException ex) when (ex.InnerException is { } source)
        {
            ExceptionDispatchInfo.Capture(source).Throw();
            throw;
        }
        catch (ChannelClosedException ex)
        {
            throw new EndOfStreamException("The live programme reader reached the end of its source.", ex);
        }
    }

    private async Task PumpAsync()
    {
        int queued = 0;
        try
        {
            // Starts at the source's already-read count and stops at FrameCount, then completes
            // the ready channel normally.
            long index = _source.GetSnapshot().FramesRead;
            while (index < _source.FrameCount)
            {
                long waiting = Stopwatch.GetTimestamp();
                // Provides backpressure: a buffer comes back only when the reader replaces
                // _current, so a slow reader stalls the pump here.
                FrameBuffer buffer = await _free.Reader.ReadAsync(_lifetime.Token);
                _timing?.Slow("live-buffer-wait", waiting, -1, index);
                long reading = Stopwatch.GetTimestamp();
                // For HLS the reserve timeout equals the time covered by queued frames, capped at
                // 2 s. For example, 30 ready frames at 25 fps give 1.2 s.
                PreparedProgramFrame frame = _source is FfmpegPreparedLiveSource
                {
                    IsHls: true
                } ffmpeg && ffmpeg.IsHls
                    ? await ffmpeg.ReadFrameWithReserveAsync(
                        TimeSpan.FromSeconds(Math.Min(2, _ready.Reader.Count * _format.FrameRate.Denominator / (double)_format.FrameRate.Numerator)),
                        _lifetime.Token)
                    : await _source.ReadFrameAsync(_lifetime.Token);
                _timing?.Slow("live-source-read", reading, -1, frame.SourceFrameIndex);
                int expectedAudio = FfmpegPreparedMediaSource.CalculateAudioBlockBytes(_format, frame.SourceFrameIndex);
                // Video must fill the buffer exactly, and audio must match the block size for its
                // own source frame index.
                if (frame.Video.Length != buffer.Video.Length || frame.Audio.Length != expectedAudio
                    || frame.Audio.Length > buffer.Audio.Length)
                    throw new InvalidDataException("The live source returned an invalid normalized frame.");
                frame.Video.CopyTo(buffer.Video);
                frame.Audio.CopyTo(buffer.Audio);
                if (!frame.CueAudio.IsEmpty && frame.CueAudio.Length != expectedAudio)
                    throw new InvalidDataException("The live source returned an invalid cue PCM block.");
                // Cue audio is kept only when the buffer was allocated for it.
                buffer.CueBytes = buffer.Cue is { } ? frame.CueAudio.Length : 0;
                if (buffer.CueBytes > 0) frame.CueAudio.CopyTo(buffer.Cue!);
                // 64 matches the length of each buffer's Cues array.
                if (frame.CueScte.Count > 64) throw new InvalidDataException("The live source returned too many cue records.");
                buffer.CueCount = buffer.Cues is null ? 0 : frame.CueScte.Count;
                for (int mark = 0; mark < buffer.CueCount; mark++) buffer.Cues![mark] = frame.CueScte[mark];
                // Clears marks left over from the buffer's previous, longer fill.
                if (buffer.Cues is { } cues && buffer.CueCount < buffer.PreviousCueCount)
                    Array.Clear(cues, buffer.CueCount, buffer.PreviousCueCount - buffer.CueCount);
                buffer.PreviousCueCount = buffer.CueCount;
                buffer.CueProblem = _captureScte ? frame.CueScteProblem : null;
                // Only these diagnostics, or none, are accepted. Any other value faults the pump.
                if (buffer.CueProblem is not (null or "trigger.stream_absent" or "trigger.clock_failed"
                    or "trigger.listener_failed" or "trigger.queue_full"))
                    throw new InvalidDataException("The live source returned an invalid cue diagnostic.");
                buffer.AudioBytes = frame.Audio.Length;
                buffer.SourceFrame = frame.SourceFrameIndex;
                await _ready.Writer.WriteAsync(buffer, _lifetime.Token);
                // Releases WarmAsync once Capacity frames are queued; later TrySetResult calls
                // have no effect.
                if (++queued >= Capacity) _prefilled.TrySetResult();
                index++;
            }

            // Also releases WarmAsync when the source has fewer frames than Capacity.
            _prefilled.TrySetResult();
            _ready.Writer.TryComplete();
        }
        catch (Exception ex)
        {
            // Kept for disposal to decide whether to rethrow.
            _failure = ex;
            _prefilled.TrySetException(ex);
            // Reading Exception marks the fault as observed, so an unawaited WarmAsync task does
            // not report it as unobserved.
            _ = _prefilled.Task.Exception;
            // ReadAsync receives this as a ChannelClosedException carrying ex, which
            // ObserveReadyAsync unwraps.
            _ready.Writer.TryComplete(ex);
        }
    }

    /// <summary>
    /// Runs teardown once through the gate; repeat calls share _disposal.
    /// </summary>
    public ValueTask DisposeAsync() => AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, DisposeOwnedReadsAsync);

    private async Task DisposeOwnedReadsAsync()
    {
        // Set first so that new ReadAsync calls fail immediately.
        Volatile.Write(ref _disposed, 1);
        // Order: cancel the lifetime so the pump and pending read wake, drain both, and rethrow
        // the pump failure when IsUnconfirmed reports it. The token source is disposed last, after
        // no task still uses its token.
        var tasks = new List<Func<ValueTask>>
        {
            () => OwnedProcessShutdown.DrainAsync(_lifetime.CancelAsync()),
            () => OwnedProcessShutdown.DrainAsync(_pump)
        };
        if (_pending is { } pending) tasks.Add(() => OwnedProcessShutdown.DrainAsync(pending, true));
        tasks.Add(() =>
        {
            if (_failure is not null && AsyncResourceRelease.IsUnconfirmed(_failure))
                ExceptionDispatchInfo.Capture(_failure).Throw();
            return ValueTask.CompletedTask;
        });
        tasks.Add(() =>
        {
            _lifetime.Dispose();
            return ValueTask.CompletedTask;
        });
        await AsyncResourceRelease.RunAsync(tasks);
    }

    /// <summary>
    /// One pooled slot. Cues holds 64 marks to match the pump's limit, and PreviousCueCount
    /// remembers the last fill so that stale marks can be cleared.
    /// </summary>
    private sealed class FrameBuffer(int videoBytes, int audioBytes, bool captureCueAudio, bool captureScte)
    {
        internal readonly byte[] Video = new byte[videoBytes];
        internal readonly byte[] Audio = new byte[audioBytes];
        internal readonly byte[]? Cue = captureCueAudio ? new byte[audioBytes] : null;
        internal readonly LantaNix.Playout.Infrastructure.Inputs.Scte35Mark[]? Cues =
            captureScte ? new LantaNix.Playout.Infrastructure.Inputs.Scte35Mark[64] : null;
        internal int CueCount, PreviousCueCount;
        internal string? CueProblem;
        internal int CueBytes, AudioBytes;
        internal long SourceFrame;
    }
}
