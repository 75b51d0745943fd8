using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace LantaNix.Update;

/// <summary>
/// The file tree a verified full package installs: read from the package (its nuspec must name
/// the expected application, version and channel), then compared with the installed "current"
/// folder file by file, by size and SHA-256.
/// </summary>
internal sealed class InstalledUpdateVerifier
{
    /// <summary>Velopack full packages keep the application's files under this folder.</summary>
    private const string PayloadPrefix = "lib/app/";

    private readonly IReadOnlyDictionary<string, (long Size, byte[] Sha256)> _files;

    private InstalledUpdateVerifier(IReadOnlyDictionary<string, (long, byte[])> files) => _files = files;

    internal int FileCount => _files.Count;

    internal static async Task<InstalledUpdateVerifier> ReadAsync(
        Stream package, string applicationId, string version, string channel, CancellationToken ct)
    {
        using var zip = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true);
        var nuspecs = zip.Entries.Where(e => !e.FullName.Contains('/') && e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (nuspecs.Length != 1)
            throw new InvalidDataException("The update package must hold exactly one manifest.");
        XDocument manifest;
        using (var stream = nuspecs[0].Open())
            manifest = await XDocument.LoadAsync(stream, LoadOptions.None, ct).ConfigureAwait(false);
        string? Field(string name) => manifest.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata")
            ?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
        if (Field("id") != applicationId || Field("version") != version || Field("channel") != channel)
            throw new InvalidDataException("The update package does not describe the expected release.");

        var files = new Dictionary<string, (long, byte[])>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            if (!entry.FullName.StartsWith(PayloadPrefix, StringComparison.Ordinal) || entry.FullName.EndsWith('/'))
                continue;
            var relative = entry.FullName[PayloadPrefix.Length..];
            // A rooted name, an empty segment or ".." could point outside the installed folder.
            if (relative.Split('/').Any(s => s is "" or "." or ".." || s.Contains('\\') || s.Contains(':')))
                throw new InvalidDataException("The update package holds an unsafe file name.");
            using var content = entry.Open();
            var digest = await SHA256.HashDataAsync(content, ct).ConfigureAwait(false);
            if (!files.TryAdd(relative, (entry.Length, digest)))
                throw new InvalidDataException("The update package names a file twice.");
        }
        if (files.Count == 0)
            throw new InvalidDataException("The update package holds no application files.");
        return new InstalledUpdateVerifier(files);
    }

    /// <summary>
    /// Checks every packaged file in the installed folder and keeps them open (reads shared only)
    /// until the returned holder is disposed, so none can change between the check and its use.
    /// </summary>
    internal async Task<IDisposable> VerifyAndHoldAsync(string currentDirectory, CancellationToken ct)
    {
        var held = new Holder();
        try
        {
            foreach (var (relative, (size, sha256)) in _files)
            {
                ct.ThrowIfCancellationRequested();
                var path = Path.Combine(currentDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                    throw new InvalidDataException("An installed file is missing: " + relative);
                var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                held.Streams.Add(stream);
                DetachedUpdateOwner.VerifyOpenedPath(stream, path);
                if (stream.Length != size ||
                    !CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false), sha256))
                    throw new InvalidDataException("An installed file does not match the package: " + relative);
            }
            return held;
        }
        catch
        {
            held.Dispose();
            throw;
        }
    }

    private sealed class Holder : IDisposable
    {
        internal List<FileStream> Streams { get; } = new();

        public void Dispose()
        {
            foreach (var stream in Streams)
                stream.Dispose();
            Streams.Clear();
        }
    }
}
