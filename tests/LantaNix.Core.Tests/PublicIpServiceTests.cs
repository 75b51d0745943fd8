/*
 * Drives PublicIpService through a fake HTTP handler that answers by host and records every host
 * it is asked. The first test shows that providers are tried in order and that a body that is not
 * an address is skipped. It also shows that the found address is cached for the next call and that
 * RefreshAsync asks the providers again. The second test shows a null result when every provider
 * fails.
 */
using System.Net;
using LantaNix.Core.Services;

namespace LantaNix.Core.Tests;

public class PublicIpServiceTests
{
    /// <summary>
    /// Answers each request from the given function without touching the network, and keeps each
    /// requested host, in order, in Asked.
    /// </summary>
    private sealed class Answers(Func<Uri, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<string> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked.Add(request.RequestUri!.Host);
            return Task.FromResult(answer(request.RequestUri));
        }
    }

    [Fact]
    public async Task The_first_provider_answering_an_address_wins_and_is_cached_until_a_refresh()
    {
        var handler = new Answers(uri => uri.Host switch
        {
            "api.ipify.org" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>busy</html>") },
            "icanhazip.com" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("198.51.100.7\n") },
            _ => new HttpResponseMessage(HttpStatusCode.InternalServerError),
        });
        using var service = new PublicIpService(httpClient: new HttpClient(handler));

        // The body's trailing newline is not part of the returned address.
        Assert.Equal("198.51.100.7", await service.GetPublicIpAsync());
        Assert.Equal("198.51.100.7", await service.GetPublicIpAsync());
        // The second call asked no host, so the address came from the cache.
        Assert.Equal(["api.ipify.org", "icanhazip.com"], handler.Asked);

        await service.RefreshAsync();
        // The count going from 2 to 4 shows that the refresh asked the providers again instead of
        // reusing the cached address.
        Assert.Equal(4, handler.Asked.Count);
    }

    [Fact]
    public async Task No_address_is_returned_when_every_provider_fails()
    {
        using var service = new PublicIpService(httpClient: new HttpClient(
            new Answers(_ => new HttpResponseMessage(HttpStatusCode.NotFound))));

        Assert.Null(await service.GetPublicIpAsync());
    }
}
