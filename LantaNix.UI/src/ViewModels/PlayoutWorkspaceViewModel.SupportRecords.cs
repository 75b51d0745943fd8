using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Modules.Sdk;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutOverviewModeOption(
    string Id,
    string Name,
    string? ResourceKey = null) : PlayoutLocalizedChoice
{
    /// <summary>
    /// The getter hides the positional Name. It looks up ResourceKey, or an empty key when
    /// ResourceKey is null, and falls back to the name that was passed in.
    /// </summary>
    public override string Name => Localization.Get(ResourceKey ?? "", _fallback);
    // ResourceKey peut naître d'un fallback invariant avant qu'Avalonia ne soit prêt.
    private readonly string _fallback = Name;
}

public sealed record PlayoutBlockSummaryViewModel(
    string Name,
    string CategoryText,
    bool IsAdvertising,
    int Total,
    int Delivered,
    int Missed,
    string DeliveryText,
    string Tone)
{
    public static PlayoutBlockSummaryViewModel FromDto(PlayoutBlockSummaryDto block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // The counts are formatted with the current culture, so thousands separators follow the UI
        // locale. For example, 1234 of 2000 becomes "1,234 of 2,000" in English.
        var deliveryText = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Localization.Get("playoutBlockSummaryDelivery", "{0:N0} of {1:N0}"),
            block.Delivered,
            block.Total);
        return new PlayoutBlockSummaryViewModel(
            string.IsNullOrWhiteSpace(block.Name)
                ? Localization.Get("playoutBlockSummaryUnnamed", "Outside a block")
                : block.Name,
            block.Category ?? string.Empty,
            block.IsAdvertising,
            block.Total,
            block.Delivered,
            block.Missed,
            deliveryText,
            block.Missed == 0 ? "Healthy" : block.IsAdvertising ? "Critical" : "Warning");
    }
}

/// <summary>Fraîcheur du miroir d'exécution, calculée hors Avalonia (testable sans UI).</summary>
public sealed record PlayoutRuntimeStaleness(bool IsStale, int AgeSeconds)
{
    public static PlayoutRuntimeStaleness Evaluate(
        DateTimeOffset? lastReceivedAt, bool hasRuntime, DateTimeOffset now,
        bool pollingPaused = false)
    {
        // With no runtime, no receipt yet, or polling paused, the data is never reported stale, so
        // the UI shows no age.
        if (!hasRuntime || lastReceivedAt is null || pollingPaused)
        {
            return new PlayoutRuntimeStaleness(false, 0);
        }

        var age = now - lastReceivedAt.Value;
        // The comparison is strict, so an age equal to StaleAfter still counts as fresh. The age
        // is floored, so 12.9 s is reported as 12.
        return age > WorkspaceHealthSnapshot.StaleAfter
            ? new PlayoutRuntimeStaleness(true, (int)Math.Floor(age.TotalSeconds))
            : new PlayoutRuntimeStaleness(false, 0);
    }
}

/// <summary>Garde de double Take du PGM (respect du plan, pas une fonctionnalité de diffusion).</summary>
public static class PlayoutTakeGuard
{
    public static readonly TimeSpan DoubleTakeWindow = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// There is never a double take without an earlier take. The window is strict: a take 1.2 s
    /// after the last one is blocked, and one exactly 1.5 s later is allowed.
    /// </summary>
    public static bool IsDoubleTake(DateTimeOffset? lastTakeAt, DateTimeOffset now) =>
        lastTakeAt is not null && now - lastTakeAt.Value < DoubleTakeWindow;
}

public sealed record PlayoutChannelRuntimeIssueItemViewModel(
    string Code,
    string Message,
    string Severity)
{
    /// <summary>
    /// Every severity other than "Blocking", including unknown values, is shown as a check item.
    /// </summary>
    public string SeverityText => Severity == "Blocking"
        ? Localization.Get("playoutOutputPreflightBlocking", "Blocks start")
        : Localization.Get("playoutOutputPreflightWarning", "Check");
    /// <summary>
    /// This uses the same split as SeverityText, so the label and the tone always agree.
    /// </summary>
    public string Tone => Severity == "Blocking" ? "Critical" : "Warning";

    /// <summary>Section de la chaîne correspondant au code, null sans remède (dérive planifié/réel).</summary>
    public PlayoutChannelSection? FixSection => Code switch
    {
        "channel.preflight.schedule_not_published" or "channel.preflight.outside_execution_plan"
            or "channel.preflight.schedule_version_missing" or "channel.preflight.format_changed"
            => PlayoutChannelSection.Schedule,
        // Slate et repli textuel sont des réglages de flux, pas des sorties de départ :
        // ils relèvent du matériel de la chaîne, réglable même sans sorties actives.
        "channel.preflight.fallback_unavailable" or "channel.preflight.slate_unavailable"
            or "channel.fallback.not_set" or "channel.filler.not_set"
            => null,
        "channel.preflight.source_offline" or "channel.preflight.source_adapter_unavailable"
            => PlayoutChannelSection.Media,
        "channel.preflight.live_input_invalid" or "channel.live_input.passphrase_unavailable"
            => PlayoutChannelSection.LiveInputs,
        _ when Code.StartsWith("output.", StringComparison.Ordinal)
               || Code.StartsWith("channel.preflight.output_", StringComparison.Ordinal)
            => PlayoutChannelSection.Outputs,
        _ => null,
    };

    /// <summary>Ces problèmes se corrigent dans les réglages de chaîne, pas dans une section du dépliant.</summary>
    public bool FixInChannelSettings => Code is
        "channel.preflight.fallback_unavailable" or "channel.preflight.slate_unavailable"
        or "channel.fallback.not_set" or "channel.filler.not_set";

    /// <summary>
    /// Channel material codes have a null FixSection but still count as fixable through
    /// FixInChannelSettings. Only codes that are unmatched, or that are drift between plan and
    /// actual, have no fix.
    /// </summary>
    public bool HasFix => FixSection is not null || FixInChannelSettings;

    /// <summary>En-tête de groupe de la liste de préflight, réutilise la nomenclature du dépliant.</summary>
    public string GroupText => FixInChannelSettings
        ? Localization.Get("playoutPreflightGroupMaterial", "Channel material")
        : FixSection switch
        {
            PlayoutChannelSection.Schedule => Localization.Get("playoutPreflightGroupSchedule", "Schedule"),
            PlayoutChannelSection.Media => Localization.Get("playoutPreflightGroupMedia", "Media"),
            PlayoutChannelSection.LiveInputs => Localization.Get("playoutPreflightGroupLiveInputs", "Live inputs"),
            PlayoutChannelSection.Outputs => Localization.Get("playoutPreflightGroupOutputs", "Outputs"),
            _ => Localization.Get("playoutPreflightGroupOther", "Other"),
        };
}

public sealed record ScheduleOption(
    string Id,
    string Name,
    string? ResourceKey = null) : PlayoutLocalizedChoice
{
    /// <summary>
    /// Same rule as in PlayoutOverviewModeOption: the raw constructor Name is only the fallback
    /// when the key lookup fails.
    /// </summary>
    public override string Name => Localization.Get(ResourceKey ?? "", _fallback);
    // ResourceKey peut naître d'un fallback invariant avant qu'Avalonia ne soit prêt.
    private readonly string _fallback = Name;

    /// <summary>
    /// Controls that render items through ToString show the localized name rather than the record's
    /// default text.
    /// </summary>
    public override string ToString() => Name;
}
