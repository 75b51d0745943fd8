/*
 * Defines the status, error and token types for moving nginx onto another runtime, plus a snapshot
 * that inventories configuration inputs by size, SHA-256 hash and last-write time. During
 * preparation, callers read or track files and list directories through one snapshot, and each
 * path is stamped on first sight and must match that stamp on every later sight. A preparation
 * object carries the input and prepared snapshots, the selection state and the source paths to the
 * matching selection step. Before copying or publishing, LockVerifiedFiles reopens every recorded
 * file, re-checks every stamp and directory listing, and returns a lease that holds the handles
 * until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace LantaNix.Core.Services;

public sealed record NginxRuntimeMigrationStatus(
    string CurrentExecutable,
    string CurrentDirectory,
    string TargetExecutable,
    string TargetRuntime,
    string PreviousExecutable,
    string PreviousDirectory,
    bool HasExplicitSelection,
    bool IsRunning,
    bool RequiresRestart,
    bool UsesManagedRuntime,
    bool CandidatePresent,
    bool CurrentAvailable,
    bool CanUpgrade = false,
    string? CurrentRuntime = null);

public sealed class NginxRuntimeBusyException(string message) : IOException(message);

/// <summary>
/// The base message joins the summary, the server errors and the validation log path with newlines,
/// so a plain ToString or log of the exception still shows all three.
/// </summary>
public sealed class NginxConfigurationRejectedException(
    string message,
    string serverErrors,
    string validationLogPath)
    : IOException(message + Environment.NewLine + serverErrors + Environment.NewLine
        + "Validation log: " + validationLogPath)
{
    public string ServerErrors { get; } = serverErrors;

    public string ValidationLogPath { get; } = validationLogPath;

    /// <summary>
    /// Splits on '\n', trims lines and drops blank ones, then keeps at most six lines mentioning
    /// [emerg], [alert], [crit] or "test failed". If none match, the first six lines are used
    /// instead; for example, ten stderr lines with two [emerg] entries yield just those two.
    /// </summary>
    internal static string Summarize(string diagnostic)
    {
        string[] lines = diagnostic.Split(
            '\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string[] important = [.. lines
            .Where(line => line.Contains("[emerg]", StringComparison.Ordinal)
                || line.Contains("[alert]", StringComparison.Ordinal)
                || line.Contains("[crit]", StringComparison.Ordinal)
                || line.Contains("test failed", StringComparison.Ordinal))
            .Take(6)];

        var summary = string.Join(
            Environment.NewLine,
            important.Length > 0 ? important : lines.Take(6));

        // A normal failure should fit in one diagnostic notification.  Truncate rather than
        // allowing a pathological stderr stream to overwhelm the UI or structured logs.
        return summary.Length > 1_500 ? summary[..1_500] + "…" : summary;
    }
}

/// <summary>Opaque capability from one atomic prepare operation to the matching selection.</summary>
public sealed class NginxMigrationPreparation
{
    /// <summary>
    /// The constructor is internal, so only this assembly can mint a preparation, and callers
    /// outside it can only hand one back.
    /// </summary>
    internal NginxMigrationPreparation(
        string id,
        string source,
        string sourceDirectory,
        string target,
        IReadOnlyList<string> changed,
        string log,
        NginxMigrationSnapshot inputs,
        NginxMigrationSnapshot prepared,
        object owner,
        NginxRuntimeSelection.State selectionState,
        string sourceRuntime)
    {
        Id = id;
        SourceExecutable = source;
        SourceDirectory = sourceDirectory;
        TargetDirectory = target;
        ChangedFiles = changed;
        ValidationLogPath = log;
        Inputs = inputs;
        Prepared = prepared;
        Owner = owner;
        SelectionState = selectionState;
        SourceRuntime = sourceRuntime;
    }

    public string Id { get; }
    public string SourceExecutable { get; }
    public string SourceDirectory { get; }
    public string TargetDirectory { get; }
    public IReadOnlyList<string> ChangedFiles { get; }
    public string ValidationLogPath { get; }

    /// <summary>
    /// The snapshots and selection state stay internal, so public consumers see only paths and
    /// identifiers.
    /// </summary>
    internal NginxMigrationSnapshot Inputs { get; }
    internal NginxMigrationSnapshot Prepared { get; }
    internal object Owner { get; }
    internal NginxRuntimeSelection.State SelectionState { get; }
    internal string SourceRuntime { get; }
}

/// <summary>Hash-and-metadata inventory shared by a preparation and its selection.</summary>
/// <remarks>
/// Each value is read at open time, hashed, and accounted for before any bytes reach a consumer.
/// The tree identity is deliberately strict: newly present configuration snippets, uploaded modules,
/// cache content, or plugin-owned data produce a different inventory rather than being trusted merely
/// because their pathname was found again.
/// </remarks>
internal sealed class NginxMigrationSnapshot
{
    /// <summary>
    /// The predicate applies only to directory enumeration; Read and Track register any path they
    /// are given.
    /// </summary>
    private readonly Func<string, bool> _exclude;
    private readonly long _maxTotalBytes;
    /// <summary>
    /// Keys are compared case-insensitively, so paths that differ only in case share one stamp.
    /// </summary>
    private readonly Dictionary<string, Stamp> _files = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each value is a directory's sorted listing of full paths, each prefixed with "d:" or "f:".
    /// </summary>
    private readonly Dictionary<string, string[]> _directories = new(StringComparer.OrdinalIgnoreCase);
    private long _bytes;

    /// <summary>
    /// By default nothing is excluded and registered files may total at most 64 MiB.
    /// </summary>
    internal NginxMigrationSnapshot(Func<string, bool>? exclude = null, long maxTotalBytes = 64L * 1024 * 1024)
    {
        _exclude = exclude ?? (static _ => false);
        _maxTotalBytes = maxTotalBytes;
    }

    internal IReadOnlyCollection<string> FilePaths => _files.Keys;

    /// <summary>Reads and registers a small configuration input exactly as a migration consumer will parse it.</summary>
    internal byte[] Read(string path, int limit = 16 * 1024 * 1024)
    {
        // Normalizing first makes relative and absolute spellings of one file register under the
        // same key.
        path = Path.GetFullPath(path);
        ManagedNginxRuntime.Plain(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Because limit is an int, the checked cast below cannot overflow once this test passes.
        if (stream.Length > limit)
        {
            throw new IOException("A migration input exceeds its size limit.");
        }

        var buffer = new byte[checked((int)stream.Length)];
        stream.ReadExactly(buffer);
        // The hash is taken over the very buffer returned, so the caller parses exactly the bytes
        // that were stamped.
        Register(path, new Stamp(buffer.LongLength, Convert.ToHexString(SHA256.HashData(buffer)),
            File.GetLastWriteTimeUtc(path)));
        return buffer;
    }

    /// <summary>Registers a large precedence document which a caller parses directly from its stream.</summary>
    internal void Track(string path, long limit = 96L * 1024 * 1024)
    {
        path = Path.GetFullPath(path);
        ManagedNginxRuntime.Plain(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > limit)
        {
            throw new IOException("A migration input exceeds its size limit.");
        }

        // Only the stamp is kept here; any later read by the caller is a separate open, verified
        // afterwards by LockVerifiedFiles.
        Register(path, new Stamp(stream.Length, Convert.ToHexString(SHA256.HashData(stream)),
            File.GetLastWriteTimeUtc(path)));
    }

    private void Register(string path, Stamp stamp)
    {
        // A path seen before is compared by record value equality across length, hash and write
        // time: identical is a no-op and is not counted twice, while any difference throws.
        if (_files.TryGetValue(path, out Stamp? existing))
        {
            if (existing != stamp)
            {
                throw new IOException("Nginx input changed during migration preparation.");
            }

            return;
        }
        // Caps hold at 4096 files and the byte budget; with a 64 MiB budget and 60 MiB already
        // registered, a 5 MiB file throws.
        if (_files.Count >= 4096 || _bytes + stamp.Bytes > _maxTotalBytes)
        {
            throw new IOException("Migration inputs exceed the inventory limit.");
        }

        _files.Add(path, stamp);
        _bytes += stamp.Bytes;
    }

    internal string[] List(string directory)
    {
        directory = Path.GetFullPath(directory);
        ManagedNginxRuntime.Plain(directory);
        // The 4096-directory cap blocks only new directories; listing a known one again is always
        // allowed.
        if (_directories.Count >= 4096 && !_directories.ContainsKey(directory))
        {
            throw new IOException("Too many migration input directories.");
        }

        string[] names = Entries(directory);
        // The first listing is stored and later ones must match it exactly, order included.
        if (_directories.TryGetValue(directory, out string[]? recorded) && !recorded.SequenceEqual(names))
        {
            throw new IOException("Nginx input directory changed during migration preparation.");
        }

        _directories[directory] = names;
        // Drops the two-character type prefix, so callers get full entry paths, for example "f:"
        // followed by a path yields the bare path.
        return names.Select(static entry => entry[2..]).ToArray();
    }

    private string[] Entries(string directory)
    {
        // A missing directory lists as empty, so creating it later changes the listing and fails
        // verification.
        if (!ManagedNginxRuntime.Present(directory))
        {
            return [];
        }

        var entries = new List<string>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
        {
            // Excluded entries skip the entry cap and the case-alias check entirely.
            if (_exclude(entry))
            {
                continue;
            }
            if (entries.Count >= 4096)
            {
                throw new IOException("A migration directory exceeds its entry limit.");
            }

            ManagedNginxRuntime.Plain(entry);
            // Names that differ only by case would collide in the case-insensitive dictionaries,
            // so they are refused outright.
            if (!seenNames.Add(Path.GetFileName(entry)))
            {
                throw new IOException("Case-aliased migration inputs require manual migration.");
            }
            entries.Add(((File.GetAttributes(entry) & FileAttributes.Directory) != 0
                ? "d:" : "f:") + entry);
        }
        // Ordinal sorting makes listings comparable across calls regardless of enumeration order.
        return entries.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>Locks the exact bytes accepted by preparation until the caller copies or publishes them.</summary>
    internal IDisposable LockVerifiedFiles()
    {
        var opened = new List<FileStream>();
        try
        {
            // Files open in ordinal path order, and each stream joins the list before its check so
            // the catch can close it.
            foreach ((string path, Stamp stamp) in _files.OrderBy(static row => row.Key, StringComparer.Ordinal))
            {
                ManagedNginxRuntime.Plain(path);
                var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                opened.Add(stream);
                if (stream.Length != stamp.Bytes
                    || Convert.ToHexString(SHA256.HashData(stream)) != stamp.Hash
                    || File.GetLastWriteTimeUtc(path) != stamp.LastWriteUtc)
                {
                    throw new IOException("Nginx input changed since it was prepared; prepare the migration again.");
                }
            }
            // Re-enumerates through Entries rather than List, comparing without recording anything
            // new.
            foreach ((string directory, string[] names) in _directories)
            {
                ManagedNginxRuntime.Plain(directory);
                if (!names.SequenceEqual(Entries(directory)))
                {
                    throw new IOException("Nginx input file set changed; prepare the migration again.");
                }
            }
            // The lease now owns every open handle, so the caller must dispose it to release the
            // files.
            return new Lease(opened);
        }
        catch
        {
            // Any failure closes all handles opened so far before rethrowing, leaving no partial
            // lock behind.
            foreach (FileStream stream in opened) stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Record value equality lets Register compare a new stamp with a stored one using !=.
    /// </summary>
    private sealed record Stamp(long Bytes, string Hash, DateTime LastWriteUtc);

    private sealed class Lease(List<FileStream> opened) : IDisposable
    {
        public void Dispose()
        {
            foreach (FileStream stream in opened) stream.Dispose();
        }
    }
}
