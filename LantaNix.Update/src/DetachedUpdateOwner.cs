/*
 * Runs the helper's end of a line-based exchange over standard input and output. RunAsync reads
 * one JSON line, rejects malformed or unsafe requests, and refuses to run from inside the
 * installation. It then hands off to the Windows path, which checks the parent process, hashes the
 * updater and package, and journals each stage before Update.exe starts. The parent handle, both
 * verified streams and the journal sit in using scopes for the whole run, so the checked files
 * stay open until the helper returns. The apply starts only after the commit line arrives and the
 * parent has exited.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LantaNix.Core.Abstractions.Platform;
using Microsoft.Win32.SafeHandles;

namespace LantaNix.Update;

/// <summary>
/// The helper's side of the private update protocol (LantaNix.Update.Owner --stdio-v1). The desktop
/// writes one request line and the helper answers "ready" once the request, the updater and the
/// package are verified and the journal is opened; the desktop then writes "commit" and the helper
/// answers "committed". From there the helper waits for the desktop to exit, takes the installation
/// barrier, runs Velopack's Update.exe, verifies the installed files, confirms, and starts the new
/// version.
/// </summary>
public static class DetachedUpdateOwner
{
    internal const string Ready = "ready";
    internal const string Commit = "commit";
    internal const string Committed = "committed";
    internal const string NotAppliedArgument = "--update-not-applied";
    internal const string DesktopExecutable = "LantaNix.UI.Desktop.exe";
    /// <summary>
    /// ReadRequest rejects any line longer than 16,384 characters before it reaches the JSON
    /// parser.
    /// </summary>
    private const int MaxRequestLength = 16 * 1024;

    /// <summary>
    /// A property the record does not declare, a missing constructor parameter or nesting deeper
    /// than four levels fails deserialization. ReadRequest turns each such JsonException into
    /// InvalidDataException.
    /// </summary>
    internal static readonly JsonSerializerOptions RequestJson = new()
    {
        MaxDepth = 4,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
    };

    public static async Task RunAsync(TextReader input, TextWriter output, string baseDirectory, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        // Exactly one line is read here. A closed input yields null, which ReadRequest reports as
        // missing.
        var request = ReadRequest(await input.ReadLineAsync(ct).ConfigureAwait(false));
        Validate(request);
        // The helper must run from its own copy: Update.exe replaces the installed folder.
        if (IsWithin(baseDirectory, request.InstallationRoot))
            throw new InvalidOperationException("The update helper must not run from the installation it updates.");
        // The request is validated and the location check is made before the platform check, so a
        // bad request is reported as such on any OS.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Detached updates require Windows.");
        await RunOnWindowsAsync(input, output, request, ct).ConfigureAwait(false);
    }

    [SupportedOSPlatform("windows")]
    private static async Task RunOnWindowsAsync(TextReader input, TextWriter output, DetachedUpdateRequest request, CancellationToken ct)
    {
        // Update.exe, packages and current are all resolved under the barrier's RootDirectory
        // rather than straight from the request path.
        var barrier = InstallationUpdateBarrier.ForExecutableDirectory(request.InstallationRoot);
        var root = barrier.RootDirectory;
        // Opened before any hashing, so a pid with no running process, or one reused by another
        // process, fails the run before any file is read.
        using var parent = OpenParent(request);
        // The updater is checked by hash only, since its size is null. The package must match both
        // its size and its hash.
        using var updater = await OpenVerifiedAsync(Path.Combine(root, "Update.exe"), null, request.UpdaterSha256, ct).ConfigureAwait(false);
        var packagePath = Path.Combine(root, "packages", request.PackageFileName);
        using var package = await OpenVerifiedAsync(packagePath, request.PackageSize, request.PackageSha256, ct).ConfigureAwait(false);
        // The expectation read from the verified package is later passed to UpdateProcessLifetime
        // together with the current folder.
        var expected = await InstalledUpdateVerifier.ReadAsync(package, request.ApplicationId, request.Version, request.Channel, ct).ConfigureAwait(false);

        using var journal = new UpdateOperationJournal(root, request);
        // The prepared entry is appended before ready is sent.
        journal.Append("prepared");
        await Reply(output, Ready).ConfigureAwait(false);
        // Any line other than exactly commit, including end of input (null), withdraws the update.
        // At this point nothing has been launched.
        if (await input.ReadLineAsync(ct).ConfigureAwait(false) != Commit)
            throw new OperationCanceledException("The desktop withdrew the update before committing it.");
        journal.Append("committed");
        await Reply(output, Committed).ConfigureAwait(false);

        // The desktop is killed only when the request asks for it. Otherwise the helper waits for
        // it to exit, limited only by ct.
        if (request.TerminateAlreadyValidatedOwner)
            parent.Kill();
        await parent.WaitForExitAsync(ct).ConfigureAwait(false);

        var current = Path.Combine(root, "current");
        // Snapshot taken before the apply. untouchedAfterFailure compares a fresh snapshot with it
        // to tell whether a failed run changed any file.
        var before = Fingerprint(current);
        // Set by the processStarted callback. The catch block reads it to decide whether a failed
        // entry is journaled.
        var launched = false;
        try
        {
            // The arguments go through ArgumentList, so each one, including a package path with
            // spaces, reaches Update.exe as a single argument.
            await UpdateProcessLifetime.RunAsync(
                barrier,
                () => Process.Start(new ProcessStartInfo(Path.Combine(root, "Update.exe"))
                {
                    ArgumentList = { "apply", "--silent", "--norestart", "--package", packagePath },
                    WorkingDirectory = root,
                    UseShellExecute = false,
                })!,
                expected,
                current,
                ct,
                processStarted: process => { journal.Append("applying", process); launched = true; },
                beforeVerifiedCompletion: () => journal.Append("verified"),
                operationId: journal.OperationId,
                untouchedAfterFailure: () => Fingerprint(current).SequenceEqual(before)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only a journal that reached the launch is one recovery can read; before it nothing
            // was changed.
            if (launched)
                journal.Append("failed", failure: ex);
            // On UpdateNotAppliedException the desktop is started again with the not-applied flag.
            // Every exception is rethrown either way.
            if (ex is UpdateNotAppliedException)
                StartDesktop(current, NotAppliedArgument);
            throw;
        }
        // Reached only when the apply completed without throwing. The desktop starts from current
        // with no arguments.
        StartDesktop(current);
    }

    private static DetachedUpdateRequest ReadRequest(string? line)
    {
        // Length is counted in UTF-16 characters, not bytes.
        if (line is null || line.Length > MaxRequestLength)
            throw new InvalidDataException("The update request is missing or too large.");
        try
        {
            return JsonSerializer.Deserialize<DetachedUpdateRequest>(line, RequestJson)
                ?? throw new InvalidDataException("The update request is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The update request is malformed.", ex);
        }
    }

    /// <summary>Rejects any request whose identities are incomplete or could name a path outside the installation.</summary>
    internal static void Validate(DetachedUpdateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Example: "..\x.nupkg" fails because GetFileName returns "x.nupkg", ".nupkg" fails on its
        // leading dot, and "app-1.0.nupkg" passes if the other fields do.
        if (request.ProtocolVersion != 1 ||
            string.IsNullOrWhiteSpace(request.InstallationRoot) || !Path.IsPathFullyQualified(request.InstallationRoot) ||
            new[] { request.ApplicationId, request.Version, request.Channel }.Any(string.IsNullOrWhiteSpace) ||
            string.IsNullOrWhiteSpace(request.PackageFileName) || Path.GetFileName(request.PackageFileName) != request.PackageFileName ||
            request.PackageFileName.StartsWith('.') || !request.PackageFileName.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase) ||
            request.PackageSize <= 0 || !IsSha256(request.PackageSha256) || !IsSha256(request.UpdaterSha256) ||
            request.ParentProcessId <= 0 || request.ParentStartTimeUtcTicks <= 0)
            throw new InvalidDataException("The update request is not valid.");
    }

    /// <summary>
    /// Exactly 64 hex digits in either case, which is 32 bytes once decoded.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    private static bool IsWithin(string directory, string root)
    {
        // Both sides end in one separator, so C:\Application\helper is not treated as inside
        // C:\App. A directory equal to the root does count as inside it.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return full.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The desktop that asked for the update, matched by pid and start time so a reused pid is refused.</summary>
    private static Process OpenParent(DetachedUpdateRequest request)
    {
        // Throws if no process has this pid. The start-time check then tells the requesting
        // desktop apart from a process that reused the number.
        var process = Process.GetProcessById(request.ParentProcessId);
        try
        {
            // StartTime is local time, so it is converted to UTC before its ticks are compared.
            if (process.StartTime.ToUniversalTime().Ticks != request.ParentStartTimeUtcTicks)
                throw new InvalidDataException("The requesting process is not the one that prepared the update.");
            return process;
        }
        catch
        {
            // Disposed when the times differ or StartTime cannot be read, then the exception
            // propagates.
            process.Dispose();
            throw;
        }
    }

    private static async Task Reply(TextWriter output, string line)
    {
        // Flushed so each reply leaves the buffer at once instead of waiting for more output.
        await output.WriteLineAsync(line).ConfigureAwait(false);
        await output.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>Names, sizes and write times of the installed files; equal before and after means untouched.</summary>
    private static string[] Fingerprint(string directory) =>
        Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Select(path => new FileInfo(path))
                .Select(file => $"{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}")
                .Order(StringComparer.Ordinal).ToArray()
            : [];

    private static void StartDesktop(string current, params string[] arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(current, DesktopExecutable)) { WorkingDirectory = current, UseShellExecute = false };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        // Only the returned handle is disposed. The started desktop keeps running and is not
        // waited for.
        Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// Opens a regular file with reads shared only, checks its size (when given) and SHA-256, and
    /// returns it rewound; held open, it cannot be replaced while it is used.
    /// </summary>
    internal static async Task<FileStream> OpenVerifiedAsync(string path, long? size, string sha256, CancellationToken ct)
    {
        // Checked before the file is opened, so only 64 hex digits ever reach
        // Convert.FromHexString.
        if (!IsSha256(sha256))
            throw new InvalidDataException("A SHA-256 checksum is required.");
        // Directories and reparse points such as symbolic links and junctions are refused. A
        // missing path makes GetAttributes throw.
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new InvalidDataException("A verified file must be a regular file.");
        // FileShare.Read lets other processes read the file but not write or delete it while this
        // handle is open.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        try
        {
            VerifyOpenedPath(stream, path);
            if (size is { } expected && stream.Length != expected)
                throw new InvalidDataException("The file size does not match: " + Path.GetFileName(path));
            var digest = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            // FixedTimeEquals compares the 32-byte digests without stopping at the first differing
            // byte.
            if (!CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(sha256)))
                throw new InvalidDataException("The file SHA-256 does not match: " + Path.GetFileName(path));
            // Rewound because hashing read the stream to its end, and callers read it from the
            // start.
            stream.Position = 0;
            return stream;
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Checks that the opened handle is the file the path names, and not a link or a file swapped
    /// in between: on Windows through the handle's final path, elsewhere by refusing links.
    /// </summary>
    internal static void VerifyOpenedPath(FileStream stream, string path)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var expected = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            // Both sides lose the \\?\ prefix and any trailing separator, so \\?\C:\App\Update.exe
            // equals C:\App\Update.exe.
            if (!string.Equals(StripPrefix(FinalPath(stream.SafeFileHandle)), StripPrefix(expected), StringComparison.OrdinalIgnoreCase))
                throw new IOException("The opened file is not the expected path.");
            return;
        }
        // Off Windows, the path is refused if it is itself a link or if the stream's name differs
        // from the full path by even one character.
        if (new FileInfo(expected).LinkTarget is not null || !string.Equals(stream.Name, expected, StringComparison.Ordinal))
            throw new IOException("The opened file is not the expected path.");
    }

    private static string StripPrefix(string path) =>
        Path.TrimEndingDirectorySeparator(path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path);

    [SupportedOSPlatform("windows")]
    private static string FinalPath(SafeFileHandle handle)
    {
        var buffer = new StringBuilder(1024);
        // A flags value of 0 asks for the normalized path with a drive-letter volume name.
        var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
        // 0 means the call failed. A result at or above the capacity means the path did not fit in
        // 1024 characters, so both cases throw.
        if (length == 0 || length >= buffer.Capacity)
            throw new IOException("Cannot resolve the opened file's path.", new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError()));
        return buffer.ToString();
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastPInvokeError report this call's error code.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder name, uint length, uint flags);
}
