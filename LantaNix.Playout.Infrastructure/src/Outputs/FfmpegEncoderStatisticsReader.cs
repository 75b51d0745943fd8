using System.Text;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// Collects a bounded tail of FFmpeg standard error. A line ends at a newline
/// or a carriage return; the oldest text is dropped once the bound is exceeded.
/// </summary>
public sealed class FfmpegEncoderStatisticsReader
{
    private const int MaximumDiagnosticCharacters = 16 * 1024;
    private readonly StringBuilder _diagnostics = new();
    private readonly object _gate = new();
    /// <summary>
    /// Current bounded diagnostic snapshot.
    /// </summary>
    public string GetDiagnostics()
    {
        lock (_gate)
        {
            return _diagnostics.ToString();
        }
    }
    /// <summary>
    /// Reads to end of stream, cancellation or stream error.
    /// </summary>
    /// <param name="stderr">Redirected FFmpeg standard error stream.</param>
    /// <param name="cancellationToken">Reader cancellation.</param>
    /// <param name="onLine">Optional callback invoked for every completed line.</param>
    public Task ReadAsync(TextReader stderr, CancellationToken cancellationToken, Action<string>? onLine = null)
    {
        ArgumentNullException.ThrowIfNull(stderr);
        // A synchronous file-backed reader would block a pool thread on every read, so it is
        // handed to a dedicated diagnostics runner instead.
        if (stderr is StreamReader { BaseStream: FileStream { IsAsync: false } })
        {
            return DedicatedProcessDiagnostics.RunAsync(stderr, async (input, token) =>
            {
                await ReadCoreAsync(input, token, onLine).ConfigureAwait(false);
            }, cancellationToken);
        }
        return ReadCoreAsync(stderr, cancellationToken, onLine);
    }
    private async Task ReadCoreAsync(
        TextReader stderr, CancellationToken cancellationToken, Action<string>? onLine)
    {
        ArgumentNullException.ThrowIfNull(stderr);
        var buffer = new char[1024];
        var line = new StringBuilder(256);
        while (true)
        {
            int count;
            try
            {
                count = await stderr.ReadAsync(buffer.AsMemory(), cancellationToken);
            }
            catch (Exception exception) when (
                exception is OperationCanceledException or ObjectDisposedException or IOException)
            {
                return;
            }
            if (count == 0)
            {
                break;
            }
            for (var index = 0; index < count; index++)
            {
                var character = buffer[index];
                // A carriage return ends a line too, so FFmpeg progress updates each become a
                // line; a CRLF pair yields an empty line, which Accept skips but onLine still
                // receives.
                if (character is '\n' or '\r')
                {
                    var completed = line.ToString();
                    Accept(completed);
                    onLine?.Invoke(completed);
                    line.Clear();
                }
                else
                {
                    line.Append(character);
                }
            }
        }
        // Text after the last terminator is kept only on a normal end of stream.
        Accept(line.ToString());
        if (line.Length > 0)
        {
            onLine?.Invoke(line.ToString());
        }
    }
    private void Accept(string line)
    {
        if (line.Length == 0)
        {
            return;
        }
        lock (_gate)
        {
            _diagnostics.AppendLine(line);
            // Trimming keeps the newest 16384 characters; the cut can fall mid-line, so the
            // snapshot may start with a partial line.
            if (_diagnostics.Length > MaximumDiagnosticCharacters)
            {
                _diagnostics.Remove(0, _diagnostics.Length - MaximumDiagnosticCharacters);
            }
        }
    }
}
