/*
 * Builds two display strings for the playout workspace: a localized disk estimate for control
 * recording and a description of the last error code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;
using System.Globalization;


using LantaNix.Modules.Sdk;
namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    public string ControlRecordingCostText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(EditedControlRecordingFolder)) return string.Empty;
            // A missing retention value falls back to 31 days, then is clamped to 1–3650. For 31
            // days, 5040 × 31 / 1024 ≈ 152.6, which shows as 153 GB.
            var days = (int)Math.Clamp(EditedControlRecordingRetentionDays ?? 31, 1, 3650);
            var gb = 5040d * days / 1024d;
            return string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutControlRecordingCost", "A second encoder on this machine, and about {0:N0} GB of disk for {1:N0} days."), gb, days);
        }
    }

    /// <summary>
    /// A null or empty code yields null rather than a description.
    /// </summary>
    public string? LastErrorText => LastErrorCode is { Length: > 0 } code
        ? PlayoutHostCodes.Describe(code, null)
        : null;
}
