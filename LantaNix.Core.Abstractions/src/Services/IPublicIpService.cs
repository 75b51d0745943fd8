/*
 * Gets the public IP address as a string, and offers a separate call that refreshes it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LantaNix.Core.Abstractions.Services;

public interface IPublicIpService
{
    Task<string> GetPublicIpAsync(CancellationToken cancellationToken = default);
    Task<string> RefreshAsync(CancellationToken cancellationToken = default);
}
