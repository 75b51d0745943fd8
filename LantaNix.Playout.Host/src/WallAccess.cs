using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace LantaNix.Playout.Host;

/// <summary>
/// Toegangscontrole voor de `GET /api/v1/operators/{operatorId}/wall`-
/// panelen. De operator levert zijn eigen service in; haar «Afspelen»
/// vertrouwt het panel toe door de URL set in de `wallPanelUrl` van de
/// `POST …/commands/dispatch`-inhoud. Zodra dit panel buiten localhost wordt
/// gebruikt (5830.3 multi-host) is die URL de enige toegangsbescherming:
/// zonder beveiliging iedereen die de URL onthult een volledig operatorpaneel
/// met afspelen/stoppen/uitfaden.
///
/// De controle is eenvoudig maar streng: één host brengt dezelfde
/// <c>playout-api-*-v1.json</c>-contracts aan, zonder afhankelijkheid van
/// een identiteitsserver. De controlekamer ontvangt een
/// <i>eenmalig en korstondig</i> token in de panel-URL (<c>?access=…</c>);
/// het eerstvolgende GET-verzoek wisselt het in voor een <i>sessiecookie</i>,
/// die dit panel dan bij alles meestuurt (de bestuurde host bewaart de
/// parameter weliswaar, maar het bereik van het dispatchbericht beheerst de
/// levensduur). Een geopenbaard token is daarmee geen persistent paneel meer.
/// </summary>
internal sealed class WallAccess
{
    /// <summary>
    /// One lock guards both dictionaries, because Dictionary is not thread-safe and a redeem reads
    /// one and writes the other in a single step.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>Eenmalig inwisselbare tokens (panel-URL).</summary>
    private readonly Dictionary<string, DateTimeOffset> _once =
        new(StringComparer.Ordinal);

    /// <summary>Uitgegeven sessiecookies.</summary>
    private readonly Dictionary<string, DateTimeOffset> _sessions =
        new(StringComparer.Ordinal);

    /// <summary>Naam van de panel-sessiecookie.</summary>
    internal const string CookieName = "lantanix-wall";

    /// <summary>Hoe lang een geboden panel-URL-token geldig is — kort, want
    /// het kan door het besturingsvenster gelekt zijn.</summary>
    internal static readonly TimeSpan OnceLifetime = TimeSpan.FromSeconds(60);

    /// <summary>Hoe lang de sessiecookie geldig is — een uitzending duurt niet
    /// veel langer dan een avond.</summary>
    internal static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

    /// <summary>Levert een eenmalig, korstondig token uit kant operator.</summary>
    public string MintOnce(DateTimeOffset now)
    {
        var token = NewToken();
        lock (_sync)
        {
            // Every public call prunes expired entries under the lock, so both dictionaries shrink
            // without a background timer. An expiry equal to now counts as expired.
            Prune(now);
            _once[token] = now + OnceLifetime;
        }

        return token;
    }

    /// <summary>Wisselt een eenmalig token in voor een sessiecookie
    /// (<c>null</c> bij een onbekend, gebruikt of vervallen token).</summary>
    public string? RedeemOnce(string? token, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        lock (_sync)
        {
            Prune(now);
            // The token is removed before its expiry is checked, so it is spent on the first
            // redemption attempt, valid or not, and can never be exchanged twice.
            if (!_once.Remove(token, out var expires) || expires <= now)
                return null;

            var session = NewToken();
            // The session gets a fresh token of its own, so the URL token, which may have leaked,
            // never serves as the cookie value.
            _sessions[session] = now + SessionLifetime;
            return session;
        }
    }

    /// <summary>Geeft <c>true</c> voor een bekende, nog geldige sessiecookie.</summary>
    public bool IsSession(string? cookie, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(cookie))
            return false;

        lock (_sync)
        {
            Prune(now);
            return _sessions.TryGetValue(cookie, out var expires) && expires > now;
        }
    }

    /// <summary>
    /// Bepaalt of een verzoek moet passeren (<c>HostOptions</c> kent wachtkamers
    /// toe). De verwachte token is het vaste <c>operatorWallToken</c> (zond er
    /// een, bijvoorbeeld uit de werkelijke opdrachtinhoud); anders slaagt het
    /// panel alleen met een bekende sessiecookie.
    /// </summary>
    public bool IsAuthorised(
        bool requiresToken,
        string? expectedToken,
        string? headerToken,
        string? cookie,
        DateTimeOffset now)
    {
        // Without a required token every request passes, and header and cookie go unchecked.
        if (!requiresToken)
            return true;

        // Comparison time does not depend on where the bytes first differ. A header token of
        // another length simply fails, and then only a valid session cookie can still pass.
        if (expectedToken is not null
            && headerToken is not null
            && CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(expectedToken),
                Encoding.UTF8.GetBytes(headerToken)))
        {
            return true;
        }

        return IsSession(cookie, now);
    }

    /// <summary>Een geldige <c>Set-Cookie</c>-waarde voor de sessie.</summary>
    public static string CookieHeader(string session) =>
        $"{CookieName}={session}; Path=/; HttpOnly; SameSite=Strict; Max-Age={(int)SessionLifetime.TotalSeconds}";

    private void Prune(DateTimeOffset now)
    {
        foreach (var stale in _once.Where(item => item.Value <= now).Select(item => item.Key).ToArray())
            _once.Remove(stale);
        foreach (var stale in _sessions.Where(item => item.Value <= now).Select(item => item.Key).ToArray())
            _sessions.Remove(stale);
    }

    /// <summary>
    /// 24 random bytes give 48 lowercase hex characters, used both for one-time tokens and for
    /// session cookies.
    /// </summary>
    private static string NewToken() =>
        Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
}
