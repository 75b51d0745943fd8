using System.Collections.Concurrent;
using System.Text.Json;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>
/// Keeps the values of graphics field feeds: a JSON document (local file or http address) read
/// again after its refresh interval, in the background, so drawing a frame never waits for it.
/// A field id maps to a dotted path into the document ("weather=current.temp").
/// </summary>
public sealed class GraphicsFieldFeedReader : IDisposable
{
    private const int MaximumBytes = 1024 * 1024;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ConcurrentDictionary<string, Feed> _feeds = new(StringComparer.Ordinal);

    /// <summary>
    /// The field lookup for the feed as last read (null before a first successful read); a stale
    /// feed starts one background refresh.
    /// </summary>
    public Func<string, string>? Lookup(GraphicsFieldFeed? feed, DateTimeOffset now)
    {
        if (feed is null || string.IsNullOrWhiteSpace(feed.Location)) return null;
        var state = _feeds.GetOrAdd(feed.Location, _ => new Feed());
        if (now - state.ReadAt >= TimeSpan.FromSeconds(feed.EffectiveRefreshSeconds) && Interlocked.Exchange(ref state.Refreshing, 1) == 0)
        {
            state.ReadAt = now;
            _ = RefreshAsync(feed, state);
        }
        var values = Volatile.Read(ref state.Values);
        if (values is null) return null;
        var paths = feed.Paths().ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        return field => paths.TryGetValue(field, out var path) && values.TryGetValue(path, out var value) ? value : null!;
    }

    /// <summary>The last refresh failure as (code, detail), or null while the feed reads cleanly.</summary>
    public (string, string)? WarningFor(GraphicsFieldFeed? feed) =>
        feed is not null && _feeds.TryGetValue(feed.Location, out var state) ? Volatile.Read(ref state.Warning) is { } warning
            ? (warning.Code, warning.Detail) : null : null;

    private async Task RefreshAsync(GraphicsFieldFeed feed, Feed state)
    {
        try
        {
            byte[] bytes;
            if (Uri.TryCreate(feed.Location, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            {
                using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength > MaximumBytes) throw new IOException("The feed is too large.");
                bytes = await response.Content.ReadAsByteArrayAsync();
            }
            else bytes = await File.ReadAllBytesAsync(feed.Location);
            if (bytes.Length > MaximumBytes) throw new IOException("The feed is too large.");
            using var document = JsonDocument.Parse(bytes);
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            Flatten(document.RootElement, string.Empty, values);
            Volatile.Write(ref state.Values, values);
            Volatile.Write(ref state.Warning, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HttpRequestException
            or JsonException or TaskCanceledException)
        {
            Volatile.Write(ref state.Warning, new Warning("graphics.field_feed.failed", exception.Message));
        }
        finally { Volatile.Write(ref state.Refreshing, 0); }
    }

    /// <summary>Every scalar under its dotted path; array items by index ("items.0.name").</summary>
    private static void Flatten(JsonElement element, string path, Dictionary<string, string> values)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                    Flatten(property.Value, path.Length == 0 ? property.Name : path + "." + property.Name, values);
                break;
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                    Flatten(item, path.Length == 0 ? index++.ToString() : path + "." + index++, values);
                break;
            case JsonValueKind.String:
                values[path] = element.GetString()!;
                break;
            case JsonValueKind.Null or JsonValueKind.Undefined:
                break;
            default:
                values[path] = element.GetRawText();
                break;
        }
    }

    public void Dispose() => _http.Dispose();

    private sealed class Feed
    {
        public DateTimeOffset ReadAt = DateTimeOffset.MinValue;
        public int Refreshing;
        public Dictionary<string, string>? Values;
        public Warning? Warning;
    }

    private sealed record Warning(string Code, string Detail);
}
