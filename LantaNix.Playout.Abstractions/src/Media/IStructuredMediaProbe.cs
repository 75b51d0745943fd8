namespace LantaNix.Playout.Abstractions.Media;

/// <summary>Stable, presentation-neutral categories for media probe failures.</summary>
public enum MediaProbeFailureKind
{
	/// <summary>No probe failure occurred.</summary>
	None = 0,

	/// <summary>The request or runtime contract is invalid.</summary>
	InvalidRequest,

	/// <summary>A verified bundled runtime was unavailable.</summary>
	ToolUnavailable,

	/// <summary>The exact process deadline elapsed.</summary>
	Timeout,

	/// <summary>The process exited unsuccessfully or could not be started.</summary>
	ProcessFailure,

	/// <summary>The declared process output limit was exceeded.</summary>
	OutputTooLarge,

	/// <summary>Produced output was not the expected structured report.</summary>
	MalformedOutput,

	/// <summary>The local source was absent or locally inaccessible.</summary>
	SourceUnavailable,

	/// <summary>Service shutdown or caller cancellation requested termination.</summary>
	Cancelled
}

/// <summary>
///     Reads one local source with the bundled FFmpeg/FFprobe pair using exact argument
///     arrays, a closed descriptor set, and enforced timeout and output limits.
/// </summary>
public interface IStructuredMediaProbe
{
	/// <summary>Executes a validated, no-window metadata probe.</summary>
	Task<MediaProbeResult> ProbeAsync(MediaProbeRequest request, CancellationToken cancellationToken = default);
}
