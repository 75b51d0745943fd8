/*
 * Builds a zip recovery archive of the active nginx RTMP settings tree. Write takes the selection
 * change lock and reads the selection state to pick the prefix. It loads and rewrites the
 * configuration to learn which paths are generated outputs and which files it reads. It gathers
 * the needed bytes into an in-memory map keyed by entry name, covering the prefix, any schema-2
 * rollback prefix and state files. It then adds a manifest and restore notes, writes and
 * re-verifies a temporary zip, rechecks the selection fingerprint and moves the zip into place.
 * Within is the shared case-insensitive containment test.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LantaNix.Core.Services;

internal static class NginxSettingsBackup
{
    /// <summary>
    /// Fixed file name under the destination folder; the temporary partial file name is built from
    /// it.
    /// </summary>
    internal const string ArchiveName = "rtmp-settings.zip";

    /// <summary>
    /// Returns true only after the verified archive has been moved into place. Returns false on
    /// non-Windows hosts, or when there is no selection and the default prefix has no
    /// conf/nginx.conf. Every other refusal is thrown as an IOException.
    /// </summary>
    internal static bool Write(string data, string destination, CancellationToken cancellation)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        // The lock is disposed only when the method returns, so it also covers the final
        // fingerprint recheck and the move.
        using var change = NginxRuntimeSelection.AcquireChangeLock(data);
        var state = NginxRuntimeSelection.ReadState(data);
        var choice = state.Choice;
        // With no recorded selection the default tree is data/nginx; otherwise the prefix is
        // resolved from the selection's MigrationId.
        string prefix = choice is null
            ? Path.GetFullPath(Path.Combine(data, "nginx"))
            : NginxRuntimeSelection.Prefix(data, choice.MigrationId);
        NginxRuntimeMigration.RequireLocal(prefix);
        ManagedNginxRuntime.Plain(prefix);
        // A missing nginx.conf is a quiet no-op only for the default tree; a selected prefix goes
        // on and leaves failures to the configuration loader.
        if (choice is null && !File.Exists(Path.Combine(prefix, "conf", "nginx.conf")))
        {
            return false;
        }
        string archive = Path.GetFullPath(Path.Combine(destination, ArchiveName));
        ManagedNginxRuntime.Plain(archive);
        // Both directions are refused. For example, with prefix C:\d\nginx, a destination of
        // C:\d\nginx\out puts the archive inside the prefix, and a destination of C:\d contains
        // the prefix.
        if (Within(archive, prefix) || Within(prefix, destination))
        {
            throw new IOException("RTMP backup destination overlaps the active settings.");
        }
        var generated = new List<string>();
        // Blocked reads the generated list when it is called, not when it is defined. Paths
        // appended at later steps, such as the rollback outputs, therefore affect only checks made
        // after that point.
        bool Blocked(string path) => generated.Any(output => Within(path, output));
        // The second argument is 64L * 1024 * 1024 = 67,108,864; the snapshot also serves every
        // later List, Read and LockVerifiedFiles call.
        var inputs = new NginxMigrationSnapshot(
            Blocked,
            64L * 1024 * 1024);
        var config = NginxConfigurationReader.Load(prefix, inputs, cancellation);
        string reportBase = Path.Combine(destination, "not-published-runtime");
        // Report paths are placed under the destination; the result supplies GeneratedPaths, Reads
        // and the HasVariableReads flag used below.
        var rewrite = NginxMigrationConfig.Rewrite(config, prefix, reportBase);
        if (rewrite.HasVariableReads)
        {
            throw new IOException("Variable RTMP backup dependencies require manual review.");
        }
        generated.AddRange(rewrite.GeneratedPaths);
        // Keys ignore case, and Add keeps the first source for a name. For example, nginx.conf is
        // added from config.Keys before the conf walk reaches it, so the walk's duplicate is
        // skipped.
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var origins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Add(string path, string entry)
        {
            cancellation.ThrowIfCancellationRequested();
            NginxRuntimeMigration.RequireLocal(path);
            if (Blocked(path))
            {
                return;
            }
            if (files.ContainsKey(entry))
            {
                return;
            }
            // Each file is read through the snapshot with a 16777216 (16 MiB) argument, and the
            // bytes are kept in memory until the zip is written.
            files.Add(entry, inputs.Read(path, 16777216));
            origins.Add(entry, path);
        }
        // Depth starts at 0 for the walk root. A folder reached at depth 65 throws, while blocked
        // folders are skipped along with everything below them.
        void AddDirectory(string directory, int depth)
        {
            if (depth > 64)
            {
                throw new IOException("RTMP backup folder nesting exceeds its limit.");
            }
            if (Blocked(directory))
            {
                return;
            }
            foreach (string child in inputs.List(directory))
            {
                if (Directory.Exists(child))
                {
                    AddDirectory(child, depth + 1);
                }
                else
                {
                    // Entry names use forward slashes. For example, prefix\conf\mime.types becomes
                    // prefix/conf/mime.types.
                    Add(child, "prefix/" + Path.GetRelativePath(prefix, child).Replace('\\', '/'));
                }
            }
        }
        // A configuration file lying under a generated output is fatal here, whereas the directory
        // walks only skip blocked paths.
        foreach (string relative in config.Keys)
        {
            string path = Path.Combine(prefix, relative);
            if (Blocked(path))
            {
                throw new IOException("A writable RTMP output overlaps its configuration.");
            }
            Add(path, "prefix/" + relative);
        }
        // conf is always walked, so files there that the configuration does not reference are
        // captured too; html is optional.
        AddDirectory(Path.Combine(prefix, "conf"), 0);
        if (Directory.Exists(Path.Combine(prefix, "html")))
        {
            AddDirectory(Path.Combine(prefix, "html"), 0);
        }
        foreach (var dependency in rewrite.Reads)
        {
            if (Blocked(dependency.Path))
            {
                continue;
            }
            NginxRuntimeMigration.RequireLocal(dependency.Path);
            if (dependency.IsDirectory)
            {
                // A directory dependency must lie strictly below the prefix. The prefix itself or
                // any outside folder is refused rather than copied wholesale.
                if (!Within(dependency.Path, prefix) || Path.GetFullPath(dependency.Path)
                    .TrimEnd(Path.DirectorySeparatorChar)
                    .Equals(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("External RTMP website backup directories require manual review.");
                }
                AddDirectory(dependency.Path, 0);
                continue;
            }
            if (Within(dependency.Path, prefix))
            {
                Add(dependency.Path, "prefix/" + Path.GetRelativePath(prefix, dependency.Path).Replace('\\', '/'));
                continue;
            }
            // External files go under a folder named by the SHA-256 hex of their full path. This
            // stops C:\certs\a.pem and D:\keys\a.pem from colliding on the name a.pem.
            string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dependency.Path))));
            Add(dependency.Path, "dependencies/" + digest + "/" + Path.GetFileName(dependency.Path));
        }
        if (choice is not null)
        {
            const string selectionEntry = "state/nginx-runtime-selection.json";
            Add(NginxRuntimeSelection.PathAt(data), selectionEntry);
            // Hashing the selector bytes actually read and comparing them to the fingerprint from
            // ReadState ensures the archived selector matches the state used to pick the prefix.
            if (Convert.ToHexString(SHA256.HashData(files[selectionEntry])) != state.Fingerprint)
            {
                throw new IOException("RTMP runtime selection changed during backup.");
            }
        }
        string managedMarker = Path.Combine(data, "nginx", ".lantanix-managed-nginx.json");
        // The managed marker is archived only for the default tree and only when HasSelection
        // reports one.
        if (choice is null && ManagedNginxRuntime.HasSelection(data))
        {
            Add(managedMarker, "state/.lantanix-managed-nginx.json");
        }
        string? rollbackPrefix = null;
        // The comparison is false when choice is null, so only schema-2 selections carry a
        // SourceDirectory that is backed up as the rollback prefix.
        if (choice?.SchemaVersion == 2)
        {
            rollbackPrefix = choice.SourceDirectory;
            NginxRuntimeMigration.RequireLocal(rollbackPrefix);
            ManagedNginxRuntime.Plain(rollbackPrefix);
            var rollbackConfig = NginxConfigurationReader.Load(rollbackPrefix, inputs, cancellation);
            var rollbackRewrite = NginxMigrationConfig.Rewrite(
                rollbackConfig,
                rollbackPrefix,
                Path.Combine(destination, "not-published-previous-runtime"));
            if (rollbackRewrite.HasVariableReads)
            {
                throw new IOException("Variable rollback settings require manual backup review.");
            }
            generated.AddRange(rollbackRewrite.GeneratedPaths);
            // Both configuration sets are rechecked against the enlarged generated list, because
            // rollback outputs could cover current configuration files added earlier.
            foreach (string configPath in config.Keys.Select(value => Path.Combine(prefix, value))
                .Concat(rollbackConfig.Keys.Select(value => Path.Combine(rollbackPrefix, value))))
            {
                if (Blocked(configPath))
                {
                    throw new IOException("A writable rollback output overlaps a configuration input.");
                }
            }
            foreach (string relative in rollbackConfig.Keys)
            {
                // Rollback files use the rollback/ entry namespace so they cannot collide with the
                // current prefix entries.
                Add(Path.Combine(rollbackPrefix, relative), "rollback/prefix/" + relative);
            }
            void AddRollback(string directory, int depth)
            {
                if (depth > 64)
                {
                    throw new IOException("Rollback backup folder nesting exceeds its limit.");
                }
                if (Blocked(directory))
                {
                    return;
                }
                foreach (string child in inputs.List(directory))
                {
                    if (Directory.Exists(child))
                    {
                        AddRollback(child, depth + 1);
                    }
                    else
                    {
                        Add(child, "rollback/prefix/" + Path.GetRelativePath(rollbackPrefix, child)
                            .Replace('\\', '/'));
                    }
                }
            }
            AddRollback(Path.Combine(rollbackPrefix, "conf"), 0);
            if (Directory.Exists(Path.Combine(rollbackPrefix, "html")))
            {
                AddRollback(Path.Combine(rollbackPrefix, "html"), 0);
            }
            foreach (var dependency in rollbackRewrite.Reads)
            {
                if (Blocked(dependency.Path))
                {
                    continue;
                }
                NginxRuntimeMigration.RequireLocal(dependency.Path);
                if (dependency.IsDirectory)
                {
                    // Same rule as for the current prefix: the directory must lie strictly inside
                    // the rollback prefix.
                    if (!Within(dependency.Path, rollbackPrefix) || Path.GetFullPath(dependency.Path)
                        .TrimEnd(Path.DirectorySeparatorChar)
                        .Equals(rollbackPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("External rollback website directories require manual backup review.");
                    }
                    AddRollback(dependency.Path, 0);
                }
                else if (Within(dependency.Path, rollbackPrefix))
                {
                    Add(dependency.Path, "rollback/prefix/" + Path.GetRelativePath(rollbackPrefix, dependency.Path).Replace('\\', '/'));
                }
                else
                {
                    // External rollback files share the dependencies/ namespace. The same path
                    // yields the same entry, so a file also read by the current configuration is
                    // stored once.
                    string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dependency.Path))));
                    Add(dependency.Path, "dependencies/" + digest + "/" + Path.GetFileName(dependency.Path));
                }
            }
            if (choice.PreviousSelector is null)
            {
                // Without a previous selector, the rollback depends on the managed marker. Its
                // fresh version must still equal PreviousRuntime before the marker is archived.
                if (ManagedNginxRuntime.ReadFreshVersion(data) != choice.PreviousRuntime)
                {
                    throw new IOException("The previous managed nginx marker changed during backup.");
                }
                Add(managedMarker, "rollback/state/.lantanix-managed-nginx.json");
            }
        }
        // Rows are built before the manifest and RESTORE.txt are added, so neither lists itself;
        // they are ordered by name for a stable manifest.
        var rows = files
            .Select(row => new
            {
                path = row.Key,
                source = origins[row.Key],
                length = row.Value.Length,
                sha256 = Convert.ToHexString(SHA256.HashData(row.Value))
            })
            .OrderBy(row => row.path, StringComparer.Ordinal)
            .ToArray();
        byte[] recoveryManifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 1,
            kind = "rtmp-settings-recovery",
            prefix,
            runtime = choice?.Runtime,
            migrationId = choice?.MigrationId,
            rollbackPrefix,
            agentConfiguration = false,
            files = rows
        }, new JsonSerializerOptions { WriteIndented = true });
        files.Add("backup-manifest.json", recoveryManifest);
        files.Add("RESTORE.txt", Encoding.UTF8.GetBytes(
            "RTMP server recovery material. Ordinary configuration restore does NOT apply these files.\n" +
            "Stop the affected server/application before manual recovery. Preserve both existing settings trees.\n" +
            "The manifest records original paths and SHA256. Restore to the original paths, or review/rebase every absolute config/certificate path.\n" +
            "Never start an unverified executable or overwrite a running server. Use the application's explicit runtime migration/rollback workflow where applicable.\n" +
            "The runtime payload and standard live media, generated HLS keys, logs and process directories are not backed up.\n" +
            "For a managed upgrade, rollback/prefix contains the preceding private settings; the selector embeds the previous selector bytes. Preserve both prefixes and the fresh marker where included. Legacy external servers are not collected automatically.\n" +
            "Configured read dependencies are included even if they contain private certificate keys. Keep this archive private.\n"));
        // The partial file sits next to the final archive with a unique name, so the later
        // File.Move stays within one folder.
        string temporary = archive + "." + Guid.NewGuid().ToString("N") + ".partial";
        // The handle from LockVerifiedFiles is held through writing, verification and the move,
        // and is released when the method returns.
        using var verifiedInputs = inputs.LockVerifiedFiles();
        try
        {
            // Scope temporary write/dispose guards to the archive.
            {
                // CreateNew fails if the name already exists. leaveOpen lets the zip's dispose
                // write its central directory before Flush(true) pushes the stream to disk.
                using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (var item in files.OrderBy(row => row.Key, StringComparer.Ordinal))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        using var output = zip.CreateEntry(item.Key, CompressionLevel.Fastest).Open();
                        output.Write(item.Value);
                    }
                }
                stream.Flush(true);
            }
            // Reopening the written file checks the entry count, each name and length, and each
            // content hash against the in-memory map.
            using (var verify = ZipFile.OpenRead(temporary))
            {
                if (verify.Entries.Count != files.Count)
                {
                    throw new IOException("RTMP recovery archive is incomplete.");
                }
                foreach (var entry in verify.Entries)
                {
                    if (!files.TryGetValue(entry.FullName, out var expected) || entry.Length != expected.Length)
                    {
                        throw new IOException("RTMP archive inventory differs.");
                    }
                    using var input = entry.Open();
                    if (!SHA256.HashData(input).AsSpan().SequenceEqual(SHA256.HashData(expected)))
                    {
                        throw new IOException("RTMP recovery archive validation failed.");
                    }
                }
            }
            cancellation.ThrowIfCancellationRequested();
            // A selection change made while the archive was written aborts the backup; the finally
            // block then deletes the partial file.
            if (NginxRuntimeSelection.Fingerprint(data) != state.Fingerprint)
            {
                throw new IOException("RTMP runtime selection changed during backup.");
            }
            // overwrite is false, so an existing archive of the same name makes this throw instead
            // of being replaced.
            File.Move(temporary, archive, false);
            return true;
        }
        finally
        {
            // After a successful move the partial name no longer exists, so only failed or
            // cancelled runs delete anything here.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Comparison ignores case and trailing separators, and a path equal to the root counts as
    /// within it. Appending the separator before StartsWith keeps C:\a\nginx2 from matching the
    /// root C:\a\nginx.
    /// </summary>
    private static bool Within(string path, string root)
    {
        path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        return path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
