/*
 * Captures an inspected executable's path, SHA-256 hash, product, version and configuration lines,
 * and inspection time.
 */
namespace LantaNix.Playout.Abstractions.Media;

public sealed record MediaToolIdentity(
    string ExecutablePath,
    string Sha256,
    string Product,
    string VersionLine,
    string ConfigurationLine,
    DateTimeOffset InspectedAt);
