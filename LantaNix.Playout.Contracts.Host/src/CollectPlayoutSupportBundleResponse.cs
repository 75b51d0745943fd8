namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Daemon-side response for support bundle collection. Returns the path
/// the daemon wrote to and a count summary so the UI can render a useful
/// confirmation without re-reading the bundle.
/// </summary>
public sealed record CollectPlayoutSupportBundleResponse(
    string Path,
    long SizeBytes,
    string[] Entries,
    string[] Skipped,
    int AsRunRows,
    int AlertCount,
    int SchemaVersion,
    string DatabaseIntegrity,
    string CreatedAt);
