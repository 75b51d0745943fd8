using System.Security.Cryptography;
using System.Text.Json;

namespace LantaNix.Modules.BuiltIn.Transcoder.Templates;

/// <summary>
/// The user's template library, one JSON file under the app root. Every change names the ETag of
/// the library it was based on and is refused ("library-changed") when the file changed since.
/// The file is replaced whole; the version it replaces is kept as a backup that Recover restores.
/// </summary>
public sealed class TranscoderTemplateStore
{
    private static readonly object Gate = new();
    private readonly string _root;
    private readonly string _path;
    private readonly string _backupPath;

    public TranscoderTemplateStore(string root)
    {
        _root = root;
        _path = Path.Combine(root, "transcoder-templates.json");
        _backupPath = _path + ".bak";
    }

    /// <summary>A missing file is an empty library.</summary>
    public TranscoderTemplateLibrary Read()
    {
        lock (Gate)
        {
            if (!File.Exists(_path)) return new TranscoderTemplateLibrary(new TranscoderTemplateFile(), "");
            var bytes = File.ReadAllBytes(_path);
            return new TranscoderTemplateLibrary(TranscoderTemplateJson.Parse(bytes), ETag(bytes));
        }
    }

    public bool HasValidBackup
    {
        get
        {
            lock (Gate)
            {
                try { return File.Exists(_backupPath) && TranscoderTemplateJson.Parse(File.ReadAllBytes(_backupPath)) is not null; }
                catch (Exception ex) when (ex is TranscoderTemplateException or IOException) { return false; }
            }
        }
    }

    /// <summary>
    /// Adds the template, or replaces the one with its id (keeping its creation time and raising
    /// its revision). Names stay unique, ignoring case.
    /// </summary>
    public TranscoderTemplateLibrary Save(TranscoderTemplate template, string? etag)
    {
        lock (Gate)
        {
            var library = Current(etag);
            TranscoderTemplateValidation.Validate(template);
            var templates = library.File.Templates;
            if (templates.Any(other => other.Id != template.Id &&
                    string.Equals(other.Name.Trim(), template.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
                throw new TranscoderTemplateException("duplicate-name");
            var now = DateTimeOffset.UtcNow;
            var index = templates.FindIndex(other => other.Id == template.Id);
            if (index >= 0)
                templates[index] = template with { Revision = templates[index].Revision + 1, CreatedAt = templates[index].CreatedAt, UpdatedAt = now };
            else
                templates.Add(template with { UpdatedAt = now });
            return Write(library.File);
        }
    }

    public TranscoderTemplateLibrary Delete(string id, string? etag)
    {
        lock (Gate)
        {
            var library = Current(etag);
            if (library.File.Templates.RemoveAll(template => template.Id == id) == 0)
                throw new TranscoderTemplateException("not-found");
            return Write(library.File);
        }
    }

    /// <summary>
    /// Copies: every imported template is added with a new id. UpdateById: a template whose id is
    /// already stored replaces it; the others are added.
    /// </summary>
    public TranscoderTemplateLibrary Import(byte[] bytes, string? etag, TranscoderTemplateImportMode mode)
    {
        var incoming = TranscoderTemplateJson.Parse(bytes);
        lock (Gate)
        {
            var library = Current(etag);
            var templates = library.File.Templates;
            var now = DateTimeOffset.UtcNow;
            foreach (var template in incoming.Templates)
            {
                var index = mode == TranscoderTemplateImportMode.UpdateMatchingIds
                    ? templates.FindIndex(other => other.Id == template.Id) : -1;
                if (index >= 0)
                    templates[index] = template with { Revision = templates[index].Revision + 1, CreatedAt = templates[index].CreatedAt, UpdatedAt = now };
                else
                    templates.Add(template with
                    {
                        Id = mode == TranscoderTemplateImportMode.CreateCopies ? Guid.NewGuid().ToString("N") : template.Id,
                        Revision = 1, CreatedAt = now, UpdatedAt = now
                    });
            }
            return Write(library.File);
        }
    }

    /// <summary>
    /// The chosen templates as a library file. Without addresses the input and output addresses are
    /// blanked; a raw command cannot be exported that way, since it may hold addresses.
    /// </summary>
    public byte[] Export(IReadOnlyList<string> ids, bool includeAddresses, string? etag)
    {
        TranscoderTemplateLibrary library;
        lock (Gate) library = etag is null ? Read() : Current(etag);
        var chosen = ids.Select(id => library.File.Templates.FirstOrDefault(template => template.Id == id)
                ?? throw new TranscoderTemplateException("not-found", id))
            .Select(template => includeAddresses ? template : WithoutAddresses(template))
            .ToList();
        return JsonSerializer.SerializeToUtf8Bytes(new TranscoderTemplateFile { Templates = chosen }, TranscoderTemplateJson.Options);
    }

    public void Recover()
    {
        lock (Gate)
        {
            if (!HasValidBackup) throw new TranscoderTemplateException("no-backup");
            File.Copy(_backupPath, _path, true);
        }
    }

    private static TranscoderTemplate WithoutAddresses(TranscoderTemplate template)
    {
        if (template.Settings.CustomArgs.Length > 0) throw new TranscoderTemplateException("raw-command-needs-addresses");
        var copy = TranscoderTemplateJson.Copy(template);
        copy.Settings.InputStreamLink = "";
        copy.Settings.InputInterfaceAddress = "";
        foreach (var output in copy.Outputs) output.Profile.Url = "";
        return copy with { IncludesAddresses = false };
    }

    private TranscoderTemplateLibrary Current(string? etag)
    {
        var library = Read();
        if (!string.Equals(library.ETag, etag ?? "", StringComparison.Ordinal))
            throw new TranscoderTemplateException("library-changed");
        return library;
    }

    private TranscoderTemplateLibrary Write(TranscoderTemplateFile file)
    {
        Directory.CreateDirectory(_root);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(file, TranscoderTemplateJson.Options);
        // The version being replaced becomes the backup only while it still reads as a library,
        // so a damaged file never overwrites a good backup.
        if (File.Exists(_path))
        {
            try
            {
                TranscoderTemplateJson.Parse(File.ReadAllBytes(_path));
                File.Copy(_path, _backupPath, true);
            }
            catch (TranscoderTemplateException) { }
        }
        var staged = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(staged, bytes);
            File.Move(staged, _path, true);
        }
        finally
        {
            if (File.Exists(staged)) File.Delete(staged);
        }
        return new TranscoderTemplateLibrary(file, ETag(bytes));
    }

    private static string ETag(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}
