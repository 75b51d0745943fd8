namespace LantaNix.Playout.Application.Demo;

/// <summary>
/// One catalogue clip imported for the demo day: its catalogue slug, the immutable media revision
/// that plays it, and its length in whole channel frames.
/// </summary>
public sealed record DemoMediaItem(
    string Slug,
    string RevisionId,
    long DurationFrames);
