using LantaNix.Playout.Domain.Installation;

namespace LantaNix.Playout.Abstractions.Media;

/// <summary>Describes the closed failure categories at the local media-engine trust boundary.</summary>
public enum MediaRuntimeFailureKind
{
	/// <summary>No runtime failure has occurred.</summary>
	None = 0,

	/// <summary>The required bundled-runtime manifest is missing.</summary>
	ManifestMissing,

	/// <summary>The bundled manifest could not be parsed as expected data.</summary>
	ManifestMalformed,

	/// <summary>The bundled manifest uses an unsupported schema version.</summary>
	UnsupportedManifest,

	/// <summary>A manifest entry would resolve outside its bundled-runtime directory.</summary>
	PathViolation,

	/// <summary>A manifested media-engine executable is missing.</summary>
	FileMissing,

	/// <summary>A media-engine input does not match its manifested SHA-256 hash.</summary>
	HashMismatch,

	/// <summary>A reported media-engine version differs from the manifest.</summary>
	VersionMismatch,

	/// <summary>A media-engine tool could not be used.</summary>
	ToolUnavailable
}

/// <summary>
///     Carries the logical outcome of media-runtime verification. Expected untrusted,
///     malformed, or missing input must be returned as a non-exceptional failure.
/// </summary>
public sealed record MediaRuntimeVerificationResult(
	bool Succeeded,
	VerifiedMediaRuntime? Runtime,
	MediaRuntimeFailureKind FailureKind,
	string? ErrorCode,
	string? ErrorMessage)
{
	/// <summary>Creates a successful verification result.</summary>
	/// <param name="runtime">The verified runtime identities and resolved executables.</param>
	/// <returns>A successful outcome result.</returns>
	public static MediaRuntimeVerificationResult Success(VerifiedMediaRuntime runtime)
	{
		// Success always pairs a runtime with FailureKind.None and null code and message, so
		// callers can branch on Succeeded alone.
		return new MediaRuntimeVerificationResult(
			true,
			runtime,
			MediaRuntimeFailureKind.None,
			null,
			null);
	}

	/// <summary>Creates a non-exceptional verification failure.</summary>
	/// <param name="kind">The closed failure category.</param>
	/// <param name="code">A stable operator-safe error code.</param>
	/// <param name="message">A redacted human-readable explanation.</param>
	/// <returns>A failed outcome result.</returns>
	public static MediaRuntimeVerificationResult Failure(MediaRuntimeFailureKind kind, string code, string message)
	{
		// A failure never carries a runtime, so a null Runtime together with Succeeded false is
		// the only shape a failed result takes.
		return new MediaRuntimeVerificationResult(false, null, kind, code, message);
	}
}

/// <summary>
///     Verifies the on-air bundled FFmpeg/libmpv manifest, artifact hashes, supported
///     versions, and effective runtime identity using only bounded local operations.
/// </summary>
public interface IMediaRuntimeVerifier
{
	/// <summary>Performs local manifest and executable verification.</summary>
	/// <param name="cancellationToken">Propagates cancellation without recording a verification result.</param>
	/// <returns>A logical outcome containing verified identity or a closed failure category.</returns>
	Task<MediaRuntimeVerificationResult> VerifyAsync(CancellationToken cancellationToken = default);
}
