using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Abstractions.Media;

/// <summary>
///     Reports the readable on-air media engines. Implementations must return unavailable
///     status for missing, corrupt, altered, hung, or unsupported runtime components.
/// </summary>
public interface IMediaToolInspector
{
	/// <summary>Performs bounded local media-engine identification.</summary>
	/// <param name="cancellationToken">Propagates cancellation without marking a tool unavailable.</param>
	/// <returns>The protected identity and readability state of the media engines.</returns>
	Task<MediaToolIdentity> InspectAsync(CancellationToken cancellationToken = default);
}
