namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>A file that could not be written and moved into place in one step.</summary>
public sealed class AtomicFileOperationException(string message, Exception? innerException = null)
    : IOException(message, innerException)
{
    /// <summary>The stable code a snapshot carries for such a failure.</summary>
    public const string ErrorCodeName = "engine.preview.write_failed";
}
