using System.Collections.Generic;

namespace LantaNix.Playout.Domain.Schedule;

/// <summary>
/// A periodically refreshed field source for a graphic. The bytes behind <c>Location</c>
/// are fetched once per <see cref="EffectiveRefreshSeconds"/> during playout.
/// It is an overlay source, not media, which is why this record lives outside
/// <see cref="MediaReference"/> rather than being expressed as one.
/// </summary>
/// <param name="Location">The location the feed is fetched from.</param>
/// <param name="RefreshSeconds">Seconds between fetches. Values below <see cref="MinimumRefreshSeconds"/> are raised to that floor.</param>
/// <param name="FieldPaths">Semicolon-separated <c>&lt;id&gt;=&lt;json.path&gt;</c> bindings.</param>
public sealed record GraphicsFieldFeed(
    string Location,
    int RefreshSeconds = 600,
    string FieldPaths = "")
{
    /// <summary>The floor applied to the fetch interval.</summary>
    public const int MinimumRefreshSeconds = 60;

    /// <summary>The interval the playout engines actually use, applying the floor.</summary>
    public int EffectiveRefreshSeconds => System.Math.Max(MinimumRefreshSeconds, RefreshSeconds);

    /// <summary>
    /// Binding pairs parsed on demand, skipping anything malformed: a bad pair must never stop
    /// the good ones, and an empty <c>FieldPaths</c> yields nothing.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> Paths()
    {
        // Splitting drops empty segments and trims each one, so "a=x;;b=y " yields two pairs and
        // an empty FieldPaths yields none.
        foreach (var pair in FieldPaths.Split(
            ';',
            System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            int separator = pair.IndexOf('=');
            // A pair needs a non-empty id before '=' and something after it: "=x", "a=" and a pair
            // with no '=' are skipped rather than thrown on.
            if (separator <= 0 || separator == pair.Length - 1)
            {
                continue;
            }

            // Only the first '=' splits, so "a=b=c" binds id "a" to path "b=c".
            yield return new KeyValuePair<string, string>(
                pair[..separator].Trim(),
                pair[(separator + 1)..].Trim());
        }
    }
}
