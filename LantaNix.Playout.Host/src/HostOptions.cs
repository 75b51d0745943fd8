/*
 * Turns the host's command line into an immutable options record. Parse reads --name value pairs,
 * fills a default for each missing setting, checks ranges and returns the record. The record's
 * computed properties derive the database file, the diagnostic marker and the probe budget from
 * its fields. When no runtime directory is given, FindRuntimeDirectory searches upward from the
 * application base directory.
 */
namespace LantaNix.Playout.Host;

internal sealed record HostOptions(
    string DataDirectory, string RuntimeDirectory, string PipeName,
    TimeSpan? RunFor, int? MaximumChannels,
    int EncoderProbeSeconds = HostOptions.DefaultEncoderProbeSeconds,
    bool ServiceMode = false,
    string? Language = null)
{
    // Bounds one encoder assessment.
    public const int DefaultEncoderProbeSeconds = 60;
    public string DatabasePath => Path.Combine(DataDirectory, "playout.db");
    public TimeSpan EncoderProbeBudget => TimeSpan.FromSeconds(EncoderProbeSeconds);
    public string DiagnosticMarkerPath => Path.Combine(DataDirectory, "host-startup.json");

    public static HostOptions Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read two at a time, so an odd count or a name without the -- prefix
        // throws. A value is never checked, so "--data --pipe" sets data to "--pipe". Keys compare
        // case-insensitively and a repeated key keeps its last value: "--pipe a --PIPE b" yields
        // pipe "b".
        for (var i = 0; i < args.Length; i += 2)
        {
            if (i + 1 >= args.Length || !args[i].StartsWith("--", StringComparison.Ordinal))
            { throw new ArgumentException("Host arguments must use --name value pairs."); }
            values[args[i][2..]] = args[i + 1];
        }
        var appBase = AppContext.BaseDirectory;
        var defaultData = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LantaNix", "Playout")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LantaNix", "Playout");
        // GetFullPath resolves a relative --data against the current directory, so the stored path
        // is always absolute.
        var dataDirectory = Path.GetFullPath(values.GetValueOrDefault("data") ?? defaultData);
        var runtimeDirectory = Path.GetFullPath(values.GetValueOrDefault("runtime") ?? FindRuntimeDirectory(appBase));
        var pipeName = values.GetValueOrDefault("pipe") ?? "lantanix-playout-v1";
        if (string.IsNullOrWhiteSpace(pipeName) || pipeName.Length > 200 || pipeName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        { throw new ArgumentException("IPC pipe name is invalid."); }
        // int.Parse throws on non-numeric or overflowing text. The range check then allows 1 to
        // 604800 seconds, so 0 or 700000 throws.
        TimeSpan? runFor = values.TryGetValue("run-for-seconds", out var seconds) ? TimeSpan.FromSeconds(
            int.Parse(seconds, System.Globalization.CultureInfo.InvariantCulture)) : null;
        if (runFor is { } bounded && (bounded <= TimeSpan.Zero || bounded > TimeSpan.FromDays(7)))
        { throw new ArgumentOutOfRangeException(nameof(args), "--run-for-seconds must be between 1 and 604800."); }
        var probeSeconds = DefaultEncoderProbeSeconds;
        if (values.TryGetValue("encoder-probe-seconds", out var probeValue))
        {
            probeSeconds = int.Parse(probeValue, System.Globalization.CultureInfo.InvariantCulture);
            if (probeSeconds is < 1 or > 600)
            { throw new ArgumentOutOfRangeException(nameof(args), "--encoder-probe-seconds must be between 1 and 600."); }
        }
        // Only "1" or any casing of "true" turns service mode on; "yes", "0" or an absent flag
        // leave it off.
        var serviceMode = values.TryGetValue("service-mode", out var service)
            && (service == "1" || string.Equals(service, "true", StringComparison.OrdinalIgnoreCase));
        var language = values.GetValueOrDefault("language")
            ?? System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Parse always leaves MaximumChannels null.
        return new HostOptions(dataDirectory, runtimeDirectory, pipeName, runFor, null, probeSeconds, serviceMode, language);
    }

    private static string FindRuntimeDirectory(string appBase)
    {
        // Walks from the application base up to the file-system root, checking the installed
        // layout and then the repository layout at each level. A solution file at a level returns
        // the repository path even when that path does not exist. With no match, the installed
        // path under the base is returned without checking it.
        for (var directory = new DirectoryInfo(appBase); directory is not null; directory = directory.Parent)
        {
            var installed = Path.Combine(directory.FullName, "playout-runtime", "ffmpeg-8.0.1");
            if (Directory.Exists(installed)) { return installed; }
            var repository = Path.Combine(directory.FullName, "assets", "playout-runtime", "ffmpeg-8.0.1");
            if (Directory.Exists(repository)) { return repository; }
            if (File.Exists(Path.Combine(directory.FullName, "LantaNixTranscoder.slnx")))
            { return repository; }
        }
        return Path.Combine(appBase, "playout-runtime", "ffmpeg-8.0.1");
    }
}
