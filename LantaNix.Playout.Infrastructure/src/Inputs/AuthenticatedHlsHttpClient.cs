/*
 * Issues GET requests for an HLS source and attaches the configured credential, following
 * redirects by hand so that each hop is checked before anything is sent to it. Construction picks
 * a handler, adding a certificate validator only when authorities are given, and rejects non-HLS
 * inputs and protected inputs whose credentials are missing. SendAsync loops once per hop:
 * ValidateResource checks the target, AddRootQueryToken adds a query token to the root URI only, a
 * mode-specific header is set, and a success is wrapped with the last URI requested. Failures
 * surface as PreparedMediaSourceException with a fixed code.
 */
using System.Net;

using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Inputs;

internal sealed class AuthenticatedHlsHttpClient : IDisposable
{
    /// <summary>
    /// When credentials are present, every request must match this URI's scheme, host and port. In
    /// query-token mode, only a request for exactly this URI gets the token.
    /// </summary>
    private readonly Uri _source;
    private readonly LiveInputAuthenticationCredentials? _credentials;
    private readonly HttpClient _client;

    /// <summary>
    /// No authorities are passed, so no custom validator is set and the handler's default
    /// certificate checks apply.
    /// </summary>
    internal AuthenticatedHlsHttpClient(LiveInput input, LiveInputAuthenticationCredentials? credentials)
        : this(input, credentials, CreateHandler(input, authorities: null))
    {
    }

    internal AuthenticatedHlsHttpClient(LiveInput input, LiveInputAuthenticationCredentials? credentials, LiveInputCertificateAuthorities? authorities)
        : this(input, credentials, CreateHandler(input, authorities))
    {
    }

    private static SocketsHttpHandler CreateHandler(LiveInput input, LiveInputCertificateAuthorities? authorities)
    {
        // Trust validation runs before the handler exists, so a throw leaves nothing to dispose.
        ArgumentNullException.ThrowIfNull(input);
        LiveInputCertificateTrustRuntime.Validate(LiveInputExecutionDescriptor.From(input), authorities);
        // Redirects are off so that SendAsync can vet each hop itself. Cookies are off so that no
        // response cookie is stored and replayed, which leaves the header set in SendAsync as the
        // only cookie. The proxy is off so that connections go straight to the origin.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromMilliseconds(input.ConnectTimeoutMilliseconds)
        };
        if (authorities is not null)
        {
            handler.SslOptions.RemoteCertificateValidationCallback = LiveInputTlsPolicy.CreateValidator(authorities);
        }
        return handler;
    }

    internal AuthenticatedHlsHttpClient(
        LiveInput input,
        LiveInputAuthenticationCredentials? credentials,
        HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(handler);
        if (input.Protocol != LiveInputProtocol.Hls)
        {
            throw new ArgumentException("HLS input required.");
        }
        if (credentials is null && input.AuthenticationMode != LiveInputAuthenticationMode.None)
        {
            throw Failure(
                "engine.live.authentication.secret_unavailable",
                "The protected authentication profile cannot be read on this machine.");
        }
        credentials?.ValidateForSource(input);
        _source = new Uri(input.SourceUri);
        _credentials = credentials;
        // The client owns and disposes the handler. The infinite timeout leaves the length of a
        // request to the caller's cancellation token and to the handler's connect timeout.
        _client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    internal Uri SourceUri => _source;

    internal bool HasCredentials => _credentials is not null;

    /// <summary>
    /// The range is sent again on every hop after a redirect. Only the headers have been read when
    /// this returns, so the caller must dispose the result to release the body.
    /// </summary>
    internal async Task<AuthenticatedHlsResponse> SendAsync(
        Uri resource,
        CancellationToken cancellationToken,
        System.Net.Http.Headers.RangeHeaderValue? range = null)
    {
        ArgumentNullException.ThrowIfNull(resource);
        var redirects = 0;
        while (true)
        {
            ValidateResource(resource);
            // The request is disposed at the end of each pass, so its RequestUri is read before
            // the pass ends.
            using var request = new HttpRequestMessage(HttpMethod.Get, AddRootQueryToken(resource));
            request.Headers.Range = range;
            if (_credentials is not null)
            {
                // Basic sends username:value as UTF-8 in Base64, and Bearer sends the value
                // unchanged. Cookie is sent only when the path falls under the cookie path.
                // Query-token mode and any other mode add no header here.
                switch (_credentials.Mode)
                {
                    case LiveInputAuthenticationMode.Basic:
                        request.Headers.Authorization = new(
                            "Basic",
                            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                                _credentials.Username + ":" + _credentials.Value)));
                        break;
                    case LiveInputAuthenticationMode.Bearer:
                        request.Headers.Authorization = new("Bearer", _credentials.Value);
                        break;
                    case LiveInputAuthenticationMode.Cookie when CookiePathMatches(resource.AbsolutePath, _credentials.CookiePath):
                        _ = request.Headers.TryAddWithoutValidation(
                            "Cookie", _credentials.ParameterName + "=" + _credentials.Value);
                        break;
                }
            }
            HttpResponseMessage response;
            try
            {
                response = await _client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            }
            catch (HttpRequestException exception)
            {
                // Only secure-connection errors get their own code, and every other
                // HttpRequestException maps to one generic code. Cancellation is not caught and
                // passes through unchanged.
                if (exception.HttpRequestError == HttpRequestError.SecureConnectionError)
                {
                    throw Failure(
                        "engine.live.tls_verification_failed",
                        "The server certificate or secure connection could not be verified.");
                }
                throw Failure(
                    "engine.live.authentication.http_failed",
                    "The protected HLS request failed.");
            }
            // Detaches the request so that the returned response keeps no reference to it or to
            // its Authorization header.
            response.RequestMessage = null;
            var status = (int)response.StatusCode;
            // Only these statuses are followed. For example, 300 and 304 fall through to the
            // non-2xx refusal below.
            if (status is 301 or 302 or 303 or 307 or 308)
            {
                var next = response.Headers.Location;
                response.Dispose();
                // redirects counts hops already followed, so five redirects are followed and a
                // sixth redirect response is refused.
                if (next is null || redirects >= 5)
                {
                    throw Failure(
                        "engine.live.authentication.redirect_failed",
                        "The protected HLS redirect was refused.");
                }
                Uri resolved;
                // A relative Location resolves against the URI actually requested, which carries
                // the query token when it was the root request.
                try { resolved = new(request.RequestUri!, next); }
                catch (UriFormatException) { throw Failure("engine.live.authentication.redirect_failed", "The protected HLS redirect was refused."); }
                // The target is checked here against the URI that redirected, and again against
                // the source at the top of the next pass.
                ValidateResource(resolved, referringUri: resource);
                resource = resolved;
                redirects++;
                continue;
            }
            if (status is < 200 or >= 300)
            {
                response.Dispose();
                throw Failure(
                    "engine.live.authentication.http_rejected",
                    $"The protected HLS source returned HTTP {status}.");
            }
            // EffectiveUri is the last URI requested, after redirects and after any token was
            // added.
            return new AuthenticatedHlsResponse(response, request.RequestUri!);
        }
    }

    /// <summary>
    /// The source acts as referrer, so without credentials an https source refuses every http
    /// resource.
    /// </summary>
    internal void ValidateResource(Uri resource) => ValidateResource(resource, _source);

    internal void ValidateResource(Uri resource, Uri referringUri)
    {
        if (_credentials is null)
        {
            // Without credentials any absolute http/https resource is allowed,
            // but never with userinfo or a fragment, and a secure parent must
            // not downgrade to a plaintext resource.
            if (resource.IsAbsoluteUri
                && resource.Scheme is "http" or "https"
                && resource.UserInfo.Length == 0
                && resource.Fragment.Length == 0
                && (referringUri.Scheme != "https" || resource.Scheme == "https"))
            {
                return;
            }
            throw Failure(
                "engine.live.authentication.origin_refused",
                "The HLS source refers to an unsafe address or a TLS downgrade.");
        }
        // With credentials the referrer is ignored, and the resource must share the source's
        // scheme, host (compared ignoring case) and port. An implicit and an explicit default port
        // compare equal, while the same host on another port is refused.
        if (!resource.IsAbsoluteUri
            || resource.Scheme != _source.Scheme
            || !string.Equals(resource.IdnHost, _source.IdnHost, StringComparison.OrdinalIgnoreCase)
            || resource.Port != _source.Port
            || resource.UserInfo.Length != 0
            || resource.Fragment.Length != 0)
        {
            throw Failure(
                "engine.live.authentication.origin_refused",
                "The protected HLS source refers to an unapproved address.");
        }
    }

    private Uri AddRootQueryToken(Uri resource)
    {
        // Only the exact source URI gets the token, so segments and nested playlists are requested
        // without it.
        if (_credentials?.Mode != LiveInputAuthenticationMode.QueryToken || resource != _source)
        {
            return resource;
        }
        var builder = new UriBuilder(resource);
        var existing = builder.Query.TrimStart('?');
        // For example, an existing query a=1 with parameter t and value x y becomes a=1&t=x%20y,
        // because both name and value are percent-escaped.
        builder.Query = (existing.Length == 0 ? "" : existing + "&") +
            Uri.EscapeDataString(_credentials.ParameterName) + "=" + Uri.EscapeDataString(_credentials.Value);
        return builder.Uri;
    }

    /// <summary>
    /// The path matches when it equals the scope or lies below it at a segment boundary. For
    /// example, scope /live matches /live/a.ts but not /livestream, and scope /live/ matches
    /// /live/a.ts. The comparison is ordinal, so case matters.
    /// </summary>
    internal static bool CookiePathMatches(string path, string scope) =>
        path == scope || (path.StartsWith(scope, StringComparison.Ordinal) &&
            (scope.EndsWith('/') || (path.Length > scope.Length && path[scope.Length] == '/')));

    private static PreparedMediaSourceException Failure(string code, string message) =>
        new(code, message);

    /// <summary>
    /// Disposing the client also disposes the handler it owns.
    /// </summary>
    public void Dispose() => _client.Dispose();

    /// <summary>
    /// Returns fixed text, so formatting the object never shows the source or credential details.
    /// </summary>
    public override string ToString()
        => "AuthenticatedHlsHttpClient ([redacted])";
}

/// <summary>
/// Owns the upstream response, and disposing it also ends the content stream.
/// </summary>
internal sealed class AuthenticatedHlsResponse : IDisposable
{
    public AuthenticatedHlsResponse(HttpResponseMessage response, Uri effectiveUri)
    {
        Response = response;
        EffectiveUri = effectiveUri;
    }

    internal HttpContent Content => Response.Content;
    internal Uri EffectiveUri { get; }
    internal HttpResponseMessage Response { get; }

    public void Dispose() => Response.Dispose();

    public override string ToString()
        => "AuthenticatedHlsResponse ([redacted])";
}
