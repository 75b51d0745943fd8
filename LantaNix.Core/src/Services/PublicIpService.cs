/*
 * Finds the machine's public IP address by asking plain-text HTTP providers in turn, and caches
 * the first valid answer for ten minutes. GetPublicIpAsync returns the cached value while it is
 * fresh, and RefreshAsync always queries the providers. Both go through FetchAsync, which holds a
 * one-slot semaphore, so concurrent callers wait and then reuse the newly cached value. Setting
 * the provider variable replaces the default list with a single address.
 */
using System.Net;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Core.Services;

/// <summary>
/// Publiczne IP pobierane z prostych open providerów HTTP (ipify, icanhazip, ifconfig.me).
/// Cache 10 minut żeby nie odpytywać providerów przy każdym wywołaniu.
/// </summary>
public sealed class PublicIpService : IPublicIpService, IDisposable
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
    private static readonly string[] DefaultProviders = ["https://api.ipify.org", "https://icanhazip.com", "https://ifconfig.me/ip"];

    /// <summary>Replaces the providers with one address, so runs and tests can point it at this machine.</summary>
    public const string ProviderUrlVariable = "LANTANIX_PUBLIC_IP_URL";

    /// <summary>
    /// The variable is read on every fetch, so a change takes effect without recreating the
    /// service. An empty value falls back to the defaults.
    /// </summary>
    private static string[] Providers =>
        Environment.GetEnvironmentVariable(ProviderUrlVariable) is { Length: > 0 } url ? [url] : DefaultProviders;

    private readonly HttpClient _httpClient;
    private readonly ILoggerService? _logger;
    private readonly SemaphoreSlim _fetchLock = new(1, 1);
    private string? _cachedIp;
    private DateTime _cachedAtUtc = DateTime.MinValue;

    public PublicIpService(ILoggerService? logger = null, HttpClient? httpClient = null)
    {
        _logger = logger;
        _httpClient = httpClient ?? new HttpClient { Timeout = RequestTimeout };
    }

    public async Task<string?> GetPublicIpAsync(CancellationToken cancellationToken = default)
    {
        return await FetchAsync(cancellationToken, bypassCache: false).ConfigureAwait(false);
    }

    public async Task<string?> RefreshAsync(CancellationToken cancellationToken = default)
    {
        return await FetchAsync(cancellationToken, bypassCache: true).ConfigureAwait(false);
    }

    private async Task<string?> FetchAsync(CancellationToken cancellationToken, bool bypassCache)
    {
        await _fetchLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A failed fetch never clears the cache, so the previous address stays available until
            // it expires. RefreshAsync skips this check but still stores its result.
            if (!bypassCache && _cachedIp is not null && DateTime.UtcNow - _cachedAtUtc < CacheTtl)
            {
                return _cachedIp;
            }

            // Providers are tried in order and the first that returns a parseable address wins.
            // Null is returned only when all of them fail.
            foreach (var provider in Providers)
            {
                var ip = await TryFetchAsync(provider, cancellationToken).ConfigureAwait(false);
                if (ip is not null)
                {
                    _cachedIp = ip;
                    _cachedAtUtc = DateTime.UtcNow;
                    return ip;
                }
            }

            _logger?.Warning("PublicIpService", "All public IP providers failed");
            return null;
        }
        finally
        {
            _fetchLock.Release();
        }
    }

    private async Task<string?> TryFetchAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Each provider gets at most five seconds, even when an injected HttpClient has a
            // longer timeout. The caller's token can still cancel the request.
            cts.CancelAfter(RequestTimeout);
            using var response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            var raw = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            raw = raw?.Trim();
            // Only a body that trims to a valid IPv4 or IPv6 address is accepted, so any other
            // body returned with a success status is rejected.
            if (!string.IsNullOrWhiteSpace(raw) && IPAddress.TryParse(raw, out _))
            {
                return raw;
            }

            return null;
        }
        catch
        {
            // Every exception, cancellation included, becomes null, and FetchAsync moves on to the
            // next provider.
            return null;
        }
    }

    public void Dispose()
    {
        // The client is disposed even when it was passed in.
        _httpClient.Dispose();
        _fetchLock.Dispose();
    }
}
