using System.Text.RegularExpressions;

namespace LantaNix.UI.Editor;

/// <summary>Parses and rebuilds SRT URLs with query parameters.</summary>
public static class SrtUrlHelper
{
    private static readonly Regex SrtUrlRegex = new(
        @"(srt://[^""'\s?]+)(\?[^""'\s]*)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public sealed record SrtParams(
        string BaseUrl,
        int Latency = 120,
        string Mode = "caller",
        string Passphrase = "",
        int PbKeyLen = 16);

    public static SrtParams? Parse(string config)
    {
        var m = SrtUrlRegex.Match(config);
        if (!m.Success) return null;

        var baseUrl = m.Groups[1].Value;
        var queryStr = m.Groups[2].Value;

        var latency = 120;
        var mode = "caller";
        var passphrase = "";
        var pbKeyLen = 16;

        if (!string.IsNullOrEmpty(queryStr) && queryStr.StartsWith('?'))
        {
            var q = queryStr[1..];
            foreach (var part in q.Split('&'))
            {
                var kv = part.Split('=', 2);
                // A part with no '=' is skipped. Splitting into at most 2 pieces keeps any later
                // '=' inside the value.
                if (kv.Length != 2) continue;
                switch (kv[0].ToLowerInvariant())
                {
                    case "latency":
                        // A non-numeric value sets latency to 0, because TryParse writes 0 when it
                        // fails.
                        int.TryParse(kv[1], out latency);
                        break;
                    case "mode":
                        mode = kv[1];
                        break;
                    case "passphrase":
                        passphrase = kv[1];
                        break;
                    case "pbkeylen":
                        int.TryParse(kv[1], out pbKeyLen);
                        break;
                }
            }
        }

        return new SrtParams(baseUrl, latency, mode, passphrase, pbKeyLen);
    }

    public static string Build(SrtParams p)
    {
        var parts = new List<string>();
        if (p.Latency != 120) parts.Add($"latency={p.Latency}");
        if (p.Mode != "caller" && !string.IsNullOrEmpty(p.Mode)) parts.Add($"mode={p.Mode}");
        if (!string.IsNullOrEmpty(p.Passphrase))
        {
            parts.Add($"passphrase={p.Passphrase}");
            // pbkeylen is written only with a passphrase, so passphrase "" with PbKeyLen 32 gives
            // no pbkeylen.
            if (p.PbKeyLen != 16) parts.Add($"pbkeylen={p.PbKeyLen}");
        }

        var result = p.BaseUrl;
        if (parts.Count > 0)
            result += "?" + string.Join("&", parts);
        return result;
    }

    /// <summary>Replaces the first SRT URL in the config with the new params.</summary>
    public static string ReplaceUrl(string config, SrtParams newParams)
    {
        // The whole match, including the old query, is replaced, and only the first match.
        return SrtUrlRegex.Replace(config, _ => Build(newParams), count: 1);
    }

    public static bool ContainsSrt(string config)
    {
        return config.Contains("srt://", StringComparison.OrdinalIgnoreCase);
    }
}
