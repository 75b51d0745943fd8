using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Application.Media;

/// <summary>
/// Checks a storage root the way the host process sees it: a share that the operator can open may
/// still be closed to the account the host runs under, so the result names that account.
/// </summary>
public class MediaStorageInspector
{
    /// <summary>Default bound for one check; a stalled network share reports Unavailable after it.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    private readonly TimeSpan _timeout;

    public MediaStorageInspector(TimeSpan? timeout = null)
    {
        _timeout = timeout ?? DefaultTimeout;
        if (_timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
    }

    /// <summary>The account whose rights every storage check uses, as DOMAIN\user.</summary>
    public static string CurrentProcessIdentity { get; } = $"{Environment.UserDomainName}\\{Environment.UserName}";

    /// <summary>
    /// Disabled storages are reported without any file-system access. Otherwise the root is listed
    /// once on a worker thread; a check that outlasts the timeout is reported as Unavailable while
    /// the blocked call is left to finish on its own.
    /// </summary>
    public virtual async Task<MediaStorageHealth> InspectAsync(
        MediaStorageRecord storage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(storage);
        if (!storage.Enabled)
        {
            return new MediaStorageHealth(storage, MediaStorageState.Disabled, null, null, null);
        }
        try
        {
            return await Task.Run(() => Inspect(storage), CancellationToken.None)
                .WaitAsync(_timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return new MediaStorageHealth(storage, MediaStorageState.Unavailable, null, null, "media.storage.timeout");
        }
    }

    private static MediaStorageHealth Inspect(MediaStorageRecord storage)
    {
        var root = storage.CanonicalRoot;
        try
        {
            if (!Directory.Exists(root))
            {
                return new MediaStorageHealth(storage, MediaStorageState.Unavailable, null, null, "media.storage.missing");
            }
            // Listing one entry proves read access; Directory.Exists alone is true for a folder
            // the account cannot open.
            using (var entries = Directory.EnumerateFileSystemEntries(root).GetEnumerator())
            {
                entries.MoveNext();
            }
        }
        catch (UnauthorizedAccessException)
        {
            return new MediaStorageHealth(storage, MediaStorageState.Inaccessible, null, null, "media.path.access_denied");
        }
        catch (IOException)
        {
            return new MediaStorageHealth(storage, MediaStorageState.Unavailable, null, null, "media.path.unavailable");
        }
        var (available, total) = ReadSpace(root);
        return new MediaStorageHealth(storage, MediaStorageState.Available, available, total, null);
    }

    /// <summary>
    /// Free space comes from the volume holding the root. A root the platform cannot map to a
    /// volume (a UNC share on Windows) reports no figures rather than failing the check.
    /// </summary>
    private static (long? Available, long? Total) ReadSpace(string root)
    {
        try
        {
            var drive = new DriveInfo(root);
            return (drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return (null, null);
        }
    }
}
