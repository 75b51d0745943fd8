/*
 * Runs one FFmpeg encoder process per output variant, feeding it raw video frames and PCM audio
 * blocks through two Windows named pipes and splitting its MPEG-TS standard output into 1,316-byte
 * chunks that are offered to one relay per enabled endpoint. StartAsync starts the relays first
 * and the encoder second, and the constructor then launches three pumps for the current
 * generation: a video writer, an audio writer and a transport reader, all bound to a generation
 * token linked to the session lifetime. WriteFrameAsync serializes callers with a semaphore and
 * queues each frame into bounded channels. When a pump faults or the process exits, it tears the
 * generation down and starts a replacement within a rolling restart budget. CompleteAsync drains
 * inputs to EOF and waits for the encoder before completing relays, while DisposeAsync cancels
 * everything and rethrows any teardown failure recorded earlier. Status is published as immutable
 * snapshots swapped with volatile writes.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// One unmodified raw-video/raw-audio FFmpeg encoder with a bounded fan-out of independently restartable
/// network destinations. Raw frames are not replayed while the encoder is restarting; every bounded queue
/// observes the boundary, and encoded TS bytes are never rewritten, muxed, or converted across endpoints.
/// </summary>
public sealed class FfmpegOutputVariantSession : IAsyncDisposable, IScte35Sink
{
    /// <summary>
    /// Restart budget used by RestartEncoderAsync: timestamps older than this window are dropped
    /// before counting, so a sixth restart attempt inside five minutes fails the variant
    /// permanently.
    /// </summary>
    internal static readonly TimeSpan RestartWindow = TimeSpan.FromMinutes(5);
    internal const int MaximumRestartsPerWindow = 5;
    private const int FanoutChunkBytes = 1_316; // seven 188-byte transport packets
    private readonly string _ffmpegPath;
    private readonly OutputVariant _variant;
    private readonly FfmpegRawInputFormat _inputFormat;
    private readonly FfmpegBurnIn _burnIn;
    private NamedPipeServerStream _videoPipe;
    private NamedPipeServerStream _audioPipe;
    private readonly object _disposeGate = new();
    /// <summary>
    /// Guards installing a replacement generation against a concurrent teardown, and serves as the
    /// once-gate for TearDownGenerationAsync.
    /// </summary>
    private readonly object _generationReleaseGate = new();
    private Task? _disposal;
    private Task? _generationDisposal;
    private readonly object _completionGate = new();
    private Task? _completion;
    private readonly Queue<DateTimeOffset> _restarts = [];
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// First failure from a teardown whose release could not be confirmed; CompareExchange keeps
    /// the earliest one, and DisposeResourcesAsync rethrows it.
    /// </summary>
    private Exception? _releaseFailure;
    private Channel<byte[]> _videoFrames;
    private Channel<byte[]> _audioFrames;
    private readonly CancellationTokenSource _lifetime = new();
    private Task _videoWriter;
    private Task _audioWriter;
    private Process _encoder;
    private Task _stderr;
    private FfmpegEncoderStatisticsReader _statistics;
    private Task _transportPump;
    private CancellationTokenSource _generation;
    private readonly IReadOnlyList<FfmpegOutputEndpointRelay> _relays;
    private readonly IReadOnlyDictionary<string, OutputEndpoint> _endpoints;
    private OutputVariantRuntimeSnapshot _snapshot;
    /// <summary>
    /// Counts frames that reached both input queues; it feeds snapshots, the frame-rate sample and
    /// the empty-stop check in CompleteCoreAsync.
    /// </summary>
    private long _framesAccepted;
    /// <summary>
    /// Guards the three sampling fields below so concurrent GetSnapshot calls compute one
    /// consistent rate window.
    /// </summary>
    private readonly object _rateGate = new();
    private DateTimeOffset _rateSampledAt = DateTimeOffset.UtcNow;
    private long _rateSampledFrames;
    private double? _framesPerSecond;
    private long _transportBytes;
    private int _restartCount;
    /// <summary>
    /// Int flags read by WriteFrameAsync and RestartEncoderAsync so that completion or disposal
    /// stops new frames and restarts.
    /// </summary>
    private int _completed;
    private int _disposed;
    private bool _permanentlyFailed;

    private FfmpegOutputVariantSession(string ffmpegPath, OutputVariant variant, FfmpegRawInputFormat inputFormat,
        NamedPipeServerStream videoPipe, NamedPipeServerStream audioPipe, Task audioConnection, Process encoder,
        Task stderr, FfmpegEncoderStatisticsReader statistics, IReadOnlyList<FfmpegOutputEndpointRelay> relays,
        IReadOnlyList<OutputEndpoint> endpoints, FfmpegBurnIn burnIn)
    {
        // _relays must be assigned before Snapshot is called a few lines down, because Snapshot
        // collects relay snapshots.
        _ffmpegPath = ffmpegPath; _variant = variant; _inputFormat = inputFormat; _burnIn = burnIn;
        _videoPipe = videoPipe; _audioPipe = audioPipe; _encoder = encoder; _stderr = stderr;
        _statistics = statistics; _relays = relays;
        // Ordinal lookup by endpoint id; ToDictionary throws on duplicate ids, so two enabled
        // endpoints sharing an id fail construction.
        _endpoints = endpoints.ToDictionary(item => item.Id, StringComparer.Ordinal);
        _snapshot = Snapshot(OutputVariantRuntimeState.Ready, processId: encoder.Id);
        // Linking to _lifetime means cancelling the lifetime in DisposeResourcesAsync also cancels
        // this generation and every pump that uses it.
        _generation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _videoFrames = CreateInputQueue();
        _audioFrames = CreateInputQueue();
        // The video pump gets an already-completed connection task because StartEncoderAsync
        // awaited the video connection before returning; the audio connection may still be
        // pending.
        _videoWriter = PumpRawInputAsync(_generation, _videoFrames, _videoPipe, Task.CompletedTask, "video");
        _audioWriter = PumpRawInputAsync(_generation, _audioFrames, _audioPipe, audioConnection, "audio");
        _transportPump = PumpTransportAsync(_encoder, _generation.Token);
    }

    /// <summary>True when at least one enabled destination of this variant is required.</summary>
    public bool IsRequired => _endpoints.Values.Any(endpoint => endpoint.IsRequired);

    /// <summary>True once the variant has failed and no further encoder restart will be attempted.</summary>
    public bool IsPermanentlyFailed => Volatile.Read(ref _snapshot).State == OutputVariantRuntimeState.Failed && _permanentlyFailed;

    /// <summary>Size in bytes of one raw 4:2:0 video frame.</summary>
    public int VideoFrameBytes => checked(_inputFormat.Width * _inputFormat.Height * 3) / 2;

    /// <summary>Size in bytes of the first raw signed 16-bit PCM audio block.</summary>
    public int AudioBlockBytes => CalculateAudioBlockBytes(0);

    /// <summary>Starts raw encoder inputs and listen mode before network peers can receive bytes.</summary>
    public static async Task<FfmpegOutputVariantSession> StartAsync(string ffmpegPath, OutputVariant variant,
        IReadOnlyList<OutputEndpoint> endpoints, CancellationToken cancellationToken = default)
    {
        // Builds the raw input format from the variant's own geometry, rate, scan mode and audio
        // settings, with no secrets and no burn-in.
        return await StartAsync(
            ffmpegPath,
            variant,
            new FfmpegRawInputFormat(
                variant.Width,
                variant.Height,
                variant.FrameRate,
                variant.ScanMode,
                variant.AudioSampleRate,
                variant.AudioLayout),
            endpoints,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Starts the encoder with an explicit raw input format. Use this when the upstream renderer already
    /// emits progressive frames on the variant's temporal grid; other values preserve existing automatic
    /// progressive variants and interlaced-source to progressive-output paths.
    /// </summary>
    public static async Task<FfmpegOutputVariantSession> StartAsync(string ffmpegPath, OutputVariant variant,
        FfmpegRawInputFormat inputFormat, IReadOnlyList<OutputEndpoint> endpoints,
        IReadOnlyDictionary<string, string>? endpointSecrets = null,
        CancellationToken cancellationToken = default, FfmpegBurnIn? burnIn = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ffmpegPath);
        ArgumentNullException.ThrowIfNull(variant);
        ArgumentNullException.ThrowIfNull(inputFormat);
        ArgumentNullException.ThrowIfNull(endpoints);
        // Pipe paths are built as \\.\pipe\ names, so other platforms are rejected before any
        // relay or process is created.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The current raw named-pipe Playout output adapter is Windows-only.");
        if (!File.Exists(ffmpegPath)) throw new FileNotFoundException("Pinned FFmpeg executable was not found.", ffmpegPath);
        if (!variant.Enabled) throw new ArgumentException("A disabled output variant cannot be started.", nameof(variant));
        // Disabled endpoints are filtered out before validation, so a disabled endpoint of another
        // variant does not trigger the ownership check.
        var enabled = endpoints.Where(item => item.Enabled).ToArray();
        if (enabled.Length == 0) throw new ArgumentException("An output variant needs at least one enabled destination.", nameof(endpoints));
        if (enabled.Any(item => item.VariantId != variant.Id)) throw new ArgumentException("Every endpoint must belong to the selected output variant.", nameof(endpoints));
        // The preflight runs before any relay starts, so a failure here leaves nothing to clean
        // up.
        await SrtOutputStartPreflight.VerifyAsync(ffmpegPath, enabled, endpointSecrets, cancellationToken);
        var relays = new List<FfmpegOutputEndpointRelay>(enabled.Length);
        EncoderStart? started = null;
        try
        {
            foreach (var endpoint in enabled)
            {
                // Each relay's queue capacity comes from the variant bitrates. The credential is
                // looked up by endpoint id and is null when no secret map was given or the id is
                // absent.
                var relay = new FfmpegOutputEndpointRelay(ffmpegPath, endpoint, CalculateRelayQueueCapacity(variant),
                    endpointSecrets is not null && endpointSecrets.TryGetValue(endpoint.Id, out var credential) ? credential : null);
                relays.Add(relay);
                // Relays are added to the list before StartAsync so that a relay whose start
                // throws is still disposed in the catch block.
                await relay.StartAsync(cancellationToken);
            }
            // The encoder starts only after every relay is running, so the first TS bytes already
            // have destinations to reach.
            var encoderStart = await StartEncoderAsync(ffmpegPath, variant, inputFormat, burnIn, cancellationToken);
            started = encoderStart;
            return new FfmpegOutputVariantSession(Path.GetFullPath(ffmpegPath), variant, inputFormat,
                encoderStart.VideoPipe,
                encoderStart.AudioPipe, encoderStart.AudioConnection, encoderStart.Encoder, encoderStart.Stderr,
                encoderStart.Statistics, relays, enabled, burnIn);
        }
        catch (Exception failure)
        {
            var cleanup = new List<Func<ValueTask>>();
            // started is set only after StartEncoderAsync returns, so this path covers a
            // constructor failure; a failure inside StartEncoderAsync is cleaned up there.
            if (started is { } dead) cleanup.Add(async () => await DiscardEncoderAsync(dead));
            foreach (var relay in relays) cleanup.Add(relay.DisposeAsync);
            await AsyncResourceRelease.AfterFailureAsync(failure, [.. cleanup]);
            throw;
        }
    }

    private static async Task<EncoderStart> StartEncoderAsync(string ffmpegPath, OutputVariant variant,
        FfmpegRawInputFormat inputFormat, FfmpegBurnIn? burnIn, CancellationToken cancellationToken)
    {
        if (variant.Encoder == OutputEncoder.h264_amf && variant.EncoderDevice is not null)
        {
            await new FfmpegOutputCapabilityProbe(ffmpegPath).EnsureAmfAdapterAvailableAsync(
                variant.EncoderDevice, cancellationToken);
        }
        // A fresh GUID suffix keeps pipe names unique across sessions and across restarts of the
        // same session.
        var suffix = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
        var videoName = "lantanix-playout-output-video-" + suffix;
        var audioName = "lantanix-playout-output-audio-" + suffix;
        // One server instance per pipe, output-only byte streams; the video pipe gets 1 MiB
        // buffers and the audio pipe 64 KiB, matching the much larger video blocks.
        var videoPipe = new NamedPipeServerStream(videoName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1_048_576, 1_048_576);
        var audioPipe = new NamedPipeServerStream(audioName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65_536, 65_536);
        Process? encoder = null;
        Task? stderrDrain = null;
        var encoderStarted = false;
        try
        {
            // Both connection waits begin before the process starts, so FFmpeg can open the pipes
            // as soon as it launches.
            var videoConnection = videoPipe.WaitForConnectionAsync(cancellationToken);
            var audioConnection = audioPipe.WaitForConnectionAsync(cancellationToken);
            var command = FfmpegOutputArguments.BuildVariantEncoder(variant, inputFormat, @"\\.\pipe\" + videoName, @"\\.\pipe\" + audioName, burnIn);
            var start = new ProcessStartInfo { FileName = Path.GetFullPath(ffmpegPath), UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in command.Arguments) start.ArgumentList.Add(argument);
            PlayoutProcessMarker.Apply(start);
            encoder = new Process { StartInfo = start };
            // encoderStarted is set only after Start succeeds, so cleanup never tries to terminate
            // a process that never ran.
            if (!encoder.Start()) throw new InvalidOperationException("Output encoder process could not start.");
            encoderStarted = true;
            var statistics = new FfmpegEncoderStatisticsReader();
            var verifyAmf = variant.Encoder == OutputEncoder.h264_amf && variant.EncoderDevice is not null;
            var amfIdentity = new FfmpegAmfInitialization();
            // Standard error is read continuously by the statistics reader; for a pinned AMF
            // device each line is also offered to the AMF initialization observer.
            var stderr = statistics.ReadAsync(encoder.StandardError, cancellationToken, verifyAmf ? amfIdentity.ObserveLine : null);
            stderrDrain = stderr;
            if (verifyAmf)
            {
                // Encoder discovery cannot prove a selected multi-GPU adapter. Keep raw-input pressure away
                // from the encoder until it either emits its FFmpeg AMF banner or reports adapter failure.
                var outcome = await Task.WhenAny(amfIdentity.Completed, stderr).WaitAsync(
                    TimeSpan.FromSeconds(15), cancellationToken);
                // If the stderr drain finishes first, FFmpeg ended without confirming AMF
                // initialization; if the banner task finishes first, its boolean result decides. A
                // 15-second stall throws TimeoutException from WaitAsync instead.
                var unavailable = !ReferenceEquals(outcome, amfIdentity.Completed);
                if (!unavailable)
                {
                    unavailable = !await amfIdentity.Completed;
                }
                if (unavailable)
                {
                    throw new InvalidOperationException(
                        "output.encoder.device_unavailable: The output encoder did not initialize the selected AMD adapter.");
                }
            }
            // Only the video connection is awaited here; the audio connection task is passed to
            // the audio pump, which waits on it later.
            await videoConnection.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken);
            // Covers cancellation that arrives just as the connection completes, so a cancelled
            // start does not return a live encoder.
            cancellationToken.ThrowIfCancellationRequested();
            return new EncoderStart(
                videoPipe,
                audioPipe,
                audioConnection,
                encoder,
                statistics,
                stderr);
        }
        catch (Exception failure)
        {
            var cleanup = new List<Func<ValueTask>>();
            if (encoder is not null)
            {
                // Cleanup order is terminate, drain stderr, dispose the process, then dispose both
                // pipes; termination is skipped when the process never started.
                if (encoderStarted) cleanup.Add(() => OwnedProcessShutdown.TerminateAsync(encoder));
                if (stderrDrain is not null) cleanup.Add(() => OwnedProcessShutdown.DrainAsync(stderrDrain, true));
                cleanup.Add(() => { encoder.Dispose(); return ValueTask.CompletedTask; });
            }
            cleanup.Add(() => { videoPipe.Dispose(); return ValueTask.CompletedTask; });
            cleanup.Add(() => { audioPipe.Dispose(); return ValueTask.CompletedTask; });
            await AsyncResourceRelease.AfterFailureAsync(failure, [.. cleanup]);
            throw;
        }
    }

    /// <summary>
    /// Releases every resource of an encoder generation that was never installed, terminating the
    /// process before disposing pipes and draining stderr before disposing the Process object.
    /// </summary>
    private static async Task DiscardEncoderAsync(EncoderStart dead)
    {
        await AsyncResourceRelease.RunAsync(
            () => OwnedProcessShutdown.TerminateAsync(dead.Encoder),
            () => { dead.VideoPipe.Dispose(); return ValueTask.CompletedTask; },
            () => { dead.AudioPipe.Dispose(); return ValueTask.CompletedTask; },
            () => OwnedProcessShutdown.DrainAsync(dead.Stderr, true),
            () => { dead.Encoder.Dispose(); return ValueTask.CompletedTask; });
    }

    /// <summary>Returns the latest variant and destination state.</summary>
    public OutputVariantRuntimeSnapshot GetSnapshot()
    {
        // Starts from the last published state and overlays live values, so relay states and the
        // restart count are current even when no new snapshot was published.
        var current = Volatile.Read(ref _snapshot);
        var rate = SampleFrameRate();
        // Target rate as a double, for example 30000/1001 gives about 29.97.
        var targetFrameRate = (double)_inputFormat.FrameRate.Numerator / _inputFormat.FrameRate.Denominator;
        return current with
        {
            Endpoints = _relays.Select(item => item.GetSnapshot()).ToArray(),
            RestartCount = Volatile.Read(ref _restartCount),
            EncoderFramesPerSecond = rate,
            EncoderSpeed = rate is > 0 && targetFrameRate > 0 ? Math.Round(rate.Value / targetFrameRate, 2) : null
        };
    }

    /// <summary>
    /// Accepted frames per second, resampled at most once per second; between samples the previously
    /// computed rate is returned.
    /// </summary>
    private double? SampleFrameRate()
    {
        // The counter is read before the lock, so a frame accepted meanwhile is counted in the
        // next window.
        var frames = Interlocked.Read(ref _framesAccepted);
        var now = DateTimeOffset.UtcNow;
        lock (_rateGate)
        {
            var seconds = (now - _rateSampledAt).TotalSeconds;
            // Calls less than one second after the last sample return the cached rate, which is
            // null before the first full second has passed.
            if (seconds < 1) return _framesPerSecond;
            // For example, 75 new frames over 2.5 seconds gives 30.0.
            _framesPerSecond = Math.Round((frames - _rateSampledFrames) / seconds, 1);
            _rateSampledAt = now;
            _rateSampledFrames = frames;
            return _framesPerSecond;
        }
    }

    /// <summary>
    /// Queues an in-band SCTE-35 splice_insert on every destination that opted in.
    /// </summary>
    public void EnqueueSpliceInsert(uint eventId, bool outOfNetwork, double? breakDurationSeconds)
    {
        foreach (var relay in _relays)
        {
            // Relays without SCTE-35 enabled are skipped, so a splice reaches only the opted-in
            // destinations.
            if (relay.Scte35Enabled)
            {
                relay.EnqueueSpliceInsert(eventId, outOfNetwork, breakDurationSeconds);
            }
        }
    }

    /// <summary>Returns destination policy paired with its independently sampled relay snapshot.</summary>
    public IReadOnlyList<OutputEndpointPolicySnapshot> GetEndpointPolicies() => _relays.Select(relay =>
    {
        var snapshot = relay.GetSnapshot();
        // The relay snapshot's endpoint id selects the configured endpoint, pairing policy fields
        // with the live relay state.
        var endpoint = _endpoints[snapshot.EndpointId];
        return new OutputEndpointPolicySnapshot(endpoint.Id, endpoint.IsRequired, endpoint.FailurePolicy, endpoint.ReconnectMaximumMilliseconds, snapshot);
    }).ToArray();

    /// <summary>
    /// Queues one raw program frame for the encoder. A dead encoder is restarted within its budget;
    /// a variant that has failed for good, or whose restart failed, drops the frame and returns false.
    /// </summary>
    public async Task<bool> WriteFrameAsync(ReadOnlyMemory<byte> video, ReadOnlyMemory<byte> audio, CancellationToken cancellationToken = default)
    {
        // The semaphore serializes writers with each other, with restarts, with completion and
        // with disposal, which also keeps the unsynchronized restart queue single-threaded.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            // Returns false rather than throwing once the session is completing, disposed or
            // failed for good.
            if (_completed != 0 || _disposed != 0 || _permanentlyFailed) return false;
            // A restart is tried only when the current generation is down; a refused or failed
            // restart drops this frame.
            if (EncoderIsDown() && !await RestartEncoderAsync(cancellationToken)) return false;
            // Surfaces a faulted pipe writer as IOException, which the catch below turns into
            // false.
            ThrowIfInputWriterFailed();
            // ToArray copies the frame, so the queued block does not depend on the caller's buffer
            // after return. Each queue holds at most eight blocks and waits when full, which
            // pushes encoder back-pressure onto the caller. Video is queued before audio.
            await _videoFrames.Writer.WriteAsync(video.ToArray(), cancellationToken);
            await _audioFrames.Writer.WriteAsync(audio.ToArray(), cancellationToken);
            Interlocked.Increment(ref _framesAccepted);
            return true;
        }
        catch (Exception failure) when (failure is IOException or ChannelClosedException)
        {
            // The pump already published the failure; the next frame restarts the encoder.
            return false;
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>Completes raw inputs, waits for FFmpeg EOF, then completes every destination.</summary>
    public Task CompleteAsync(CancellationToken cancellationToken = default, bool allowEmptyStop = false)
    {
        // A caller that is already cancelled gets a cancelled task without starting the shared
        // completion.
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled(cancellationToken);
        // Completion runs once. The token and allowEmptyStop of the call that creates the shared
        // task drive the work, while any later caller's token only bounds its own wait.
        var completion = AsyncResourceRelease.OnceAsync(_completionGate, ref _completion, () => CompleteCoreAsync(cancellationToken, allowEmptyStop)).AsTask();
        return cancellationToken.CanBeCanceled ? completion.WaitAsync(cancellationToken) : completion;
    }

    private async Task CompleteCoreAsync(CancellationToken cancellationToken, bool allowEmptyStop)
    {
        // Set first so that concurrent WriteFrameAsync calls and restarts stop accepting work.
        Interlocked.Exchange(ref _completed, 1);
        // A permanently failed variant has no live encoder to drain, so it only tears the
        // generation down under the write lock and lets relays finish after a producer failure.
        if (_permanentlyFailed)
        {
            await _writeLock.WaitAsync(cancellationToken);
            try { await TearDownGenerationAsync(); }
            finally { _writeLock.Release(); }
            foreach (var relay in _relays) await relay.CompleteAfterProducerFailureAsync(cancellationToken);
            return;
        }
        var emptyStop = false;
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            // An empty stop is allowed only when no frame was ever accepted; the encoder then
            // never reached EOF, so it is disposed instead of drained.
            emptyStop = allowEmptyStop && Interlocked.Read(ref _framesAccepted) == 0;
            if (!emptyStop)
            {
                // Completing the writers lets each pump finish its loop, flush and dispose its
                // pipe, which FFmpeg sees as end of input; both pumps get 20 seconds.
                _videoFrames.Writer.TryComplete();
                _audioFrames.Writer.TryComplete();
                await Task.WhenAll(_videoWriter, _audioWriter).WaitAsync(TimeSpan.FromSeconds(20), cancellationToken);
            }
        }
        finally { _writeLock.Release(); }
        if (emptyStop)
        {
            // Disposal sets _disposed and tears everything down; the Stopped snapshot is published
            // only after that succeeds.
            await DisposeAsync();
            PublishSnapshot(OutputVariantRuntimeState.Stopped, null, null);
            return;
        }
        // FFmpeg gets 20 seconds to exit after EOF; on timeout it is terminated and the stop is
        // reported as a TimeoutException.
        try { await _encoder.WaitForExitAsync(cancellationToken).WaitAsync(TimeSpan.FromSeconds(20), cancellationToken); }
        catch (TimeoutException)
        {
            await OwnedProcessShutdown.TerminateAsync(_encoder);
            throw new TimeoutException("Output encoder did not stop after its inputs reached EOF.");
        }
        // The transport pump is awaited after exit so the final TS bytes, including a short
        // trailing group, reach the relays before they are completed.
        await _transportPump.WaitAsync(cancellationToken);
        await _stderr;
        var diagnostics = _statistics.GetDiagnostics();
        // A non-zero exit publishes Failed with the last lines of FFmpeg diagnostics and throws,
        // leaving the relays uncompleted.
        if (_encoder.ExitCode != 0)
        {
            PublishSnapshot(OutputVariantRuntimeState.Failed, "output.encoder.exited", Summarize(diagnostics));
            throw new InvalidOperationException($"Output encoder exited with code {_encoder.ExitCode}: {Summarize(diagnostics)}");
        }
        foreach (var relay in _relays) await relay.CompleteAsync(cancellationToken);
        PublishSnapshot(OutputVariantRuntimeState.Stopped, null, null);
    }

    /// <summary>
    /// Any faulted pump counts as down even while the process still runs, since a pump fault
    /// cancels the generation and the encoder can no longer be fed or read.
    /// </summary>
    private bool EncoderIsDown() => _permanentlyFailed || _encoder.HasExited
        || _videoWriter.IsFaulted || _audioWriter.IsFaulted || _transportPump.IsFaulted;

    private int? InspectEncoderProcessId()
    {
        // Returns null for an exited process, and also when the Process object throws
        // InvalidOperationException, so failure snapshots can still be published.
        try { return _encoder.HasExited ? null : _encoder.Id; }
        catch (InvalidOperationException) { return null; }
    }

    // At most MaximumRestartsPerWindow restarts are allowed within RestartWindow; exhausting the budget
    // fails the variant permanently.
    private async Task<bool> RestartEncoderAsync(CancellationToken cancellationToken)
    {
        // No restart once the session is failed, completing or disposed.
        if (_permanentlyFailed || _completed != 0 || _disposed != 0)
            return false;
        var now = DateTimeOffset.UtcNow;
        while (_restarts.Count > 0 && now - _restarts.Peek() > RestartWindow) _restarts.Dequeue();
        // Diagnostics are read before teardown, so they describe the generation that died.
        var diagnostics = Summarize(_statistics.GetDiagnostics());
        if (_restarts.Count >= MaximumRestartsPerWindow)
        {
            _permanentlyFailed = true;
            PublishSnapshot(OutputVariantRuntimeState.Failed, "output.variant_restart_exhausted", diagnostics);
            return false;
        }
        _restarts.Enqueue(now);
        // The old generation is fully torn down before a new encoder starts, so two encoders never
        // run for one variant. Frames queued in the old queues are discarded, not replayed.
        await TearDownGenerationAsync();
        try
        {
            var lifetimeToken = _lifetime.Token;
            var replacement = await StartEncoderAsync(_ffmpegPath, _variant, _inputFormat, _burnIn, cancellationToken);
            // A session disposed or a token cancelled while the encoder started means the
            // replacement is discarded instead of installed.
            if (_disposed != 0 || cancellationToken.IsCancellationRequested)
            {
                await DiscardEncoderAsync(replacement);
                cancellationToken.ThrowIfCancellationRequested();
                throw new ObjectDisposedException(nameof(FfmpegOutputVariantSession));
            }
            CancellationTokenSource? replacementGeneration = null;
            try
            {
                replacementGeneration = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
                // The replacement must become visible entirely or not at all; the committed check and fields
                // share one mutex so disposal can never observe a half-installed encoder generation.
                lock (_generationReleaseGate)
                {
                    _videoPipe = replacement.VideoPipe;
                    _audioPipe = replacement.AudioPipe;
                    _encoder = replacement.Encoder;
                    _statistics = replacement.Statistics;
                    _stderr = replacement.Stderr;
                    _generation = replacementGeneration;
                    _videoFrames = CreateInputQueue();
                    _audioFrames = CreateInputQueue();
                    _videoWriter = PumpRawInputAsync(_generation, _videoFrames, _videoPipe, Task.CompletedTask, "video");
                    _audioWriter = PumpRawInputAsync(_generation, _audioFrames, _audioPipe, replacement.AudioConnection, "audio");
                    _transportPump = PumpTransportAsync(_encoder, _generation.Token);
                    // Clearing the teardown slot lets TearDownGenerationAsync run again for this
                    // new generation instead of returning the finished teardown of the old one.
                    _generationDisposal = null;
                }
            }
            catch (Exception failure)
            {
                // If installation throws, the replacement encoder and its generation token are
                // released before the exception propagates.
                await AsyncResourceRelease.AfterFailureAsync(failure,
                    async () => await DiscardEncoderAsync(replacement),
                    () => { replacementGeneration?.Dispose(); return ValueTask.CompletedTask; });
                throw;
            }
            // Disposal or cancellation that raced the install tears down the new generation, which
            // is already visible, through the normal path.
            if (_disposed != 0 || cancellationToken.IsCancellationRequested)
            {
                await TearDownGenerationAsync();
                cancellationToken.ThrowIfCancellationRequested();
                throw new ObjectDisposedException(nameof(FfmpegOutputVariantSession));
            }
        }
        catch (Exception failure) when (AsyncResourceRelease.IsUnconfirmed(failure))
        {
            Interlocked.CompareExchange(ref _releaseFailure, failure, null);
            throw;
        }
        catch (Exception failure) when (failure is not OperationCanceledException &&
            (_disposed == 0 || failure is not ObjectDisposedException))
        {
            _permanentlyFailed = true;
            PublishSnapshot(OutputVariantRuntimeState.Failed, "output.variant_restart_failed", Sanitize(failure.Message));
            return false;
        }
        Interlocked.Increment(ref _restartCount);
        // Ready is republished with the new process id and the old generation's diagnostics.
        PublishSnapshot(OutputVariantRuntimeState.Ready, "output.variant_restarted", diagnostics, _encoder.Id);
        return true;
    }

    private Task TearDownGenerationAsync() => AsyncResourceRelease.OnceAsync(_generationReleaseGate, ref _generationDisposal, TearDownGenerationResourcesAsync).AsTask();

    private async Task TearDownGenerationResourcesAsync()
    {
        // The CTS is disposed only after the pumps drain.
        var generation = _generation; var encoder = _encoder;
        var videoPipe = _videoPipe;
        var audioPipe = _audioPipe;
        var videoWriter = _videoWriter; var audioWriter = _audioWriter; var transportPump = _transportPump;
        var exited = false;
        var cleanup = new List<Func<ValueTask>>
        {
            () => { _videoFrames.Writer.TryComplete(); _audioFrames.Writer.TryComplete(); return ValueTask.CompletedTask; },
            () => OwnedProcessShutdown.DrainAsync(generation.CancelAsync()),
            async () => { await OwnedProcessShutdown.TerminateAsync(encoder); exited = true; },
            () => { videoPipe.Dispose(); return ValueTask.CompletedTask; },
            () => { audioPipe.Dispose(); return ValueTask.CompletedTask; }
        };
        foreach (var pump in new[] { transportPump, videoWriter, audioWriter, _stderr })
            cleanup.Add(() => OwnedProcessShutdown.DrainAsync(pump, true));
        // The Process object is disposed only when termination finished, because a process that
        // may still run must not lose its handle.
        cleanup.Add(() => { if (exited) encoder.Dispose(); return ValueTask.CompletedTask; });
        // The generation CTS is disposed last, after every pump that observes its token has
        // drained.
        cleanup.Add(() => { generation.Dispose(); return ValueTask.CompletedTask; });
        try { await AsyncResourceRelease.RunAsync([.. cleanup]); }
        catch (Exception failure) { Interlocked.CompareExchange(ref _releaseFailure, failure, null); throw; }
    }

    /// <summary>
    /// Eight blocks per stream is the only raw buffering; with Wait mode a full queue suspends
    /// WriteAsync instead of dropping frames.
    /// </summary>
    private static Channel<byte[]> CreateInputQueue() => Channel.CreateBounded<byte[]>(new BoundedChannelOptions(8)
    {
        SingleReader = true,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.Wait,
        AllowSynchronousContinuations = false
    });

    /// <summary>
    /// Bounds every byte that can be legitimately needed by one slow socket while the encoder keeps running.
    /// When this many 188/1,316-byte groups are still unwritten the slow destination is deliberately dropped;
    /// all unaffected peers and the encoder continue. The value is capped so malformed metadata cannot
    /// create an unrealistically large per-destination allocation.
    /// </summary>
    internal static int CalculateRelayQueueCapacity(OutputVariant variant)
    {
        // Allows two seconds of peak video plus audio bitrate with 15 percent overhead, rounded up
        // to 1,316-byte chunks and clamped to 256..12,288 chunks.
        ArgumentNullException.ThrowIfNull(variant);
        const int transportChunkBytes = FanoutChunkBytes;
        const long overheadPercent = 115L;
        const long seconds = 2L;
        // Example: 8,000 + 192 kbps gives 8,192,000 * 115 / 100 / 8 * 2 = 2,355,200 bytes.
        // Division truncates before the final multiply, and checked throws on overflow.
        var boundedBytes = checked(((long)variant.MaximumVideoBitRateKbps + variant.AudioBitRateKbps) * 1_000L * overheadPercent / 100L / 8L * seconds);
        // 2,355,200 bytes rounds up to 1,790 chunks; 500 + 128 kbps gives 180,550 bytes, or 138
        // chunks, which is raised to 256.
        return (int)Math.Clamp((boundedBytes + transportChunkBytes - 1) / transportChunkBytes, 256L, 12_288L);
    }

    private async Task PumpRawInputAsync(CancellationTokenSource generation, Channel<byte[]> queue,
        NamedPipeServerStream pipe, Task connected, string streamName)
    {
        var cancellationToken = generation.Token;
        Exception? failure = null;
        try
        {
            // The audio pump does not start its 15-second connection timeout until the first audio
            // block is queued; the video connection is already complete.
            if (streamName == "audio") await queue.Reader.WaitToReadAsync(cancellationToken);
            await connected.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken);
            // The loop ends when the queue writer is completed, either by CompleteCoreAsync or by
            // teardown.
            await foreach (var block in queue.Reader.ReadAllAsync(cancellationToken))
            {
                await pipe.WriteAsync(block, cancellationToken);
            }
            // Flushing and disposing after a normal end closes the pipe, signalling EOF on that
            // input to FFmpeg.
            await pipe.FlushAsync(cancellationToken);
            pipe.Dispose();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Expected during finishing/close/restart.
        }
        catch (Exception caught)
        {
            failure = caught;
            PublishSnapshot(OutputVariantRuntimeState.Failed, "output.encoder." + streamName + "_pipe_failed",
                Sanitize(caught.Message), InspectEncoderProcessId());
            // Cancelling the generation stops the sibling pumps; the CTS may already be disposed
            // by a finished teardown, which is ignored.
            try { generation.Cancel(); } catch (ObjectDisposedException) { }
            // Rethrowing faults the task, which is how EncoderIsDown and ThrowIfInputWriterFailed
            // detect this pump.
            throw;
        }
        finally
        {
            // Completing the queue with the failure makes the next WriteAsync on it throw, so
            // WriteFrameAsync returns false instead of blocking on a queue nobody reads.
            queue.Writer.TryComplete(failure);
        }
    }

    private void ThrowIfInputWriterFailed()
    {
        if (_videoWriter.IsFaulted) throw new IOException("The output video pipe writer failed.", _videoWriter.Exception?.GetBaseException());
        if (_audioWriter.IsFaulted) throw new IOException("The output audio pipe writer failed.", _audioWriter.Exception?.GetBaseException());
    }

    /// <summary>
    /// Verbatim, order-preserving split of the encoder MPEG-TS stream. FFmpeg may emit a fragment of
    /// any size; every aligned TS chunk is offered to each relay without extra encoding or remuxing.
    /// </summary>
    private async Task PumpTransportAsync(Process encoder, CancellationToken cancellationToken)
    {
        // 28 packets of 188 bytes is exactly four 1,316-byte chunks.
        var readBuffer = new byte[28 * 188];
        var pending = new byte[FanoutChunkBytes];
        var pendingCount = 0;
        try
        {
            while (true)
            {
                var read = await encoder.StandardOutput.BaseStream.ReadAsync(readBuffer, cancellationToken);
                if (read == 0) break;
                for (var offset = 0; offset < read;)
                {
                    // Copies only as much as the pending chunk still needs. For example, a
                    // 2,000-byte read fills one chunk and leaves 684 bytes pending; a following
                    // 1,000-byte read copies 632 to finish the next chunk and keeps 368.
                    var count = Math.Min(FanoutChunkBytes - pendingCount, read - offset);
                    Buffer.BlockCopy(readBuffer, offset, pending, pendingCount, count);
                    pendingCount += count; offset += count;
                    if (pendingCount == FanoutChunkBytes)
                    {
                        // Relays are offered the same array; a fresh array is allocated for the
                        // next chunk, so the one just handed out is never refilled.
                        foreach (var relay in _relays) relay.TryPublish(pending);
                        Interlocked.Add(ref _transportBytes, pendingCount);
                        pending = new byte[FanoutChunkBytes];
                        pendingCount = 0;
                    }
                }
            }
            // At EOF the leftover must be whole 188-byte packets; 376 bytes passes as two packets,
            // while 300 bytes faults the pump.
            if (pendingCount % 188 != 0) throw new InvalidDataException("Output encoder ended with a partial MPEG-TS packet.");
            if (pendingCount > 0)
            {
                // A trailing group shorter than seven packets is published as a span of exactly
                // the buffered bytes.
                foreach (var relay in _relays) relay.TryPublish(pending.AsSpan(0, pendingCount));
                Interlocked.Add(ref _transportBytes, pendingCount);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception failure)
        {
            PublishSnapshot(OutputVariantRuntimeState.Failed, "output.encoder.transport_failed", Sanitize(failure.Message),
                encoder.HasExited ? null : encoder.Id);
            throw;
        }
    }

    /// <summary>
    /// Caps text at 1,000 characters.
    /// </summary>
    private string Sanitize(string text) => text.Length <= 1_000 ? text : text[..1_000];

    private string Summarize(string diagnostics)
    {
        // The text is truncated first, then split into trimmed non-empty lines; the last four are
        // joined, so "a\nb\n\nc" becomes "a | b | c".
        var lines = Sanitize(diagnostics).Split(['\r','\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length == 0 ? "No FFmpeg diagnostic was produced." : string.Join(" | ", lines.TakeLast(4));
    }

    private void PublishSnapshot(OutputVariantRuntimeState state, string? errorCode = null, string? errorDetail = null,
        int? processId = null) => Volatile.Write(ref _snapshot, Snapshot(state, errorCode, errorDetail, processId));

    private OutputVariantRuntimeSnapshot Snapshot(OutputVariantRuntimeState state, string? errorCode = null,
        string? errorDetail = null, int? processId = null) => new(_variant.Id, state, processId, Interlocked.Read(ref _framesAccepted), Interlocked.Read(ref _transportBytes),
        errorCode, errorDetail, DateTimeOffset.UtcNow, _relays?.Select(item => item.GetSnapshot()).ToArray() ?? [], RestartCount: Volatile.Read(ref _restartCount));

    /// <summary>
    /// Trimmed and lowercased, so " Stereo " maps to 2; any other layout throws ArgumentException.
    /// </summary>
    private static int AudioChannelCount(string layout) => layout.Trim().ToLowerInvariant() switch
    {
        "mono" => 1, "stereo" => 2, "5.1" => 6, "7.1" => 8,
        _ => throw new ArgumentException("Unsupported output audio layout '" + layout + "'.", nameof(layout))
    };

    /// <summary>
    /// The per-frame block size comes from FrameAudioCadence for the given frame index;
    /// AudioBlockBytes asks only for index 0.
    /// </summary>
    private int CalculateAudioBlockBytes(long frameIndex) => FrameAudioCadence.BlockBytes(
        _inputFormat.AudioSampleRate, _inputFormat.FrameRate, AudioChannelCount(_inputFormat.AudioLayout), frameIndex);

    /// <summary>
    /// Disposal runs once, and repeated calls share the same task.
    /// </summary>
    public ValueTask DisposeAsync() => AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, DisposeResourcesAsync);

    private async Task DisposeResourcesAsync()
    {
        // Set first so that writers and restarts bail out before teardown begins.
        Volatile.Write(ref _disposed, 1);
        var gateHeld = false;
        // Cancelling the lifetime cancels the linked generation token, stopping the pumps; a
        // writer blocked on a full queue is then released when its pump completes that queue.
        var cleanup = new List<Func<ValueTask>> { () => OwnedProcessShutdown.DrainAsync(_lifetime.CancelAsync()) };
        cleanup.Add(async () =>
        {
            // Waits a bounded time for any in-flight WriteFrameAsync or restart to release the
            // semaphore, then holds it through teardown so no restart can install a generation
            // meanwhile.
            if (!await _writeLock.WaitAsync(OwnedProcessShutdown.Timeout))
                throw new TimeoutException("The output write operation did not release its gate for shutdown.");
            gateHeld = true;
        });
        cleanup.Add(async () => await TearDownGenerationAsync());
        foreach (var relay in _relays) cleanup.Add(relay.DisposeAsync);
        // A failure recorded by an earlier teardown surfaces here, after relays were disposed and
        // before the lifetime source is disposed.
        cleanup.Add(() => { if (_releaseFailure is not null) throw _releaseFailure; return ValueTask.CompletedTask; });
        cleanup.Add(() => { _lifetime.Dispose(); return ValueTask.CompletedTask; });
        try { await AsyncResourceRelease.RunAsync([.. cleanup]); }
        finally { if (gateHeld) _writeLock.Release(); }
    }

    /// <summary>
    /// Groups one encoder generation's resources so they can be installed together or discarded
    /// together.
    /// </summary>
    private readonly record struct EncoderStart(NamedPipeServerStream VideoPipe,
        NamedPipeServerStream AudioPipe, Task AudioConnection, Process Encoder,
        FfmpegEncoderStatisticsReader Statistics, Task Stderr);
}
