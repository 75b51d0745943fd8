using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LantaNix.Core.Services;

/// A local IPv4 address the receiver could be bound to or reachable on.
/// <param name="Display">Human readable label, e.g. "Caster WiFi — 192.168.1.25".</param>
/// <param name="Ip">The dotted IPv4 address.</param>
public sealed record LocalAddress(string Display, string Ip);

/// Detects the host's usable IPv4 addresses so the UI can offer a real dropdown instead
/// of asking the user to read and type an address. Pure .NET, no native P/Invoke.
public static class LocalAddressProvider
{
    /// Sentinel meaning "bind every interface".
    public const string AnyAddress = "0.0.0.0";

    /// Enumerates operational IPv4 addresses. Loopback is sorted last; the wildcard
    /// value is NOT included here, callers can append it themselves where appropriate.
    public static IReadOnlyList<LocalAddress> GetLocalIPv4()
    {
        var list = new List<LocalAddress>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        try
        {
            // Interfaces that are down are skipped, so a disconnected adapter's stale address is
            // not offered.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                        continue;

                    foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 is kept; IPv6 unicast addresses are dropped here.
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;

                        var ip = unicast.Address.ToString();
                        // An address on two interfaces is listed once, under the first interface
                        // that reports it.
                        if (!seen.Add(ip))
                            continue;

                        list.Add(new LocalAddress($"{nic.Name} — {ip}", ip));
                    }
                }
                catch
                {
                    /* a single flaky interface must not sink the whole enumeration */
                }
            }
        }
        catch
        {
            /* NetworkInterface can throw on heavily locked-down hosts */
        }

        // Real NICs first, loopback last, alphabetical inside each group for stability.
        return [.. list
            .OrderBy(a => IPAddress.TryParse(a.Ip, out var p) && IPAddress.IsLoopback(p) ? 1 : 0)
            .ThenBy(a => a.Display, StringComparer.OrdinalIgnoreCase)];
    }
}
