using System.Text.Json;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Inputs;

namespace LantaNix.Playout.Host;

/// <summary>
/// Exact source/authentication form schemas. Sending both auth fields is the
/// persistent source-only form. Optional protected values are never returned.
/// </summary>
internal static class LiveInputFormPayload
{
    public static JsonElement Validate(JsonElement payload, bool update)
    {
        var envelope = Fields(
            payload,
            ["configuration", "protectedEdits", "operation"],
            ["configuration"]);
        var configuration = envelope["configuration"];
        if (envelope.TryGetValue("operation", out var operation) &&
            operation.ValueKind != JsonValueKind.Null)
        {
            Fields(operation, ["hostId", "databaseGeneration", "operationId"],
                ["hostId", "databaseGeneration", "operationId"]);
            var typed = operation.Deserialize(PlayoutContractsJsonContext.Default.PlayoutLiveInputSaveOperation)
                ?? throw Invalid();
            typed.Validate();
        }

        var required = new List<string>
        {
            "channelId", "name", "enabled", "protocol", "sourceUri", "audioMode",
            "connectTimeoutMilliseconds", "lossTimeoutMilliseconds", "prerollMilliseconds",
            "returnPolicy", "normaliseLoudness",
        };
        if (update)
        {
            required.AddRange(["id", "expectedRevision"]);
        }

        var allowed = required.Concat(["srtMode", "srtLatencyMilliseconds", "srtStreamId",
            "passphraseSecretReference", "rtspTransport"]);
        var fields = Fields(configuration, allowed, required);
        if (update &&
            (fields["expectedRevision"].ValueKind != JsonValueKind.Number ||
             !fields["expectedRevision"].TryGetInt64(out var revision) ||
             revision is < 0 or long.MaxValue))
        {
            throw Invalid();
        }
        if (fields.TryGetValue("passphraseSecretReference", out var reference) &&
            reference.ValueKind != JsonValueKind.Null)
        {
            throw Invalid();
        }

        if (envelope.TryGetValue("protectedEdits", out var edits) &&
            edits.ValueKind != JsonValueKind.Null)
        {
            var editFields = Fields(edits, [
                "authentication", "clearAuthentication", "srtPassphrase", "clearSrtPassphrase",
                "certificateAuthorityPem", "clearCertificateAuthorities",
            ], []);
            if (editFields.TryGetValue("authentication", out var auth) &&
                auth.ValueKind != JsonValueKind.Null)
            {
                Fields(auth, ["mode", "value", "username", "parameterName", "cookiePath"],
                    ["mode", "value"]);
            }
            if (editFields.TryGetValue("certificateAuthorityPem", out var ca) &&
                ca.ValueKind != JsonValueKind.Null &&
                (ca.ValueKind != JsonValueKind.String || ca.GetString()!.Length > 128 * 1024))
            {
                throw Invalid();
            }
        }

        return envelope["configuration"];
    }

    public static LiveInputProtectedEdits ToDomain(PlayoutLiveInputProtectedEditsRequest? edits)
    {
        if (edits is null)
        {
            return new LiveInputProtectedEdits();
        }

        LiveInputAuthenticationCredentials? authentication = null;
        if (edits.Authentication is { } auth)
        {
            if (!Enum.TryParse<LiveInputAuthenticationMode>(auth.Mode, false, out var mode) ||
                mode.ToString() != auth.Mode)
            {
                throw Invalid();
            }

            authentication = new LiveInputAuthenticationCredentials(
                mode, auth.Value, auth.Username, auth.ParameterName, auth.CookiePath);
        }

        return new LiveInputProtectedEdits(
            authentication,
            edits.ClearAuthentication,
            edits.SrtPassphrase,
            edits.ClearSrtPassphrase,
            edits.CertificateAuthorityPem is { } pem ? new LiveInputCertificateAuthorities(pem) : null,
            edits.ClearCertificateAuthorities);
    }

    public static string? Identity(JsonElement configuration, string name)
    {
        foreach (var property in configuration.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind == JsonValueKind.String &&
                property.Value.GetString() is { Length: > 0 and <= 128 } value &&
                !value.Any(char.IsControl) &&
                !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return null;
    }

    private static Dictionary<string, JsonElement> Fields(
        JsonElement payload,
        IEnumerable<string> allowed,
        IEnumerable<string> required)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            throw Invalid();
        }

        var allowedSet = allowed.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fields = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in payload.EnumerateObject())
        {
            if (!allowedSet.Contains(property.Name) || !fields.TryAdd(property.Name, property.Value))
            {
                throw Invalid();
            }
        }
        if (required.Any(name => !fields.ContainsKey(name)))
        {
            throw Invalid();
        }

        return fields;
    }

    private static ArgumentException Invalid() =>
        new("Invalid live-input form fields.");
}
