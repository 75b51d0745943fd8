/*
 * Describes native SRT files together with their schema version, native version, runtime
 * identifier and source kind.
 */
namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// Record equality compares Files by array reference, not by contents.
/// </summary>
internal sealed record NativeSrtManifest(
    int SchemaVersion,
    string NativeVersion,
    string RuntimeIdentifier,
    string SourceKind,
    NativeSrtFile[] Files);
