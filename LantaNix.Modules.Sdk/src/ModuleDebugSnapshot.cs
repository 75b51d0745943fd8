using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LantaNix.Modules.Sdk
{
    /// <summary>
    /// Builds a redaction-aware dictionary snapshot of a
    /// <see cref="ModuleModel"/>. Sensitive extra-config keys (password,
    /// login, API key, token, URL with embedded credentials) are removed
    /// so the model can flow into connector status dictionaries
    /// and debug inspectors without leaking secrets.
    /// SDK packages ship this so third-party modules get the same
    /// redaction behaviour.
    /// </summary>
    public static class ModuleDebugSnapshot
    {
        /// <summary>
        /// Matched as case-insensitive substrings of the key, so "DbPassword" or "authHeader" match
        /// too, and so does any key merely containing "auth" or "login".
        /// </summary>
        private static readonly string[] SensitiveKeyMarkers =
        {
            "password", "passwd", "pwd",
            "login",
            "token",
            "secret",
            "apikey", "api_key",
            "auth",
        };

        private static readonly Regex CredentialedUrl = new(
            @"(?<scheme>[a-zA-Z][a-zA-Z0-9+.-]*://)[^/@\s]+@",
            RegexOptions.Compiled);

        public static Dictionary<string, object?> CreateForDebug(ModuleModel model)
        {
            var result = new Dictionary<string, object?>
            {
                ["id"] = model.Id,
                ["name"] = model.Name,
                ["type"] = model.Type,
                ["status"] = model.Status,
                ["groupId"] = model.GroupId,
                ["restartCounter"] = model.RestartCounter,
                ["isAutostart"] = model.IsAutostart,
                ["isRestart"] = model.IsRestart,
                ["priority"] = model.Priority.ToString(),
                ["selectedNuma"] = model.SelectedNuma,
                ["networkTimeout"] = model.NetworkTimeout,
            };

            var redactedExtra = new Dictionary<string, string>();
            foreach (var kv in model.ExtraConfig)
            {
                // Every key is kept; only its value is masked, so inspectors still see which
                // settings exist.
                redactedExtra[kv.Key] = Sanitise(kv.Key, kv.Value);
            }
            result["extraConfig"] = redactedExtra;
            return result;
        }

        private static string Sanitise(string key, string value)
        {
            // Null and empty values are returned unchanged, so an unset secret stays
            // distinguishable from a set one.
            if (string.IsNullOrEmpty(value))
                return value;

            foreach (var marker in SensitiveKeyMarkers)
            {
                if (key.Contains(marker, System.StringComparison.OrdinalIgnoreCase))
                    return "***";
            }
            // Values under non-sensitive keys can still carry credentials inside a URL, so they
            // are scanned as well.
            return CredentialedUrl.Replace(value, "${scheme}***@");
        }
    }
}
