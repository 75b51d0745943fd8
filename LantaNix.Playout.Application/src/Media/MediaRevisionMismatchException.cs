namespace LantaNix.Playout.Application.Media;

/// <summary>A relink candidate differs in size or SHA-256 from the checked media revision.</summary>
public sealed class MediaRevisionMismatchException : InvalidOperationException
{
    /// <summary>The rejected path label.</summary>
    public MediaRevisionMismatchException(string path)
        : base($"The selected file '{path}' is not the same checked media revision.")
    {
    }
}
