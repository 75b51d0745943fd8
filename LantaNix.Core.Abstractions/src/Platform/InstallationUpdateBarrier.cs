/*
 * Coordinates an installer update with running copies of one installation through two files in its
 * physical root directory. A guard file opened with FileShare.None gives the updater an exclusive
 * lease, and opened with FileShare.Read gives runtimes a shared lease, so the two kinds exclude
 * each other. A pending marker file blocks every ordinary lease while it exists. BeginUpdate
 * writes the marker under the exclusive lease, and BeginRecovery reopens and validates an existing
 * one. Both return a PendingUpdate whose ConfirmVerifiedCompletion deletes the marker, while its
 * Dispose only releases the held handles.
 */
using System.Globalization;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LantaNix.Core.Abstractions.Platform;

/// <summary>
/// Coordinates installer updates with all executable paths in a Velopack installation.
/// The host updater owns the only mutating update lease. Runtime owners take a shared
/// lease immediately before fallback, relaunch, or mutating startup work and keep it
/// until their owned job has been handed off or completed. A pending update without a
/// verified completion identity therefore protects every future live generation and
/// cannot be released by unrelated absence of the original updater process.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class InstallationUpdateBarrier
{
    /// <summary>
    /// The lease kind is set only by the share mode used to open this file. Two FileShare.Read
    /// opens coexist, but an open with FileShare.None fails while any other handle is open, and it
    /// makes later opens fail too.
    /// </summary>
    public const string GuardFileName = "lantanix-runtime.guard";
    /// <summary>
    /// While this file exists, every Acquire not made for recovery throws
    /// InstallationUpdateUnresolvedException.
    /// </summary>
    public const string PendingFileName = "lantanix-update.pending";

    /// <summary>
    /// Win32 OPEN_EXISTING, so CreateFileW fails rather than creating a missing directory.
    /// </summary>
    private const uint OpenExisting = 3;
    /// <summary>
    /// FILE_FLAG_BACKUP_SEMANTICS, which CreateFileW needs to return a handle to a directory.
    /// </summary>
    private const uint FileFlagBackupSemantics = 0x02000000;

    /// <summary>
    /// Holds the handle-resolved form from PhysicalDirectory, with a \\?\ prefix and no trailing
    /// separator, so paths built from it compare equal to FinalPath results in SamePath.
    /// </summary>
    public string RootDirectory { get; }
    public string GuardPath => Path.Combine(RootDirectory, GuardFileName);
    public string PendingPath => Path.Combine(RootDirectory, PendingFileName);

    /// <summary>
    /// Instances come only from ForExecutableDirectory, so RootDirectory is always a resolved local
    /// path.
    /// </summary>
    private InstallationUpdateBarrier(string rootDirectory) => RootDirectory = rootDirectory;

    /// <summary>
    /// Maps an executable's directory to its update root. For example,
    /// ...\App\current\playout-host\x64 becomes ...\App\current, which must contain
    /// LantaNix.UI.Desktop.exe. If current holds sq.version and ...\App holds Update.exe, the root
    /// becomes ...\App.
    /// </summary>
    public static InstallationUpdateBarrier ForExecutableDirectory(string directory)
    {
        // The class relies on kernel32 calls, so other platforms are rejected before any P/Invoke
        // runs.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        // Links and junctions are resolved first, so the name checks below test the real directory
        // layout.
        var resolved = new DirectoryInfo(PhysicalDirectory(directory));

        // A declarative Velopack host stores its executable in a playout-host
        // child directory. Its installation/update boundary is the parent.
        if (string.Equals(resolved.Parent?.Name, "playout-host", StringComparison.OrdinalIgnoreCase))
        {
            resolved = resolved.Parent!.Parent
                       ?? throw new IOException("The installed host layout is incomplete.");
            if (!File.Exists(Path.Combine(resolved.FullName, "LantaNix.UI.Desktop.exe")))
                throw new IOException("The installed host has no corresponding desktop payload.");
        }

        var applicationRoot = resolved;
        // The uninstall marker in the parent of current is checked before layout validation, so an
        // uninstalled app reports InstallationUninstalledException rather than an
        // incomplete-layout error.
        if (string.Equals(resolved.Name, "current", StringComparison.OrdinalIgnoreCase) &&
            resolved.Parent is not null &&
            HasUninstallMarker(resolved.Parent.FullName))
        {
            throw new InstallationUninstalledException();
        }
        if (string.Equals(resolved.Name, "current", StringComparison.OrdinalIgnoreCase))
        {
            // Either indicator marks the directory as a Velopack generation, and then both are
            // required. A current folder with neither indicator stays as its own root.
            var looksLikeVelopackGeneration =
                File.Exists(Path.Combine(resolved.FullName, "sq.version")) ||
                File.Exists(Path.Combine(resolved.Parent?.FullName ?? resolved.FullName, "Update.exe"));
            if (looksLikeVelopackGeneration)
            {
                if (resolved.Parent is null ||
                    !File.Exists(Path.Combine(resolved.FullName, "sq.version")) ||
                    !File.Exists(Path.Combine(resolved.Parent.FullName, "Update.exe")))
                {
                    throw new IOException("The Velopack installation layout is incomplete.");
                }
                applicationRoot = resolved.Parent;
            }
        }
        // This also covers roots that did not go through the Velopack branch.
        if (HasUninstallMarker(applicationRoot.FullName))
            throw new InstallationUninstalledException();

        // The root is resolved again through a handle, so the stored path matches the FinalPath
        // form that Acquire compares against and is rechecked as local.
        return new InstallationUpdateBarrier(PhysicalDirectory(applicationRoot.FullName));
    }

    /// <summary>
    /// Any number of runtime leases can be held at once. This fails while an update lease is held
    /// or a pending marker exists.
    /// </summary>
    public IDisposable AcquireRuntime() => Acquire(FileShare.Read);

    /// <summary>
    /// This fails while any runtime lease is open, and also when a pending marker exists.
    /// </summary>
    public IDisposable AcquireUpdate() => Acquire(FileShare.None);

    /// <summary>Creates the durable, untyped proof that a host update started.</summary>
    public PendingUpdate BeginUpdate() => BeginUpdate(Guid.NewGuid());

    /// <summary>
    /// Publishes one exclusive operation identity in a newly created pending marker.
    /// Completion must call <see cref="PendingUpdate.ConfirmVerifiedCompletion"/>; its
    /// disposal leaves the marker intact.
    /// </summary>
    public PendingUpdate BeginUpdate(Guid operationId)
    {
        // An empty identity would make the marker unverifiable by BeginRecovery.
        if (operationId == Guid.Empty)
            throw new ArgumentException("An operation identity is required.", nameof(operationId));
        // The exclusive lease is taken first. It already refuses an existing marker, and CreateNew
        // below also fails if one appears.
        var lease = AcquireUpdate();
        FileStream? marker = null;
        try
        {
            // WriteThrough, together with the flush to disk, makes the marker durable before the
            // caller starts mutating, so it survives a crash mid-update.
            marker = new FileStream(
                PendingPath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.Read,
                4096,
                FileOptions.WriteThrough);
            // Writes three newline-terminated lines: a header, the GUID in D format and a
            // round-trip UTC timestamp. The trailing newline makes Split yield four fields with an
            // empty last one, exactly as BeginRecovery requires.
            marker.Write(Encoding.UTF8.GetBytes(
                $"LantaNix update pending v2\n{operationId:D}\n{DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)}\n"));
            marker.Flush(flushToDisk: true);
            // PendingUpdate takes ownership of both the lease and the open marker handle.
            return new PendingUpdate(lease, marker, PendingPath, operationId);
        }
        catch
        {
            marker?.Dispose();
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens a bounded recovery lease without creating or normalizing marker content.
    /// The mandatory exclusive updater lease prevents a live publisher; an oversized,
    /// linked, replaced, or semantically invalid marker remains protected evidence.
    /// </summary>
    public PendingUpdate BeginRecovery(Guid operationId)
    {
        if (operationId == Guid.Empty)
            throw new ArgumentException("An operation identity is required.", nameof(operationId));
        // The lease is exclusive but tolerates the existing marker. Without a marker,
        // GetAttributes below throws FileNotFoundException, so recovery needs one.
        var lease = Acquire(FileShare.None, allowPending: true);
        FileStream? marker = null;
        try
        {
            // A directory or link at the marker path is refused rather than followed.
            if ((File.GetAttributes(PendingPath) &
                (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("The pending marker must be a regular file.");
            marker = new FileStream(
                PendingPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            // The final-path check catches a redirected marker. Length from 1 to 512 bytes bounds
            // the read and rejects empty files.
            if (!SamePath(FinalPath(marker.SafeFileHandle), PendingPath) ||
                marker.Length <= 0 || marker.Length > 512)
                throw new InvalidDataException("The pending marker is not a bounded installation record.");
            // A strict UTF-8 decoder throws on invalid bytes, and BOM detection is off. leaveOpen
            // keeps the marker stream alive for PendingUpdate.
            using var reader = new StreamReader(marker, new UTF8Encoding(false, true), false, 512, true);
            var fields = reader.ReadToEnd().Split('\n');
            // Accepts only the exact shape BeginUpdate writes, with the same operation ID. The
            // offset must be zero, which is what UtcNow formatted with "O" produces.
            if (fields.Length != 4 ||
                fields[0] != "LantaNix update pending v2" ||
                fields[3] != "" ||
                !Guid.TryParseExact(fields[1], "D", out var markedOperation) ||
                markedOperation != operationId ||
                !DateTimeOffset.TryParseExact(
                    fields[2],
                    "O",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var markedAt) ||
                markedAt.Offset != TimeSpan.Zero)
                throw new InvalidDataException("The pending operation cannot be safely identified.");
            return new PendingUpdate(lease, marker, PendingPath, operationId);
        }
        catch
        {
            marker?.Dispose();
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Shared admission path for both lease kinds. Every failure releases whatever was opened
    /// before rethrowing.
    /// </summary>
    private IDisposable Acquire(FileShare share, bool allowPending = false)
    {
        // The directory handle is held for the lease's lifetime, and it omits FileShare.Delete so
        // the root cannot be renamed or deleted meanwhile.
        var directory = OpenDirectory(RootDirectory, FileShare.ReadWrite);
        FileStream? guard = null;
        try
        {
            // Detects a root that was replaced or relinked after ForExecutableDirectory resolved
            // it.
            if (!SamePath(FinalPath(directory), RootDirectory))
                throw new IOException("The installation directory changed during admission.");
            if (HasUninstallMarker(RootDirectory))
                throw new InstallationUninstalledException();
            // If a conflicting holder exists, this open throws a sharing-violation IOException,
            // which is how leases exclude each other.
            guard = new FileStream(GuardPath, FileMode.OpenOrCreate, FileAccess.Read, share);
            // The guard must resolve to itself. A link would let the lock sit on some other file.
            if ((File.GetAttributes(GuardPath) & FileAttributes.ReparsePoint) != 0 ||
                !SamePath(FinalPath(guard.SafeFileHandle), GuardPath))
                throw new IOException("The installation guard must be a regular local file.");
            bool pending;
            // GetAttributes is used as an existence probe. Only FileNotFoundException means
            // absent, and other errors propagate.
            try { File.GetAttributes(PendingPath); pending = true; }
            catch (FileNotFoundException) { pending = false; }
            if (pending && !allowPending)
                throw new InstallationUpdateUnresolvedException();
            // The Lease owns both handles, and disposing it releases the guard's share lock.
            return new Lease(guard, directory);
        }
        catch
        {
            guard?.Dispose();
            directory.Dispose();
            throw;
        }
    }

    private static string PhysicalDirectory(string path)
    {
        // Null, empty and whitespace paths throw here.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // This handle is only needed to resolve the path, so it allows delete sharing and is
        // closed on return.
        using var directory = OpenDirectory(
            Path.GetFullPath(path),
            FileShare.ReadWrite | FileShare.Delete);
        var physical = FinalPath(directory);
        // The [4..] slice drops the \\?\ prefix, so C:\x gives root C:\. UNC paths and mapped
        // network drives are both rejected.
        if (physical.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ||
            new DriveInfo(Path.GetPathRoot(physical[4..])!).DriveType == DriveType.Network)
            throw new IOException("An update guard requires a local installation directory.");
        // Trimming keeps Path.Combine and SamePath consistent, for example \\?\C:\App\ becomes
        // \\?\C:\App.
        return Path.TrimEndingDirectorySeparator(physical);
    }

    /// <summary>
    /// Case-insensitive ordinal comparison that ignores a trailing separator. Both arguments must
    /// already be in the same \\?\ form.
    /// </summary>
    private static bool SamePath(string first, string second) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(first),
            Path.TrimEndingDirectorySeparator(second),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any file or directory named .dead in the root counts as uninstalled. Errors other than
    /// not-found propagate.
    /// </summary>
    private static bool HasUninstallMarker(string root)
    {
        try { File.GetAttributes(Path.Combine(root, ".dead")); return true; }
        catch (FileNotFoundException) { return false; }
    }

    private static SafeFileHandle OpenDirectory(string path, FileShare share)
    {
        // Zero access requests a query-only handle, which is enough for GetFinalPathNameByHandleW
        // and for holding the directory open.
        var handle = CreateFileW(
            path,
            0,
            share,
            IntPtr.Zero,
            OpenExisting,
            FileFlagBackupSemantics,
            IntPtr.Zero);
        if (!handle.IsInvalid)
            return handle;
        // The error code is read before Dispose, which could overwrite the last error.
        var error = Marshal.GetLastPInvokeError();
        handle.Dispose();
        throw new IOException(
            "Cannot open the installation directory.",
            new System.ComponentModel.Win32Exception(error));
    }

    private static string FinalPath(SafeFileHandle handle)
    {
        var result = new StringBuilder(512);
        // Flags 0 request a normalized DOS-volume path. When the 512-character buffer is too
        // small, the call returns the needed size including the terminator, and a second call is
        // made with one extra character.
        var length = GetFinalPathNameByHandleW(handle, result, (uint)result.Capacity, 0);
        if (length >= result.Capacity)
        {
            result = new StringBuilder(checked((int)length + 1));
            length = GetFinalPathNameByHandleW(handle, result, (uint)result.Capacity, 0);
        }
        // Zero means failure. A result still too large means the path grew between the two calls.
        if (length == 0 || length >= result.Capacity)
        {
            throw new IOException(
                "Cannot resolve the physical installation path.",
                new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError()));
        }
        var value = result.ToString();
        // Callers slice off the four prefix characters and compare against \\?\-based paths, so
        // any other form is refused.
        if (!value.StartsWith(@"\\?\", StringComparison.Ordinal))
            throw new IOException("Unexpected physical installation path.");
        return value;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern SafeFileHandle CreateFileW(
        string name, uint access, FileShare share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle handle, StringBuilder name, uint length, uint flags);

    // A lease is the lifetime proof. Revision/reference identity alone is not proof
    // of ownership and would make a directory-preserving updater unreliable.
    private sealed class Lease : IDisposable
    {
        private FileStream? _file;
        private SafeFileHandle? _directory;
        public Lease(FileStream file, SafeFileHandle directory) { _file = file; _directory = directory; }
        public void Dispose()
        {
            // Exchanging with null makes Dispose idempotent and race-free. Closing the guard
            // releases the lease.
            Interlocked.Exchange(ref _file, null)?.Dispose();
            Interlocked.Exchange(ref _directory, null)?.Dispose();
        }
    }

    /// <summary>
    /// Keeps the exclusive lease and the marker handle together, so the marker cannot be deleted by
    /// anyone else while this object holds it.
    /// </summary>
    public sealed class PendingUpdate : IDisposable
    {
        /// <summary>
        /// Serializes ConfirmVerifiedCompletion against Dispose.
        /// </summary>
        private readonly object _gate = new();
        private IDisposable? _guard;
        private FileStream? _marker;
        private readonly string _path;
        private bool _completed;

        /// <summary>The host-created identity that the recovery runtime must handshake with.</summary>
        public Guid OperationId { get; }

        internal PendingUpdate(IDisposable guard, FileStream marker, string path, Guid operationId)
        {
            _guard = guard;
            _marker = marker;
            _path = path;
            OperationId = operationId;
        }

        /// <summary>
        /// Removes the marker as the final action of a verified host completion.
        /// A closed barrier cannot later be used to invent a completion.
        /// </summary>
        public void ConfirmVerifiedCompletion()
        {
            lock (_gate)
            {
                // Once Dispose has run, _guard is null and completion is refused.
                ObjectDisposedException.ThrowIf(_guard is null, this);
                if (_completed)
                    throw new InvalidOperationException("The update was already completed.");
                // The marker handle was opened without FileShare.Delete, so it is closed before
                // File.Delete.
                _marker?.Dispose();
                _marker = null;
                // Deletion happens while the exclusive lease is still held. Runtimes are admitted
                // only after Dispose releases it.
                File.Delete(_path);
                _completed = true;
            }
        }

        public void Dispose()
        {
            // Declared cleanup only releases this held proof; absence of a PID is never interpreted.
            lock (_gate)
            {
                // The marker is closed before the guard, and the marker file itself stays on disk.
                _marker?.Dispose();
                _marker = null;
                _guard?.Dispose();
                _guard = null;
            }
        }
    }
}

/// <summary>
/// Thrown by Acquire when a pending marker exists and recovery is not being performed.
/// </summary>
public sealed class InstallationUpdateUnresolvedException : IOException
{
    public InstallationUpdateUnresolvedException()
        : base("An earlier update has not been verified as complete. Installation recovery is required.")
    {
    }
}

/// <summary>
/// Thrown when a .dead marker is found in the root, or in the parent of a current folder.
/// </summary>
public sealed class InstallationUninstalledException : IOException
{
    public InstallationUninstalledException()
        : base("This installation has been uninstalled. Reinstall the application before starting it.")
    {
    }
}
