using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LantaNix.Core.Services;

/// <summary>
/// Locates an FFmpeg executable. Search order:
/// 1. Explicit user override
/// 2. {AppDir}/assets/ffmpeg/{exe}
/// 3. {DataPath}/ffmpeg/{exe}
/// 4. System PATH (via <c>where</c>/<c>which</c>)
/// Returns null if not found; caller decides whether to error or fallback.
/// </summary>
public static class FfmpegLocator
{
    private static readonly string ExeName =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ffmpeg.exe" : "ffmpeg";

    public static string? Locate(string? userPath, string dataPath)
    {
        // An override that does not exist is silently skipped and the search moves to the bundled
        // copy.
        if (!string.IsNullOrWhiteSpace(userPath) && File.Exists(userPath))
            return Path.GetFullPath(userPath);

        // Absent a process path, bundled lookup is skipped and search continues with the data
        // folder.
        string? appDir = Path.GetDirectoryName(Environment.ProcessPath!);
        if (appDir is not null)
        {
            string bundled = Path.Combine(appDir, "assets", "ffmpeg", ExeName);
            if (File.Exists(bundled)) return Path.GetFullPath(bundled);
        }

        string dataCopy = Path.Combine(dataPath, "ffmpeg", ExeName);
        if (File.Exists(dataCopy)) return Path.GetFullPath(dataCopy);

        return FindInPath();
    }

    private static string? FindInPath()
    {
        try
        {
            string which = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "where" : "which";
            var psi = new ProcessStartInfo
            {
                FileName               = which,
                Arguments              = "ffmpeg",
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
            };
            using var process = Process.Start(psi);
            if (process is null) return null;
            // Read first, bounded wait after: the redirected pipe only closes
            // when the child does, so waiting for exit before reading could
            // hang forever instead of returning null.
            string first = process.StandardOutput.ReadLine() ?? "";
            // The result of the wait is ignored; if the process has not exited, ExitCode throws
            // and the catch falls back to scanning PATH.
            _ = process.WaitForExit(3_000);
            if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(first))
            {
                string candidate = first.Trim();
                // where may list several matches, so only the first line is taken, and it is used
                // only if the file exists.
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
        }
        catch { /* ignore */ }

        // Manual PATH scan used when where/which is missing, fails or times out.
        string? pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathEnv)) return null;
        char sep = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ';' : ':';
        foreach (var dir in pathEnv.Split(sep, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                string candidate = Path.Combine(dir.Trim(), ExeName);
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            catch
            {
                // PATH may contain malformed directory strings.
            }
        }
        return null;
    }
}
