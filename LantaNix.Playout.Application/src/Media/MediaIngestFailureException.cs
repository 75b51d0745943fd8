/*
 * Exception for a failed media ingest that carries a string Code beside its message.
 */
namespace LantaNix.Playout.Application.Media;

public sealed class MediaIngestFailureException(string code, string message)
    : InvalidOperationException(message)
{
    public string Code { get; } = code;
}
