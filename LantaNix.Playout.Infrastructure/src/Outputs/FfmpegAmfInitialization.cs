using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// Observes FFmpeg standard error lines during AMF encoder start-up and reports
/// whether initialisation completed on an actual AMD adapter.
/// </summary>
internal sealed class FfmpegAmfInitialization
{
    private readonly TaskCompletionSource<bool> _completed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _actualAmd;
    /// <summary>
    /// Completes once the "AMF via D3D11." marker is observed: true when an
    /// actual AMF adapter identity was seen before it, otherwise false.
    /// Stays incomplete when the marker never appears.
    /// </summary>
    internal Task<bool> Completed => _completed.Task;
    /// <summary>
    /// Observes one stderr line. Only the first completion marker decides the result.
    /// </summary>
    /// <param name="line">An immutable stderr line.</param>
    internal void ObserveLine(string line)
    {
        // The adapter flag is sticky, so an identity line anywhere before the marker counts, even
        // several lines earlier.
        if (FfmpegOutputCapabilityProbe.HasActualAmfAdapterIdentity(line))
        {
            _actualAmd = true;
        }
        if (line.Contains("AMF via D3D11.", StringComparison.Ordinal))
        {
            // TrySetResult ignores later markers, so the first marker fixes the result;
            // continuations run asynchronously to keep the stderr reader from running awaiting
            // code inline.
            _completed.TrySetResult(_actualAmd);
        }
    }
}
