namespace LantaNix.Update;

/// <summary>
/// Which Velopack channel this running build belongs to. Detection is the build's own
/// anchor (the playout runtime folder it ships with), not the machine.
/// </summary>
public static class VelopackChannel
{
    /// <summary>The anchor folder only the playout build ships.</summary>
    public const string PlayoutRuntimeFolder = "playout-runtime";

    public static string Resolve(string applicationDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);

        // Only Windows builds carry the playout variant; every other platform resolves to the base
        // channel.
        if (!OperatingSystem.IsWindows())
            return "win-x64";

        return Directory.Exists(Path.Combine(applicationDirectory, PlayoutRuntimeFolder))
            ? "win-x64-playout"
            : "win-x64";
    }

    /// <summary>This process's channel, from its own install layout.</summary>
    public static string Current => Resolve(AppContext.BaseDirectory);

    /// <summary>
    /// This process's release feed: the LANTANIX_UPDATE_URL override when set, otherwise
    /// the release feed of the given channel.
    /// </summary>
    public static string ResolveFeedUrl(string channel)
    {
        var env = Environment.GetEnvironmentVariable("LANTANIX_UPDATE_URL");
        if (!string.IsNullOrWhiteSpace(env))
            return env.Trim();

        // Each channel has its own feed path, so playout and standard builds never receive each
        // other's packages.
        return $"https://releases.example/transcoder/{channel}/";
    }
}
