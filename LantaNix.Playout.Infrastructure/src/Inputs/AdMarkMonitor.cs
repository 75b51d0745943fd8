/*
 * Runs one or two background FFmpeg listeners against a live input and turns what they print on
 * standard output into ad marks: SCTE-35 cues read from a transport or data stream, or DTMF digits
 * heard in 8 kHz mono PCM. Start may put a local relay in front of an HLS source, then launches
 * one looping task per enabled detector. Each pass of a loop prepares a per-attempt transport,
 * starts FFmpeg, reads its output while draining standard error, maps the exit to a diagnostic
 * code, releases everything and waits before listening again. DisposeAsync cancels the shared
 * lifetime token, waits for the loops, then releases the relay.
 */
using System.Diagnostics;
using System.Globalization;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Inputs;

/// <summary>
/// A second, quiet client of a LIVE input whose only job is to listen. This is not a preview and
/// its output is never shown. It exists so an inserted ad can be triggered from the marks the
/// programme carries: SCTE-35 splice cues or DTMF tones.
///
/// Deliberately small. The programme's decode, its clock of record and its recovery are the
/// listener's business and the listener's alone; this raises an event and carries on.
///
/// Lifecycle: one FFmpeg per signal, until the monitor is disposed. A listener that exits is
/// restarted at one bounded cadence for every failure, and its cause is reported as a diagnostic.
/// </summary>
public sealed class AdMarkMonitor : IAsyncDisposable
{
    /// <summary>
    /// Pause between a listener's exit and its next launch, the same for every cause; cancelling
    /// the lifetime token cuts it short.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Set once by DisposeAsync through OnceAsync on _disposeGate; Start checks it under the same
    /// lock, so no listener can start once disposal has begun.
    /// </summary>
    private Task? _disposal;
    private readonly string _ffmpegPath;
    private readonly LiveInputExecutionDescriptor _descriptor;
    /// <summary>
    /// Starts as the caller's descriptor and is replaced in Start by one aimed at the local HLS
    /// relay; StartFfmpeg uses it whenever no RTSP or RTMP descriptor is passed in.
    /// </summary>
    private LiveInputExecutionDescriptor _transportDescriptor;
    /// <summary>
    /// Result of LiveInputAuthenticationRuntime.Validate, used only to build the HLS relay in
    /// Start.
    /// </summary>
    private readonly global::LantaNix.Playout.Domain.Inputs.LiveInput? _authenticatedInput;
    private readonly LiveInputAuthenticationCredentials? _authentication;
    private readonly LiveInputCertificateAuthorities? _certificateAuthorities;
    private readonly Func<LiveInputExecutionDescriptor, ManagedLiveInputTlsTransport>? _tlsFactory;
    /// <summary>
    /// Created in Start and kept until DisposeAsync, so it outlives every FFmpeg restart, unlike
    /// the per-attempt transports built inside RunEarAsync.
    /// </summary>
    private AuthenticatedHlsRelay? _authenticatedRelay;
    private readonly string? _passphrase;
    private readonly bool _watchScte35;
    private readonly bool _watchDtmf;
    private readonly Action<AdMark> _onMark;
    private readonly Action<string, string>? _onDiagnostic;
    private readonly object _disposeGate = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// One task per enabled detector, added under the lock in Start and awaited together during
    /// disposal.
    /// </summary>
    private readonly List<Task> _ears = [];
    /// <summary>
    /// 0 until Start runs once; afterwards Start returns without doing anything.
    /// </summary>
    private int _started;

    /// <summary>
    /// Optional; when null no timing records are made.
    /// </summary>
    internal ProgramTimingTrace? Timing { get; set; }

    /// <summary>
    /// Passes no TLS factory, so RunEarAsync builds the managed TLS transport itself; the internal
    /// overload lets a factory be supplied instead.
    /// </summary>
    public AdMarkMonitor(
        string ffmpegPath, LiveInputExecutionDescriptor descriptor,
        string? passphrase, bool watchScte35, bool watchDtmf, Action<AdMark> onMark,
        Action<string, string>? onDiagnostic = null,
        LiveInputAuthenticationCredentials? authentication = null,
        LiveInputCertificateAuthorities? certificateAuthorities = null) : this(
            ffmpegPath, descriptor, passphrase, watchScte35, watchDtmf, onMark,
            onDiagnostic, authentication, certificateAuthorities, tlsFactory: null)
    {
    }

    internal AdMarkMonitor(
        string ffmpegPath, LiveInputExecutionDescriptor descriptor,
        string? passphrase, bool watchScte35, bool watchDtmf, Action<AdMark> onMark,
        Action<string, string>? onDiagnostic, LiveInputAuthenticationCredentials? authentication,
        LiveInputCertificateAuthorities? certificateAuthorities,
        Func<LiveInputExecutionDescriptor, ManagedLiveInputTlsTransport>? tlsFactory)
    {
        // Resolved once, so every restart launches the same executable path.
        _ffmpegPath = Path.GetFullPath(ffmpegPath);
        _descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        // Both validations run in the constructor, so bad trust or credential settings throw
        // before any process exists.
        LiveInputCertificateTrustRuntime.Validate(descriptor, certificateAuthorities);
        _authenticatedInput = LiveInputAuthenticationRuntime.Validate(descriptor, authentication);
        // Credentials are accepted only where RunEarAsync or Start has a path for them: the HLS
        // relay, PrivateRtmpInput, or AuthenticatedRtspRelay.
        if (authentication is not null &&
            descriptor.Protocol is not LiveInputProtocol.Hls and not LiveInputProtocol.Rtmp
                and not LiveInputProtocol.Rtsp)
        {
            throw new PreparedMediaSourceException(
                "engine.live.authentication_unavailable",
                "Protected authentication is not supported by this transport.");
        }
        _authentication = authentication;
        _certificateAuthorities = certificateAuthorities;
        _tlsFactory = tlsFactory;
        _transportDescriptor = descriptor;
        _passphrase = passphrase;
        _watchScte35 = watchScte35;
        _watchDtmf = watchDtmf;
        _onMark = onMark ?? throw new ArgumentNullException(nameof(onMark));
        _onDiagnostic = onDiagnostic;
    }

    public void Start()
    {
        lock (_disposeGate)
        {
            ObjectDisposedException.ThrowIf(_disposal is not null, this);
            if (_started is not 0) return;
            // The relay is built only when some detector is enabled; with both flags false, Start
            // creates neither a relay nor any task.
            if (_descriptor.Protocol == LiveInputProtocol.Hls
                && (_watchScte35 || _watchDtmf))
            {
                _authenticatedRelay = _certificateAuthorities is null
                    ? new AuthenticatedHlsRelay(_authenticatedInput!, _authentication)
                    : new AuthenticatedHlsRelay(
                        _authenticatedInput!, _authentication, _certificateAuthorities);
                // FFmpeg reads the relay's local playlist and is handed no credentials or secret
                // reference of its own.
                _transportDescriptor = _descriptor with
                {
                    SourceUri = _authenticatedRelay.LocalPlaylistUri.AbsoluteUri,
                    AuthenticationMode = LiveInputAuthenticationMode.None,
                    AuthenticationSecretReference = null
                };
            }
            // Set inside the lock before any task is queued, so a concurrent second Start cannot
            // launch duplicate listeners.
            _started = 1;
            // Each loop runs on the thread pool, so Start returns without waiting for FFmpeg to
            // launch.
            if (_watchScte35) _ears.Add(Task.Run(() =>
                RunOwnedEarAsync("scte35", ReadScteAsync, _lifetime.Token)));
            if (_watchDtmf) _ears.Add(Task.Run(() =>
                RunOwnedEarAsync("dtmf", ReadDtmfAsync, _lifetime.Token)));
        }
    }

    /// <summary>
    /// Reports an unconfirmed release as a diagnostic, then rethrows so the ear task faults and
    /// disposal observes it; an exception from the callback is swallowed so it cannot replace the
    /// original failure.
    /// </summary>
    private async Task RunOwnedEarAsync(
        string detector, Func<Process, CancellationToken, Task> read,
        CancellationToken cancellationToken)
    {
        try
        {
            await RunEarAsync(detector, read, cancellationToken);
        }
        catch (Exception failure) when (AsyncResourceRelease.IsUnconfirmed(failure))
        {
            // The detector task and its FFmpeg both have an unconfirmed
            // outcome. Monitor disposal is the deliberate boundary that is
            // allowed to wait on this private lifetime.
            try { _onDiagnostic?.Invoke(detector, "trigger.listener_stop_unconfirmed"); }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// One detector, forever until cancelled: listen, read till EOF, wait, listen again. The loop
    /// is the whole reconnection story because a listener staying up is all the operator needs.
    /// </summary>
    private async Task RunEarAsync(
        string detector, Func<Process, CancellationToken, Task> read, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Declared outside the try so the finally block can release whatever was created
            // before a failure.
            Process? process = null;
            Task<string>? stderr = null;
            ManagedLiveInputTlsTransport? managedTls = null;
            AuthenticatedRtspRelay? authenticatedRtsp = null;
            using PrivateRtmpInput? privateRtmp = _descriptor.Protocol == LiveInputProtocol.Rtmp
                && _authentication is not null
                ? new PrivateRtmpInput(_descriptor, _authentication) : null;
            try
            {
                // Built only when a PrivateRtmpInput exists: a copy with authentication removed,
                // since that object carries the credentials instead of FFmpeg.
                var rtspDescriptor = privateRtmp is null
                    ? null
                    : _descriptor with
                    {
                        AuthenticationMode = LiveInputAuthenticationMode.None,
                        AuthenticationSecretReference = null
                    };
                // At most one of the RTSP relay and the managed TLS transport is created per
                // attempt, and the RTSP relay takes precedence.
                if (_descriptor.Protocol == LiveInputProtocol.Rtsp
                    && _authentication is not null)
                {
                    authenticatedRtsp = new AuthenticatedRtspRelay(
                        _descriptor, _authentication, _certificateAuthorities);
                }
                else if (ManagedLiveInputTlsTransport.RequiresTransport(_descriptor))
                {
                    // SslProtocols.None leaves the protocol version to the operating system.
                    managedTls = _tlsFactory is null
                        ? new ManagedLiveInputTlsTransport(
                            rtspDescriptor ?? _descriptor, _certificateAuthorities,
                            System.Security.Authentication.SslProtocols.None)
                        : _tlsFactory(rtspDescriptor ?? _descriptor);
                }
                // One timestamp anchors both timing records, so the second measures process
                // start-up time.
                var started = Stopwatch.GetTimestamp();
                Timing?.Record($"mark-{detector}:starting", -1, -1, started);
                // The RTSP relay's decoder descriptor wins, then the RTMP copy; if both are null,
                // StartFfmpeg falls back to _transportDescriptor.
                process = StartFfmpeg(detector, managedTls,
                    authenticatedRtsp?.DecoderDescriptor ?? rtspDescriptor,
                    privateRtmp);
                Timing?.Record($"mark-{detector}:process-started", -1, -1, started);
                // Standard error is read alongside the detector so it cannot stall FFmpeg;
                // a bounded record of it explains a listener that exits.
                stderr = ReadDiagnosticsAsync(process.StandardError, managedTls,
                    cancellationToken, authenticatedRtsp, privateRtmp != null);
                // Awaited in full before the detector begins reading standard output.
                if (privateRtmp is not null)
                {
                    await privateRtmp.SendAsync(process, cancellationToken);
                }
                // The reader returns at end of stream; waiting for exit afterwards makes the
                // stderr task and failure states final before classification.
                await read(process, cancellationToken);
                await process.WaitForExitAsync(cancellationToken);
                var diagnostics = await stderr;
                // The first matching cause wins: RTMP diagnostics, RTSP relay failure, managed TLS
                // failure, HLS relay TLS verification, absent stream text, otherwise a plain
                // restart. A stderr line saying "matches no streams" alongside a managed TLS
                // failure therefore reports the TLS code.
                if (privateRtmp is not null &&
                    PrivateRtmpInput.FailureFromDiagnostics(diagnostics) is { } rtmpFailure)
                    _onDiagnostic?.Invoke(detector, rtmpFailure.Code);
                else if (authenticatedRtsp?.Failure is { } rtspFailure)
                    _onDiagnostic?.Invoke(detector, rtspFailure.Code);
                else if (managedTls?.Failure is { } failure)
                    _onDiagnostic?.Invoke(detector, failure.Code);
                else if (_authenticatedRelay?.LastFailureCode
                    is "engine.live.tls_verification_failed")
                    _onDiagnostic?.Invoke(detector, "engine.live.tls_verification_failed");
                else if (diagnostics.Contains("matches no streams", StringComparison.OrdinalIgnoreCase)
                    || diagnostics.Contains("does not contain any stream",
                        StringComparison.OrdinalIgnoreCase))
                    _onDiagnostic?.Invoke(detector, "trigger.stream_absent");
                else
                    _onDiagnostic?.Invoke(detector, "trigger.listener_restarting");
            }
            catch (OperationCanceledException canceled) when (cancellationToken.IsCancellationRequested
                && !AsyncResourceRelease.IsUnconfirmed(canceled)) { break; }
            catch (Exception failure) when (!AsyncResourceRelease.IsUnconfirmed(failure))
            {
                // With no callback nothing is reported. RTSP reports its relay code or a generic
                // exchange code; inputs without managed TLS report the exception message; TLS
                // inputs try the transport's code, then the exception's own code, then a generic
                // TLS code. Unconfirmed failures skip this block and reach RunOwnedEarAsync.
                if (_onDiagnostic is null) { }
                else if (authenticatedRtsp is not null)
                    _onDiagnostic(
                        detector,
                        authenticatedRtsp.Failure?.Code
                            ?? "engine.live.rtsp.exchange_invalid");
                else _onDiagnostic(
                    detector,
                    !ManagedLiveInputTlsTransport.RequiresTransport(_descriptor)
                        ? "trigger.listener_failed: " + failure.Message
                        : managedTls?.Failure?.Code
                        ?? (failure as PreparedMediaSourceException)?.Code
                        ?? "engine.live.tls_transport_failed");
            }
            finally
            {
                // Order matters: terminate FFmpeg, drain stderr, dispose the process, then the TLS
                // transport and RTSP relay. Terminating first closes the pipe the stderr reader is
                // waiting on. The PrivateRtmpInput is released by its using declaration when the
                // pass ends.
                var cleanup = new List<Func<ValueTask>>();
                if (process is not null)
                {
                    cleanup.Add(() => OwnedProcessShutdown.TerminateAsync(process));
                }
                if (stderr is not null)
                {
                    cleanup.Add(() => OwnedProcessShutdown.DrainAsync(stderr, observeFailure: true));
                }
                if (process is not null)
                {
                    cleanup.Add(() =>
                    {
                        process.Dispose();
                        return ValueTask.CompletedTask;
                    });
                }
                if (managedTls is not null)
                {
                    cleanup.Add(managedTls.DisposeAsync);
                }
                if (authenticatedRtsp is not null)
                {
                    cleanup.Add(authenticatedRtsp.DisposeAsync);
                }
                await AsyncResourceRelease.RunAsync(cleanup);
            }
            // Runs after every pass, clean exit or failure; cancellation during the wait ends the
            // loop. The cancellation break above skips this wait.
            try { await Task.Delay(RetryDelay, cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// HLS output arrives as MPEG-TS, the clocked form from BuildListenerArguments; other protocols
    /// deliver the raw data stream, which is assembled into sections. Both give marks with no
    /// digit.
    /// </summary>
    private async Task ReadScteAsync(Process process, CancellationToken cancellationToken)
    {
        if (_descriptor.Protocol == LiveInputProtocol.Hls)
        {
            await Scte35ClockedTransportReader.ReadAsync(
                process.StandardOutput.BaseStream,
                mark => Raise(new AdMark("scte35", mark.IsAdStart, null, mark.BreakDurationSeconds)),
                cancellationToken);
            return;
        }
        // Kept across reads so a section split between two reads is still assembled.
        var assembler = new Scte35SectionAssembler();
        var buffer = new byte[4096];
        var stream = process.StandardOutput.BaseStream;
        while (!cancellationToken.IsCancellationRequested)
        {
            var count = await stream.ReadAsync(buffer, cancellationToken);
            // Zero bytes means FFmpeg closed standard output; returning hands control back to the
            // exit wait in RunEarAsync.
            if (count <= 0) return;
            foreach (var mark in assembler.Feed(buffer.AsSpan(0, count)))
                Raise(new AdMark("scte35", mark.IsAdStart, null, mark.BreakDurationSeconds));
        }
    }

    private async Task ReadDtmfAsync(Process process, CancellationToken cancellationToken)
    {
        // Must match the -ar 8000 that BuildListenerArguments requests for the DTMF path.
        var detector = new DtmfDetector(8000);
        var bytes = new byte[8192];
        // One slot more than the pairs in a full read, leaving room for the sample completed from
        // a carried byte.
        var samples = new short[bytes.Length / 2 + 1];
        // -1 means no pending byte; otherwise it holds the low byte of a split sample.
        var carry = -1;
        long totalSamples = 0;
        var stream = process.StandardOutput.BaseStream;
        while (!cancellationToken.IsCancellationRequested)
        {
            var count = await stream.ReadAsync(bytes, cancellationToken);
            if (count <= 0) return;
            var sampleCount = 0;
            var offset = 0;
            // A 16-bit sample may straddle two reads; its low byte is carried over.
            if (carry >= 0)
            {
                // Little-endian: the carried byte is low. Carry 0x34 followed by 0x12 gives
                // 0x1234.
                samples[sampleCount++] = (short)(carry | bytes[0] << 8);
                carry = -1;
                offset = 1;
            }
            // With count 5 and no carry, pairs 0–1 and 2–3 become samples and byte 4 is carried
            // into the next read.
            for (; offset + 1 < count; offset += 2)
                samples[sampleCount++] = (short)(bytes[offset] | bytes[offset + 1] << 8);
            if (offset < count) carry = bytes[offset];
            var previousSamples = totalSamples;
            totalSamples += sampleCount;
            // Records the first batch and each crossing of a whole second at 8000 samples per
            // second; going from 7000 to 11096 samples crosses second 1 and records.
            if (previousSamples == 0 || previousSamples / 8000 != totalSamples / 8000)
                Timing?.Record("mark-dtmf:pcm", -1, totalSamples, 0);
            foreach (var digit in detector.Feed(samples.AsSpan(0, sampleCount)))
            {
                Timing?.Record("mark-dtmf:heard", -1, totalSamples, 0);
                // A DTMF mark is always an ad start, carries the digit, and has no duration.
                Raise(new AdMark("dtmf", true, digit, null));
            }
        }
    }

    /// <summary>
    /// A throwing handler becomes a diagnostic, so the reader keeps running and FFmpeg is not
    /// restarted because of it.
    /// </summary>
    private void Raise(AdMark mark)
    {
        try
        {
            _onMark(mark);
        }
        catch (Exception failure)
        {
            _onDiagnostic?.Invoke(mark.Detector, "trigger.handler_failed: " + failure.Message);
        }
    }

    private static Task<string> ReadDiagnosticsAsync(
        StreamReader reader, ManagedLiveInputTlsTransport? transport, CancellationToken token,
        AuthenticatedRtspRelay? authenticatedRtsp = null, bool privateRtmp = false) =>
        DedicatedProcessDiagnostics.RunAsync(reader, (input, cancellation) =>
            ReadDiagnosticsCoreAsync(input, transport, cancellation, authenticatedRtsp,
                privateRtmp), token);

    /// <summary>
    /// An "Input #0" line confirms media to the transport or relay. For RTSP-relay or private-RTMP
    /// runs, raw lines are never kept: only an RTMP code and a "matches no streams" marker, which
    /// is exactly what RunEarAsync's classification reads. Other runs keep the tail of the log.
    /// </summary>
    private static async Task<string> ReadDiagnosticsCoreAsync(
        TextReader reader, ManagedLiveInputTlsTransport? transport, CancellationToken token,
        AuthenticatedRtspRelay? authenticatedRtsp = null, bool privateRtmp = false)
    {
        var retained = new System.Text.StringBuilder();
        while (await reader.ReadLineAsync(token) is { } line)
        {
            if (line.StartsWith("Input #0", StringComparison.Ordinal))
                transport?.ConfirmMediaReady();
            if (line.StartsWith("Input #0", StringComparison.Ordinal))
                authenticatedRtsp?.ConfirmMediaReady();
            if (authenticatedRtsp is not null || privateRtmp)
            {
                if (privateRtmp &&
                    PrivateRtmpInput.SafeDiagnosticCode(line) is { } diagnostic)
                {
                    // Clearing first means only the latest RTMP code survives for
                    // FailureFromDiagnostics.
                    retained.Clear(); retained.Append(diagnostic);
                }
                if (line.Contains("matches no streams", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("does not contain any stream",
                        StringComparison.OrdinalIgnoreCase))
                    retained.AppendLine("matches no streams");
                continue;
            }
            retained.AppendLine(line);
            // Drops the oldest text, keeping the last 16384 characters, where an exit cause is
            // most likely to appear.
            if (retained.Length > 16384)
                retained.Remove(0, retained.Length - 16384);
        }
        return retained.ToString();
    }

    private Process StartFfmpeg(
        string detector, ManagedLiveInputTlsTransport? managedTls = null,
        LiveInputExecutionDescriptor? rtspDescriptor = null,
        PrivateRtmpInput? privateRtmp = null)
    {
        var arguments = BuildListenerArguments(
            detector, rtspDescriptor ?? _transportDescriptor, _passphrase);
        // rtspDescriptor is non-null only for the RTSP relay or private RTMP, which both rely on
        // the "Input #0" line.
        if (managedTls is not null || rtspDescriptor is not null)
        {
            // The managed transport and relays wait for FFmpeg's "Input #0" line,
            // which is only written at the info log level.
            arguments[arguments.IndexOf("-loglevel") + 1] = "info";
            // -nostats stops the progress lines that would otherwise flood standard error at info
            // level.
            arguments.Insert(0, "-nostats");
        }
        var startInfo = new ProcessStartInfo
        {
            FileName = _ffmpegPath, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        // Applied before the list is copied into ArgumentList, so any changes they make to it take
        // effect.
        managedTls?.ConfigureNative(arguments, startInfo);
        privateRtmp?.ConfigureNative(arguments, startInfo);
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        PlayoutProcessMarker.Apply(startInfo);
        var process = new Process { StartInfo = startInfo };
        // A failed start throws; RunEarAsync reports it and retries after RetryDelay.
        if (!process.Start())
            throw new InvalidOperationException("The mark listener's FFmpeg did not start.");
        return process;
    }

    /// <summary>
    /// Produces one of three shapes: clocked HLS SCTE to MPEG-TS, raw SCTE data, or 8 kHz mono PCM
    /// for DTMF, each written to standard output.
    /// </summary>
    internal static List<string> BuildListenerArguments(
        string detector, LiveInputExecutionDescriptor descriptor, string? passphrase)
    {
        // Only HLS SCTE is clocked; it keeps timing and drops +nobuffer and read-rate throttling.
        var clocked = detector == "scte35" && descriptor.Protocol == LiveInputProtocol.Hls;
        var arguments = new List<string>
        {
            // +discardcorrupt: an in-progress segment whose final packet is still
            // being written would otherwise make FFmpeg declare the rendition
            // corrupt and exit. The packet itself is worthless; the next one is not.
            "-nostdin", "-hide_banner", "-loglevel", "warning",
            "-fflags", clocked
                ? "+genpts+discardcorrupt"
                : "+genpts+discardcorrupt+nobuffer",
            "-flags", "low_delay", "-probesize", "1000000", "-analyzeduration", "1000000"
        };
        // A live origin's playlist advances against the wall clock, but this
        // process would otherwise demux the HLS rendition as fast as its link
        // allows. The clocked SCTE path is left unthrottled.
        if (descriptor.Protocol == LiveInputProtocol.Hls && !clocked)
        {
            // Reads at native speed with no initial burst, letting the process keep pace with the
            // origin's playlist.
            arguments.AddRange([
                "-readrate", "1", "-readrate_initial_burst", "0", "-readrate_catchup", "1"]);
        }
        // Protocol options go before -i because FFmpeg applies input options to the input that
        // follows them.
        FfmpegPreparedLiveSource.AddProtocolInputArguments(
            arguments, descriptor, passphrase);
        arguments.AddRange(["-i", descriptor.SourceUri]);
        if (clocked)
        {
            // Copies the first data stream and, when present, the first video and audio stream
            // into MPEG-TS, with the data stream given stream id 496. The zero mux delay and
            // preload and the tiny interleave delta keep the muxer from holding packets back.
            arguments.AddRange(new[]
            {"-map", "0:d:0", "-map", "0:v:0?", "-map", "0:a:0?", "-c", "copy",
             "-streamid", "0:496",
             "-max_interleave_delta", "1",
             "-muxdelay", "0", "-muxpreload", "0", "-f", "mpegts", "pipe:1"});
        }
        else if (detector == "scte35")
        {
            // Copies the first data stream's bytes unchanged for Scte35SectionAssembler.
            arguments.AddRange(["-map", "0:d:0", "-c", "copy", "-f", "data", "pipe:1"]);
        }
        else
        {
            // First audio stream only, downmixed to mono at 8 kHz as signed 16-bit little-endian,
            // the layout ReadDtmfAsync decodes.
            arguments.AddRange(["-map", "0:a:0", "-vn",
                "-ac", "1", "-ar", 8000.ToString(CultureInfo.InvariantCulture),
                "-f", "s16le", "pipe:1"]);
        }
        return arguments;
    }

    /// <summary>
    /// OnceAsync on _disposeGate makes repeated calls share a single disposal.
    /// </summary>
    public ValueTask DisposeAsync() => AsyncResourceRelease.OnceAsync(
        _disposeGate, ref _disposal, DisposeResourcesAsync);

    /// <summary>
    /// Cancels first, then waits for the ears, which release their own processes. The HLS relay is
    /// disposed only once no FFmpeg reads it, and the token source is disposed last because the
    /// loops use its token.
    /// </summary>
    private async Task DisposeResourcesAsync()
    {
        var releases = new List<Func<ValueTask>>
        {
            () => OwnedProcessShutdown.DrainAsync(_lifetime.CancelAsync()),
            () => OwnedProcessShutdown.DrainAsync(Task.WhenAll(_ears))
        };
        if (_authenticatedRelay is not null)
            releases.Add(_authenticatedRelay.DisposeAsync);
        releases.Add(() => { _lifetime.Dispose(); return ValueTask.CompletedTask; });
        await AsyncResourceRelease.RunAsync(releases);
    }
}
