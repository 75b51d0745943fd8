/*
 * Immutable record for one quality-check issue, with its severity and code held as plain strings.
 */
namespace LantaNix.Playout.Domain.Media;

public sealed record MediaQcIssueRecord(
    string Id,
    string Severity,
    string Code,
    string DetailsJson);
