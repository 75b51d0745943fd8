/*
 * Exception that keeps a code string beside its detail message.
 */
namespace LantaNix.Playout.Infrastructure.Engine;

public sealed class GraphicsLayerException(string code, string detail) : Exception(detail)
{
    public string Code { get; } = code;
}
