/*
 * Pairs the validator's report with per-source inspections and derives the distinct resolved
 * sources from those inspections.
 */
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Application.Schedules;

/// <summary>
/// Operator-facing source evidence combined with the deterministic validator.
/// </summary>
public sealed record SchedulePreflight(
    ScheduleValidationReport Validation,
    IReadOnlyList<ScheduleSourceInspection> SourceInspections)
{
    /// <summary>
    /// Inspections with no resolved source are dropped; duplicates are collapsed by an ordinal
    /// "Kind:ReferenceId" key from the requested source, keeping the first occurrence.
    /// </summary>
    public IReadOnlyList<ResolvedScheduleSource> ResolvedSources =>
        SourceInspections
            .Select(item => item.ResolvedSource)
            .Where(item => item is not null)
            .Cast<ResolvedScheduleSource>()
            .DistinctBy(item => $"{item.RequestedSource.Kind}:{item.RequestedSource.ReferenceId}", StringComparer.Ordinal)
            .ToArray();
}
