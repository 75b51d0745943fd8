/*
 * Sorts a storage root into UNC share or local volume by its leading characters.
 */
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Infrastructure.Persistence;

internal static class MediaStoragePath
{
    public static MediaStorageKind Classify(string canonicalRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalRoot);
        return IsUnc(canonicalRoot) ? MediaStorageKind.Unc : MediaStorageKind.LocalVolume;
    }

    /// <summary>
    /// Double forward slashes count only on Windows; elsewhere //host/share classifies as a local
    /// volume.
    /// </summary>
    private static bool IsUnc(string path) =>
        path.StartsWith(@"\\", StringComparison.Ordinal)
        || (OperatingSystem.IsWindows() && path.StartsWith("//", StringComparison.Ordinal));
}
