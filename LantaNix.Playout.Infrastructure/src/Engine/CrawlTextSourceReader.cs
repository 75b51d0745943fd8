using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Linq;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>
/// Reads a crawl's external text: lines of a local text file, or the headline titles of an RSS
/// feed, joined with the crawl's separator. Each layer keeps its last good text for the source's
/// refresh interval; a failed refresh keeps that text and reports a warning.
/// </summary>
public sealed class CrawlTextSourceReader : IDisposable
{
    private const int MaximumBytes = 1024 * 1024;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public async Task<CrawlTextResolution> ReadAsync(string layerId, CrawlLayerData crawl, DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(layerId);
        ArgumentNullException.ThrowIfNull(crawl);
        if (crawl.TextSource is not { Kind: not CrawlTextSourceKind.Static, Location: { } location } source)
            return new CrawlTextResolution(crawl.Text);
        var key = layerId + "\n" + source.Kind + "\n" + location;
        if (_entries.TryGetValue(key, out var cached) && now - cached.ReadAt < TimeSpan.FromSeconds(source.EffectiveRefreshSeconds))
            return cached.Resolution;
        CrawlTextResolution resolution;
        try
        {
            var headlines = source.Kind == CrawlTextSourceKind.File
                ? (await File.ReadAllLinesAsync(location, cancellationToken)).Select(line => line.Trim())
                : await RssTitlesAsync(location, cancellationToken);
            var text = string.Join(source.Separator, headlines.Where(line => line.Length > 0).Take(Math.Max(1, source.HeadlineCount)));
            resolution = new CrawlTextResolution(text);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HttpRequestException
            or XmlException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            resolution = new CrawlTextResolution(cached?.Resolution.Text ?? string.Empty, "graphics.crawl_source.failed",
                exception.Message);
        }
        _entries[key] = new Entry(resolution, now);
        return resolution;
    }

    private async Task<IEnumerable<string>> RssTitlesAsync(string location, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(location, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaximumBytes) throw new IOException("The feed is too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, Async = true });
        var document = await XDocument.LoadAsync(reader, LoadOptions.None, cancellationToken);
        // RSS items and Atom entries both carry a title.
        return document.Descendants().Where(element => element.Name.LocalName is "item" or "entry")
            .Select(item => item.Elements().FirstOrDefault(element => element.Name.LocalName == "title")?.Value.Trim() ?? string.Empty);
    }

    public void Dispose() => _http.Dispose();

    private sealed record Entry(CrawlTextResolution Resolution, DateTimeOffset ReadAt);
}
