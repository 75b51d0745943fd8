using System.Collections.Concurrent;

namespace LantaNix.Playout.Host;

/// <summary>
/// De geldige ontgrendel-tokens, per kanaal, dagelijkse uitzending en operator
/// (`functional- §9.6.2`, geboden): alleen die 's gedragingen worden door
/// een <see cref="ScheduleSlateCoordinator.UnlockAsync"/> bij de uitvoer gemaakt.
/// De host verstrekt er een **eenvoudig en korstondig** op (`system-requirements.md`
/// § «Veiligere inwaardse besturingsoppervlak»); een toekomstig zichtbaar
/// operatoroppervlak exposeert dit oppervlak op een gekende manier, hier gevat
/// in deze kern-methode (die van het REST-eindpunt dat het gebruikt).
/// </summary>
public sealed class UnlockTokenRegistry
{
    public readonly record struct Grant(string Token, DateTimeOffset ExpiresAt);

    private readonly ConcurrentDictionary<string, Grant> _grants =
        new(StringComparer.Ordinal);

    /// <summary>Standaard-vervalperiode van een toegekend token.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(3);

    /// <summary>Maakt een register met de opgegeven vervalperiode.</summary>
    public UnlockTokenRegistry(TimeSpan? lifetime = null)
    {
        Lifetime = lifetime ?? DefaultLifetime;
    }

    /// <summary>Vervalperiode van een toegekend token.</summary>
    public TimeSpan Lifetime { get; }

    /// <summary>
    /// Kent een token toe aan `channelId`/`broadcastDate`/`actor` voor
    /// uitzending en datum.
    /// </summary>
    public Grant Issue(
        string channelId, DateOnly broadcastDate, string actor, DateTimeOffset now)
    {
        // With the default lifetime, a grant issued at now expires at now + 3 minutes. Consume
        // treats an ExpiresAt equal to now as expired.
        var grant = new Grant(
            Guid.NewGuid().ToString("N"),
            now + Lifetime);
        // One grant per channel, date and actor: issuing again replaces the earlier token, which
        // can then no longer be consumed.
        _grants[Key(channelId, broadcastDate, actor)] = grant;
        return grant;
    }

    /// <summary>
    /// Verbruikt het token van `channelId`/`broadcastDate`/`actor` bij het
    /// toepassen van een <see cref="UnlockAsync"/>: een niet-vervallen token
    /// wordt verbruikt en bevestigt het ontsluiten (`true`), een ontbrekend,
    /// ander of vervallen token bevestigt niets (`false`) en de ontsluiting
    /// stopt.
    /// </summary>
    public bool Consume(
        string channelId,
        DateOnly broadcastDate,
        string actor,
        string? token,
        DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;

        var key = Key(channelId, broadcastDate, actor);
        if (!_grants.TryGetValue(key, out var grant))
            return false;

        if (!string.Equals(grant.Token, token, StringComparison.Ordinal))
            return false;

        // Removal succeeds only if the stored grant is still this exact one. Of two concurrent
        // calls with the same token, only one gets true, and a grant reissued in between stays in
        // place. An expired token is removed too, but yields false.
        return _grants.TryRemove(new KeyValuePair<string, Grant>(key, grant))
            && grant.ExpiresAt > now;
    }

    /// <summary>Het aantal nog uitstaande, nog niet verbruikte tokens.</summary>
    public int OutstandingCount => _grants.Count;

    /// <summary>
    /// Channel "c1" and actor "op" give "c1|&lt;yyyy-MM-dd&gt;|op". The fixed date pattern keeps
    /// the key the same whatever the date's source format.
    /// </summary>
    private static string Key(string channelId, DateOnly broadcastDate, string actor) =>
        $"{channelId}|{broadcastDate:yyyy-MM-dd}|{actor}";
}
