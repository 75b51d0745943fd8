namespace LantaNix.Playout.Abstractions.Media;

/// <summary>Describes a bounded local metadata request without starting playout I/O.</summary>
public sealed record MediaProbeRequest(
	string SourcePath,
	int MaximumOutputBytes,
	TimeSpan ExecutionTimeout,
	string? AlreadyOpenSourceHandle = null,
	long? AlreadyOpenSourceIdentity = null)
{
	/// <summary>Validates all request bounds before a provider inspects local state.</summary>
	public void Validate()
	{
		// The path must be non-blank and fully qualified, so a relative path is never resolved
		// against the host's working directory. Null, empty and whitespace-only paths fail here
		// before any provider touches the file system.
		if (string.IsNullOrWhiteSpace(SourcePath) || !Path.IsPathFullyQualified(SourcePath))
			throw new ArgumentException("A fully qualified local source path is required.",
				nameof(SourcePath));
		// The output cap is inclusive from one byte to 64 MiB (67,108,864 bytes). Zero, negative
		// values and anything larger are rejected, so a provider's output buffer always has a
		// positive, bounded size.
		if (MaximumOutputBytes is < 1 or > 64 * 1024 * 1024)
			throw new ArgumentOutOfRangeException(nameof(MaximumOutputBytes));
		// The timeout must be strictly positive and at most ten minutes inclusive. A zero or
		// negative span would expire at once, and TimeSpan.FromMinutes(10) itself is still
		// accepted.
		if (ExecutionTimeout <= TimeSpan.Zero || ExecutionTimeout > TimeSpan.FromMinutes(10))
			throw new ArgumentOutOfRangeException(nameof(ExecutionTimeout));
	}
}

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

/// <summary>Terminal, non-executing result of exact-argv structured probing.</summary>
public sealed record MediaProbeResult(
	bool Succeeded,
	MediaProbeFailureKind FailureKind,
	string? Stdout,
	string? Stderr,
	string? ErrorCode,
	string? ErrorMessage);

/// <summary>
///     Reads one local source with the bundled FFmpeg/FFprobe pair using exact argument
///     arrays, a closed descriptor set, and enforced timeout and output limits.
/// </summary>
public interface IStructuredMediaProbe
{
	/// <summary>Executes a validated, no-window metadata probe.</summary>
	Task<MediaProbeResult> ProbeAsync(MediaProbeRequest request, CancellationToken cancellationToken = default);
}
