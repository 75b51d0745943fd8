/*
 * Extends Velopack's UpdateManager so each full release is validated before download and its
 * downloaded package is checked against the feed's size and SHA-256. UpdateService calls
 * DownloadUpdatesAsync, then OpenVerifiedPackageAsync, then PrepareDetachedUpdateAsync. Every
 * validation failure throws InvalidDataException, which the caller reports as an integrity
 * failure.
 */
using System.Security.Cryptography;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace LantaNix.Update;

internal class VerifiedUpdateManager : UpdateManager
{
    public VerifiedUpdateManager(string feed, UpdateOptions options, IVelopackLocator? locator = null)
        : base(feed, options, locator)
    {
    }

    public VerifiedUpdateManager(IUpdateSource source, UpdateOptions options, IVelopackLocator? locator = null)
        : base(source, options, locator)
    {
    }

    /// <summary>
    /// Every file name involved — target, base and each delta — is checked before any network work,
    /// so one bad entry stops the whole download.
    /// </summary>
    public override async Task DownloadUpdatesAsync(
        UpdateInfo updates, Action<int>? progress = null, CancellationToken cancelToken = default)
    {
        cancelToken.ThrowIfCancellationRequested();
        ValidateFullRelease(updates.TargetFullRelease);
        if (updates.BaseRelease is { } bootstrap)
            ValidateFileName(bootstrap.FileName);
        foreach (var delta in updates.DeltasToTarget)
            ValidateFileName(delta.FileName);
        await base.DownloadUpdatesAsync(updates, progress, cancelToken).ConfigureAwait(false);
    }

    /// <summary>Opens the downloaded package after checking its size and SHA-256 against the feed.</summary>
    public async Task<FileStream> OpenVerifiedPackageAsync(
        VelopackAsset release, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ValidateFullRelease(release);
        // The file name was validated above, so it cannot hold path separators that lead outside
        // the packages folder.
        var path = Path.Combine(Locator.PackagesDir, release.FileName);
        // Directories and reparse points, such as symbolic links, are refused rather than opened
        // and hashed.
        const FileAttributes rejected = FileAttributes.Directory | FileAttributes.ReparsePoint;
        if ((File.GetAttributes(path) & rejected) != 0)
            throw new InvalidDataException("The update package must be a regular file.");
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, bufferSize: 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        try
        {
            // The size is compared first because it costs nothing, unlike hashing the whole file.
            if (stream.Length != release.Size)
                throw new InvalidDataException("The downloaded update package size does not match the release feed.");
            var digest = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            // ValidateFullRelease has already required exactly 64 hex characters, so FromHexString
            // yields 32 bytes to compare with the digest.
            if (!CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(release.SHA256)))
                throw new InvalidDataException("The downloaded update package SHA-256 does not match the release feed.");
            ct.ThrowIfCancellationRequested();
            // Rewound after hashing so the caller reads from the start.
            stream.Position = 0;
            return stream;
        }
        catch
        {
            // Any failure disposes the stream, so callers only ever receive a verified, open
            // package.
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Validates the target release and prepares a detached update session for it (Windows only).
    /// </summary>
    internal virtual async Task<IPreparedUpdateSession> PrepareDetachedUpdateAsync(
        UpdateInfo info, string channel, CancellationToken ct)
    {
        // Detached sessions are Windows-only; other platforms fail here before any validation.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Detached updates require Windows.");
        ValidateFullRelease(info.TargetFullRelease);
        return await PreparedUpdateSession.PrepareAsync(
            Locator.RootAppDir ?? throw new InvalidOperationException("A Velopack installation is required."),
            Path.GetTempPath(), info.TargetFullRelease, channel, ct).ConfigureAwait(false);
    }

    private void ValidateFullRelease(VelopackAsset release)
    {
        ValidateFileName(release.FileName);
        // Requires a full package with a positive size, a PackageId that matches AppId exactly
        // (case-sensitive) and a version.
        if (release.Type != VelopackAssetType.Full || release.Size <= 0 ||
            !string.Equals(release.PackageId, AppId, StringComparison.Ordinal) ||
            release.Version is null)
            throw new InvalidDataException("The update does not describe a full package for this application.");
        // 64 hex characters are the 32-byte SHA-256 digest written as hex.
        if (release.SHA256 is not { Length: 64 } || !release.SHA256.All(Uri.IsHexDigit))
            throw new InvalidDataException("The release feed must include a valid SHA-256 checksum.");
    }

    private static void ValidateFileName(string name)
    {
        // At most 240 characters, a .nupkg ending, an ASCII letter or digit first, and only
        // letters, digits, '.', '-', '_' and '+'. "App-1.2.0-full.nupkg" passes; anything
        // containing a slash or space fails.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 240 ||
            !name.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase) ||
            !char.IsAsciiLetterOrDigit(name[0]) ||
            name.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '.' && c != '-' && c != '_' && c != '+'))
            throw new InvalidDataException("The release package filename is invalid.");
        // The stem is the text before the first dot, compared against Windows device names.
        // "com1.nupkg" gives "com1" and is rejected, while "COM10.nupkg" gives a five-letter stem
        // and passes.
        var stem = name.Split('.')[0];
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
            (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                                  stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
             stem[3] >= '1' && stem[3] <= '9'))
            throw new InvalidDataException("The release package filename is reserved.");
    }
}
