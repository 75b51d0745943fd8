/*
 * Relays MPEG-TS chunks from producers to one configured output endpoint through a bounded queue
 * that a single background worker drains. StartAsync launches the worker, leasing an HLS folder
 * first when the protocol is HLS, and TryPublish copies each chunk into the queue. For each
 * session the worker picks one of four paths: an SRT remux through FFmpeg plus a native transport,
 * direct UDP when SCTE-35 injection applies to a UDP target, RTMPS through a secure transport, or
 * a plain FFmpeg child fed on stdin. Failed sessions are retried with a doubling delay, and state
 * changes are published as snapshots that GetSnapshot reads without locking. CompleteAsync ends
 * input and waits for the worker; DisposeAsync forces everything down.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// Also acts as an IScte35Sink: splice requests from any thread are queued here and applied by the
/// worker thread when it handles the next chunk.
/// </summary>
public sealed class FfmpegOutputEndpointRelay : IAsyncDisposable, IScte35Sink
{
    /// <summary>
    /// Gate object and cached task that DisposeAsync hands to AsyncResourceRelease.OnceAsync.
    /// </summary>
    private readonly object _disposeGate = new();
    private Task? _disposal;
    /// <summary>
    /// First unconfirmed-release exception seen by the worker, kept through CompareExchange against
    /// null; one disposal stage rethrows it.
    /// </summary>
    private Exception? _releaseFailure;
    /// <summary>
    /// Size of one transport-stream packet; published chunks must be an exact multiple of it.
    /// </summary>
    private const int TransportPacketBytes = 188;
    /// <summary>
    /// Cap on stderr characters kept per FFmpeg session, 128 * 1024 = 131072.
    /// </summary>
    private const int MaximumDiagnosticCharacters = 128 * 1024;
    private readonly string _ffmpegPath;
    private readonly OutputEndpoint _endpoint;
    private readonly string? _passphrase;
    /// <summary>
    /// Optional RTMPS transport factory; when it is null, RunRtmpsSessionAsync constructs
    /// RtmpsOutputTransport directly.
    /// </summary>
    private readonly Func<OutputEndpoint, CancellationToken, RtmpsOutputTransport>? _rtmpsTransportFactory;
    /// <summary>
    /// Holds chunk copies; only the worker reads it, while any number of producers write.
    /// </summary>
    private readonly Channel<byte[]> _queue;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _processLock = new();
    /// <summary>
    /// Current child process, read and replaced under _processLock so that KillCurrentProcess and
    /// disposal can reach it from other threads.
    /// </summary>
    private Process? _sessionProcess;
    private string? _hlsFolder;
    private HlsFolderLease? _hlsLease;
    private HlsSegmentCatalog? _hlsSegments;
    /// <summary>
    /// Last HLS cleanup error, already sanitized; a successful cleanup resets it to null, and every
    /// snapshot reports it.
    /// </summary>
    private string? _hlsCleanupErrorDetail;
    /// <summary>
    /// Replaced as a whole through Volatile.Write, so readers see a complete snapshot, either the
    /// old one or the new one.
    /// </summary>
    private OutputEndpointRuntimeSnapshot _snapshot;
    private Task? _worker;
    private long _bytesWritten;
    private long _droppedPackets;
    private int _reconnectCount;
    /// <summary>
    /// Zero means no outage is running; otherwise it holds the UTC ticks of the first non-Writing,
    /// non-Stopped state since the last recovery.
    /// </summary>
    private long _outageStartedUtcTicks;
    private int _started;
    private int _disposed;
    /// <summary>
    /// Completion flags set to 1 only after each protocol path confirms an ordinary finish;
    /// CompleteAsync checks them.
    /// </summary>
    private int _rtmpsCompleted;
    private int _hlsCompleted;
    private readonly Scte35TsInjector? _scte35;
    /// <summary>
    /// Splice requests wait here until InjectScte35 moves them into the injector, so only the
    /// worker thread touches the injector.
    /// </summary>
    private readonly ConcurrentQueue<(uint EventId, bool OutOfNetwork, double? BreakDurationSeconds)> _pendingSplices = new();
    private long _scte35Sections;
    private int _scte35Unsupported;
    /// <summary>
    /// Set by CompleteAsync; after it is set, RunAsync treats a session failure on SRT, HLS or
    /// RTMPS as final instead of reconnecting.
    /// </summary>
    private int _completionRequested;
    private int _srtCompleted;
    /// <summary>
    /// First failure of a confirmable completion; CompleteAsync rethrows it.
    /// </summary>
    private Exception? _completionFailure;
    private bool IsSecureRtmp => _endpoint.Protocol == OutputProtocol.Rtmp
        && new Uri(_endpoint.Destination).Scheme == "rtmps";

    /// <summary>
    /// Public entry point; it uses no RTMPS transport factory, so secure RTMP sessions build the
    /// default transport.
    /// </summary>
    public FfmpegOutputEndpointRelay(string ffmpegPath, OutputEndpoint endpoint, int queueCapacity = 64, string? passphrase = null)
        : this(ffmpegPath, endpoint, queueCapacity, passphrase, null)
    {
    }

    internal FfmpegOutputEndpointRelay(
        string ffmpegPath,
        OutputEndpoint endpoint,
        int queueCapacity,
        string? passphrase,
        Func<OutputEndpoint, CancellationToken, RtmpsOutputTransport>? rtmpsTransportFactory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ffmpegPath);
        ArgumentNullException.ThrowIfNull(endpoint);
        // The executable must exist when the relay is built, so a missing FFmpeg fails here and
        // not inside the worker.
        if (!File.Exists(ffmpegPath))
            throw new FileNotFoundException("Pinned FFmpeg executable was not found.", ffmpegPath);
        if (!endpoint.Enabled)
            throw new ArgumentException("A disabled endpoint cannot start a relay.", nameof(endpoint));
        // Accepted capacities run from 2 to 16384 chunks inclusive.
        if (queueCapacity is < 2 or > 16384)
            throw new ArgumentOutOfRangeException(nameof(queueCapacity));
        // The path is resolved once, so later changes of the current directory do not change which
        // executable is launched.
        _ffmpegPath = Path.GetFullPath(ffmpegPath);
        _endpoint = endpoint;
        _passphrase = passphrase;
        _rtmpsTransportFactory = rtmpsTransportFactory;
        // The injector exists only when the endpoint enables SCTE-35; its presence routes chunks
        // through InjectScte35 and sends UDP endpoints down the direct UDP path.
        _scte35 = endpoint.Scte35Enabled ? new Scte35TsInjector(496) : null;
        // In Wait mode, TryWrite fails on a full queue instead of dropping items, and TryPublish
        // turns that failure into a backpressure restart. Disabling synchronous continuations
        // keeps the worker's code off the producer thread.
        _queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(queueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });
        // At this point _snapshot is still null; Snapshot copes with that when it reads the
        // previous last-write time.
        _snapshot = Snapshot(OutputDeliveryState.Stopped, OutputConfidenceLevel.None, null);
    }

    public OutputEndpointRuntimeSnapshot GetSnapshot() => Volatile.Read(ref _snapshot);

    public bool Scte35Enabled => _scte35 is not null;

    /// <summary>
    /// Requests are silently ignored when SCTE-35 is off or the relay is disposed; otherwise they
    /// take effect at the next chunk the worker handles.
    /// </summary>
    public void EnqueueSpliceInsert(uint eventId, bool outOfNetwork, double? breakDurationSeconds)
    {
        if (_scte35 is null || Volatile.Read(ref _disposed) != 0) return;
        _pendingSplices.Enqueue((eventId, outOfNetwork, breakDurationSeconds));
    }

    /// <summary>
    /// Moves the queued splices into the injector, then runs each 188-byte packet through it,
    /// writing at a running offset into a buffer twice the chunk size. For example, a 1316-byte
    /// chunk of 7 packets gets a 2632-byte buffer, and only the bytes actually written are
    /// returned. Any trailing partial packet would be skipped, but TryPublish already rejects such
    /// chunks.
    /// </summary>
    private ReadOnlyMemory<byte> InjectScte35(byte[] chunk)
    {
        var injector = _scte35!;
        while (_pendingSplices.TryDequeue(out var p)) injector.EnqueueSpliceInsert(p.EventId, p.OutOfNetwork, p.BreakDurationSeconds);
        var output = new byte[chunk.Length * 2];
        var written = 0;
        for (var offset = 0; offset + TransportPacketBytes <= chunk.Length; offset += TransportPacketBytes)
            written += injector.Process(chunk.AsSpan(offset, TransportPacketBytes), output.AsSpan(written));
        // Mirrors the injector's cumulative count so snapshots built on other threads can read it
        // atomically.
        Interlocked.Exchange(ref _scte35Sections, injector.SectionsInjected);
        // Sticky flag: once the injector reports an unsupported rewrite, snapshots keep saying so.
        if (injector.RewriteUnsupported) Interlocked.Exchange(ref _scte35Unsupported, 1);
        return output.AsMemory(0, written);
    }

    /// <summary>
    /// Returns at once after starting the background worker. It throws if the relay is disposed,
    /// the token is already cancelled, or a start already happened. The lock makes the started flag
    /// and the lease setup one step.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_processLock)
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            cancellationToken.ThrowIfCancellationRequested();
            if (Interlocked.Exchange(ref _started, 1) != 0) throw new InvalidOperationException("The endpoint relay has already been started.");
            // Only HLS takes a folder lease; if opening the segment catalog or starting the worker
            // throws, the lease is released before the exception propagates.
            var lease = _endpoint.Protocol == OutputProtocol.Hls ? HlsFolderLease.Acquire(_endpoint.RecordingFolder) : null;
            try
            {
                _hlsFolder = lease?.Folder;
                _hlsSegments = lease is null ? null : HlsSegmentCatalog.Open(lease, _endpoint.HlsPlaylistSegments);
                _hlsLease = lease;
                // The worker runs on the lifetime token, not the caller's token, which only
                // matters for the check above.
                _worker = RunWithLeaseAsync(lease, _lifetime.Token);
            }
            catch { lease?.Dispose(); throw; }
        }
        return Task.CompletedTask;
    }

    private async Task RunWithLeaseAsync(HlsFolderLease? lease, CancellationToken cancellationToken)
    {
        // The lease is disposed when RunAsync ends, whether it succeeds or throws; a null lease
        // makes the using a no-op.
        using (lease) await RunAsync(cancellationToken);
    }

    /// <summary>
    /// Returns false before start, after disposal, or for an empty span, and throws for a length
    /// that is not a multiple of 188. The span is copied because the caller keeps ownership of its
    /// memory.
    /// </summary>
    public bool TryPublish(ReadOnlySpan<byte> transportStream)
    {
        if (_started == 0 || _disposed != 0 || transportStream.Length == 0) return false;
        if (transportStream.Length % TransportPacketBytes != 0) throw new ArgumentException("MPEG-TS chunks must contain complete 188-byte packets.", nameof(transportStream));
        var chunk = transportStream.ToArray();
        if (_queue.Writer.TryWrite(chunk)) return true;
        // On a full queue the whole chunk counts as dropped (1316 bytes counts as 7 packets), and
        // the current child is killed so the session fails and the worker restarts it.
        Interlocked.Add(ref _droppedPackets, transportStream.Length / TransportPacketBytes);
        KillCurrentProcess();
        PublishSnapshot(OutputDeliveryState.Reconnecting, OutputConfidenceLevel.Produced,
            "output.endpoint.backpressure", "The endpoint could not keep up and was isolated for restart.");
        return false;
    }

    /// <summary>
    /// Marks completion and closes the writer, so the worker drains what is queued, ends its
    /// session and exits; then waits for the worker.
    /// </summary>
    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        Interlocked.Exchange(ref _completionRequested, 1);
        _queue.Writer.TryComplete();
        if (_worker is not null) await _worker.WaitAsync(cancellationToken);
        // SRT, HLS and RTMPS must also confirm success through their completion flag. A stored
        // completion failure is rethrown with its original stack trace.
        if (_endpoint.Protocol is OutputProtocol.Srt or OutputProtocol.Hls || IsSecureRtmp)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_completionFailure is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_completionFailure).Throw();
            if ((_endpoint.Protocol is OutputProtocol.Srt ? Volatile.Read(ref _srtCompleted)
                : _endpoint.Protocol is OutputProtocol.Hls ? Volatile.Read(ref _hlsCompleted) : Volatile.Read(ref _rtmpsCompleted)) == 0)
            {
                // A missing flag counts as a forced-stop cancellation if disposal or lifetime
                // cancellation happened, and as an unconfirmed IOException otherwise.
                if (_lifetime.IsCancellationRequested || Volatile.Read(ref _disposed) != 0)
                    throw new OperationCanceledException("Output ordinary completion was interrupted by forced stop.");
                throw new IOException("Output ordinary completion was not confirmed.");
            }
        }
    }

    /// <summary>
    /// After a producer failure, HLS is torn down through DisposeAsync instead of ordinary
    /// completion; every other protocol completes normally.
    /// </summary>
    internal Task CompleteAfterProducerFailureAsync(CancellationToken token)
        => _endpoint.Protocol == OutputProtocol.Hls ? DisposeAsync().AsTask().WaitAsync(token) : CompleteAsync(token);

    /// <summary>
    /// Retry loop of the worker. One successful session or lifetime cancellation ends it; other
    /// failures lead to a delayed restart unless input is finished, completion was requested on a
    /// confirmable protocol, or the restart limit is reached.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var delayMilliseconds = _endpoint.ReconnectInitialMilliseconds;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await RunSessionAsync(cancellationToken);
                PublishSnapshot(OutputDeliveryState.Stopped, OutputConfidenceLevel.None);
                break;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                PublishSnapshot(OutputDeliveryState.Stopped, OutputConfidenceLevel.None);
                break;
            }
            catch (OwnedProcessExitUnconfirmedException exception)
            {
                Interlocked.CompareExchange(ref _releaseFailure, exception, null);
                PublishSnapshot(OutputDeliveryState.Failed, OutputConfidenceLevel.Produced, "channel.output.stop_unconfirmed", Sanitize(exception.Message));
                throw;
            }
            catch (Exception exception) when (AsyncResourceRelease.IsUnconfirmed(exception))
            {
                // Native SRT release failures are wrapped in RuntimeResourceReleaseException
                // before being stored and rethrown; other unconfirmed releases are kept as they
                // are.
                Exception retained = exception is not SrtNativeReleaseException
                    ? exception
                    : new RuntimeResourceReleaseException(exception, exception);
                Interlocked.CompareExchange(ref _releaseFailure, retained, null);
                PublishSnapshot(OutputDeliveryState.Failed, OutputConfidenceLevel.Produced, "channel.output.stop_unconfirmed", Sanitize(retained.Message));
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(retained).Throw();
                throw;
            }
            catch (Exception exception)
            {
                // Chunks queued for the failed session are discarded and counted as dropped, so a
                // restart begins with fresh data.
                DrainStaleQueue();
                // Once completion is requested, a failure on SRT, HLS or RTMPS is stored for
                // CompleteAsync to rethrow, and the worker stops.
                if ((_endpoint.Protocol is OutputProtocol.Srt or OutputProtocol.Hls || IsSecureRtmp)
                    && Volatile.Read(ref _completionRequested) != 0)
                {
                    Interlocked.CompareExchange(ref _completionFailure, exception, null);
                    PublishSnapshot(OutputDeliveryState.Failed, OutputConfidenceLevel.Produced,
                        exception is RtmpsOutputException completionFailure ? completionFailure.Code : "output.endpoint.completion_failed",
                        Sanitize(exception.Message));
                    return;
                }
                // The writer is complete and the queue is empty, so no more input can arrive and
                // restarting would accomplish nothing.
                if (_queue.Reader.Completion.IsCompleted)
                {
                    PublishSnapshot(OutputDeliveryState.Stopped, OutputConfidenceLevel.None,
                        exception is RtmpsOutputException failure ? failure.Code : "output.endpoint.completed_after_failure", Sanitize(exception.Message));
                    return;
                }
                // The reconnect count rises before the delay, so snapshots show the pending
                // attempt.
                var reconnect = Interlocked.Increment(ref _reconnectCount);
                var detail = Sanitize(exception.Message);
                PublishSnapshot(OutputDeliveryState.Reconnecting, OutputConfidenceLevel.Produced,
                    exception is RtmpsOutputException failed ? failed.Code : "output.endpoint.reconnecting", detail);
                try { await Task.Delay(TimeSpan.FromMilliseconds(delayMilliseconds), cancellationToken); }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    PublishSnapshot(OutputDeliveryState.Stopped, OutputConfidenceLevel.None);
                    break;
                }
                // The delay doubles after each failure up to the endpoint maximum; with an initial
                // 500 ms and a maximum of 8000 ms it goes 500, 1000, 2000, 4000, 8000, 8000.
                // Checked arithmetic throws rather than wrapping negative.
                delayMilliseconds = Math.Min(_endpoint.ReconnectMaximumMilliseconds, checked(delayMilliseconds * 2));
                // The check runs after the delay, so the 1000th failure still waits before the
                // endpoint is marked Failed. Only SRT stores the failure for CompleteAsync.
                if (reconnect >= 1000)
                {
                    if (_endpoint.Protocol == OutputProtocol.Srt) Interlocked.CompareExchange(ref _completionFailure, exception, null);
                    PublishSnapshot(OutputDeliveryState.Failed, OutputConfidenceLevel.Produced, "output.endpoint.restart_limit", "The endpoint exceeded the bounded restart limit.");
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Path selection is ordered: SRT comes first and ignores SCTE-35, direct UDP applies only with
    /// SCTE-35 on a UDP endpoint, then secure RTMP, and everything else goes through plain FFmpeg.
    /// </summary>
    private async Task RunSessionAsync(CancellationToken cancellationToken)
    {
        if (_endpoint.Protocol == OutputProtocol.Srt)
        {
            await RunSrtSessionAsync(cancellationToken);
            return;
        }
        // With SCTE-35 enabled and the protocol UDP, packets are sent over direct UDP so the
        // injector can rewrite the stream before it leaves the process.
        if (_scte35 is not null && _endpoint.Protocol == OutputProtocol.Udp)
        {
            await RunDirectUdpSessionAsync(cancellationToken);
            return;
        }
        if (IsSecureRtmp)
        {
            await RunRtmpsSessionAsync(cancellationToken);
            return;
        }
        await RunFfmpegSessionAsync(cancellationToken);
    }

    /// <summary>
    /// Waits for the first chunk before opening the TLS transport, so a queue completed with no
    /// data fails with the transport code and nothing is opened.
    /// </summary>
    private async Task RunRtmpsSessionAsync(CancellationToken cancellationToken)
    {
        if (!await _queue.Reader.WaitToReadAsync(cancellationToken))
            throw new RtmpsOutputException("output.endpoint.tls_transport_failed");
        var transport = _rtmpsTransportFactory is null
            ? new RtmpsOutputTransport(_endpoint, cancellationToken)
            : _rtmpsTransportFactory(_endpoint, cancellationToken);
        // On success the transport is disposed directly and only then is the completion flag set;
        // on any failure it is released through AfterFailureAsync before the exception propagates.
        try
        {
            try
            {
                await RunFfmpegSessionAsync(cancellationToken, transport);
                await transport.ConfirmTransmissionAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException
                and not OwnedProcessExitUnconfirmedException
                and not RuntimeResourceReleaseException)
            {
                // Non-cancellation, non-release failures are replaced by the failure the transport
                // recorded, or by a generic transport code if it recorded none.
                throw transport.Failure ?? new RtmpsOutputException("output.endpoint.tls_transport_failed");
            }
        }
        catch (Exception exception)
        {
            await AsyncResourceRelease.AfterFailureAsync(exception, [transport.DisposeAsync]);
            throw;
        }
        await transport.DisposeAsync();
        Interlocked.Exchange(ref _rtmpsCompleted, 1);
    }

    private async Task RunFfmpegSessionAsync(CancellationToken cancellationToken, RtmpsOutputTransport? secureTransport = null)
    {
        // File and HLS outputs need their folder to exist; HLS uses the leased folder, and File
        // uses the recording folder.
        if (_endpoint.Protocol is OutputProtocol.File or OutputProtocol.Hls) Directory.CreateDirectory(_hlsFolder ?? _endpoint.RecordingFolder);
        // Stale segments are cleaned before a new child starts writing.
        CleanupHls();
        // A publication exists only for HLS, because only HLS holds a lease.
        var publication = _hlsLease is null ? null : HlsManifestPublication.Open(_hlsLease, _hlsSegments!.NamespaceId);
        // The secure transport builds its own command first; otherwise HLS gets the working-relay
        // command and all other protocols get the generic relay with the passphrase.
        var command = secureTransport?.BuildCommand(_endpoint)
            ?? (publication is not null
                ? FfmpegOutputArguments.BuildHlsWorkingRelay(_endpoint, _hlsFolder!, _hlsSegments!.NamespaceId, publication)
                : FfmpegOutputArguments.BuildEndpointRelay(_endpoint, _passphrase, _hlsFolder, _hlsSegments?.NamespaceId));
        // All three streams are redirected: stdin carries the transport stream, and stdout and
        // stderr are read continuously so the child never blocks on a full pipe.
        var startInfo = new ProcessStartInfo(_ffmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in command.Arguments) startInfo.ArgumentList.Add(argument);
        if (secureTransport is not null) RtmpsOutputTransport.ApplyEnvironment(startInfo);
        PlayoutProcessMarker.Apply(startInfo);
        var process = new Process { StartInfo = startInfo };
        // A child that fails to start is disposed before the exception propagates, because nothing
        // else holds it yet.
        try
        {
            if (!process.Start()) throw new InvalidOperationException("Endpoint FFmpeg process could not start.");
        }
        catch
        {
            process.Dispose();
            throw;
        }
        // Published under the lock so KillCurrentProcess and disposal can find this child.
        lock (_processLock) _sessionProcess = process;

        try
        {
            // Completes when stderr first shows an "Output #0" line; it separates Peer confidence
            // from Local confidence for socket outputs.
            var outputReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var diagnosticsTask = MonitorDiagnosticsAsync(process.StandardError, outputReady, cancellationToken, secureTransport);
            var outputDiagnosticsTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var exitTask = process.WaitForExitAsync(cancellationToken);
            PublishSnapshot(OutputDeliveryState.Connecting, OutputConfidenceLevel.Produced, processId: process.Id);
            var wroteAny = false;
            _hlsLease?.RegisterWriter(process);
            // HLS manifests are republished about every 100 ms while the session runs.
            Task? hlsPublishing = publication is null ? null : Task.Delay(100, cancellationToken);
            Task<bool>? waitingForChunk = null;
            while (true)
            {
                // The pending wait is kept across timer wakeups, so a manifest tick does not stack
                // up a second read wait.
                waitingForChunk ??= _queue.Reader.WaitToReadAsync(cancellationToken).AsTask();
                var first = hlsPublishing is null
                    ? await Task.WhenAny(waitingForChunk, exitTask)
                    : await Task.WhenAny(waitingForChunk, exitTask, hlsPublishing);
                if (ReferenceEquals(first, hlsPublishing))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await PublishHlsAsync(publication!, false, cancellationToken);
                    hlsPublishing = Task.Delay(100, cancellationToken);
                    continue;
                }
                // An exit while input is still open is a failure even with code 0, and it reports
                // the stderr summary.
                if (ReferenceEquals(first, exitTask))
                {
                    await exitTask;
                    var exitDiagnostics = await diagnosticsTask;
                    throw new InvalidOperationException($"Endpoint process exited with code {process.ExitCode}: {Summarize(exitDiagnostics)}");
                }
                // False means the writer completed and the queue is drained, so the session moves
                // on to ordinary shutdown.
                if (!await waitingForChunk) break;
                waitingForChunk = null;
                while (_queue.Reader.TryRead(out var bytes))
                {
                    ReadOnlyMemory<byte> output = _scte35 is null ? bytes : InjectScte35(bytes);
                    await process.StandardInput.BaseStream.WriteAsync(output, cancellationToken);
                    await process.StandardInput.BaseStream.FlushAsync(cancellationToken);
                    // Manifests are also published inside the drain loop, because a steady stream
                    // of chunks could keep the outer wait from ever seeing the timer.
                    if (hlsPublishing?.IsCompleted == true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await PublishHlsAsync(publication!, false, cancellationToken);
                        hlsPublishing = Task.Delay(100, cancellationToken);
                    }
                    Interlocked.Add(ref _bytesWritten, output.Length);
                    wroteAny = true;
                    var lastWriteAt = DateTimeOffset.UtcNow;
                    // UDP, File and HLS count as Writing with Local confidence straight away;
                    // other protocols stay Connecting with Local confidence until the ready
                    // signal, then switch to Writing with Peer.
                    var socketContractReady = outputReady.Task.IsCompletedSuccessfully;
                    var verifiedFileWrite = _endpoint.Protocol is OutputProtocol.Udp or OutputProtocol.File or OutputProtocol.Hls;
                    PublishSnapshot(verifiedFileWrite || socketContractReady ? OutputDeliveryState.Writing : OutputDeliveryState.Connecting,
                        verifiedFileWrite ? OutputConfidenceLevel.Local : socketContractReady ? OutputConfidenceLevel.Peer : OutputConfidenceLevel.Local,
                        processId: process.Id, lastWriteAt: lastWriteAt);
                }
                waitingForChunk = null;
            }
            // Closing stdin tells FFmpeg that input has ended. Success then requires, in order:
            // exit code 0, no recorded transport failure, and at least one chunk written.
            process.StandardInput.Close();
            await exitTask;
            var diagnosticsText = await diagnosticsTask;
            await outputDiagnosticsTask;
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Endpoint process exited with code {process.ExitCode}: {Summarize(diagnosticsText)}");
            if (secureTransport?.Failure is RtmpsOutputException transportFailure)
                throw transportFailure;
            if (!wroteAny) throw new InvalidOperationException("Endpoint process stopped before accepting transport packets.");
            if (publication is not null)
            {
                // The final publication is the only one that allows an end-list, and the HLS flag
                // is set only after it succeeds.
                await PublishHlsAsync(publication, true, cancellationToken);
                Interlocked.Exchange(ref _hlsCompleted, 1);
            }
        }
        finally
        {
            // Runs on every outcome: the child is terminated, the field is cleared only if it
            // still points at this child, and the child is disposed even if cleanup throws.
            await OwnedProcessShutdown.TerminateAsync(process);
            lock (_processLock)
            {
                if (ReferenceEquals(_sessionProcess, process)) _sessionProcess = null;
            }
            try
            {
                CleanupHls();
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Retries a manifest publication every 20 ms while it throws an IOException whose low 16 bits
    /// of HResult are 32 or 33, for up to 2 seconds; after that, or for any other error, the
    /// exception propagates.
    /// </summary>
    private static async Task PublishHlsAsync(HlsManifestPublication publication, bool allowEndList, CancellationToken token)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try { publication.TryPublish(allowEndList); break; }
            catch (IOException converted) when ((converted.HResult & 0xFFFF) is 32 or 33 && watch.Elapsed < TimeSpan.FromSeconds(2))
            { await Task.Delay(20, token); }
        }
    }

    private void CleanupHls()
    {
        if (_hlsSegments is null) return;
        // Only IO, access and data errors are absorbed and shown in snapshots; other exceptions
        // propagate to the caller.
        try { _hlsSegments.Cleanup(DateTimeOffset.UtcNow); _hlsCleanupErrorDetail = null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        { _hlsCleanupErrorDetail = Sanitize(_hlsFolder + ": " + exception.Message); }
    }

    /// <summary>
    /// Sends injected output straight to the destination over UDP with no FFmpeg child. This path
    /// has no process id, so its snapshots carry none.
    /// </summary>
    private async Task RunDirectUdpSessionAsync(CancellationToken cancellationToken)
    {
        var uri = new Uri(_endpoint.Destination);
        var query = ParseQuery(uri.Query);
        // The default is 1316 bytes, seven packets; a pkt_size query value wins only if it is a
        // positive multiple of 188, so 1880 is accepted and 1500 is ignored.
        var packetSize = _endpoint.UdpPacketSize ?? 1316;
        if (query.TryGetValue("pkt_size", out var requestedPacketSize)
            && int.TryParse(requestedPacketSize, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            && parsed >= TransportPacketBytes
            && parsed % TransportPacketBytes == 0)
            packetSize = parsed;
        // An IPv4 address is preferred, then any resolved address; a host that resolves to nothing
        // fails the session.
        var addresses = await Dns.GetHostAddressesAsync(uri.Host, cancellationToken);
        var address = addresses.FirstOrDefault(item => item.AddressFamily == AddressFamily.InterNetwork)
            ?? addresses.FirstOrDefault()
            ?? throw new InvalidOperationException($"The destination host '{uri.Host}' did not resolve.");
        // A parseable localaddr query binds that address; otherwise the socket binds the wildcard
        // of the destination's family. Port 0 lets the OS pick the local port.
        var localAddress = query.TryGetValue("localaddr", out var local) && IPAddress.TryParse(local, out var parsedLocal)
            ? parsedLocal
            : address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
        using var client = new UdpClient(new IPEndPoint(localAddress, 0));
        if (query.TryGetValue("ttl", out var ttl) && short.TryParse(ttl, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedTtl))
            client.Ttl = parsedTtl;
        // Connecting fixes the remote endpoint, so each send needs no address.
        client.Connect(new IPEndPoint(address, uri.Port));
        PublishSnapshot(OutputDeliveryState.Connecting, OutputConfidenceLevel.Produced);
        var sentAny = false;
        while (true)
        {
            while (_queue.Reader.TryRead(out var chunk))
            {
                var output = InjectScte35(chunk);
                // Output is cut into packet-size datagrams; the last one can be shorter, for
                // example 1504 bytes with a size of 1316 gives 1316 and 188.
                for (var offset = 0; offset < output.Length; offset += packetSize)
                {
                    var byteCount = Math.Min(packetSize, output.Length - offset);
                    await client.SendAsync(output.Slice(offset, byteCount), cancellationToken);
                }
                Interlocked.Add(ref _bytesWritten, output.Length);
                sentAny = true;
                PublishSnapshot(OutputDeliveryState.Writing, OutputConfidenceLevel.Local, processId: null, lastWriteAt: DateTimeOffset.UtcNow);
            }
            // The queue is drained before each wait. Completion with nothing sent is a failure, so
            // RunAsync handles it; completion after data returns normally.
            if (!await _queue.Reader.WaitToReadAsync(cancellationToken))
            {
                if (!sentAny) throw new InvalidOperationException("The destination received no transport packets before the stream ended.");
                return;
            }
        }
    }

    /// <summary>
    /// Keys compare case-insensitively and are percent-decoded; a later duplicate key overwrites an
    /// earlier one, and a key without '=' maps to null.
    /// </summary>
    private static Dictionary<string, string?> ParseQuery(string query)
    {
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = item.Split('=', 2);
            values[Uri.UnescapeDataString(parts[0])] = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : null;
        }
        return values;
    }

    private void DrainStaleQueue()
    {
        while (_queue.Reader.TryRead(out var stale)) Interlocked.Add(ref _droppedPackets, stale.Length / TransportPacketBytes);
    }

    /// <summary>
    /// Runs the line reader through DedicatedProcessDiagnostics.RunAsync and returns the captured
    /// stderr text.
    /// </summary>
    private static Task<string> MonitorDiagnosticsAsync(
        StreamReader reader,
        TaskCompletionSource<bool> outputReady,
        CancellationToken cancellationToken,
        RtmpsOutputTransport? secureTransport = null) =>
        DedicatedProcessDiagnostics.RunAsync(
            reader,
            (input, token) => MonitorDiagnosticsCoreAsync(input, outputReady, token, secureTransport),
            cancellationToken);

    /// <summary>
    /// Reads stderr until end of stream. Every "Output #0" line signals readiness, which
    /// TrySetResult tolerates when repeated. Text is kept only up to the character cap, and the
    /// line that crosses the cap is cut to fit.
    /// </summary>
    private static async Task<string> MonitorDiagnosticsCoreAsync(
        TextReader reader,
        TaskCompletionSource<bool> outputReady,
        CancellationToken cancellationToken,
        RtmpsOutputTransport? secureTransport = null)
    {
        var diagnostics = new StringBuilder();
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            if (line.StartsWith("Output #0", StringComparison.Ordinal))
            {
                outputReady.TrySetResult(true);
                secureTransport?.ConfirmPublicationReady();
            }
            if (diagnostics.Length < MaximumDiagnosticCharacters)
            {
                var remaining = MaximumDiagnosticCharacters - diagnostics.Length;
                diagnostics.AppendLine(line.Length <= remaining ? line : line[..remaining]);
            }
        }
        return diagnostics.ToString();
    }

    /// <summary>
    /// Called from producer threads on backpressure and from disposal; it kills the whole tree of a
    /// live child and absorbs any exception, such as one from a child exiting between the check and
    /// the kill.
    /// </summary>
    private void KillCurrentProcess()
    {
        lock (_processLock)
        {
            try { if (_sessionProcess is { HasExited: false } process) process.Kill(entireProcessTree: true); }
            catch { }
        }
    }

    /// <summary>
    /// Replaces the raw destination, ignoring case, with its redacted form, so addresses and
    /// credentials in it stay out of snapshots, and cuts the result to 1000 characters.
    /// </summary>
    private string Sanitize(string text) => text.Replace(_endpoint.Destination, FfmpegOutputArguments.RedactDestination(_endpoint.Destination), StringComparison.OrdinalIgnoreCase) is { Length: > 1000 } value
        ? value[..1000] : text.Replace(_endpoint.Destination, FfmpegOutputArguments.RedactDestination(_endpoint.Destination), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps the last four non-empty trimmed lines of sanitized stderr, joined with " | ", or a
    /// fixed message when there are none.
    /// </summary>
    private string Summarize(string diagnostics) => Sanitize(diagnostics).Split(['\r','\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } lines
        ? string.Join(" | ", lines.TakeLast(4)) : "No FFmpeg diagnostic was produced.";

    /// <summary>
    /// Writing and Stopped clear the outage start; any other state sets it only if it is clear, so
    /// Connecting at T1 followed by Reconnecting at T2 keeps T1.
    /// </summary>
    private void PublishSnapshot(
        OutputDeliveryState state,
        OutputConfidenceLevel confidence,
        string? errorCode = null,
        string? errorDetail = null,
        int? processId = null,
        DateTimeOffset? lastWriteAt = null)
    {
        if (state is OutputDeliveryState.Writing or OutputDeliveryState.Stopped)
            Interlocked.Exchange(ref _outageStartedUtcTicks, 0);
        else
            Interlocked.CompareExchange(ref _outageStartedUtcTicks, DateTime.UtcNow.Ticks, 0);
        Volatile.Write(ref _snapshot, Snapshot(state, confidence, errorCode, errorDetail, processId, lastWriteAt));
    }

    /// <summary>
    /// Builds a snapshot from the current counters. Without a new write time it carries over the
    /// previous snapshot's time, and during construction that previous snapshot is null.
    /// </summary>
    private OutputEndpointRuntimeSnapshot Snapshot(
        OutputDeliveryState state,
        OutputConfidenceLevel confidence,
        string? errorCode = null,
        string? errorDetail = null,
        int? processId = null,
        DateTimeOffset? lastWriteAt = null) => new(
        _endpoint.Id,
        state,
        confidence,
        processId,
        Interlocked.Read(ref _bytesWritten),
        Interlocked.Read(ref _droppedPackets),
        Volatile.Read(ref _reconnectCount),
        lastWriteAt ?? Volatile.Read(ref _snapshot)?.LastWriteAt,
        Interlocked.Read(ref _outageStartedUtcTicks) is > 0 and var outageStartedUtcTicks
            ? new DateTimeOffset(outageStartedUtcTicks, TimeSpan.Zero) : null,
        errorCode,
        errorDetail,
        DateTimeOffset.UtcNow,
        Interlocked.Read(ref _scte35Sections),
        Volatile.Read(ref _scte35Unsupported) != 0,
        HlsCleanupErrorDetail: _hlsCleanupErrorDetail);

    /// <summary>
    /// Runs the release sequence through AsyncResourceRelease.OnceAsync with the dispose gate and
    /// cached task.
    /// </summary>
    public ValueTask DisposeAsync()
        => AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, DisposeResourcesAsync);

    private async Task DisposeResourcesAsync()
    {
        // Disposal is marked first, so TryPublish and EnqueueSpliceInsert start refusing work
        // before teardown.
        Volatile.Write(ref _disposed, 1);
        // Release order: close the writer, cancel the lifetime, kill the child, wait for the
        // worker, terminate any child still recorded, surface a stored release failure, and
        // finally dispose the token source the worker used.
        List<Func<ValueTask>> operations =
        [
            () => { _queue.Writer.TryComplete(); return ValueTask.CompletedTask; },
            () => OwnedProcessShutdown.DrainAsync(_lifetime.CancelAsync()),
            () => { KillCurrentProcess(); return ValueTask.CompletedTask; }
        ];
        if (_worker is not null)
            operations.Add(async () =>
            {
                // Cancellation from a worker that has already finished is expected after the
                // lifetime is cancelled and is not reported.
                try { await OwnedProcessShutdown.DrainAsync(_worker); }
                catch (OperationCanceledException) when (_worker.IsCompleted) { }
            });
        operations.Add(async () =>
        {
            Process? remaining;
            lock (_processLock) remaining = _sessionProcess;
            if (remaining is null) return;
            await OwnedProcessShutdown.TerminateAsync(remaining);
            lock (_processLock)
            {
                if (ReferenceEquals(_sessionProcess, remaining)) _sessionProcess = null;
            }
            remaining.Dispose();
        });
        operations.Add(() =>
        {
            if (_releaseFailure is not null) throw _releaseFailure;
            return ValueTask.CompletedTask;
        });
        operations.Add(() => { _lifetime.Dispose(); return ValueTask.CompletedTask; });
        await AsyncResourceRelease.RunAsync(operations);
    }

    /// <summary>
    /// Connects the native SRT transport, then starts an FFmpeg remux whose stdin receives queued
    /// chunks and whose stdout is pumped to the transport in message-sized pieces. The loop watches
    /// four tasks at once: new input, process exit, the pump, and the connection.
    /// </summary>
    private async Task RunSrtSessionAsync(CancellationToken cancellationToken)
    {
        using var options = SrtOutputOptions.Create(_endpoint, _passphrase, validateOutboundLocalAddress: true);
        PublishSnapshot(OutputDeliveryState.Connecting, OutputConfidenceLevel.Produced);
        var transport = await SrtOutputTransport.ConnectAsync(SrtNativeRuntime.DirectoryFor(_ffmpegPath), options, cancellationToken);
        // A linked token lets cleanup cancel the helper tasks without cancelling the relay
        // lifetime.
        using var session = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Process? process = null;
        Task? writing = null;
        Task? monitor = null;
        Task? exitTask = null;
        var connection = transport.MonitorAsync(session.Token);
        var stdin = new SrtRemuxIo();
        var ordinaryCompletion = false;
        var processStarted = false;
        Exception? failure = null;
        try
        {
            var command = FfmpegOutputArguments.BuildSrtEndpointRemux(_endpoint);
            var startInfo = new ProcessStartInfo(_ffmpegPath)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var argument in command.Arguments) startInfo.ArgumentList.Add(argument);
            PlayoutProcessMarker.Apply(startInfo);
            process = new Process { StartInfo = startInfo };
            if (!process.Start()) throw new IOException("SRT MPEG-TS remux could not start.");
            processStarted = true;
            lock (_processLock) _sessionProcess = process;
            PublishSnapshot(OutputDeliveryState.Connecting, OutputConfidenceLevel.Produced, processId: process.Id);
            var token = session.Token;
            var outputReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var diagnostics = MonitorDiagnosticsAsync(process.StandardError, outputReady, token);
            monitor = diagnostics;
            exitTask = process.WaitForExitAsync(token);
            // Kept as an int so the pump callback and the input loop can exchange it with
            // Interlocked and Volatile.
            var sentAny = 0;
            async Task SendTransportAsync(byte[] bytes, int length, CancellationToken sendToken)
            {
                await transport.SendAsync(bytes, length, sendToken);
                Interlocked.Exchange(ref sentAny, 1);
                // Only a send that reached the transport sets Writing with Peer confidence.
                PublishSnapshot(OutputDeliveryState.Writing, OutputConfidenceLevel.Peer, processId: process.Id, lastWriteAt: DateTimeOffset.UtcNow);
            }
            writing = SrtTransportStreamPump.PumpAsync(process.StandardOutput.BaseStream, options.MessageBytes, SendTransportAsync, token);
            var wroteAny = false;
            while (true)
            {
                var waitingForChunk = _queue.Reader.WaitToReadAsync(token).AsTask();
                var first = await Task.WhenAny(waitingForChunk, exitTask, writing, connection);
                if (ReferenceEquals(first, connection))
                {
                    // Awaiting the finished connection task rethrows a connection failure into the
                    // session.
                    await connection;
                }
                // The remux closing its stdout or exiting while input is still open is a failure.
                if (ReferenceEquals(first, writing))
                {
                    await writing;
                    throw new IOException("SRT MPEG-TS remux stdout closed before input completion.");
                }
                if (ReferenceEquals(first, exitTask))
                {
                    await exitTask;
                    throw new IOException($"SRT MPEG-TS remux exited before input completion (code {process.ExitCode}).");
                }
                if (!await waitingForChunk) break;
                while (_queue.Reader.TryRead(out var bytes))
                {
                    await stdin.ObserveAsync(process.StandardInput.BaseStream.WriteAsync(bytes, token).AsTask(), writing, exitTask, connection, token);
                    await stdin.ObserveAsync(process.StandardInput.BaseStream.FlushAsync(token), writing, exitTask, connection, token);
                    Interlocked.Add(ref _bytesWritten, bytes.Length);
                    wroteAny = true;
                    // Until the pump has sent something, accepted input shows only Connecting with
                    // Local confidence and no write time.
                    var verifiedByPeer = Volatile.Read(ref sentAny) != 0;
                    PublishSnapshot(verifiedByPeer ? OutputDeliveryState.Writing : OutputDeliveryState.Connecting,
                        verifiedByPeer ? OutputConfidenceLevel.Peer : OutputConfidenceLevel.Local,
                        processId: process.Id, lastWriteAt: verifiedByPeer ? DateTimeOffset.UtcNow : null);
                }
            }
            // Shutdown is capped at 30 seconds: the session token cancels after that, so the wait
            // for completion cannot hang.
            session.CancelAfter(TimeSpan.FromSeconds(30));
            process.StandardInput.Close();
            await SrtRemuxCompletion.WaitAsync(exitTask, writing, monitor, connection, token);
            var diagnosticsText = await diagnostics;
            // Success needs exit code 0, chunks written and at least one message sent, and only
            // then transport completion, before ordinary completion is recorded.
            if (process.ExitCode != 0)
                throw new IOException($"SRT MPEG-TS remux failed (code {process.ExitCode}): {Summarize(diagnosticsText)}");
            if (!wroteAny || Volatile.Read(ref sentAny) == 0)
                throw new IOException("SRT stopped before submitting any transport packets.");
            await transport.CompleteAsync(token);
            ordinaryCompletion = true;
        }
        catch (Exception exception)
        {
            failure = exception;
            throw;
        }
        finally
        {
            // Cleanup stages run in order: cancel the session, terminate and dispose the remux,
            // drain stdin, drain each helper task, then dispose the transport. After a failure
            // they run through AfterFailureAsync together with the original exception.
            List<Func<ValueTask>> stages =
            [
                () => OwnedProcessShutdown.DrainAsync(session.CancelAsync()),
            ];
            if (process is not null)
            {
                var owned = process;
                stages.Add(async () =>
                {
                    if (processStarted) await OwnedProcessShutdown.TerminateAsync(owned);
                    lock (_processLock)
                    {
                        if (ReferenceEquals(_sessionProcess, owned)) _sessionProcess = null;
                    }
                    owned.Dispose();
                });
            }
            // Stdin is drained in abandon mode when the session failed or its token was cancelled.
            stages.Add(() => stdin.DrainAsync(failure is not null || session.IsCancellationRequested));
            foreach (var awaitedTask in new[] { writing, monitor, exitTask, connection }.OfType<Task>())
            {
                var awaited = awaitedTask;
                stages.Add(async () =>
                {
                    // Faults are tolerated after a session failure, cancellation after the session
                    // token fired, and a connection fault after ordinary completion; anything else
                    // is reported by the release run.
                    try { await OwnedProcessShutdown.DrainAsync(awaited); }
                    catch (Exception) when (awaited.IsCompleted && failure is not null) { }
                    catch (OperationCanceledException) when (awaited.IsCompleted && session.IsCancellationRequested) { }
                    catch (Exception) when (ReferenceEquals(awaited, connection) && awaited.IsCompleted && ordinaryCompletion) { }
                });
            }
            stages.Add(() =>
            {
                transport.Dispose();
                return ValueTask.CompletedTask;
            });
            if (failure is not null) await AsyncResourceRelease.AfterFailureAsync(failure, stages);
            else await AsyncResourceRelease.RunAsync(stages);
            // The SRT completion flag is set only after every cleanup stage has finished without
            // throwing.
            if (ordinaryCompletion)
                Volatile.Write(ref _srtCompleted, 1);
        }
    }
}
