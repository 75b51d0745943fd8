using LantaNix.Playout.Domain.Outputs;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Atomically commits externally protected output-profile secret changes.</summary>
public interface IAtomicOutputSecretRepository
{
	/// <summary>
	///     Compare-and-swaps a destination's protected passphrase reference. The repository never receives
	///     plaintext, and its state and audit rows commit or roll back together.
	/// </summary>
	Task<OutputEndpoint> ChangeOutputEndpointPassphraseAsync(
		string endpointId,
		long expectedRevision,
		string? passphrase,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);
}
