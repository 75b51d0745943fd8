using LantaNix.Playout.Abstractions.Media;

namespace LantaNix.Playout.Abstractions.Media;

/// <summary>
/// Represents the outcome of decoding samples and loudness data for a media asset.
/// </summary>
/// <param name="Samples">The collection of decoded media samples, indicating the results of decoding individual portions of the media asset.</param>
/// <param name="CheckedAt">The timestamp indicating when the decoding and loudness check were performed.</param>
/// <param name="Loudness">The measured loudness of the media, or null if loudness data is unavailable.</param>
public sealed record MediaSampleDecodeResult(
    IReadOnlyList<MediaDecodeSample> Samples,
    DateTimeOffset CheckedAt,
    MediaLoudness? Loudness = null)
{
    /// <summary>
    /// Gets a value indicating whether there is at least one sample and every sample succeeded.
    /// </summary>
    public bool Succeeded => Samples.Count > 0 && Samples.All(sample => sample.Succeeded);
}
