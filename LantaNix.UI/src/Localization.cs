using System.Collections;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;

namespace LantaNix.UI;

/// <summary>
/// Snapshot-based accessor for the localization resources. The string
/// entries of the whole merged-dictionary tree are flattened into one
/// dictionary on every language change, so lookups are cheap and can run
/// from any thread.
/// </summary>
public static class Localization
{
    /// <summary>
    /// Replaced as a whole and never mutated after publishing, so readers on other threads see
    /// either the old or the new map, never a half-built one.
    /// </summary>
    private static volatile IReadOnlyDictionary<string, string> _snapshot = new Dictionary<string, string>();
    private static volatile string _currentCulture = "en";

    /// <summary>The culture the UI was last switched to (e.g. "en", "ru-RU").</summary>
    public static string CurrentCulture => _currentCulture;

    /// <summary>
    /// Only switches the stored culture name; lookups keep the old strings until RefreshSnapshot
    /// runs.
    /// </summary>
    public static void SetCulture(string culture) => _currentCulture = NormalizeCulture(culture);

    /// <summary>
    /// Anything unrecognised, including null, blank or "de", maps to "en"; surrounding whitespace
    /// is ignored.
    /// </summary>
    internal static string NormalizeCulture(string? culture) => (culture ?? "").Trim() switch
    {
        "ru" or "ru-RU" => "ru-RU",
        "uk" or "uk-UA" => "uk-UA",
        _ => "en"
    };

    /// <summary>
    /// Reads the published snapshot only, so it is callable from any thread.
    /// </summary>
    public static string Get(string key, string fallback = "")
    {
        if (string.IsNullOrEmpty(key)) return fallback;
        return _snapshot.TryGetValue(key, out var v) ? v : fallback;
    }

    public static void RefreshSnapshot()
    {
        // Before the application exists there is nothing to collect, and the previous snapshot
        // stays in place.
        if (Application.Current is null) return;

        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Resources must be walked on the UI thread, so off-thread callers block until the UI
            // thread has rebuilt the snapshot.
            Dispatcher.UIThread.Invoke(RefreshSnapshot);
            return;
        }

        var sink = new Dictionary<string, string>();
        Collect(Application.Current.Resources, sink);
        // The new map is published only after it is fully built.
        _snapshot = sink;
    }

    private static void Collect(object? node, Dictionary<string, string> sink)
    {
        // Node types the resource tree can hold:
        //   * IEnumerable<KeyValuePair<object,object?>> - direct dictionaries; their string entries are copied
        //   * IResourceDictionary - its merged dictionaries are visited
        //   * ResourceInclude with non-null Loaded - the loaded dictionary is visited
        if (node is IEnumerable<KeyValuePair<object, object?>> flat)
        {
            foreach (var entry in flat)
            {
                if (entry.Key is not string key) continue;
                if (entry.Value is not string value) continue;
                // Later nodes overwrite earlier ones, so a key defined in a merged dictionary
                // replaces the same key from its parent.
                sink[key] = value;
            }
        }

        if (node is IResourceDictionary dict)
        {
            // Merged dictionaries are visited after the node's own entries, which lets them win on
            // duplicate keys.
            foreach (var sub in dict.MergedDictionaries) Collect(sub, sink);
        }

        if (node is ResourceInclude inc && inc.Loaded is { } loadedRoot)
        {
            Collect(loadedRoot, sink);
        }
    }
}
