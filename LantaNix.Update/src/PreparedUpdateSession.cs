/*
 * Prepares an update by launching a copied helper and talking to it one line at a time over its
 * standard input and output, then either commits the update or tears the helper down. PrepareAsync
 * hashes Update.exe, builds and validates a request tied to this process's id and start time,
 * copies the helper into a fresh temporary folder, starts it and waits for a single reply. Commit
 * and Dispose share the helper process and the CommitAttempted flag. Commit may run once, before
 * Dispose. Dispose kills the helper and deletes its folder only when no commit was attempted.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Velopack;

namespace LantaNix.Update;

/// <summary>
/// The desktop's side of the private update protocol: starts the update helper from a copy outside
/// the installation, hands it the request and waits for "ready"; <see cref="Commit"/> lets it apply
/// the update once this process exits. Disposing an uncommitted session stops the helper.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class PreparedUpdateSession : IPreparedUpdateSession
{
    internal const string HelperName = "LantaNix.Update.Owner";

    private readonly Process _helper;
    private readonly string _helperDirectory;
    private bool _disposed;

    private PreparedUpdateSession(Process helper, string helperDirectory)
    {
        _helper = helper;
        _helperDirectory = helperDirectory;
    }

    public bool CommitAttempted { get; private set; }

    internal static async Task<IPreparedUpdateSession> PrepareAsync(
        string rootAppDir, string tempPath, VelopackAsset release, string channel, CancellationToken ct)
    {
        string updaterSha256;
        // The installed Update.exe's hash goes into the request; if the file is missing, this
        // throws before any helper is copied or started.
        await using (var updater = File.OpenRead(Path.Combine(rootAppDir, "Update.exe")))
            updaterSha256 = Convert.ToHexString(await SHA256.HashDataAsync(updater, ct).ConfigureAwait(false));
        using var self = Process.GetCurrentProcess();
        // The parent's pid and UTC start ticks are sent together, because a pid alone can be
        // reused by a later process.
        var request = new DetachedUpdateRequest(
            1, rootAppDir, release.FileName, release.Size, release.SHA256, updaterSha256,
            release.PackageId, release.Version.ToString(), channel,
            self.Id, self.StartTime.ToUniversalTime().Ticks, TerminateAlreadyValidatedOwner: false);
        DetachedUpdateOwner.Validate(request);

        // Each session gets its own GUID-named folder, so File.Copy in CopyHelper never meets an
        // existing file.
        var directory = CopyHelper(AppContext.BaseDirectory, Path.Combine(tempPath, "lantanix-update-owner-" + Guid.NewGuid().ToString("N")));
        var helper = Process.Start(new ProcessStartInfo(Path.Combine(directory, HelperName + ".exe"), "--stdio-v1")
        {
            WorkingDirectory = directory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        }) ?? throw new IOException("The update helper could not be started.");
        var session = new PreparedUpdateSession(helper, directory);
        try
        {
            await helper.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, DetachedUpdateOwner.RequestJson).AsMemory(), ct).ConfigureAwait(false);
            await helper.StandardInput.FlushAsync(ct).ConfigureAwait(false);
            // Exactly one line is read. Any other text, or null when the helper closes its output,
            // counts as a refusal.
            if (await helper.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false) != DetachedUpdateOwner.Ready)
                throw new IOException("The update helper refused the update.");
            return session;
        }
        catch
        {
            // CommitAttempted is still false here, so Dispose kills the helper and deletes its
            // copied folder.
            session.Dispose();
            throw;
        }
    }

    public void Commit()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (CommitAttempted)
            throw new InvalidOperationException("The update was already committed.");
        // The flag is set before writing, so if the write or the confirmation fails, Dispose still
        // treats the helper as committed and leaves it running.
        CommitAttempted = true;
        _helper.StandardInput.WriteLine(DetachedUpdateOwner.Commit);
        _helper.StandardInput.Flush();
        // This read is synchronous with no timeout; it returns only when the helper answers or
        // closes its output.
        if (_helper.StandardOutput.ReadLine() != DetachedUpdateOwner.Committed)
            throw new IOException("The update helper did not confirm the commitment.");
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // A committed helper goes on after this process exits; an uncommitted one is stopped and
        // its copy removed.
        if (!CommitAttempted)
        {
            try
            {
                if (!_helper.HasExited)
                    _helper.Kill();
                // Waits at most 5000 ms; a delete that then fails because files are still held is
                // swallowed like the other listed errors.
                _helper.WaitForExit(5000);
                Directory.Delete(_helperDirectory, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
        }
        // The Process handle is released in every case; this does not stop a committed helper.
        _helper.Dispose();
    }

    /// <summary>
    /// Copies the helper program and the assemblies it loads from this installation's folder
    /// (the update library's references that ship beside it) into a fresh folder.
    /// </summary>
    private static string CopyHelper(string source, string target)
    {
        Directory.CreateDirectory(target);
        var library = typeof(DetachedUpdateOwner).Assembly;
        // Collects the referenced assemblies and the library's own dll that exist in the source
        // folder, plus every file named HelperName with any extension. Distinct then drops repeats
        // that would make File.Copy throw.
        var names = library.GetReferencedAssemblies().Select(name => name.Name + ".dll")
            .Append(Path.GetFileName(library.Location))
            .Where(name => File.Exists(Path.Combine(source, name)))
            .Concat(Directory.EnumerateFiles(source, HelperName + ".*").Select(Path.GetFileName)!);
        foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
            File.Copy(Path.Combine(source, name!), Path.Combine(target, name!));
        return target;
    }
}
