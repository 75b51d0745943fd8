/*
 * Wraps a schedule template DTO for display, copying its fields unchanged and formatting a
 * localised summary of block and item counts.
 */
using System.Globalization;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutScheduleTemplateViewModel(
    string Id,
    string Name,
    int BlockCount,
    int EventCount,
    long Revision)
{
    /// <summary>
    /// Formats with the current culture, using the playoutTemplateSummary pattern. Under the given
    /// default pattern, 3 and 12 give "3 blocks · 12 items".
    /// </summary>
    public string SummaryText => string.Format(
        CultureInfo.CurrentCulture,
        Localization.Get("playoutTemplateSummary", "{0} blocks · {1} items"),
        BlockCount,
        EventCount);

    public static PlayoutScheduleTemplateViewModel FromDto(LantaNix.Playout.Contracts.Host.PlayoutScheduleTemplateDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        return new PlayoutScheduleTemplateViewModel(dto.Id, dto.Name, dto.BlockCount, dto.EventCount, dto.Revision);
    }
}
