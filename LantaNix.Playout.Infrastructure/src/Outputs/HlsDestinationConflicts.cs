/*
 * Flags HLS output folders that this channel shares with any other channel. FindAsync collects
 * this channel's enabled HLS endpoints, then walks every other channel's enabled variants and
 * endpoints. It compares recording folders through ComparisonFolder, which first resolves
 * directory links with CanonicalFolder. On Windows it also maps a UNC path through one of this
 * computer's own disk shares back to the local folder behind it. Each match becomes a blocking
 * preflight issue.
 */
namespace LantaNix.Playout.Infrastructure.Outputs;

using System.Runtime.InteropServices;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Domain.Outputs;

/// <summary>
/// Detects effective filesystem destinations, including links and this computer's own Windows shares.
/// </summary>
public static class HlsDestinationConflicts
{
    /// <summary>
    /// NetShareGetInfo returns this code on success; any other code leaves the canonical path
    /// unmapped.
    /// </summary>
    private const uint Win32NoError = 0;

    [DllImport("Netapi32.dll", EntryPoint = "NetShareGetInfo", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint NetShareGetInfo(string? serverName, string shareName, uint level, out nint buffer);

    [DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree", ExactSpelling = true)]
    private static extern uint NetApiBufferFree(nint buffer);

    public static async Task<IReadOnlyList<OutputPreflightIssue>> FindAsync(
        string channelId,
        IReadOnlyList<OutputVariant> variants,
        IReadOnlyDictionary<string, IReadOnlyList<OutputEndpoint>> endpoints,
        IPlayoutChannelRepository channels,
        IOutputProfileRepository outputs,
        CancellationToken cancellationToken)
    {
        // A variant with no entry in endpoints contributes nothing rather than throwing.
        var own = variants.Where(variant => variant.Enabled)
            .SelectMany(variant => endpoints.GetValueOrDefault(variant.Id) ?? [])
            .Where(endpoint => endpoint.Enabled && endpoint.Protocol is OutputProtocol.Hls)
            .ToArray();
        var issues = new List<OutputPreflightIssue>();
        // With no HLS endpoints of its own, the method returns an empty list without querying
        // either repository.
        if (own.Length == 0)
        {
            return issues;
        }

        // Windows paths compare case-insensitively, so "D:\Hls" and "d:\hls" count as one
        // destination.
        var comparer = OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        foreach (var channel in await channels.ListAsync(cancellationToken))
        {
            // The channel being checked is skipped, since comparing it with itself would flag
            // every one of its own endpoints.
            if (channel.Id == channelId)
            {
                continue;
            }

            foreach (var variant in await outputs.ListOutputVariantsAsync(channel.Id, cancellationToken))
            {
                if (!variant.Enabled)
                {
                    continue;
                }

                foreach (var endpoint in await outputs.ListOutputEndpointsAsync(variant.Id, cancellationToken))
                {
                    if (!endpoint.Enabled || endpoint.Protocol is not OutputProtocol.Hls)
                    {
                        continue;
                    }

                    // One own endpoint can collect several issues, one for each foreign endpoint
                    // that resolves to the same folder.
                    foreach (var candidate in own.Where(
                        candidate => comparer.Equals(
                            ComparisonFolder(candidate.RecordingFolder),
                            ComparisonFolder(endpoint.RecordingFolder))))
                    {
                        issues.Add(new(
                            OutputPreflightSeverity.Blocking,
                            "output.preflight.duplicate_destination",
                            candidate.VariantId,
                            candidate.Id,
                            $"HLS folder is also used by channel '{channel.Configuration.Name}' ({channel.Id}), output '{endpoint.Name}' ({endpoint.Id})."));
                    }
                }
            }
        }

        return issues;
    }

    /// <summary>
    /// Resolves directory links so configured paths and lock paths share one destination identity.
    /// </summary>
    internal static string CanonicalFolder(string folder) => CanonicalFolder(folder, 0);

    /// <summary>
    /// Maps a UNC path through this computer's own disk share to the shared local folder.
    /// </summary>
    internal static string ComparisonFolder(string folder)
    {
        var canonical = CanonicalFolder(folder);
        if (!OperatingSystem.IsWindows())
        {
            return canonical;
        }

        // The root of "\\localhost\media\x" splits into the segments "localhost" and "media". A
        // drive root such as "C:\" yields one segment, so the path is returned unchanged.
        var root = Path.GetPathRoot(canonical)!;
        var rootSegments = root.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (rootSegments.Length != 2
            || (!rootSegments[0].Equals("localhost", StringComparison.OrdinalIgnoreCase)
                && !rootSegments[0].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)))
        {
            return canonical;
        }

        // Level 2 asks for the SHARE_INFO_2 layout that ShareInfo2 mirrors.
        var level = 2u;
        var buffer = nint.Zero;
        try
        {
            if (NetShareGetInfo(null, rootSegments[1], level, out buffer) != Win32NoError
                || buffer == nint.Zero)
            {
                return canonical;
            }

            var info = Marshal.PtrToStructure<ShareInfo2>(buffer);
            var sharedPath = Marshal.PtrToStringUni(info.Path);
            const uint SharedDiskTree = 0;
            // The low byte holds the share type. Only a disk share whose local path is fully
            // qualified and not itself UNC is mapped.
            if ((info.Type & 0xFF) != SharedDiskTree
                || string.IsNullOrWhiteSpace(sharedPath)
                || !Path.IsPathFullyQualified(sharedPath)
                || sharedPath.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return canonical;
            }

            // For example, "\\localhost\media\hls\a" on a share "media" backed by "D:\Media" gives
            // the suffix "hls\a" and the path "D:\Media\hls\a". That result is canonicalized again
            // because the shared folder may itself contain links.
            var suffix = canonical[root.Length..].TrimStart(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            return CanonicalFolder(Path.Combine(sharedPath, suffix));
        }
        finally
        {
            // The buffer is freed on every path that received one, including the early returns.
            if (buffer != nint.Zero)
            {
                NetApiBufferFree(buffer);
            }
        }
    }

    private static string CanonicalFolder(string folder, int linkDepth)
    {
        // Each followed link adds one level, so a cycle of links ends in an exception instead of
        // unbounded recursion.
        if (linkDepth > 40)
        {
            throw new IOException("Too many directory links in the HLS destination.");
        }

        var full = Path.GetFullPath(folder);
        var root = Path.GetPathRoot(full)!;
        var current = root;
        // Resolving the path segment by segment catches links in any ancestor folder, not only in
        // the last one.
        foreach (var segment in full[root.Length..]
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            var info = new DirectoryInfo(current);
            if (info.LinkTarget is not null)
            {
                // A link is resolved first so different spellings of one destination use one ownership key.
                var target = info.ResolveLinkTarget(returnFinalTarget: true)
                    ?? throw new IOException("Cannot resolve a directory link in the HLS destination.");
                // Later segments are appended to the resolved target, so a link partway along the
                // path redirects the rest of it.
                current = CanonicalFolder(target.FullName, linkDepth + 1);
            }
        }

        // Trimming the trailing separator makes "D:\a\" and "D:\a" compare equal.
        return Path.TrimEndingDirectorySeparator(current);
    }

    /// <summary>
    /// Field order and types follow the native SHARE_INFO_2 layout, which PtrToStructure reads
    /// sequentially.
    /// </summary>
    private struct ShareInfo2
    {
        public nint Name;
        public uint Type;
        public nint Remark;
        public uint Permissions;
        public uint MaximumUses;
        public uint CurrentUses;
        public nint Path;
        public nint Password;
    }
}
