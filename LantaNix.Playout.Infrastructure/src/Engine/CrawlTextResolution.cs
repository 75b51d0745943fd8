/*
 * Resolved crawl text, with an optional warning code and detail.
 */
namespace LantaNix.Playout.Infrastructure.Engine;

public sealed record CrawlTextResolution(
    string Text,
    string? WarningCode = null,
    string? WarningDetail = null);
