/*
 * Reads, validates and fingerprints a JSON record in a data directory that selects a managed nginx
 * runtime and migration, and turns it into an executable and prefix location. ReadState loads the
 * file once and returns the parsed choice together with a SHA-256 hex fingerprint of those exact
 * bytes. Fingerprint produces the same hash without parsing, so the two results can be compared.
 * Parse accepts schema 1 or 2. A schema-2 record may embed its schema-1 predecessor as canonical
 * Base64, which is parsed again with upgrades disallowed, so nesting stops at one level.
 * AcquireChangeLock returns an exclusive lock stream that the caller holds while it changes the
 * selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace LantaNix.Core.Services;

internal static class NginxRuntimeSelection
{
    internal const string FileName = "nginx-runtime-selection.json";
    private const int MaximumBytes = 64 * 1024;
    internal static string PathAt(string data) => Path.Combine(data, FileName);
    internal static string Prefix(string data, string id)
    {
        // Only exactly 32 lowercase hex characters pass, so the id can never add separators or
        // ".." to the combined path; uppercase hex is rejected.
        if (id.Length != 32 || !id.All(ch => ch is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new IOException("Invalid nginx migration identity.");
        return Path.GetFullPath(Path.Combine(data, "nginx-migrations", id, "nginx"));
    }
    internal static Choice? Read(string data) => ReadState(data).Choice;

    internal static State ReadState(string data)
    {
        var file = PathAt(data);
        ManagedNginxRuntime.Plain(file);
        // "none" is also what Fingerprint returns for an absent file, so both methods describe
        // absence the same way.
        if (!ManagedNginxRuntime.Present(file)) return new State(null, "none", null);
        using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked before allocating, so the checked cast to int cannot overflow.
        if (input.Length > MaximumBytes) throw new IOException("Invalid nginx runtime selection size.");
        var bytes = new byte[checked((int)input.Length)];
        input.ReadExactly(bytes);
        // The hash covers the same bytes that were parsed, so the fingerprint and the choice
        // always describe identical content.
        return new State(Parse(data, bytes), Convert.ToHexString(SHA256.HashData(bytes)), bytes);
    }

    internal static Choice Parse(string data, byte[] bytes, bool allowUpgrade = true)
    {
        // The embedded previous selection, parsed with allowUpgrade false, gets a 16 KiB cap
        // instead of 64 KiB.
        if (bytes.Length > (allowUpgrade ? MaximumBytes : 16 * 1024)) throw new IOException("Invalid nginx runtime selection size.");
        Choice choice;
        try
        {
            using var json = JsonDocument.Parse(bytes);
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                throw new IOException("Invalid nginx runtime selection.");
            // Keys that repeat are rejected even when only their letter case differs, such as
            // "Runtime" and "runtime" together.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in json.RootElement.EnumerateObject())
                if (!names.Add(property.Name)) throw new IOException("Duplicate nginx runtime selection property.");
            // This parses the bytes a second time; a JsonException from either parse is rethrown
            // as an IOException.
            choice = JsonSerializer.Deserialize<Choice>(bytes) ?? throw new IOException("Empty nginx runtime selection.");
        }
        catch (JsonException error) { throw new IOException("Invalid nginx runtime selection.", error); }
        // The SHA-256 text must be 64 hex digits, in either case because Uri.IsHexDigit is used,
        // and both source paths must be fully qualified.
        if (choice.SchemaVersion is not (1 or 2) || !ManagedNginxRuntime.Supported(choice.Runtime) || choice.MigrationId == null ||
            string.IsNullOrEmpty(choice.SourceExecutable) || string.IsNullOrEmpty(choice.SourceDirectory) ||
            choice.SourceExecutableSha256?.Length != 64 || !choice.SourceExecutableSha256.All(Uri.IsHexDigit) ||
            !Path.IsPathFullyQualified(choice.SourceExecutable) || !Path.IsPathFullyQualified(choice.SourceDirectory))
            throw new IOException("Unsupported nginx runtime selection.");
        // This call only validates the id; the returned path is discarded.
        Prefix(data, choice.MigrationId);
        if (choice.SchemaVersion == 1)
        {
            if (choice.PreviousRuntime != null || choice.PreviousSelector != null)
                throw new IOException("Unexpected rollback state in legacy nginx selection.");
        }
        else
        {
            // Schema 2 is accepted only at the top level and only for this one fixed pair of
            // current and previous runtime values.
            if (!allowUpgrade || choice.Runtime != "nginx-1.30.6-rtmp-6c7719d-hls-io1" ||
                choice.PreviousRuntime != "nginx-1.30.6-rtmp-6c7719d-hls-crypto1")
                throw new IOException("Unsupported nginx upgrade history.");
            string previousPrefix;
            if (choice.PreviousSelector != null)
            {
                // Because upgrades are disallowed here, the embedded record must itself be schema
                // 1, so it cannot carry a further PreviousSelector.
                var previous = Parse(data, PreviousBytes(choice), false);
                if (previous.SchemaVersion != 1 || previous.Runtime != choice.PreviousRuntime)
                    throw new IOException("Unsupported previous nginx selection.");
                previousPrefix = Prefix(data, previous.MigrationId!);
                if (previous.MigrationId == choice.MigrationId)
                    throw new IOException("Nginx upgrade must use a separate configuration.");
            }
            else
            {
                // With no embedded previous selection, the previous prefix is the "nginx" folder
                // directly under the data directory.
                previousPrefix = Path.GetFullPath(Path.Combine(data, "nginx"));
            }
            // SourceDirectory must name the previous prefix after normalization, compared
            // case-insensitively.
            if (!Path.GetFullPath(choice.SourceDirectory).Equals(previousPrefix, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Nginx upgrade previous prefix differs from its rollback state.");
        }
        return choice;
    }

    internal static byte[] PreviousBytes(Choice choice)
    {
        try
        {
            var decoded = Convert.FromBase64String(choice.PreviousSelector ?? throw new IOException("Missing previous nginx selection."));
            // The round trip rejects text such as Base64 with inserted whitespace that decodes to
            // the same bytes, so each byte sequence has exactly one accepted form.
            if (Convert.ToBase64String(decoded) != choice.PreviousSelector) throw new IOException("Noncanonical previous nginx selection.");
            return decoded;
        }
        catch (FormatException error) { throw new IOException("Invalid previous nginx selection.", error); }
    }

    internal static string Fingerprint(string data)
    {
        var file = PathAt(data);
        ManagedNginxRuntime.Plain(file);
        if (!ManagedNginxRuntime.Present(file)) return "none";
        using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length > MaximumBytes) throw new IOException("Invalid nginx runtime selection size.");
        // This hashes the stream directly in the same uppercase hex format as ReadState, so the
        // same content yields equal strings.
        return Convert.ToHexString(SHA256.HashData(input));
    }

    internal static FileStream AcquireChangeLock(string data)
    {
        ManagedNginxRuntime.Plain(data);
        Directory.CreateDirectory(data);
        var file = Path.Combine(data, ".nginx-runtime-change.lock");
        ManagedNginxRuntime.Plain(file);
        // With FileShare.None, a second open fails while another holder has the stream; disposing
        // the stream releases the lock.
        return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    internal static NginxRuntimeLocation? Resolve(string app, string data)
    {
        var choice = Read(data);
        if (choice == null) return null;
        // Any selection present requires Windows; with no selection, null is returned on every
        // platform.
        if (!OperatingSystem.IsWindows()) throw new IOException("The selected managed nginx runtime requires Windows.");
        ManagedNginxRuntime.Validate(app, choice.Runtime);
        var prefix = Prefix(data, choice.MigrationId!);
        ManagedNginxRuntime.Plain(prefix);
        var appFolder = Path.GetFullPath(app).TrimEnd(Path.DirectorySeparatorChar);
        // Rejects a prefix equal to, inside or containing the app folder; the appended separator
        // keeps "C:\App" from matching "C:\AppData".
        if (prefix.Equals(appFolder, StringComparison.OrdinalIgnoreCase) ||
            prefix.StartsWith(appFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            appFolder.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Selected nginx data must be outside the application installation.");
        var config = Path.Combine(prefix, "conf", "nginx.conf");
        ManagedNginxRuntime.Plain(config);
        if (!File.Exists(config))
            throw new IOException("The selected nginx configuration is missing; explicit rollback is required.");
        return new NginxRuntimeLocation(ManagedNginxRuntime.Executable(app, choice.Runtime), prefix, true);
    }

    internal sealed record Choice(
        int SchemaVersion,
        string Runtime,
        string? MigrationId,
        string SourceExecutable,
        string SourceDirectory,
        string SourceExecutableSha256,
        string? PreviousRuntime = null,
        string? PreviousSelector = null);

    /// <summary>
    /// Bytes stays null when the file is absent, as ReadState shows.
    /// </summary>
    internal sealed record State(Choice? Choice, string Fingerprint, byte[]? Bytes = null);
}
