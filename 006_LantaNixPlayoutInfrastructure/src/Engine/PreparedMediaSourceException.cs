namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>
/// A prepared source (media file or live input) that failed, with a stable code for the runtime
/// snapshot and as-run, and the underlying failure when there was one.
/// </summary>
public sealed class PreparedMediaSourceException(string code, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Code { get; } = code;
}
