/*
 * Runs one FFmpeg process that decodes a source file into raw yuv420p video on stdout. When the
 * options have audio, it runs a second one that decodes s16le audio. It then hands these out one
 * output frame at a time, each with its matching audio block. PrepareAsync validates the options,
 * starts the decoders and reads the first frame within a timeout before constructing the instance,
 * so the first ReadFrameAsync needs no pipe read. Reads are serialized and refill the same two
 * buffers, and _nextFrame counts progress toward FrameCount, which CompleteAsync requires before
 * checking exit codes. Each decoder's stderr is drained in the background, capped, and folded into
 * error messages and state snapshots.
 */
using System.Diagnostics;
using System.Text;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Infrastructure.Outputs;
namespace LantaNix.Playout.Infrastructure.Engine;
/// <summary>Runtime media source reading immutable normalized audio/video frames from pinned FFmpeg CLI.</summary>
public sealed class FfmpegPreparedMediaSource : IPreparedProgramSource, IAsyncDisposable
{
    /// <summary>
    /// Per-decoder cap on stderr kept for diagnostics, measured in UTF-8 bytes (256 KiB).
    /// </summary>
    private const int MaximumDiagnosticBytes = 262144;
    private readonly PreparedMediaSourceOptions _options;
    /// <summary>
    /// _audio and _audioError are null when the options have no audio; every audio step checks for
    /// that.
    /// </summary>
    private readonly Process _video; private readonly Process? _audio;
    private readonly Task<string> _videoError; private readonly Task<string>? _audioError;
    /// <summary>
    /// _audioBuffer is sized for the largest audio block; each frame uses only a prefix whose
    /// length depends on the frame index.
    /// </summary>
    private readonly byte[] _videoBuffer; private readonly byte[] _audioBuffer;
    /// <summary>
    /// Only one ReadFrameAsync runs at a time, so the shared buffers and _nextFrame are never
    /// advanced by two readers at once.
    /// </summary>
    private readonly SemaphoreSlim _readLock = new(1, 1);
    private readonly object _disposeGate = new();
    private PreparedMediaSourceSnapshot _snapshot;
    private long _nextFrame;
    /// <summary>
    /// Set to 1 at the start of disposal; read and complete calls check it before touching the
    /// processes.
    /// </summary>
    private int _disposed;
    private Task? _disposal;
    /// <summary>
    /// Starts at 1 because PrepareAsync has already read frame 0 into the buffers; the first read
    /// clears it and skips the pipe read.
    /// </summary>
    private int _firstFrameBuffered = 1;

    private FfmpegPreparedMediaSource(PreparedMediaSourceOptions options, Process video, Process? audio,
        Task<string> videoError, Task<string>? audioError, byte[] videoBuffer, byte[] audioBuffer, TimeSpan preparationElapsed)
    {
        _options = options; _video = video; _audio = audio; _videoError = videoError; _audioError = audioError;
        _videoBuffer = videoBuffer; _audioBuffer = audioBuffer;
        // The elapsed time is passed explicitly because no earlier snapshot exists yet to carry it
        // from.
        _snapshot = Snapshot(PreparedMediaSourceState.Ready, preparationElapsed: preparationElapsed);
    }
    public int VideoFrameBytes => _videoBuffer.Length;
    public int AudioBlockBytes => _audioBuffer.Length;
    public long FrameCount => _options.FrameCount;
    public PreparedMediaSourceSnapshot GetSnapshot() => Volatile.Read(ref _snapshot);

    public static async Task<FfmpegPreparedMediaSource> PrepareAsync(string ffmpegPath,
        PreparedMediaSourceOptions options, TimeSpan preparationTimeout, CancellationToken cancellationToken = default)
    {
        // Yields first so the caller is not held by the file checks and process starts below.
        await Task.Yield();
        ArgumentException.ThrowIfNullOrWhiteSpace(ffmpegPath);
        ArgumentNullException.ThrowIfNull(options);
        if (!File.Exists(ffmpegPath)) throw new FileNotFoundException("Pinned FFmpeg executable was not found.", ffmpegPath);
        var fullSource = Path.GetFullPath(options.SourcePath);
        if (!File.Exists(fullSource)) throw new FileNotFoundException("Prepared media source was not found.", fullSource);
        Validate(options, preparationTimeout);
        // The normalized copy with the absolute path is what the arguments, the snapshots and the
        // instance use from here on.
        var normalized = options with { SourcePath = fullSource };
        var stopwatch = Stopwatch.StartNew();
        // One linked token covers both caller cancellation and the preparation timeout, and it
        // also bounds the stderr readers.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(preparationTimeout);
        Process? video = null; Process? audio = null; Task<string>? videoError = null; Task<string>? audioError = null;
        try
        {
            video = Start(ffmpegPath, BuildVideoArguments(normalized));
            videoError = ReadBoundedAsync(video.StandardError, timeout.Token);
            if (normalized.HasAudio)
            {
                audio = Start(ffmpegPath, BuildAudioArguments(normalized));
                audioError = ReadBoundedAsync(audio.StandardError, timeout.Token);
            }
            // yuv420p holds a full-size luma plane plus two quarter-size chroma planes, so 1.5
            // bytes per pixel; 1920x1080 gives 3,110,400 bytes. checked turns overflow into an
            // exception.
            var videoLength = checked(normalized.OutputFormat.Width * normalized.OutputFormat.Height * 3 / 2);
            var maximumAudioLength = CalculateMaximumAudioBlockBytes(normalized.OutputFormat);
            var videoBuffer = new byte[videoLength]; var audioBuffer = new byte[maximumAudioLength];
            // Frame 0's video and audio are read in parallel so neither decoder stalls on a full
            // pipe while the other is awaited.
            var reads = new[] { video.StandardOutput.BaseStream.ReadExactlyAsync(videoBuffer, timeout.Token).AsTask(), audio is null ? Task.CompletedTask : audio.StandardOutput.BaseStream.ReadExactlyAsync(audioBuffer.AsMemory(0, CalculateAudioBlockBytes(normalized.OutputFormat, 0)), timeout.Token).AsTask() };
            await Task.WhenAll(reads);
            stopwatch.Stop();
            return new FfmpegPreparedMediaSource(normalized, video, audio, videoError, audioError, videoBuffer, audioBuffer, stopwatch.Elapsed);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            var failure = new TimeoutException($"Media preparation exceeded {preparationTimeout}.");
            // Terminates and disposes any started decoders and observes their stderr before the
            // failure is thrown, so no process outlives a failed preparation.
            await AsyncResourceRelease.AfterFailureAsync(failure, async () => await CleanupAsync(video, audio, videoError, audioError));
            throw failure;
        }
        catch (Exception failure)
        {
            await AsyncResourceRelease.AfterFailureAsync(failure, async () => await CleanupAsync(video, audio, videoError, audioError));
            throw;
        }
    }

    public async Task<PreparedProgramFrame> ReadFrameAsync(CancellationToken cancellationToken = default)
    {
        // The disposed check comes before waiting, because disposal also disposes the semaphore.
        ObjectDisposedException.ThrowIf(_disposed != 0, this); await _readLock.WaitAsync(cancellationToken);
        try
        {
            if (_nextFrame >= _options.FrameCount) throw new InvalidOperationException("The prepared media source has no remaining frames.");
            try
            {
                // Exchange returns the old value: 1 only on the first call, when the buffers
                // already hold frame 0.
                if (Interlocked.Exchange(ref _firstFrameBuffered, 0) == 0)
                {
                    var reads = new[] { _video.StandardOutput.BaseStream.ReadExactlyAsync(_videoBuffer, cancellationToken).AsTask(),
                        _audio is null ? Task.CompletedTask : _audio.StandardOutput.BaseStream.ReadExactlyAsync(_audioBuffer.AsMemory(0, CalculateAudioBlockBytes(_options.OutputFormat, _nextFrame)), cancellationToken).AsTask() };
                    await Task.WhenAll(reads);
                }
                // Frame number in source terms; with an offset of 250 the first returned frame is
                // 250.
                var absoluteFrame = checked(_options.SourceOffsetFrames + _nextFrame);
                // The length uses the index before the increment, matching the index used when
                // this block was read.
                var audioLength = CalculateAudioBlockBytes(_options.OutputFormat, _nextFrame);
                _nextFrame++;
                Publish(PreparedMediaSourceState.Reading);
                // The buffers passed here are the shared fields that the next call refills.
                return new PreparedProgramFrame(_videoBuffer, _audioBuffer.AsMemory(0, audioLength), absoluteFrame);
            }
            catch (EndOfStreamException failure)
            {
                // Diagnostics terminate the decoders first so their stderr readers can finish.
                var diagnostics = await CollectDiagnosticsAfterFailureAsync();
                Publish(PreparedMediaSourceState.Failed, "engine.source.unexpected_eof", diagnostics);
                // End of stream means a decoder produced fewer bytes than a full frame or audio
                // block before FrameCount frames were read.
                throw new PreparedMediaSourceException("engine.source.unexpected_eof", $"Media decoder ended at frame {_nextFrame} of {_options.FrameCount}: {diagnostics}", failure);
            }
            catch (IOException failure)
            {
                var diagnostics = await CollectDiagnosticsAfterFailureAsync();
                Publish(PreparedMediaSourceState.Failed, "engine.source.read_failed", diagnostics); throw new PreparedMediaSourceException("engine.source.read_failed", diagnostics, failure);
            }
        }
        finally { _readLock.Release(); }
    }
    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        // Completion is only valid after exactly FrameCount frames have been read.
        if (_nextFrame != _options.FrameCount) throw new InvalidOperationException($"Expected {_options.FrameCount} frames but consumed {_nextFrame}.");
        // One 10-second budget covers waiting for both decoders, which are awaited one after the
        // other.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await WaitForCleanExitAsync(_video, _videoError, "video", timeout.Token);
        if (_audio is not null && _audioError is not null) await WaitForCleanExitAsync(_audio, _audioError, "audio", timeout.Token);
        Publish(PreparedMediaSourceState.Completed);
    }

    internal static IReadOnlyList<string> BuildVideoArguments(PreparedMediaSourceOptions options)
    {
        var arguments = BaseInputArguments(options);
        arguments.AddRange(["-map", "0:v:0"]);
        // Filters run in order: frame-rate conversion, lanczos scaling to the output size,
        // optional field-order tag, then pixel-format conversion.
        var filters = new List<string> { $"fps={options.OutputFormat.FrameRate}", $"scale={options.OutputFormat.Width}:{options.OutputFormat.Height}:flags=lanczos" };
        if (options.OutputFormat.ScanMode == VideoScanMode.InterlacedTopFieldFirst) filters.Add("setfield=tff");
        else if (options.OutputFormat.ScanMode == VideoScanMode.InterlacedBottomFieldFirst) filters.Add("setfield=bff");
        filters.Add("format=yuv420p");
        // -frames:v stops output after FrameCount frames, so stdout carries exactly FrameCount
        // frames of the computed size.
        arguments.AddRange(["-vf", string.Join(',', filters), "-frames:v", Invariant(options.FrameCount),
            "-an", "-pix_fmt", "yuv420p", "-f", "rawvideo", "pipe:1"]);
        return arguments;
    }
    internal static IReadOnlyList<string> BuildAudioArguments(PreparedMediaSourceOptions options)
    {
        var arguments = BaseInputArguments(options);
        // Total samples to keep: FrameCount × SampleRate × Denominator / Numerator. 100 frames at
        // 25/1 and 48 kHz give 192,000; at 30000/1001 they give 160,160. Only the multiplication
        // is checked.
        var duration = checked(options.FrameCount * ((long)options.OutputFormat.AudioSampleRate * options.OutputFormat.FrameRate.Denominator)) / options.OutputFormat.FrameRate.Numerator;
        // Gain is written with up to two decimals in invariant culture; -3.5 becomes
        // "volume=-3.5dB," prefixed to the chain.
        var gain = options.AudioGainDb is { } db ? "volume=" + db.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "dB," : string.Empty;
        // atrim caps the stream at the computed sample count and asetpts rebuilds timestamps from
        // the sample index.
        arguments.AddRange(["-map", "0:a:0", "-vn", "-af", $"{gain}aresample={options.OutputFormat.AudioSampleRate}:async=0,atrim=end_sample={Invariant(duration)},asetpts=N/SR/TB",
            "-ac", Invariant(AudioChannelCount(options.OutputFormat.AudioLayout)), "-ar", Invariant(options.OutputFormat.AudioSampleRate), "-f", "s16le", "pipe:1"]);
        return arguments;
    }
    private static List<string> BaseInputArguments(PreparedMediaSourceOptions options)
    {
        var arguments = new List<string> { "-nostdin", "-hide_banner", "-loglevel", "warning", "-threads", "2" };
        // A still image is looped at the output rate for long enough to cover the offset plus the
        // frames; offset 50 and 100 frames at 25 fps give 6 seconds.
        if (options.IsStill) { var seconds = FramesToSeconds(options.SourceOffsetFrames + options.FrameCount, options.OutputFormat.FrameRate); arguments.AddRange(["-loop", "1", "-framerate", options.OutputFormat.FrameRate.ToString(), "-t", seconds.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture)]); }
        else if (options.Loop) arguments.AddRange(["-stream_loop", "-1"]);
        // -ss precedes -i, so the offset is applied to the input; 250 frames at 25/1 seek to 10
        // seconds.
        if (options.SourceOffsetFrames > 0) { var seconds = FramesToSeconds(options.SourceOffsetFrames, options.OutputFormat.FrameRate); arguments.AddRange(["-ss", seconds.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture)]); }
        arguments.AddRange(["-i", options.SourcePath]);
        return arguments;
    }
    private static Process Start(string executable, IReadOnlyList<string> arguments)
    {
        var start = new ProcessStartInfo { FileName = Path.GetFullPath(executable), UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        PlayoutProcessMarker.Apply(start);
        var process = new Process { StartInfo = start };
        if (!process.Start()) throw new InvalidOperationException("The media decoder process could not start.");
        return process;
    }
    private static void Validate(PreparedMediaSourceOptions options, TimeSpan timeout)
    {
        if (string.IsNullOrWhiteSpace(options.SourcePath)) throw new ArgumentException("A source path is required.", nameof(options));
        if (options.SourceOffsetFrames < 0 || options.FrameCount < 1) throw new ArgumentOutOfRangeException(nameof(options));
        // Rejects sizes outside 16–16384 by 16–8640, frame rates outside 1–240, and sample rates
        // outside 8–384 kHz.
        if (options.OutputFormat.Width is < 16 or > 16384 || options.OutputFormat.Height is < 16 or > 8640 || !options.OutputFormat.FrameRate.IsValid || options.OutputFormat.FrameRate.Numerator <= 0 || options.OutputFormat.FrameRate.AsDouble is < 1 or > 240 || options.OutputFormat.AudioSampleRate is < 8000 or > 384000) throw new ArgumentOutOfRangeException(nameof(options), "The normalized output format is invalid.");
        // Results are discarded; these calls run only so that an unsupported layout or a buffer
        // size overflow fails here rather than after the processes start.
        _ = AudioChannelCount(options.OutputFormat.AudioLayout); _ = checked(options.OutputFormat.Width * options.OutputFormat.Height * 3 / 2); _ = CalculateMaximumAudioBlockBytes(options.OutputFormat);
        // The preparation timeout must be positive and at most five minutes.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(5)) throw new ArgumentOutOfRangeException(nameof(timeout));
    }
    /// <summary>
    /// The block size depends on the frame index, so preparation and reading must pass the same
    /// index for the same frame.
    /// </summary>
    internal static int CalculateAudioBlockBytes(FfmpegRawInputFormat format, long frameIndex) => FrameAudioCadence.BlockBytes(format.AudioSampleRate, format.FrameRate, AudioChannelCount(format.AudioLayout), frameIndex);
    private static int CalculateMaximumAudioBlockBytes(FfmpegRawInputFormat format) => FrameAudioCadence.MaximumBlockBytes(format.AudioSampleRate, format.FrameRate, AudioChannelCount(format.AudioLayout));
    private static double FramesToSeconds(long frames, Rational rate) => frames * (double)rate.Denominator / rate.Numerator;
    /// <summary>
    /// Matching trims and ignores case, so " Stereo " maps to 2; anything else throws.
    /// </summary>
    internal static int AudioChannelCount(string layout) => layout.Trim().ToLowerInvariant() switch { "mono" => 1, "stereo" => 2, "5.1" => 6, "7.1" => 8,
        _ => throw new ArgumentException("Unsupported channel master audio layout '" + layout + "'.", nameof(layout)) };
    private static string Invariant(long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    private async Task<string> CollectDiagnosticsAfterFailureAsync()
    {
        // The decoders are terminated before their stderr tasks are awaited, so the readers reach
        // end of stream.
        var steps = new List<Func<ValueTask>> { () => OwnedProcessShutdown.TerminateAsync(_video) };
        if (_audio is not null) steps.Add(() => OwnedProcessShutdown.TerminateAsync(_audio));
        await AsyncResourceRelease.RunAsync(steps);
        var videoError = await Observe(_videoError);
        var audioError = _audioError is null ? string.Empty : await Observe(_audioError);
        // Empty outputs are dropped and the rest joined with " | ".
        var combined = string.Join(" | ", new[] { videoError, audioError }.Where(value => !string.IsNullOrWhiteSpace(value)));
        return Sanitize(combined.Length == 0 ? "No FFmpeg diagnostic was produced." : combined);
    }
    private static async Task WaitForCleanExitAsync(Process process, Task<string> diagnosticsTask, string stream, CancellationToken cancellationToken)
    {
        await process.WaitForExitAsync(cancellationToken);
        // Stderr is awaited after exit so a non-zero exit code is reported with the decoder's own
        // message.
        var diagnostics = await diagnosticsTask; if (process.ExitCode != 0) throw new PreparedMediaSourceException($"engine.source.{stream}_decoder_failed", $"{stream} decoder exited with code {process.ExitCode}: {Sanitize(diagnostics)}");
    }
    private static Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken cancellationToken) =>
        DedicatedProcessDiagnostics.RunAsync(reader, ReadBoundedCoreAsync, cancellationToken);

    private static async Task<string> ReadBoundedCoreAsync(TextReader reader, CancellationToken cancellationToken)
    {
        var buffer = new char[4096]; var text = new StringBuilder(); var bytes = 0; int length;
        // Reads until stderr ends or the token cancels.
        while ((length = await reader.ReadAsync(buffer.AsMemory(), cancellationToken)) > 0)
        {
            // Counts UTF-8 bytes rather than characters; a chunk that crosses the limit is dropped
            // whole, and the count is pinned at limit plus one so it stays over without growing.
            bytes += Encoding.UTF8.GetByteCount(buffer.AsSpan(0, length));
            // Past the limit the reader keeps draining stderr so the decoder never blocks on a
            // full pipe, but the extra text is discarded.
            if (bytes > MaximumDiagnosticBytes) { bytes = MaximumDiagnosticBytes + 1; continue; }
            text.Append(buffer, 0, length);
        }
        return text.ToString();
    }
    /// <summary>
    /// Trims and cuts to 2000 characters plus an ellipsis.
    /// </summary>
    private static string Sanitize(string value) { var cleaned = value.Trim(); return cleaned.Length <= 2000 ? cleaned : cleaned[..2000] + "…"; }
    private void Publish(PreparedMediaSourceState state, string? errorCode = null, string? errorDetail = null) =>
        Volatile.Write(ref _snapshot, Snapshot(state, errorCode, errorDetail));
    /// <summary>
    /// Process ids appear only while a process is still running; preparation time is carried
    /// forward from the previous snapshot unless given.
    /// </summary>
    private PreparedMediaSourceSnapshot Snapshot(PreparedMediaSourceState state, string? errorCode = null, string? errorDetail = null, TimeSpan? preparationElapsed = null) =>
        new(state, _options.SourcePath, _video.HasExited ? null : _video.Id, _audio is null || _audio.HasExited ? null : _audio.Id,
            _nextFrame, preparationElapsed ?? Volatile.Read(ref _snapshot)?.PreparationElapsed ?? TimeSpan.Zero, errorCode, errorDetail, DateTimeOffset.UtcNow);
    /// <summary>
    /// Each step is added only for resources that exist, so this works for a preparation that
    /// failed partway through.
    /// </summary>
    private static async Task CleanupAsync(Process? video, Process? audio, Task<string>? videoError, Task<string>? audioError)
    {
        var steps = new List<Func<ValueTask>>();
        if (video is not null) steps.Add(() => OwnedProcessShutdown.TerminateAsync(video));
        if (audio is not null) steps.Add(() => OwnedProcessShutdown.TerminateAsync(audio));
        if (videoError is not null) steps.Add(async () => await Observe(videoError));
        if (audioError is not null) steps.Add(async () => await Observe(audioError));
        steps.Add(() => { video?.Dispose(); return ValueTask.CompletedTask; });
        steps.Add(() => { audio?.Dispose(); return ValueTask.CompletedTask; });
        await AsyncResourceRelease.RunAsync(steps);
    }
    private static async Task<string> Observe(Task<string> task)
    {
        // Waits a bounded time; a faulted or cancelled reader yields an empty string, while a
        // reader still running past the wait lets the exception propagate.
        try { return await task.WaitAsync(OwnedProcessShutdown.Timeout); }
        catch (Exception) when (task.IsCompleted) { return string.Empty; }
    }

    public ValueTask DisposeAsync() => AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, DisposeResourcesAsync);

    private async Task DisposeResourcesAsync()
    {
        // The flag is set first so reads and completion begun after this point throw instead of
        // using the processes.
        Volatile.Write(ref _disposed, 1);
        var videoExited = false;
        var audioExited = _audio is null;
        var steps = new List<Func<ValueTask>>
        {
            async () => { await OwnedProcessShutdown.TerminateAsync(_video); videoExited = true; }
        };
        if (_audio is not null)
            steps.Add(async () => { await OwnedProcessShutdown.TerminateAsync(_audio); audioExited = true; });
        steps.Add(async () => await Observe(_videoError));
        if (_audioError is not null)
            steps.Add(async () => await Observe(_audioError));
        // Disposed is published only when both terminations finished; otherwise the last published
        // state stays.
        steps.Add(() => { if (videoExited && audioExited) Publish(PreparedMediaSourceState.Disposed); return ValueTask.CompletedTask; });
        steps.Add(() => { _video.Dispose(); return ValueTask.CompletedTask; });
        steps.Add(() => { _audio?.Dispose(); return ValueTask.CompletedTask; });
        // The semaphore is disposed last, after the processes it guarded.
        steps.Add(() => { _readLock.Dispose(); return ValueTask.CompletedTask; });
        await AsyncResourceRelease.RunAsync(steps);
    }
}
/// <summary>Structured prepared-media failure.</summary>
public sealed class PreparedMediaSourceException(string code, string message, Exception? innerException = null) : IOException(message, innerException) { public string Code { get; } = code; }
