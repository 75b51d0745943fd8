using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// Sends the remux's MPEG-TS stdout to SRT in messages of whole 188-byte packets, messageBytes at
/// a time; the last, shorter message carries what is left at end of stream.
/// </summary>
internal static class SrtTransportStreamPump
{
    internal static async Task PumpAsync(Stream source, int messageBytes,
        Func<byte[], int, CancellationToken, Task> send, CancellationToken cancellationToken)
    {
        if (messageBytes < 188 || messageBytes % 188 != 0) throw new ArgumentOutOfRangeException(nameof(messageBytes));
        var buffer = new byte[messageBytes];
        var filled = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(filled), cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            filled += read;
            if (filled < buffer.Length) continue;
            await send(buffer, filled, cancellationToken).ConfigureAwait(false);
            buffer = new byte[messageBytes];
            filled = 0;
        }
        var whole = filled / 188 * 188;
        if (whole > 0) await send(buffer, whole, cancellationToken).ConfigureAwait(false);
        if (filled != whole) throw new IOException("The SRT remux ended inside an MPEG-TS packet.");
    }
}

/// <summary>
/// Watches each stdin write to the remux against the pump, the process and the connection, so a
/// write never stays blocked after one of them failed; the last write is drained on release.
/// </summary>
internal sealed class SrtRemuxIo
{
    private Task? _pending;

    internal async Task ObserveAsync(Task operation, Task writing, Task exit, Task connection, CancellationToken cancellationToken)
    {
        _pending = operation;
        var first = await Task.WhenAny(operation, writing, exit, connection, Task.Delay(Timeout.Infinite, cancellationToken))
            .ConfigureAwait(false);
        if (ReferenceEquals(first, operation))
        {
            await operation.ConfigureAwait(false);
            return;
        }
        // The failing side is observed first so its own error surfaces.
        await first.ConfigureAwait(false);
        throw new IOException("The SRT remux stopped while its input was being written.");
    }

    /// <summary>A write left pending by a failed or cancelled session may end with any error.</summary>
    internal async ValueTask DrainAsync(bool abandoned)
    {
        if (_pending is not { } pending) return;
        await OwnedProcessShutdown.DrainAsync(pending, observeFailure: !abandoned).ConfigureAwait(false);
    }
}

/// <summary>Waits for the remux to exit and its output and diagnostics to finish, unless the link fails first.</summary>
internal static class SrtRemuxCompletion
{
    internal static async Task WaitAsync(Task exit, Task writing, Task diagnostics, Task connection, CancellationToken cancellationToken)
    {
        var finished = Task.WhenAll(exit, writing, diagnostics);
        var first = await Task.WhenAny(finished, connection).WaitAsync(cancellationToken).ConfigureAwait(false);
        if (ReferenceEquals(first, connection)) await connection.ConfigureAwait(false);
        await finished.ConfigureAwait(false);
    }
}

/// <summary>
/// Before any encoder starts, every enabled SRT destination must have the verified native runtime
/// and options that build with its resolved passphrase.
/// </summary>
internal static class SrtOutputStartPreflight
{
    internal static async Task VerifyAsync(string ffmpegPath, IReadOnlyList<OutputEndpoint> endpoints,
        IReadOnlyDictionary<string, string>? endpointSecrets, CancellationToken cancellationToken)
    {
        var srt = endpoints.Where(endpoint => endpoint.Protocol == OutputProtocol.Srt).ToArray();
        if (srt.Length == 0) return;
        await SrtNativeRuntime.VerifyDirectoryAsync(SrtNativeRuntime.DirectoryFor(ffmpegPath), cancellationToken).ConfigureAwait(false);
        foreach (var endpoint in srt)
        {
            var passphrase = endpoint.PassphraseSecretReference is { } reference ? endpointSecrets?.GetValueOrDefault(reference) : null;
            using var _ = SrtOutputOptions.Create(endpoint, passphrase, validateOutboundLocalAddress: true);
        }
    }
}
