/*
 * Receives SRT messages from a native transport and writes each one into a decoder process's
 * standard input until the shared lifetime token is cancelled. Start launches the pump once per
 * instance. DisposeAsync cancels that token, waits for the pump within a timeout, and then
 * disposes the options and token source. A read failure is kept as a sanitized
 * PreparedMediaSourceException that holds only the stage, the exception type name and the message
 * count, while a failure to release the pump's resources is kept so disposal can rethrow it.
 */
namespace LantaNix.Playout.Infrastructure.Inputs;

using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Outputs;
using System.Diagnostics;
using System.IO;

/// <summary>Connects the mode-specific source and pumps packets without log exposure.</summary>
internal sealed class OwnedSrtLiveInput : IAsyncDisposable
{
    private readonly SrtOutputOptions _options;
    private readonly string _package;
    private readonly object _disposeGate = new();
    private readonly CancellationTokenSource _lifetime = new();
    private Task? _disposal, _pump;
    private Exception? _releaseFailure;
    private PreparedMediaSourceException? _failure;

    /// <summary>
    /// The pump task writes this field on another thread, so readers use a volatile read.
    /// </summary>
    internal PreparedMediaSourceException? Failure => Volatile.Read(ref _failure);

    internal OwnedSrtLiveInput(string ffmpegPath, LiveInputExecutionDescriptor descriptor, string? passphrase)
    {
        _package = SrtNativeRuntime.DirectoryFor(ffmpegPath);
        _options = SrtOutputOptions.CreateInput(descriptor, passphrase, requireResolvedSecret: true);
    }

    internal void Start(Process decoder)
    {
        // Start shares the dispose gate with DisposeAsync, so it cannot begin a pump after
        // disposal has started, and a second call on the same instance throws.
        lock (_disposeGate)
        {
            ObjectDisposedException.ThrowIf(_disposal is not null, this);
            if (_pump is not null) throw new InvalidOperationException("The SRT receiver already owns a decoder.");
            _pump = PumpAsync(decoder.StandardInput.BaseStream);
        }
    }

    private async Task PumpAsync(Stream input)
    {
        SrtOutputTransport? transport = null;
        // Names the step that was running so a failure message can say where the source broke.
        var stage = "connection";
        long messages = 0;
        try
        {
            transport = await SrtOutputTransport.ConnectAsync(_package, _options, _lifetime.Token);
            // One buffer is reused for every message. Each write is awaited before the next
            // receive overwrites it, and only the first count bytes are forwarded.
            var buffer = new byte[1456];
            for (;;)
            {
                stage = "receive";
                var count = await transport.ReceiveAsync(buffer, _lifetime.Token);
                // Counts only completed receives. For example, a pipe failure after three receives
                // reports "received messages: 3".
                messages++;
                stage = "decoder pipe";
                await input.WriteAsync(buffer.AsMemory(0, count), _lifetime.Token);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (!AsyncResourceRelease.IsUnconfirmed(exception))
        {
            // Errors that arrive while shutdown is already cancelling the pump are not reported as
            // source failures.
            if (!_lifetime.IsCancellationRequested)
            {
                Volatile.Write(ref _failure, new PreparedMediaSourceException(
                    "engine.live.read_failed",
                    "The SRT source failed during " + stage + " (" + exception.GetType().Name + "; received messages: " + messages + ")."));
            }
        }
        finally
        {
            try
            {
                // Releases the transport and then the decoder's stdin, which gives the decoder end
                // of input.
                await AsyncResourceRelease.RunAsync(
                    () => { transport?.Dispose(); return ValueTask.CompletedTask; },
                    input.DisposeAsync);
            }
            catch (Exception exception)
            {
                // Kept so ReleaseResourcesAsync can surface it; the rethrow also faults the pump
                // task.
                _releaseFailure = exception;
                throw;
            }
        }
    }

    public ValueTask DisposeAsync() => AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, async () =>
    {
        // Cancellation starts first, and the release then waits on both the cancellation and the
        // pump.
        var releasing = ReleaseResourcesAsync(_lifetime.CancelAsync());
        // Reading Exception marks a faulted release as observed, so a task left running after the
        // timeout does not end up unobserved.
        _ = releasing.ContinueWith(static completed => completed.Exception,
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted |
            TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // If the release is still pending at the timeout, disposal reports that release is
        // unconfirmed. If it finished, faulted, during the wait, the error is swallowed here and
        // rethrown by the final await.
        try { await releasing.WaitAsync(OwnedProcessShutdown.Timeout); }
        catch (TimeoutException timeout) when (!releasing.IsCompleted)
        { throw new RuntimeResourceReleaseException(timeout, new IOException("The SRT receiver is still pending; resource release cannot be confirmed.")); }
        catch (Exception) when (releasing.IsCompleted) { }
        await releasing;
    });

    private async Task ReleaseResourcesAsync(Task cancellation)
    {
        // _pump is null when Start was never called.
        Task[] stopping = [cancellation, _pump ?? Task.CompletedTask];
        Exception? failure = null;
        try { await Task.WhenAll(stopping); }
        catch (Exception exception) { failure = exception; }
        // The first step rethrows a pump or cancellation failure, or else a recorded release
        // failure, and the options and the lifetime source are disposed after the pump has
        // stopped.
        await AsyncResourceRelease.RunAsync(
            () => failure is null && _releaseFailure is null
                ? ValueTask.CompletedTask
                : ValueTask.FromException(failure ?? _releaseFailure!),
            () => { _options.Dispose(); return ValueTask.CompletedTask; },
            () => { _lifetime.Dispose(); return ValueTask.CompletedTask; });
    }
}
