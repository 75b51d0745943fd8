using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Raised by <see cref="PlayoutHostClient"/> when the connection itself is refused, for example a
/// host that will not accept commands from this client. A host's answer to a command is a
/// <see cref="PlayoutHostCommandException"/> instead.
/// </summary>
public sealed class PlayoutHostClientException(string code, string safeDetail, Exception? innerException = null)
    : Exception(safeDetail, innerException)
{
    public string Code { get; } = code;
    public string SafeDetail { get; } = safeDetail;

    /// <summary>
    /// Names a failure of the link to a host without repeating the exception's own message, which
    /// may carry addresses or paths. Anything that is not a transport failure returns null.
    /// </summary>
    public static PlayoutHostError? ClassifyTransport(Exception exception) => exception switch
    {
        TimeoutException => new("redundancy.peer.unreachable", "The peer host did not answer in time."),
        AuthenticationException => new("redundancy.peer.unreachable", "The secure connection to the peer host could not be set up."),
        SocketException or IOException => new("redundancy.peer.unreachable", "The connection to the peer host failed."),
        InvalidDataException or JsonException => new("redundancy.peer.unreachable", "The peer host sent a message that could not be read."),
        _ => null,
    };
}
