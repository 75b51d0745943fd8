namespace LantaNix.Playout.Infrastructure;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Tags launches of this application's child processes with a module identity carried in their
/// argument vector, so that a process's command line can be attributed to the instance that
/// started it.
/// </summary>
public static class PlayoutProcessMarker
{
    public const string Key = "lantanix_playout";

    /// <summary>
    /// Reads and writes go through Volatile so that a launch on another thread sees a completed
    /// Configure.
    /// </summary>
    private static string? _identity;

    /// <summary>
    /// The Identity this module stamps into launches, or null until it has been configured.
    /// </summary>
    public static string? Identity => Volatile.Read(ref _identity);

    /// <summary>
    /// An Identity for a data directory: a hash of its full path, with trailing separators
    /// removed and, on Windows, case folded, so each directory yields one stable value.
    /// </summary>
    public static string IdentityFor(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        // Trailing separators are trimmed so that a path written with and without a final slash
        // gives the same identity.
        var canonical = Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (OperatingSystem.IsWindows()) canonical = canonical.ToLowerInvariant();
        // Keeps only the first 16 hex characters, which is 64 bits of the digest, lower-cased so
        // equal paths compare equal with an ordinal match.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))[..16]
            .ToLowerInvariant();
    }

    /// <summary>
    /// An Identity for a persistent host identifier and a physical root: a hash of both. The
    /// host identifier must be a canonical, non-empty GUID.
    /// </summary>
    public static string IdentityForHost(string hostId, string physicalRootIdentity)
    {
        // The check rejects braces, upper case and the empty GUID, so only the one lower-case "D"
        // spelling of a host gives an identity, and equal hosts always hash alike.
        if (!Guid.TryParseExact(hostId, "D", out var parsedHostId) || parsedHostId == Guid.Empty ||
            !string.Equals(hostId, parsedHostId.ToString("D"), StringComparison.Ordinal))
        {
            throw new ArgumentException("A canonical persistent host identity is required.",
                nameof(hostId));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(physicalRootIdentity);
        // Labelled, newline-separated fields keep the host and the root from running together in
        // the hashed text.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"host:{hostId}\nroot:{physicalRootIdentity}")))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Sets the identity this module stamps into launches; an unconfigured module stamps nothing.
    /// </summary>
    public static void Configure(string identity) => Volatile.Write(ref _identity, identity);

    /// <summary>
    /// The argument pair that stamps the module identity into a launch. It is inserted in front
    /// of the launcher's last argument as a pair.
    /// </summary>
    public static string[] ArgumentsFor(string identity) =>
        ["-metadata", $"{Key}={identity}"];

    /// <summary>
    /// Whether a command line carries the tag of a module identity anywhere in it.
    /// </summary>
    public static bool Carries(string? commandLine, string identity) =>
        commandLine is not null
        && commandLine.Contains($"{Key}={identity}", StringComparison.Ordinal);

    /// <summary>
    /// Stamps the running module identity into a launch, ahead of its last argument. An
    /// unconfigured module, or a launch without arguments, is left unchanged.
    /// </summary>
    public static void Apply(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        var identity = Identity;
        // Without arguments there is no last argument to insert before, so the launch is left as
        // it is.
        if (identity is null || startInfo.ArgumentList.Count == 0) return;
        // Inserting at the last slot moves the final argument to the end, so with arguments a, b,
        // c the result is a, b, -metadata, lantanix_playout=id, c.
        var index = startInfo.ArgumentList.Count - 1;
        foreach (var argument in ArgumentsFor(identity))
            startInfo.ArgumentList.Insert(index++, argument);
    }
}
