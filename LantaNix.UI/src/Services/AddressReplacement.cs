using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.Services;

/// <summary>
/// Finds a network address's (IP or host) exact occurrences across a project's broadcast-critical
/// string fields and replaces them -- the "Change IP to
/// new IP" global. Deliberately not a path replacement: the front-end needs an address in the
/// endpoints and the preview URL, and a path rule would touch files the user never asked to move.
///
/// The boundary is the change record, not this class. <see cref="Plan"/> computes what would happen
/// with no side effects; <see cref="Apply"/> performs the plan and returns the exact reverse as data;
/// <see cref="Undo"/> applies that reverse. Nothing here holds state, so a half-typed replacement
/// cannot recover the old address -- the old address exists only in the returned changes.
///
/// Credential fields are skipped outright; every other value is shown through
/// <see cref="SecretMasking"/>, and <see cref="Change.IsHidden"/> tells the UI when masking hides the edit.
/// </summary>
public static class AddressReplacement
{
    public const string BackupConfigField = "BackupConfig";
    public const string PreviewUrlField = "PreviewUrl";

    /// <summary>Fields never rewritten: the processing app's path and camera/stream credentials.</summary>
    private static readonly HashSet<string> SkippedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "ProcessingAppPath", "Passphrase", "CameraPassword", "CameraUsername"
    };

    /// <summary>
    /// The planned replacement, in module order then field order. Nothing is written; the caller
    /// previews this list and decides whether to keep it. A blank or unchanged find yields no changes
    /// rather than rewriting every module to itself.
    /// </summary>
    public static IReadOnlyList<Change> Plan(IEnumerable<ModuleModel> modules, string find, string replace)
    {
        var plan = new List<Change>();
        // Equal find and replace would report every occurrence as a change without altering
        // anything, so it yields an empty plan.
        if (string.IsNullOrEmpty(find) || find == replace) return plan;

        // Group modules are passed over, so only their member modules are scanned.
        foreach (var module in modules.Where(m => !m.IsGroup))
        {
            foreach (var (field, current) in Fields(module))
            {
                var (updated, count) = ReplaceIn(current, find, replace);
                if (count > 0) plan.Add(new Change(module, field, current, updated, count));
            }
        }
        return plan;
    }

    /// <summary>
    /// Writes every change and returns the exact reverse. Undo is data, not an in-memory memory
    /// location: the reverse edit still exists after the plan is gone, so the action survives the
    /// dialog closing.
    /// </summary>
    public static IReadOnlyList<Change> Apply(IReadOnlyList<Change> changes)
    {
        foreach (var change in changes)
            Write(change.Module, change.Field, change.After);

        // Reverse in the same order the change was made, with old/new swapped.
        return changes.Select(c => c with { Before = c.After, After = c.Before }).ToList();
    }

    /// <summary>
    /// Applies a previously-returned reverse, skipping any field that no longer holds the value Apply
    /// wrote there. The user may have hand-edited a field since the replacement, and overwriting that
    /// would lose work undo was never supposed to threaten; the skipped list is what the caller
    /// reports so nothing fails silently.
    /// </summary>
    public static IReadOnlyList<Change> Undo(IReadOnlyList<Change> reverse)
    {
        var undone = new List<Change>();
        foreach (var change in reverse)
        {
            // Compares against the value Apply wrote, which the reverse holds as Before; any other
            // current value means the field was edited since, and that entry is left out of the
            // returned list.
            if (Read(change.Module, change.Field) != change.Before) continue;
            Write(change.Module, change.Field, change.After);
            undone.Add(change);
        }
        return undone;
    }

    private static IEnumerable<(string Field, string Value)> Fields(ModuleModel module)
    {
        // Snapshot under the module's configuration lock, so the string fields are not read while
        // the table is being replaced.
        List<KeyValuePair<string, string>> extra;
        lock (module.ConfigurationSyncRoot)
            extra = module.ExtraConfig.ToList();

        // Keys are sorted case-insensitively so the plan order stays stable however the config
        // table happens to enumerate.
        foreach (var (key, value) in extra.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Empty values cannot contain a non-empty find, so they are dropped before any
            // parsing.
            if (SkippedKeys.Contains(key) || string.IsNullOrEmpty(value)) continue;
            yield return (key, value);
        }
        // BackupConfig and PreviewUrl come after the extra config keys, under fixed names that
        // Read and Write map back to the properties.
        if (!string.IsNullOrEmpty(module.BackupConfig)) yield return (BackupConfigField, module.BackupConfig);
        if (!string.IsNullOrEmpty(module.PreviewUrl)) yield return (PreviewUrlField, module.PreviewUrl);
    }

    private static string Read(ModuleModel module, string field) => field switch
    {
        BackupConfigField => module.BackupConfig,
        PreviewUrlField => module.PreviewUrl,
        _ => module.GetConfig(field, "")
    };

    private static void Write(ModuleModel module, string field, string value)
    {
        switch (field)
        {
            case BackupConfigField: module.BackupConfig = value; break;
            case PreviewUrlField: module.PreviewUrl = value; break;
            default: module.SetConfig(field, value); break;
        }
    }

    /// <summary>
    /// Replaces inside <paramref name="value"/>, walking JSON where the value is JSON.
    ///
    /// The decision is on how the VALUE parses, not on a fixed key list: lower-thirds carry their
    /// addresses inside a JSON string-array (<c>ServerUrls</c>), and a flat replace over the raw text
    /// could corrupt its escaping. A plain ordinal replace is only the fallback for a string that is
    /// not JSON at all.
    /// </summary>
    internal static (string Value, int Count) ReplaceIn(string value, string find, string replace)
    {
        var trimmed = value.TrimStart();
        // Only text beginning with '[' or '{' after leading whitespace is tried as JSON; a bare
        // JSON string or number falls back to the plain replace.
        if (trimmed.StartsWith('[') || trimmed.StartsWith('{'))
        {
            try
            {
                using var document = JsonDocument.Parse(value);
                var count = 0;
                using var stream = new MemoryStream();
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    Rewrite(document.RootElement, writer, find, replace, ref count);
                }
                // No match returns the original text untouched, so merely parsing and
                // re-serializing never reformats an unaffected JSON value.
                return count == 0 ? (value, 0) : (Encoding.UTF8.GetString(stream.ToArray()), count);
            }
            catch (JsonException)
            {
                // Not valid JSON; fall through to a plain string replace.
            }
        }

        var plain = Occurrences(value, find);
        return plain == 0 ? (value, 0) : (value.Replace(find, replace, StringComparison.Ordinal), plain);
    }

    private static void Rewrite(JsonElement element, Utf8JsonWriter writer, string find, string replace, ref int count)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    // Property names are copied as they are; only string values are searched, so a
                    // key that happens to contain the address is never renamed.
                    writer.WritePropertyName(property.Name);
                    Rewrite(property.Value, writer, find, replace, ref count);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray()) Rewrite(item, writer, find, replace, ref count);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                var text = element.GetString() ?? "";
                var n = Occurrences(text, find);
                count += n;
                writer.WriteStringValue(n == 0 ? text : text.Replace(find, replace, StringComparison.Ordinal));
                break;
            default:
                // Numbers, booleans and nulls are copied verbatim; an address is only ever matched
                // inside a string.
                element.WriteTo(writer);
                break;
        }
    }

    private static int Occurrences(string text, string find)
    {
        var occurrences = 0;
        // Matches never overlap: the search resumes after each hit, so "aa" in "aaa" counts once,
        // in line with what String.Replace rewrites.
        for (var at = text.IndexOf(find, StringComparison.Ordinal); at >= 0; at = text.IndexOf(find, at + find.Length, StringComparison.Ordinal))
            occurrences++;
        return occurrences;
    }

    /// <summary>
    /// A planned edit to one field of one module. <see cref="Before"/> and <see cref="After"/> are the
    /// raw stored values; the UI shows <see cref="MaskedBefore"/> / <see cref="MaskedAfter"/>, and
    /// <see cref="IsHidden"/> reports when masking leaves the two looking the same.
    /// </summary>
    public sealed record Change(ModuleModel Module, string Field, string Before, string After, int Count)
    {
        /// <summary>
        /// Masked whatever the field, including one the product does not yet know about. A field
        /// being new is not a license to render it verbatim.
        /// </summary>
        public string MaskedBefore => SecretMasking.Mask(Before);
        public string MaskedAfter => SecretMasking.Mask(After);
        /// <summary>
        /// When the mask hides the edited part, before and after look alike even though Count is
        /// above zero.
        /// </summary>
        public bool IsHidden => MaskedBefore == MaskedAfter;
    }
}
