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

/// <summary>Terminal, non-executing result of exact-argv structured probing.</summary>
public sealed record MediaProbeResult(
	bool Succeeded,
	MediaProbeFailureKind FailureKind,
	string? Stdout,
	string? Stderr,
	string? ErrorCode,
	string? ErrorMessage);

