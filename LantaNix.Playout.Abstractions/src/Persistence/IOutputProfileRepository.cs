using LantaNix.Playout.Domain.Outputs;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Manages protected output profiles under their owning channel.</summary>
public interface IOutputProfileRepository
{
	/// <summary>Lists one channel's outputs in persisted presentation order.</summary>
	Task<IReadOnlyList<OutputVariant>> ListOutputVariantsAsync(
		string channelId,
		CancellationToken cancellationToken = default);

	/// <summary>Returns one profile with sensitive references retained for backend use only.</summary>
	Task<OutputVariant?> GetOutputVariantAsync(
		string variantId,
		CancellationToken cancellationToken = default);

	/// <summary>Creates a profile when its parent exists, its id is unique, and revision is one.</summary>
	Task CreateOutputVariantAsync(
		OutputVariant variant,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Replaces a profile only when the requested revision is newer and compare-and-swap succeeds.</summary>
	Task SaveOutputVariantAsync(
		OutputVariant variant,
		long expectedRevision,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Deletes only a matching revision that is not capability-referenced by assigned rundowns.</summary>
	Task DeleteOutputVariantAsync(
		string variantId,
		long expectedRevision,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Lists one profile's destinations in persisted presentation order.</summary>
	Task<IReadOnlyList<OutputEndpoint>> ListOutputEndpointsAsync(
		string variantId,
		CancellationToken cancellationToken = default);

	/// <summary>Returns one destination with its protected secret reference for backend use only.</summary>
	Task<OutputEndpoint?> GetOutputEndpointAsync(
		string endpointId,
		CancellationToken cancellationToken = default);

	/// <summary>Creates a destination when its profile exists, its id is unique, and revision is one.</summary>
	Task CreateOutputEndpointAsync(
		OutputEndpoint endpoint,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Replaces a destination only when the requested revision is newer and compare-and-swap succeeds.</summary>
	Task SaveOutputEndpointAsync(
		OutputEndpoint endpoint,
		long expectedRevision,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Deletes only a matching revision that is not capability-referenced by assigned rundowns.</summary>
	Task DeleteOutputEndpointAsync(
		string endpointId,
		long expectedRevision,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);
}
