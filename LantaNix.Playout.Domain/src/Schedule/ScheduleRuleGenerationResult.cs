/*
 * Immutable records carrying the output of rule-based schedule generation: placed items with frame
 * positions, notes per rule, and integer cursors keyed by string.
 */
namespace LantaNix.Playout.Domain.Schedule;

using System;
using System.Collections.Generic;

public sealed record ScheduleRulePlacement(
    string RuleId,
    ScheduleRulePlacementKind Kind,
    string RevisionId,
    string Title,
    long DurationFrames,
    long StartFrame,
    TimeOnly? PlannedStart,
    bool IsPromise);

public sealed record ScheduleRuleNote(
    string RuleId,
    string Code,
    string Detail);

/// <summary>
/// Record equality compares these collections by reference, so two results with equal contents in
/// different lists are not equal.
/// </summary>
public sealed record ScheduleRuleGenerationResult(
    IReadOnlyList<ScheduleRulePlacement> Placements,
    IReadOnlyList<ScheduleRuleNote> Notes,
    IReadOnlyDictionary<string, int> NextCursors);
