namespace LantaNix.Playout.Host;

/// <summary>
/// Refuses host-mediated file operations outside a fixed set of allowed roots.
/// By default the set is the host data directory and, outside service mode,
/// the active user's profile directory.
/// </summary>
internal sealed class HostPathPolicy
{
    /// <summary>The code reported when a path is refused.</summary>
    public const string RefusalCode = "path.outside_allowed_roots";

    private readonly string[] _roots;

    /// <summary>
    /// Blank roots are dropped and duplicates removed after normalising, so "C:\Data\" and
    /// "C:\data" count once on Windows.
    /// </summary>
    public HostPathPolicy(IEnumerable<string> roots)
    {
        ArgumentNullException.ThrowIfNull(roots);
        _roots = roots.Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(Normalise).Distinct(Comparer).ToArray();
    }

    public IReadOnlyList<string> Roots => _roots;

    /// <summary>The directories used when the operator configured none.</summary>
    public static IReadOnlyList<string> ImplicitRoots(
        string dataDirectory, string userProfile, bool serviceMode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        List<string> roots = [dataDirectory];

        // A service has no operator profile; treating the LocalSystem profile as
        // an operator root would widen it, never narrow it.
        if (!serviceMode && !string.IsNullOrWhiteSpace(userProfile))
        { roots.Add(userProfile); }
        return roots;
    }

    public bool IsAllowed(string path)
    {
        // Relative paths are refused outright so they cannot resolve against the current
        // directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) { return false; }
        string full;
        // Normalising collapses ".." segments first, so "root\..\x" is judged by where it really
        // points.
        try { full = Normalise(path); }
        catch (Exception exception)
            when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        { return false; }
        return _roots.Any(root => IsUnder(full, root));
    }

    /// <summary>
    /// The trailing separator stops a sibling such as "C:\DataOld" matching root "C:\Data".
    /// </summary>
    private static bool IsUnder(string path, string root)
    {
        if (path.Equals(root, Comparison)) { return true; }
        return path.StartsWith(
            root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar,
            Comparison);
    }

    private static string Normalise(string path)
    {
        var full = Path.GetFullPath(path.Trim());
        var root = Path.GetPathRoot(full);

        // C:\ and / are roots; stripping their separator would make them a name.
        return root is not null && full.Length == root.Length
            ? full
            : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Case-insensitive on Windows only, matching its file system; elsewhere case must match
    /// exactly.
    /// </summary>
    private static StringComparison Comparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static StringComparer Comparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
}
