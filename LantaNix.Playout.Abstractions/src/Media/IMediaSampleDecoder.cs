using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Abstractions.Media;

/// <summary>
///     Decodes bounded local media samples with the bundled verified FFmpeg runtime. A
///     timeout or a rejected file produces a durable unavailable signal; ordinary absence
///     or damage must be returned as a result rather than thrown.
/// </summary>
public interface IMediaSampleDecoder
{
	/// <summary>
	///     Decodes all bounded signal positions. Missing durations are treated as
	///     unavailable rather than fabricating the 25%, 50%, or 75% placement.
	/// </summary>
	/// <param name="sourcePath">Full path of the local source file.</param>
	/// <param name="mediaDuration">Known media duration, or null when unknown.</param>
	/// <param name="timeoutPerSample">Maximum additional time allowed for each sample.</param>
	/// <param name="cancellationToken">Propagates caller cancellation.</param>
	/// <returns>The three independent sample outcomes.</returns>
	Task<MediaSampleDecodeResult> DecodeAsync(
		string sourcePath,
		TimeSpan? mediaDuration,
		TimeSpan timeoutPerSample,
		CancellationToken cancellationToken = default);
}

/// <summary>
///     Decodes every frame of a stored content revision for media QC. This is a
///     separate local-file operation and must never stream bytes from broadcast days,
///     HTTP-TS, SRT, or another playout artifact.
/// </summary>
public interface IMediaFullDecoder
{
	/// <summary>
	///     Decodes every frame with a caller-supplied inactivity timeout and reports frame
	///     progress. The implementation must keep discarded output off a managed heap.
	/// </summary>
	Task<MediaSampleDecodeResult> DecodeFullAsync(
		string sourcePath,
		TimeSpan? mediaDuration,
		TimeSpan timeout,
		CancellationToken cancellationToken = default,
		Func<int, CancellationToken, Task>? progress = null,
		bool measureLoudness = false);
}
