/*
 * Turns a host media item into a display row. It works out the duration in seconds, a joined
 * technical summary, QC and availability text with tone names, and a described QC issue list. The
 * availability tone and DoNotAir together decide CanSelect.
 */
using System.Globalization;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>One library item as the media list, pickers and editors show it.</summary>
public sealed record PlayoutMediaItemViewModel(
    string AssetId,
    string? RevisionId,
    string Title,
    string? ExternalId,
    string Kind,
    string? Category,
    string[] Tags,
    string? Description,
    bool DoNotAir,
    string AgeRating,
    DateTimeOffset? RightsStart,
    DateTimeOffset? RightsEnd,
    double DurationSeconds,
    string TechnicalText,
    string QcText,
    string QcTone,
    string? QcDetails,
    string AvailabilityText,
    string AvailabilityTone,
    bool IsApprovedForAir,
    string? CanonicalPath,
    string? ThumbnailPath,
    long Revision)
{
    /// <summary>Only a revision that is on disk and not kept off air can be picked for an event.</summary>
    public bool CanSelect => RevisionId is not null && AvailabilityTone != "Critical" && !DoNotAir;

    public static PlayoutMediaItemViewModel FromDto(PlayoutMediaItemDto item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A missing duration becomes 0 seconds; 90500 ms gives 90.5.
        var seconds = (item.DurationMilliseconds ?? 0) / 1000d;
        // "1920×1080 · 25 fps · 00:30:00", leaving out what the probe did not find.
        var technical = string.Join(" · ", new[]
        {
            item.Width is int width && item.Height is int height ? $"{width}×{height}" : null,
            string.IsNullOrWhiteSpace(item.FrameRate) ? null : $"{item.FrameRate} fps",
            item.DurationMilliseconds is null ? null : TimeSpan.FromMilliseconds(item.DurationMilliseconds.Value).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture),
        }.Where(part => part is not null));
        // An unrecognised or null verdict reads "Not checked" with the Muted tone.
        var (qcText, qcTone) = item.QcVerdict switch
        {
            "Ready" or "Pass" => (Localization.Get("playoutMediaQcReady", "Ready"), "Healthy"),
            "Warning" => (Localization.Get("playoutMediaQcWarning", "Check"), "Warning"),
            "Rejected" or "Blocking" or "Failed" => (Localization.Get("playoutMediaQcRejected", "Rejected"), "Critical"),
            _ => (Localization.Get("playoutMediaQcPending", "Not checked"), "Muted"),
        };
        // An unrecognised availability is shown as the host sent it, with the Muted tone; only
        // Missing or Inaccessible give Critical, which makes CanSelect false.
        var (availabilityText, availabilityTone) = item.Availability switch
        {
            "Available" or "Accessible" => (Localization.Get("playoutMediaAvailable", "Available"), "Healthy"),
            "Moved" => (Localization.Get("playoutMediaMoved", "Moved"), "Warning"),
            "Missing" or "Inaccessible" => (Localization.Get("playoutMediaMissing", "Missing"), "Critical"),
            _ => (item.Availability, "Muted"),
        };
        // A null or empty issue list gives null rather than an empty string; each code is
        // described without detail and joined with "; ".
        var issues = item.QcIssues is { Length: > 0 } list
            ? string.Join("; ", list.Select(issue => PlayoutHostCodes.Describe(issue.Code, null)))
            : null;
        // Null tags become an empty array, so consumers need no null check.
        return new PlayoutMediaItemViewModel(
            item.AssetId, item.RevisionId, item.Title, item.ExternalId, item.Kind, item.Category, item.Tags ?? [],
            item.Description, item.DoNotAir, item.AgeRating, item.RightsStart, item.RightsEnd, seconds, technical,
            qcText, qcTone, issues, availabilityText, availabilityTone, item.IsApprovedForAir,
            item.CanonicalPath, item.ThumbnailPath, item.Revision);
    }
}
