/*
 * Holds the data behind playout channel rows and group choices. A channel row carries
 * configuration and live status, with display defaults, and derives a status tone and a delete
 * precondition from its own fields. A group option keeps its constructor name as a fallback and
 * computes its shown name through localization.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutChannelItemViewModel(
    string Id,
    string GroupId,
    long Revision,
    string Name,
    string TimeZoneId,
    string BroadcastDayStart,
    string FormatPreset,
    string DefaultSlateAssetRevisionId,
    string FallbackAssetRevisionId,
    string FillerAssetRevisionId,
    int PreparationWindowSeconds,
    string RecoveryPolicy,
    string AutoStartPolicy,
    string StateText,
    string DetailText,
    bool IsOnAir,
    bool HasProblem,
    bool IsStopped,
    bool CanMoveEarlier,
    bool CanMoveLater,
    string NowText = "—",
    string NextText = "—",
    string RiskText = "—",
    string RiskTone = "Muted",
    bool HasRisk = false,
    string OutputsText = "—",
    string OutputsTone = "Muted",
    string AudioNormalisation = "Off",
    string MovingPreview = "Off",
    PlayoutChannelCountdownViewModel? NowCountdown = null,
    bool RequireAgeRating = false,
    string? ControlRecordingFolder = null,
    int ControlRecordingRetentionDays = 31,
    string State = "Idle")
{
    /// <summary>
    /// Only an exact, case-sensitive "Ready" state requires a stop; the default "Idle" yields
    /// false.
    /// </summary>
    public bool NeedsStopBeforeDelete => string.Equals(State, "Ready", StringComparison.Ordinal);

    /// <summary>
    /// Problem outranks on-air, which outranks stopped: HasProblem and IsOnAir both true gives
    /// "Critical", all three false gives "Info".
    /// </summary>
    public string StatusTone => HasProblem ? "Critical" : IsOnAir ? "OnAir" : IsStopped ? "Muted" : "Info";
}

public sealed record PlayoutGroupOption(string Id, string Name, bool IsAvailable = true, string? ResourceKey = null) : PlayoutLocalizedChoice
{
    /// <summary>
    /// The Name property is overridden, so the getter reads this captured constructor value instead
    /// of itself.
    /// </summary>
    private readonly string _fallback = Name;

    public override string Name
    {
        get
        {
            // With the default pattern, an unavailable group "News" shows "News (unavailable)".
            if (!IsAvailable)
                return string.Format(CultureInfo.CurrentCulture,
                    Localization.Get("playoutGroupUnavailableName", "{0} (unavailable)"),
                    _fallback);
            return Localization.Get(ResourceKey ?? "", _fallback);
        }
    }

    /// <summary>
    /// Returns the computed Name for any control that displays the item through ToString.
    /// </summary>
    public override string ToString() => Name;
}
