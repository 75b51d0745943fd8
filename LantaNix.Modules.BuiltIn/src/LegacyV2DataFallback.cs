using System.Globalization;
using System.Text.Json;

namespace LantaNix.Modules.BuiltIn;

/// <summary>
/// Reads fields of module data saved by the older (v2) format, whose keys differ from the current
/// model's. Each reader takes one or more candidate keys (matched ignoring case) and returns the
/// first usable value, or null when none of them holds one. Numbers and booleans may have been
/// saved as JSON strings.
/// </summary>
internal static class LegacyV2DataFallback
{
    public static string? TryGetString(JsonElement data, params string[] keys)
    {
        foreach (var value in Values(data, keys))
        {
            var text = value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null
            };
            if (!string.IsNullOrEmpty(text)) return text;
        }
        return null;
    }

    public static int? TryGetInt(JsonElement data, params string[] keys)
    {
        var v = TryGetLong(data, keys);
        return v is >= int.MinValue and <= int.MaxValue ? (int)v.Value : null;
    }

    public static long? TryGetLong(JsonElement data, params string[] keys)
    {
        foreach (var value in Values(data, keys))
        {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var n)) return n;
            if (value.ValueKind == JsonValueKind.String
                && long.TryParse(value.GetString()?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
        }
        return null;
    }

    public static bool? TryGetBool(JsonElement data, params string[] keys)
    {
        foreach (var value in Values(data, keys))
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number when value.TryGetInt32(out var n) && n is 0 or 1: return n == 1;
                case JsonValueKind.String when bool.TryParse(value.GetString()?.Trim(), out var b): return b;
            }
        }
        return null;
    }

    private static IEnumerable<JsonElement> Values(JsonElement data, string[] keys)
    {
        if (data.ValueKind != JsonValueKind.Object) yield break;
        foreach (var key in keys)
        {
            foreach (var property in data.EnumerateObject())
            {
                if (string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))
                    yield return property.Value;
            }
        }
    }
}
