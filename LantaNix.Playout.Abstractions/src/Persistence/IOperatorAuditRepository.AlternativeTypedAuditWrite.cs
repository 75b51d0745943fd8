using LantaNix.Control.Contracts;
using LantaNix.Playout.Domain.Immutable;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Contains the validated redacted record inserted by the success or failure write.</summary>
public sealed record OperatorAuditWrite
{
	/// <summary>Initializes a validated audit mutation.</summary>
	/// <exception cref="ArgumentException">A required explicit or enum member value is invalid.</exception>
	public OperatorAuditWrite(
		long expectedRevision,
		OperationResult result,
		ErrorCode errorCode,
		string correlationId,
		string bindingKey,
		string commandName,
		ImmutableSensitiveRedaction metadata)
	{
		// Zero is allowed as an expected revision, so a first write against state that does not
		// exist yet can still be audited.
		if (expectedRevision < 0)
			throw new ArgumentException("The expected revision cannot be negative.", nameof(expectedRevision));
		// Enum.IsDefined rejects integer casts outside the declared members, so an undefined
		// result or code can never reach the audit row.
		if (!Enum.IsDefined(result))
			throw new ArgumentException("The result must be defined.", nameof(result));
		if (!Enum.IsDefined(errorCode))
			throw new ArgumentException("The error code must be defined.", nameof(errorCode));
		// Each token is validated and trimmed before any property is assigned, so a rejected
		// argument never leaves a half-built record.
		CorrelationId = RequireSafeToken(correlationId, nameof(correlationId));
		BindingKey = RequireSafeToken(bindingKey, nameof(bindingKey));
		CommandName = RequireSafeToken(commandName, nameof(commandName));
		ExpectedRevision = expectedRevision;
		Result = result;
		ErrorCode = errorCode;
		// Null metadata becomes an empty redaction, so Metadata is never null for readers of the
		// audit record.
		Metadata = metadata ?? ImmutableSensitiveRedaction.Create();
	}

	/// <summary>Gets the expected state revision before the attempt.</summary>
	public long ExpectedRevision { get; }

	/// <summary>Gets success or the preserved failure code.</summary>
	public OperationResult Result { get; }

	/// <summary>Gets the current contract error code.</summary>
	public ErrorCode ErrorCode { get; }

	/// <summary>Gets the safe request correlation token.</summary>
	public string CorrelationId { get; }

	/// <summary>Gets the safe audience and scope binding key in force.</summary>
	public string BindingKey { get; }

	/// <summary>Gets the safe command name.</summary>
	public string CommandName { get; }

	/// <summary>Gets immutable preclassified non-secret audit metadata.</summary>
	public ImmutableSensitiveRedaction Metadata { get; }

	private static string RequireSafeToken(string? value, string name)
	{
		// Null, empty and whitespace-only tokens are all refused before trimming, so a stored
		// token is never empty.
		if (string.IsNullOrWhiteSpace(value))
			throw new ArgumentException("A safe audit token is required.", name);
		var candidate = value.Trim();
		// The 192-character limit applies after trimming, so surrounding whitespace does not count
		// toward it. For example, a 190-character token padded with four spaces still passes.
		if (candidate.Length > 192)
			throw new ArgumentException("An audit token cannot exceed 192 characters.", name);
		// Only letters, digits and '-', '_', '.', ':' and '/' are allowed, so spaces, quotes and
		// control characters cannot appear inside a stored token. char.IsLetterOrDigit also
		// accepts non-ASCII letters and digits.
		foreach (var character in candidate)
			if (!(char.IsLetterOrDigit(character) || character is '-' or '_' or '.' or ':' or '/'))
				throw new ArgumentException(
					"An audit token may contain only letters, numbers, '-', '_', '.', ':', and '/'.", name);
		// The trimmed value is returned, so stored tokens never keep leading or trailing
		// whitespace.
		return candidate;
	}
}

