/*
 * Holds the records for source status and schedule issues, and a report that fixes the order of a
 * set of issues so its counts and JSON are repeatable. The constructor copies the issues into an
 * array; the flags and counts scan that array on each read.
 */
using System.Text.Json;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Schedule;

public sealed record ScheduleSourceStatus(
    ScheduleSourceReadiness Readiness,
    string? DetailCode = null,
    TimeSpan? SourceDuration = null,
    double? IntegratedLufs = null,
    MediaAgeRating AgeRating = MediaAgeRating.Unrated);

public sealed record ScheduleIssue(
    string Code,
    ScheduleIssueSeverity Severity,
    string TargetKind,
    string TargetId,
    string? Detail = null);

public sealed class ScheduleValidationReport
{
    public ScheduleValidationReport(IEnumerable<ScheduleIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);
        // Sorted by descending Severity value, then Code, TargetKind and TargetId by ordinal
        // comparison; Detail is not compared, so full ties keep input order because LINQ ordering
        // is stable.
        Issues = issues
            .OrderByDescending(issue => issue.Severity)
            .ThenBy(issue => issue.Code, StringComparer.Ordinal)
            .ThenBy(issue => issue.TargetKind, StringComparer.Ordinal)
            .ThenBy(issue => issue.TargetId, StringComparer.Ordinal)
            .ToArray();
    }

    public IReadOnlyList<ScheduleIssue> Issues { get; }
    public bool HasBlockingIssues => Issues.Any(issue => issue.Severity == ScheduleIssueSeverity.Blocking);
    public int BlockingCount => Issues.Count(issue => issue.Severity == ScheduleIssueSeverity.Blocking);
    public int WarningCount => Issues.Count(issue => issue.Severity == ScheduleIssueSeverity.Warning);

    /// <summary>
    /// Severity is written as its enum name and properties follow the anonymous types' order, so
    /// the same sorted issues always give the same string.
    /// </summary>
    public string ToCanonicalJson() => JsonSerializer.Serialize(
        new
        {
            BlockingCount,
            WarningCount,
            Issues = Issues.Select(issue => new { issue.Code, Severity = issue.Severity.ToString(), issue.TargetKind, issue.TargetId, issue.Detail })
        });
}
