using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

/// <summary>
/// Resolves the passphrases output endpoints refer to: the resolved values by reference, and the
/// references whose secret is missing or cannot be read (preflight blocks those endpoints).
/// </summary>
internal static class OutputSecretAvailability
{
    public static async Task<(Dictionary<string, string> Secrets, HashSet<string> Unavailable)> ResolveAsync(
        IEnumerable<OutputEndpoint> endpoints, SqlitePlayoutDatabase secrets, CancellationToken cancellationToken)
    {
        var resolved = new Dictionary<string, string>(StringComparer.Ordinal);
        var unavailable = new HashSet<string>(StringComparer.Ordinal);
        foreach (var reference in endpoints.Select(endpoint => endpoint.PassphraseSecretReference).OfType<string>().Distinct(StringComparer.Ordinal))
        {
            var (value, _) = await secrets.ResolveAsync(reference, cancellationToken);
            if (value is null) unavailable.Add(reference);
            else resolved[reference] = value;
        }
        return (resolved, unavailable);
    }
}
