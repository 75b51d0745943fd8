/*
 * Finds the service's data directory from its snapshot, has the service write a backup into a
 * staging folder there, then copies that file out to the caller's destination. Returns null when
 * the snapshot has no usable log directory or the reported backup file does not exist. Before each
 * backup, staging files older than an hour are swept. Afterwards the staged file and the temporary
 * copy are deleted whether the copy succeeded, failed or was cancelled.
 */
using System.Text.Json;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Copies the playout database through a file visible to the service, then through a temporary file
/// in the destination folder before atomically publishing it.
/// </summary>
public static class PlayoutDatabaseBackupTransfer
{
    public const string StagingFolderName = "backup-staging";

    /// <summary>
    /// Files in the staging folder whose last write is older than this are deleted by SweepStale.
    /// </summary>
    private static readonly TimeSpan StaleStaging = TimeSpan.FromHours(1);

    /// <summary>The data directory: the parent of the service's log directory.</summary>
    public static string? DataDirectoryOf(PlayoutHostSnapshot snapshot)
    {
        string? logDirectory = snapshot.LogDirectory;
        if (string.IsNullOrEmpty(logDirectory))
        {
            return null;
        }

        // Example: a log directory of "D:\playout\logs" yields "D:\playout". A relative path is
        // resolved against this process's current directory, and a root path has no parent, so it
        // yields null.
        string? parent = Path.GetDirectoryName(Path.GetFullPath(logDirectory));
        return string.IsNullOrEmpty(parent) ? null : parent;
    }

    public static async Task<CreatePlayoutBackupResponse?> CopyToAsync(PlayoutHostClient client, string destinationPath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        string destination = Path.GetFullPath(destinationPath);

        PlayoutHostSnapshot snapshot = await client.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        string? dataDirectory = DataDirectoryOf(snapshot);
        if (dataDirectory is null)
        {
            return null;
        }

        string staging = Path.Combine(dataDirectory, StagingFolderName);
        SweepStale(staging, DateTime.UtcNow);
        // The timestamp and GUID keep names unique per call, and the "playout-" prefix with ".db"
        // suffix matches SweepStale's pattern, so files left behind by failed runs are swept
        // later.
        string stagingPath = Path.Combine(staging, $"playout-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.db");
        CreatePlayoutBackupResponse created = await client.CreateDatabaseBackupAsync(new CreatePlayoutBackupRequest(stagingPath, false), cancellationToken).ConfigureAwait(false);

        // The temporary file sits beside the destination, so the final move stays within one
        // folder and replaces any existing destination.
        string copyTemp = destination + ".tmp";
        try
        {
            if (!File.Exists(created.Path))
            {
                // The service reported success without producing a file.
                return null;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(created.Path, copyTemp, overwrite: true);
            File.Move(copyTemp, destination, overwrite: true);
            // Returns the service's response with only Path switched from the staged file to the
            // destination.
            return created with { Path = destination };
        }
        finally
        {
            // After a successful move the temporary file no longer exists. The staged file is
            // removed even when the copy throws.
            TryDelete(copyTemp);
            TryDelete(created.Path);
        }
    }

    private static void SweepStale(string stagingDirectory, DateTime nowUtc)
    {
        try
        {
            if (!Directory.Exists(stagingDirectory))
            {
                return;
            }

            foreach (string file in Directory.EnumerateFiles(stagingDirectory, "playout-*.db"))
            {
                // Times are compared in UTC. A file last written 90 minutes ago exceeds the
                // one-hour limit and is deleted.
                if (nowUtc - File.GetLastWriteTimeUtc(file) > StaleStaging)
                {
                    TryDelete(file);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Best effort; stale files only linger in the staging area.
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed. Any other exception from File.Delete propagates to
    /// the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Best effort; the file is left behind.
        }
    }
}
