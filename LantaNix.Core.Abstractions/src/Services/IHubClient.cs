using System.Threading;
using System.Threading.Tasks;

namespace LantaNix.Core.Abstractions.Services;

/// <summary>
/// Handles the link from a backend instance to the control Hub.
/// </summary>
public interface IHubClient
{
    bool IsConnected { get; }
    string InstanceId { get; }

    /// <summary>
    /// Open the connection to the Hub.
    /// </summary>
    Task ConnectAsync(CancellationToken ct = default);

    /// <summary>Close the connection to the Hub.</summary>
    Task DisconnectAsync(CancellationToken ct = default);

    /// <summary>Send a single heartbeat now.</summary>
    Task SendHeartbeatAsync(CancellationToken ct = default);

    /// <summary>
    /// Transmits an acknowledgement result back to the Hub.
    /// </summary>
    Task SendAckAsync(string payload, CancellationToken ct = default);
}
