/*
 * Bundles optional current and next event ids with two frame counts.
 */
namespace LantaNix.UI.ViewModels;

public sealed record PlayoutScheduleRowContext(
    string? CurrentEventId,
    string? NextEventId,
    long PlanFrame,
    long PreparationWindowFrames);
