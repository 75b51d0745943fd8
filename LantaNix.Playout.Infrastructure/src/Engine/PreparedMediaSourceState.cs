namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>Lifecycle of one prepared media source, as its snapshot reports it.</summary>
public enum PreparedMediaSourceState
{
    Ready,
    Reading,
    Completed,
    Failed,
    Disposed
}
