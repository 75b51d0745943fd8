namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>
/// Which source column feeds each schedule-item field. Column indexes reference
/// <see cref="ImportedSheet"/> positions; <c>null</c> leaves the field at its default.
/// Time is the only required field.
/// </summary>
public sealed record ScheduleImportMapping(
    int? Start = null,
    int? Title = null,
    int? Media = null,
    int? Duration = null,
    int? Category = null,
    int? Notes = null,
    int? ExternalId = null)
{
    /// <summary>
    /// A mapping without a time column cannot place items on the schedule, so it is not usable.
    /// </summary>
    public bool IsUsable => Start is not null;
}
