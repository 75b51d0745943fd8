namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>
/// A source that delivers the channel's normalised frames one at a time: a prepared media file or
/// a live input. Frame sizes are fixed for the source's lifetime.
/// </summary>
public interface IPreparedProgramSource : IAsyncDisposable
{
    /// <summary>Frames the source delivers; a live source has no end and reports long.MaxValue.</summary>
    long FrameCount { get; }

    int VideoFrameBytes { get; }

    int AudioBlockBytes { get; }

    Task<PreparedProgramFrame> ReadFrameAsync(CancellationToken cancellationToken = default);

    PreparedMediaSourceSnapshot GetSnapshot();

    /// <summary>Confirms a source read to its last frame ended cleanly.</summary>
    Task CompleteAsync(CancellationToken cancellationToken = default);
}
