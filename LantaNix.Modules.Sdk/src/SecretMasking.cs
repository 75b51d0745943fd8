/*
 * Hides secrets in a command line before it is shown. Three passes run in order: URL passwords,
 * secret-looking query parameters, then RTMP stream keys.
 */
using System.Text.RegularExpressions;

namespace LantaNix.Modules.Sdk;

public static class SecretMasking
{
    private static readonly Regex UserInfoRegex = new(
        @"(?<scheme>[a-zA-Z][a-zA-Z0-9+.\-]*://)(?<user>[^:/?#\s@]+):(?<pass>[^@/?#\s]*)@",
        RegexOptions.Compiled);

    private static readonly Regex SecretParamRegex = new(
        @"(?<![\w\-])(passphrase|password|passwd|pass|secret|token|api[_-]?key|key|auth)=(?<val>[^&\s""']*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RtmpStreamKeyRegex = new(
        @"(?<prefix>rtmps?://[^/\s""']+/[^/\s""']+/)(?<key>[^/?\s""']+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string Mask(string? commandLine)
    {
        if (string.IsNullOrEmpty(commandLine))
        {
            // Null becomes an empty string, and an empty input comes back unchanged.
            return commandLine ?? "";
        }

        var result = UserInfoRegex.Replace(commandLine, m => m.Groups["scheme"].Value + m.Groups["user"].Value + ":***@");
        // The lookbehind skips longer names: "mykey=x" stays, while "token=abc&x=1" becomes
        // "token=***&x=1".
        result = SecretParamRegex.Replace(result, m => m.Groups[1].Value + "=***");
        result = RtmpStreamKeyRegex.Replace(result, m => m.Groups["prefix"].Value + "***");
        return result;
    }
}
