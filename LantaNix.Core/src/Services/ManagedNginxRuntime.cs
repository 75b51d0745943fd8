using System.Text.Json;

namespace LantaNix.Core.Services;

/// <summary>
/// Qualified nginx builds shipped with the application, each in
/// &lt;app&gt;/nginx-candidates/&lt;runtime&gt;/nginx.exe. These builds are Windows builds. The fresh
/// (unmigrated) layout runs one with &lt;data&gt;/nginx as prefix and records the build in the
/// marker &lt;data&gt;/nginx/.lantanix-managed-nginx.json; a change of build goes through an explicit
/// migration (NginxRuntimeSelection).
/// </summary>
internal static class ManagedNginxRuntime
{
    internal const string CandidatesFolder = "nginx-candidates";
    internal const string MarkerName = ".lantanix-managed-nginx.json";
    private const string ExecutableName = "nginx.exe";

    /// <summary>Qualified builds, newest first.</summary>
    internal static readonly IReadOnlyList<string> Runtimes =
    [
        "nginx-1.30.6-rtmp-6c7719d-hls-io1",
        "nginx-1.30.6-rtmp-6c7719d-hls-crypto1",
    ];

    internal static bool Supported(string? runtime) =>
        runtime is not null && Runtimes.Contains(runtime, StringComparer.Ordinal);

    internal static string Executable(string app, string runtime)
    {
        if (!Supported(runtime)) throw new IOException("Unsupported managed nginx runtime.");
        return Path.GetFullPath(Path.Combine(app, CandidatesFolder, runtime, ExecutableName));
    }

    /// <summary>Throws unless the build is qualified and installed with its configuration templates.</summary>
    internal static void Validate(string app, string runtime)
    {
        var executable = Executable(app, runtime);
        Plain(executable);
        if (!File.Exists(executable))
            throw new IOException("The selected managed nginx runtime is not installed.");
        var template = Path.Combine(Path.GetDirectoryName(executable)!, "conf", "nginx.conf");
        Plain(template);
        if (!File.Exists(template))
            throw new IOException("The selected managed nginx runtime has no configuration template.");
    }

    /// <summary>The qualified build an executable path names, or null for any other nginx.</summary>
    internal static string? RuntimeInPath(string executable)
    {
        if (string.IsNullOrEmpty(executable)) return null;
        var full = Path.GetFullPath(executable);
        var folder = Path.GetDirectoryName(full);
        var candidates = folder is null ? null : Path.GetDirectoryName(folder);
        if (candidates is null ||
            !Path.GetFileName(full).Equals(ExecutableName, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(candidates).Equals(CandidatesFolder, StringComparison.OrdinalIgnoreCase))
            return null;
        var runtime = Path.GetFileName(folder);
        return Supported(runtime) ? runtime : null;
    }

    /// <summary>The build of an installed executable in this application's candidates, or null.</summary>
    internal static string? RuntimeAt(string app, string executable)
    {
        var runtime = RuntimeInPath(executable);
        if (runtime is null) return null;
        var expected = Executable(app, runtime);
        Plain(expected);
        return expected.Equals(Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase) && File.Exists(expected)
            ? runtime
            : null;
    }

    /// <summary>True when any nginx, qualified or not, lies under the candidates folder.</summary>
    internal static bool AnyPresent(string app)
    {
        var folder = Path.Combine(app, CandidatesFolder);
        return Directory.Exists(folder) &&
               Directory.EnumerateFiles(folder, ExecutableName, SearchOption.AllDirectories).Any();
    }

    /// <summary>
    /// The managed executable for the fresh layout: the build recorded in the marker, else the
    /// newest installed build. Null off Windows or when none is installed.
    /// </summary>
    internal static string? Find(string app, string? data)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var recorded = string.IsNullOrEmpty(data) ? null : ReadFreshVersion(data);
        if (recorded is not null)
        {
            var executable = Executable(app, recorded);
            Plain(executable);
            if (File.Exists(executable)) return executable;
            // Settings prepared for another build are never switched silently.
            if (AnyPresent(app))
                throw new IOException("Existing nginx settings require explicit migration to an installed nginx version.");
            return null;
        }
        foreach (var runtime in Runtimes)
        {
            var executable = Executable(app, runtime);
            Plain(executable);
            if (File.Exists(executable)) return executable;
        }
        return null;
    }

    /// <summary>
    /// Lays out &lt;data&gt;/nginx from the build's templates and records the build in the marker.
    /// </summary>
    internal static void Prepare(string executable, string app, string data, Action<string, string> prepareTemplates)
    {
        var runtime = RuntimeAt(app, executable) ?? throw new IOException("This managed nginx version is not qualified.");
        var recorded = ReadFreshVersion(data);
        if (recorded is not null && recorded != runtime)
            throw new IOException("Existing nginx settings belong to another nginx version; explicit migration is required.");
        var prefix = Path.GetFullPath(Path.Combine(data, "nginx"));
        prepareTemplates(Path.GetDirectoryName(Path.GetFullPath(executable))!, prefix);
        if (recorded is null) WriteMarker(data, runtime);
    }

    internal static string MarkerPath(string data) => Path.Combine(data, "nginx", MarkerName);

    internal static bool HasSelection(string data) => Present(MarkerPath(data));

    /// <summary>The build recorded for the fresh layout, or null when no marker exists.</summary>
    internal static string? ReadFreshVersion(string data)
    {
        var file = MarkerPath(data);
        Plain(file);
        if (!Present(file)) return null;
        using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length > 4096) throw new IOException("Invalid managed nginx marker size.");
        try
        {
            using var json = JsonDocument.Parse(input);
            if (json.RootElement.ValueKind == JsonValueKind.Object &&
                json.RootElement.TryGetProperty("runtime", out var value) &&
                value.ValueKind == JsonValueKind.String && Supported(value.GetString()))
                return value.GetString();
        }
        catch (JsonException error) { throw new IOException("Invalid managed nginx marker.", error); }
        throw new IOException("Invalid managed nginx marker.");
    }

    internal static void WriteMarker(string data, string runtime)
    {
        var file = MarkerPath(data);
        Plain(file);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(new { schemaVersion = 1, runtime }));
            File.Move(temporary, file, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Throws when the path or any existing folder above it is a link (reparse point), so that
    /// settings are never read or written through a redirection. Top-level folders (such as a
    /// linked /home) belong to the system layout and are not checked.
    /// </summary>
    internal static void Plain(string path)
    {
        for (var current = Path.GetFullPath(path);
             Path.GetDirectoryName(current) is { } parent && Path.GetDirectoryName(parent) is not null;
             current = parent)
        {
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked nginx paths require manual migration: " + current);
        }
    }

    /// <summary>True when the plain path exists as a file or folder.</summary>
    internal static bool Present(string path)
    {
        Plain(path);
        return File.Exists(path) || Directory.Exists(path);
    }
}
