/*
 * Finds an nginx executable and decides which directory it runs from. Locate first tries
 * LocateKnown: the explicit runtime selection, a fixed Windows path, the data directory's nginx
 * folder, managed runtimes, then the app's assets/nginx. After that it searches PATH with where or
 * which, then common Linux locations. PrepareRuntime turns the chosen executable into an
 * NginxRuntimeLocation. Managed candidates and the bundled copy get a prefix under the data
 * directory, seeded by PrepareTemplates; other executables with their own conf/nginx.conf use
 * their own directory. Template seeding only adds missing files and deletes retired bundled files
 * whose SHA-256 matches a listed digest.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace LantaNix.Core.Services;

/// Looks for nginx next to the application, in the managed configuration
/// directory, then on PATH.
public static class NginxLocator
{
    private static readonly string ExeName =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "nginx.exe" : "nginx";

    /// <param name="dataPath">The configuration directory.</param>
    public static string? Locate(string? dataPath = null)
    {
        // Known locations come before the PATH search. On Windows, C:\nginx\nginx.exe is passed as
        // the legacy candidate.
        var managed = LocateKnown(
            System.IO.Path.GetDirectoryName(Environment.ProcessPath),
            dataPath,
            OperatingSystem.IsWindows() ? @"C:\nginx\nginx.exe" : null);
        if (managed is not null) return managed;

        var found = FindInPath();
        if (found is not null) return found;

        if (OperatingSystem.IsLinux())
        {
            foreach (var guess in new[] { "/usr/sbin/nginx", "/usr/local/sbin/nginx", "/usr/bin/nginx" })
                if (File.Exists(guess)) return guess;
        }

        return null;
    }

    /// <summary>
    /// Returns the first existing match, in fixed order. The order is: the explicit selection
    /// (unless ignoreExplicitSelection is set), legacyExe, dataPath/nginx, a managed runtime under
    /// appDir, then appDir/assets/nginx. Paths found here are returned as full paths; paths from
    /// the helper types are returned as given.
    /// </summary>
    internal static string? LocateKnown(
        string? appDir,
        string? dataPath,
        string? legacyExe,
        bool ignoreExplicitSelection = false)
    {
        if (!ignoreExplicitSelection &&
            appDir is not null &&
            !string.IsNullOrEmpty(dataPath))
        {
            // A qualified launch descriptor commits the whole runtime,
            // including the configuration prefix, so resolution cannot fall
            // through to a stale runtime directory.
            var runtime = NginxRuntimeSelection.Resolve(appDir, dataPath);
            if (runtime is not null) return runtime.ExecutablePath;
        }

        if (!string.IsNullOrEmpty(legacyExe) && File.Exists(legacyExe))
            return Path.GetFullPath(legacyExe);

        if (!string.IsNullOrEmpty(dataPath))
        {
            var bundled = Path.Combine(dataPath, "nginx", ExeName);
            if (File.Exists(bundled)) return Path.GetFullPath(bundled);
        }

        if (appDir is not null)
        {
            var managed = ManagedNginxRuntime.Find(appDir, dataPath);
            if (managed is not null) return managed;

            var mainFile = Path.Combine(appDir, "assets", "nginx", ExeName);
            if (File.Exists(mainFile)) return Path.GetFullPath(mainFile);
            // On Windows, when ManagedNginxRuntime.AnyPresent is true but nothing above matched,
            // this throws. Locate then never reaches the PATH search or the Linux guesses.
            if (OperatingSystem.IsWindows() &&
                ManagedNginxRuntime.AnyPresent(appDir))
            {
                throw new IOException(
                    "Existing nginx settings require explicit migration; " +
                    "no previous bundled runtime is available.");
            }
        }
        return null;
    }

    public static NginxRuntimeLocation? ResolveRuntime(string dataPath)
    {
        // Returns null when nothing is found. Otherwise preparing the runtime may copy templates
        // into dataPath and may throw IOException.
        var executable = Locate(dataPath);
        return executable is null
            ? null
            : PrepareRuntime(executable, dataPath, Path.GetDirectoryName(Environment.ProcessPath));
    }

    /// Start/control treats assets/nginx as its read-only distribution.
    /// If that directory was selected, its configuration templates are
    /// copied into the managed data directory and Nginx is run there.
    /// Other paths retain their own directory as prefix.
    internal static NginxRuntimeLocation PrepareRuntime(
        string executable,
        string dataPath,
        string? appDir)
    {
        // Normalising first makes the prefix comparisons below independent of relative segments.
        executable = Path.GetFullPath(executable);
        if (appDir is not null && OperatingSystem.IsWindows() &&
            executable.StartsWith(
                Path.GetFullPath(Path.Combine(appDir, "nginx-candidates")) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            // On Windows, an executable under appDir/nginx-candidates must be one that
            // ManagedNginxRuntime recognises, or it is rejected.
            if (ManagedNginxRuntime.RuntimeAt(appDir, executable) is null)
                throw new IOException("This managed nginx version is not qualified.");
            // An explicit selection takes precedence over preparing the
            // candidate's own runtime.
            var selected = NginxRuntimeSelection.Resolve(appDir, dataPath);
            if (selected is not null) return selected;
            ManagedNginxRuntime.Prepare(executable, appDir, dataPath, PrepareTemplates);

            // The prefix is dataPath/nginx. UseManagedCryptoEnvironment is set only on this
            // branch.
            return new NginxRuntimeLocation(
                executable,
                Path.GetFullPath(Path.Combine(dataPath, "nginx")),
                UseManagedCryptoEnvironment: true);
        }

        var bundled = appDir is null
            ? null
            : Path.GetFullPath(Path.Combine(appDir, "assets", "nginx", ExeName));
        // Path comparisons ignore case only on Windows.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // Any runtime other than the bundled copy uses its own directory as prefix, unless that
        // directory has no conf/nginx.conf (Debian's /usr/sbin/nginx): it then runs the bundled
        // templates like the bundled copy.
        if (bundled is null || !string.Equals(executable, bundled, comparison)
            && File.Exists(Path.Combine(Path.GetDirectoryName(executable)!, "conf", "nginx.conf")))
            return new NginxRuntimeLocation(executable, Path.GetDirectoryName(executable)!);

        // Reached for the bundled copy itself, or for another executable whose directory lacks
        // conf/nginx.conf. When appDir is null the previous branch has already returned the
        // executable's own directory, because && binds tighter than ||.
        var bundledDir = Path.GetDirectoryName(bundled)!;
        var prefix = Path.GetFullPath(Path.Combine(dataPath, "nginx"));
        // The prefix is written to, so it must not equal or sit inside the bundled directory. For
        // example, bundled C:\app\assets\nginx with data path C:\app\assets gives the prefix
        // C:\app\assets\nginx and throws.
        if (string.Equals(bundledDir, prefix, comparison) ||
            prefix.StartsWith(bundledDir + Path.DirectorySeparatorChar, comparison))
        {
            throw new IOException("The nginx data directory must be outside the bundled distribution.");
        }

        PrepareTemplates(bundledDir, prefix);
        return new NginxRuntimeLocation(executable, prefix);
    }

    /// <summary>
    /// Requires the source conf/nginx.conf and checks each path with ManagedNginxRuntime.Plain. It
    /// then copies missing conf files (with the hls_path rewrite) and html files, deletes retired
    /// html files, and ensures logs and html/live exist.
    /// </summary>
    private static void PrepareTemplates(string source, string prefix)
    {
        var sourceConf = Path.Combine(source, "conf", "nginx.conf");
        if (!File.Exists(sourceConf))
            throw new FileNotFoundException("Bundled nginx configuration is missing.", sourceConf);

        AssertPlainPath(sourceConf);
        AssertPlainPath(prefix);
        AssertPlainPath(Path.Combine(prefix, "logs"));
        AssertPlainPath(Path.Combine(prefix, "html", "live"));
        CopyMissingRuntimeTree(Path.Combine(source, "conf"), Path.Combine(prefix, "conf"), true);
        CopyMissingRuntimeTree(Path.Combine(source, "html"), Path.Combine(prefix, "html"), false);
        RemoveRetiredHtml(Path.Combine(prefix, "html"));
        Directory.CreateDirectory(Path.Combine(prefix, "logs"));
        Directory.CreateDirectory(Path.Combine(prefix, "html", "live"));
    }

    /// Existing user settings and pages are never overwritten here.
    /// Missing files are added through a temporary file and a move.
    /// When this method creates nginx.conf, its absolute default
    /// hls_path is redirected at the prefix's own html/live; a
    /// pre-existing configuration is left unchanged.
    private static void CopyMissingRuntimeTree(string source, string target, bool rewriteDefaultHls)
    {
        AssertPlainPath(source);
        AssertPlainPath(target);
        if (!Directory.Exists(source)) return;
        Directory.CreateDirectory(target);

        foreach (var file in Directory.EnumerateFiles(source))
        {
            AssertPlainPath(file);
            var destination = Path.Combine(target, Path.GetFileName(file));
            AssertPlainPath(destination);
            if (File.Exists(destination)) continue;

            // A unique temporary name beside the destination keeps concurrent copiers from writing
            // the same partial file.
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Only nginx.conf in the top-level conf copy is read as text; every other file is
                // copied byte for byte.
                var text = rewriteDefaultHls &&
                           Path.GetFileName(file) == "nginx.conf" ? File.ReadAllText(file) : null;
                // Rewrites a line such as "  hls_path /nginx/html/live; # x" to "  hls_path
                // html/live; # x". Indentation, the text after the semicolon and any trailing \r
                // are kept. Other hls_path values do not match.
                var adjusted = text is null ? null : Regex.Replace(
                    text,
                    @"(?m)^([ \t]*hls_path[ \t]+)/nginx/html/live([ \t]*;[^\r\n]*)(\r?)$",
                    "${1}html/live${2}${3}");
                // When nothing matched, or for files that were not read (both values null), the
                // comparison is false and the file is copied unchanged.
                if (text != adjusted)
                    File.WriteAllText(temporary, adjusted);
                else
                    File.Copy(file, temporary, false);
                try
                {
                    // With overwrite set to false, an existing destination is never replaced.
                    File.Move(temporary, destination, false);
                }
                catch (IOException) when (File.Exists(destination))
                {
                    // Another operator or thread won the race. The file now
                    // exists and is indistinguishable from a preserved one.
                }
            }
            finally
            {
                // Removes the temporary file when the move failed or lost the race.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        // Subdirectories recurse with the hls_path rewrite turned off.
        foreach (var directory in Directory.EnumerateDirectories(source))
            CopyMissingRuntimeTree(
                directory,
                Path.Combine(target, Path.GetFileName(directory)),
                false);
    }

    private static void AssertPlainPath(string path) =>
        ManagedNginxRuntime.Plain(path);

    // Retired files from earlier bundled distributions. Only whole,
    // unmodified copies (matching digest) are removed.
    internal static readonly IReadOnlyDictionary<string, string> RetiredHtmlFiles =
        new Dictionary<string, string>
        {
            ["jwplayer.js"] = "cb1f2be5ac413dc2de04b9e3a190736bfb621fcbca09b068602e5b374aff4738",
            ["swfobject.js"] = "228e7abc6f0b491c177be9ee528856caf19ea3135c014713cc67ad64f2ae50b6",
            ["readme.html"] = "dcb81ee6708c05a45f98dcecc3e27c00f5b3f03f57cbca7d83ed95236cfcec20",
            ["preview.jpg"] = "171997664d1c21f405b3f7de1a36c66e1fe58d9a5c19623dfd6fc81733f80103",
            ["index_.html"] = "fa26f8a33dc3549dbd944278e37b9364a27d1ff1a85e0d78139169a8b6d950c8",
            ["index_m3u8.html"] = "24cb6f917c2ab474af1a37132c59d99b2a854a5fa0cd4b37e64a747dfe70291a",
            ["index2.html"] = "cdc4f455dd9181ef7e9779ce930656ac53f3ce6b2ff5a4c496d12036bff7d821",
            ["r"] = "70d94f173c0054c0fe89eb26b0f962e00a46177be1310475720fc6b60b6391b6",
            ["edition.xml"] = "a2d53137378d5bfa6398e790b9d4c3b7c52b7e1a60aa590b4a7ed7a22bb0dd08",
            ["edition_europe.xml"] = "546d0947ac50f7341be75d0b89b80568e028536c87e7d6af6733e50112cbb782",
            ["edition_world.xml"] = "e9df830204f78160c1bfa1c3397241d25de1b2c386a15f682d7afa1895c5a958",
            ["example.xml"] = "1338274844f3ec570530843f12e6a71abc21aab1f94065d362b09239a8f8fc99",
            ["playlist.xml"] = "3d0f5711e934c573b51a93a8dcd28987338eae942d99b8229d6ce2117875d287",
            ["streamer.json"] = "0b4085c202982b95b8ce4fa2a264fcf37e60df2fd566911f29e55213b2d03e25",
            ["presets.json"] = "67a8d7c76b5c37c075d79633eee0a110163280ac44105dd0a04d102da8fa00e4",
            ["stream.bat"] = "5a892fee47a347063e6f13fdf17c352ac69cb2dc7e12f00f0c04f092daef8a52",
        };

    /// <summary>
    /// Deletes each listed file in htmlDir only when its lowercase hex SHA-256 equals the listed
    /// digest, and returns how many were deleted. The retired argument replaces the built-in list.
    /// Missing, changed, locked or access-denied files are left alone, and one failure does not
    /// stop the rest.
    /// </summary>
    internal static int RemoveRetiredHtml(
        string htmlDir,
        IReadOnlyDictionary<string, string>? retired = null)
    {
        var removed = 0;
        foreach (var (name, digest) in retired ?? RetiredHtmlFiles)
        {
            var path = Path.Combine(htmlDir, name);
            try
            {
                if (!File.Exists(path)) continue;
                AssertPlainPath(path);
                string actual;
                using (var stream = File.OpenRead(path))
                    actual = Convert.ToHexStringLower(SHA256.HashData(stream));
                // An exact ordinal comparison, so the stored digests must be lowercase hex like
                // ToHexStringLower's output.
                if (actual != digest) continue;
                File.Delete(path);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A running nginx may hold a legacy file; retry next start.
            }
        }
        return removed;
    }

    /// Ensures the bundled binary is present in the target configuration
    /// directory (when the app was copied to a new location).
    public static void EnsureBundled(string targetDir)
    {
        // Does nothing outside Windows, when targetDir already has the executable, or when the
        // process directory or assets/nginx is missing. Every exception from the copy is
        // swallowed.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        try
        {
            if (File.Exists(Path.Combine(targetDir, ExeName))) return;

            var dir = Path.GetDirectoryName(Environment.ProcessPath);
            if (dir is null) return;
            var bundled = Path.Combine(dir, "assets", "nginx");
            if (!Directory.Exists(bundled)) return;

            CopyDirectory(bundled, targetDir);
        }
        catch { }
    }

    /// <summary>
    /// Copies files and then subdirectories recursively. With overwrite set to false, an existing
    /// target file throws and ends the copy.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.EnumerateFiles(sourceDir))
        {
            var name = Path.GetFileName(file);
            var target = Path.Combine(destDir, name);
            File.Copy(file, target, overwrite: false);
        }
        foreach (var sub in Directory.EnumerateDirectories(sourceDir))
        {
            var name = Path.GetFileName(sub);
            CopyDirectory(sub, Path.Combine(destDir, name));
        }
    }

    /// <summary>
    /// Asks where (on Windows) or which for nginx and uses only the first output line. That line is
    /// used only when the command exits with 0 and names an existing file; any failure returns
    /// null.
    /// </summary>
    private static string? FindInPath()
    {
        try
        {
            var cmd = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "where" : "which";
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = cmd,
                Arguments = "nginx",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (proc is null) return null;
            var line = proc.StandardOutput.ReadLine() ?? "";
            // If the command has not exited within 3000 ms, reading ExitCode throws and the catch
            // returns null.
            proc.WaitForExit(3000);
            if (proc.ExitCode == 0 && !string.IsNullOrWhiteSpace(line) && File.Exists(line.Trim()))
                return Path.GetFullPath(line.Trim());
        }
        catch { }
        return null;
    }
}

/// <summary>
/// The executable plus the directory nginx uses as its prefix. UseManagedCryptoEnvironment is true
/// only for managed candidate runtimes prepared by PrepareRuntime.
/// </summary>
public sealed record NginxRuntimeLocation(
    string ExecutablePath,
    string WorkingDirectory,
    bool UseManagedCryptoEnvironment = false);
