using LantaNix.Playout.Domain.Inputs;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Atomically replaces or removes only protected listener-receive credentials.</summary>
public interface ILiveInputAuthenticationRepository
{
	/// <summary>
	///     Protects and atomically persists one receive-authentication edit. The repository receives no plaintext.
	/// </summary>
	Task<LiveInput> SetLiveInputAuthenticationAsync(
		string inputId,
		long expectedRevision,
		LiveInputAuthenticationCredentials credentials,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Atomically disables receive authentication and erases all protected credential material.</summary>
	Task<LiveInput> ClearLiveInputAuthenticationAsync(
		string inputId,
		long expectedRevision,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);
}
