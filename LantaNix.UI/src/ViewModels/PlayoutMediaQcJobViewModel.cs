/*
 * Maps a host QC job to a display row. Known states get localised text and unknown ones are shown
 * as sent. The tone is Critical for Failed, Healthy for Completed and Info for every other state.
 * The error text prefers the host's message, falls back to describing the error code, and is null
 * when neither exists.
 */
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutMediaQcJobViewModel(string Id, string AssetId, string StateText, string Tone, int ProgressPercent, string? ErrorMessage)
{
    public static PlayoutMediaQcJobViewModel FromDto(PlayoutMediaQcJobDto job) => new(
        job.Id,
        job.AssetId,
        job.State switch
        {
            "Pending" => Localization.Get("playoutMediaQcQueued", "Queued"),
            "Running" => Localization.Get("playoutMediaQcRunning", "Checking"),
            "Completed" => Localization.Get("playoutMediaQcDone", "Checked"),
            "Failed" => Localization.Get("playoutMediaQcFailed", "Check failed"),
            _ => job.State
        },
        job.State == "Failed" ? "Critical" : job.State == "Completed" ? "Healthy" : "Info",
        job.ProgressPercent,
        job.ErrorMessage ?? (job.ErrorCode is null ? null : PlayoutHostCodes.Describe(job.ErrorCode, null)));
}
