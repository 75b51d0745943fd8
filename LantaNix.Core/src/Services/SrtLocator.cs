using System.Runtime.InteropServices;

namespace LantaNix.Core.Services;

/// <summary>
/// Locates the `srt-live-transmit` sidecar binary.
/// Search order: explicit user path → SRT_LIVE_TRANSMIT env var → executable directory
/// (&lt;AppDir&gt;/tools/srt/ or &lt;AppDir&gt;/srt/) →
/// walk up from executable dir → dataPath/srt (legacy) → PATH.
/// </summary>
public static class SrtLocator
{
    public static readonly string ExeName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? "srt-live-transmit.exe"
        : "srt-live-transmit";

    /// <param name="userPath">User-supplied path from preferences; empty/whitespace falls through to discovery.</param>
    /// <param name="dataPath">Optional data directory; if non-empty, also check &lt;dataPath&gt;/srt/ (legacy fallback).</param>
    public static string? Locate(string userPath, string dataPath)
    {
        // A user path that does not exist is skipped silently and discovery continues.
        if (!string.IsNullOrWhiteSpace(userPath) && File.Exists(userPath))
            return Path.GetFullPath(userPath);

        var env = Environment.GetEnvironmentVariable("SRT_LIVE_TRANSMIT");
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env))
            return Path.GetFullPath(env);

        // Sidecar lives at <AppDir>/tools/srt/ in self-contained deploy;
        // dev fallback at <repo>/tools/srt/ resolved by walking up.
        var appDir = Path.GetDirectoryName(Environment.ProcessPath);
        if (appDir is not null)
        {
            foreach (var assetDir in new[] { Path.Combine("tools", "srt"), "srt" })
            {
                var candidate = Path.Combine(appDir, assetDir, ExeName);
                if (File.Exists(candidate))
                    return Path.GetFullPath(candidate);
            }

            var dir = new DirectoryInfo(appDir);
            // Checks at most 8 levels, starting with the executable directory itself.
            for (int i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "tools", "srt", ExeName);
                if (File.Exists(candidate))
                    return Path.GetFullPath(candidate);
            }
        }

        // Legacy fallback: dataPath/srt/  (preserved for users with prior setups)
        if (!string.IsNullOrWhiteSpace(dataPath))
        {
            var data = Path.Combine(dataPath, "srt", ExeName);
            if (File.Exists(data)) return Path.GetFullPath(data);
        }

        return FindInPath();
    }

    /// <summary>
    /// Returns the first match in PATH order; malformed entries are skipped.
    /// </summary>
    private static string? FindInPath()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path)) return null;
        // PATH entries are separated by ';' on Windows and ':' elsewhere.
        char separator = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ';' : ':';
        foreach (var dir in path.Split(separator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir.Trim(), ExeName);
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            catch { /* ignore invalid path entries */ }
        }
        return null;
    }
}
