using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Abstractions.Media;

/// <summary>
///     Generates a bounded ten-second silent AVC sample from a local source file. Failure
///     is reported as an unavailable preview and must never affect media availability.
/// </summary>
public interface IMediaThumbnailGenerator
{
	/// <summary>
	///     Generates one selected revision's preview sample. The sample should normally
	///     begin seven seconds before the first bounded-analysis middle sample. Quick QC
	///     advances the start while retaining the selected revision image store. If the
	///     duration is unknown, a four-second middle sample is used.
	/// </summary>
	/// <param name="sourcePath">Full path of the stored local source file.</param>
	/// <param name="revisionId">Immutable content revision that owns the preview.</param>
	/// <param name="mediaDuration">Known media duration, or null when unknown.</param>
	/// <param name="cancellationToken">Propagates caller or service-stop cancellation.</param>
	/// <returns>A terminal preview outcome containing bounded evidence on success.</returns>
	Task<MediaThumbnailGenerationResult> GenerateAsync(
		string sourcePath,
		string revisionId,
		TimeSpan? mediaDuration,
		CancellationToken cancellationToken = default);
}
