/*
 * Turns an ingest job DTO from the playout host into a display record. The raw state string picks
 * a localized label and a tone. A finished job is shown only for a short time after its last
 * update, so completed imports drop out of view.
 */
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutMediaIngestJobViewModel(
    string Id,
    string FileName,
    string StateText,
    string Tone,
    int ProgressPercent,
    string? ErrorMessage,
    bool IsVisible)
{
    public static PlayoutMediaIngestJobViewModel FromDto(PlayoutMediaIngestJobDto job)
    {
        // Each known state gets a localized label with an English fallback; any other state string
        // is shown exactly as it arrived.
        string stateText = job.State switch
        {
            "Pending" => Localization.Get("playoutMediaIngestQueued", "Queued"),
            "Inspecting" => Localization.Get("playoutMediaIngestInspecting", "Checking file"),
            "Hashing" => Localization.Get("playoutMediaIngestHashing", "Calculating checksum"),
            "Probing" => Localization.Get("playoutMediaIngestProbing", "Reading media"),
            "QualityControl" => Localization.Get("playoutMediaIngestQc", "Quality control"),
            "Committing" => Localization.Get("playoutMediaIngestSaving", "Saving"),
            "Completed" => Localization.Get("playoutMediaIngestCompleted", "Imported"),
            "Failed" => Localization.Get("playoutMediaIngestFailed", "Import failed"),
            _ => job.State
        };
        // Failed maps to the tone "Critical", Completed to "Healthy", and every other state to
        // "Info". The visibility flag is worked out once, against the clock at conversion time. A
        // Completed job stays visible only while less than two minutes have passed since
        // UpdatedAt, so FromDto must be called again to hide it.
        return new PlayoutMediaIngestJobViewModel(
            job.Id,
            job.FileName,
            stateText,
            job.State == "Failed"
                ? "Critical"
                : job.State == "Completed" ? "Healthy" : "Info",
            job.ProgressPercent,
            job.ErrorMessage,
            job.State != "Completed"
                || DateTimeOffset.UtcNow - job.UpdatedAt < TimeSpan.FromMinutes(2));
    }
}
