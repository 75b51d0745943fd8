namespace LantaNix.UI.ViewModels;


using CommunityToolkit.Mvvm.ComponentModel;

using LantaNix.Playout.Contracts;
using LantaNix.UI.Services;

public sealed partial class PlayoutWorkspaceViewModel
{
    private PlayoutNamedOption[] sourceTypePool = [];

    private async Task RefreshNavigationAsync(IPlayoutApiClient client)
    {
        var routeRules = await client.GetRoutingRulesAsync(EnsureWorkspaceContext(), default).ConfigureAwait(true);
        // The options are rebuilt with an empty second input, and each target collection is
        // cleared and refilled in place.
        var options = WorkspaceOptions.FromNavigation(sources, [], routeRules);

        Transports.Clear();
        options.Transports.ToList().ForEach(Transports.Add);
        PlacementRuleOptions.Clear();
        options.RoutingRules.ToList().ForEach(PlacementRuleOptions.Add);
        SetupRuleOptions.Clear();
        options.RoutingRules.ToList().ForEach(SetupRuleOptions.Add);
        VideoFormatOptions.Clear();
        options.VideoFormats.ToList().ForEach(VideoFormatOptions.Add);
        CompatabilityOptions.Clear();
        options.Compatibilities.ToList().ForEach(CompatabilityOptions.Add);
        SourceTypeOptions.Clear();
        // The source-mode pool is cleared here but not refilled; only the setup mode list receives
        // the source modes.
        SourceModeOptions.Clear();
        SetupModeOptions.Clear();
        options.SourceModes.ToList().ForEach(SetupModeOptions.Add);
        // Type is authored by the inventory admin; selecting source mode only filters legal
        // source types (see ApplySourceModeChange), it never authors Type.
        options.SourceTypes.ToList().ForEach(SourceTypeOptions.Add);
        sourceTypePool = options.SourceTypes.ToArray();
        LoadSelectedMediaEditor();
    }

    /// <summary>
    ///     Reconciles SourceTypeOptions to the legal chips for the mode being
    ///     loaded into the editor (explicit mode, else the row's own mode, else the
    ///     START..END gather). Only ever filters the chip pool: Type is a sibling field that is not part of the selection CAS
    ///     key, so the selection is never cleared — but when Type is missing or no longer
    ///     legal for the mode, it snaps to a legal chip (the first) and re-issues one
    ///     narrowed select so the bound picker never shows blank/stale; the editor helper's
    ///     root == retained guard skips exactly the root this re-issue itself produces.
    /// </summary>
    private void ApplySourceModeChange(PlayoutNamedOption? explicitMode) => ApplyChange(client =>
    {
        var mode = NavigationInventory.ResolveEditorMode(
            (explicitMode ?? SourceModeOptions.FirstOrDefault(entry => entry.IsSelected))?.Value);
        var legal = NavigationInventory.ResolveLegalSourceTypes(mode);
        // Type chips are rebuilt from the legal list for the resolved mode, so only legal types
        // can be picked.
        SourceTypeOptions.Clear();
        SourceModeOptions.ToList().ForEach(SetupModeOptions.Add);
        sourceTypePool.Where(entry => legal.Contains(entry.Value)).ToList().ForEach(SourceTypeOptions.Add);

        var selected = SourceTypeOptions.FirstOrDefault(entry => entry.IsSelected);
        // A missing, empty or now-illegal type falls back to the first legal chip; when there is
        // no legal type, the selection is left as it is.
        if (selected is null || selected.Value.Length == 0 || !legal.Contains(selected.Value))
        {
            var fallback = legal.Length > 0 ? SourceTypeOptions.FirstOrDefault(entry => entry.Value == legal[0]) : null;
            if (fallback is not null)
            {
                SelectedNavigationSource = fallback;
            }
        }

        LoadSelectedMediaEditor();
    });

    private void LoadSelectedMediaEditor()
    {
        if (SelectedMediaItem is null)
        {
            // With no media item, the duration fields reset to "00", editing is unlocked and every
            // picker falls back to its first or selected option.
            MediaDurationHours = "00";
            MediaDurationMinutes = "00";
            MediaDurationSeconds = "00";
            MediaDurationFrames = "00";
            MediaDurationSeconds01 = "00";
            IsMediaEditingLocked = false;
            IsMediaDurationEditable = false;
            SelectedNavigationTransport = PickFallbackTransport(SelectedNavigationFiles.FirstOrDefault());
            SelectedNavigationRuleOption = PickFallbackRoutingRule();
            SelectedSetupRuleOption = SelectedNavigationRuleOption;
            SelectedNavigationVideoFormat = PickFallbackVideoFormat();
            SelectedNavigationCompatability =
                PickFallbackCompatibility(SelectedNavigationFiles.FirstOrDefault());
            SelectedNavigationSource = PickFallbackSource(SelectedNavigationFiles.FirstOrDefault());
            SelectedNavigationImportTarget = PickFallbackSource(SelectedNavigationFiles.FirstOrDefault());
            SourceTypeOptions.Clear();
            // This loop refills SourceTypeOptions with the legal chips from the source-type pool
            // after the Clear above.
            foreach (var option in NavigationInventory.ResolveLegalSourceTypes(
                         NavigationInventory.ResolveEditorMode("COM")))
            {
                sourceTypePool.Where(item => item.Value == option).ToList().ForEach(SourceTypeOptions.Add);
            }

            var defaultType = SourceTypeOptions.FirstOrDefault(item => item.IsSelected)
                              ?? SourceTypeOptions.FirstOrDefault();
            if (defaultType is not null)
            {
                SelectedNavigationSource = defaultType;
            }

            return;
        }

        // Duration is split into four parts: hours, minutes, seconds and frames; any missing part
        // becomes "00".
        MediaDurationHours = SplitEditorParts(SelectedMediaItem.Duration, 4).Length > 0
            ? SplitEditorParts(SelectedMediaItem.Duration, 4)[0]
            : "00";
        MediaDurationMinutes = SplitEditorParts(SelectedMediaItem.Duration, 4).Length > 1
            ? SplitEditorParts(SelectedMediaItem.Duration, 4)[1]
            : "00";
        MediaDurationSeconds01 = SplitEditorParts(SelectedMediaItem.Duration, 4).Length > 2
            ? SplitEditorParts(SelectedMediaItem.Duration, 4)[2]
            : "00";
        MediaDurationFrames = SplitEditorParts(SelectedMediaItem.Duration, 4).Length > 3
            ? SplitEditorParts(SelectedMediaItem.Duration, 4)[3]
            : "00";
        MediaDurationSeconds = MediaDurationSeconds01;
        // Schedule references lock editing; duration can be edited only when the item is also in
        // inventory.
        IsMediaEditingLocked = SelectedMediaItem.HasScheduleReferences;
        IsMediaDurationEditable = !SelectedMediaItem.IsOutOfInventory && !SelectedMediaItem.HasScheduleReferences;

        // Mirror the retained route and type fields; fall back to the first legal option until the user saves a selection.
        SelectedNavigationTransport = PickSelectedTransport();
        SelectedNavigationVideoFormat = PickSelectedVideoFormat();
        SelectedNavigationCompatability = PickSelectedCompatibility();
        SelectedNavigationRuleOption = PickSelectedRoutingRule();
        SelectedSetupRuleOption = SelectedNavigationRuleOption;
        SelectedNavigationSource = PickSelectedSource();
        SelectedNavigationImportTarget = PickSelectedSource();

        // The mode this item is being edited in drives which Type chips are legal; fall
        // back to its own mode, then to the START..END gather only when neither is set.
        SelectedMediaEditorMode = ResolveSelectedMediaMode();

        // Rebuild SourceTypeOptions from the selected mode first, then default to the row's own Type.
        var mode = NavigationInventory.ResolveEditorMode(
            SelectedSetupModeOption?.Value ?? SelectedNavigationSource?.Value ?? SelectedMediaItem?.Type);
        SourceTypeOptions.Clear();
        foreach (var option in NavigationInventory.ResolveLegalSourceTypes(mode))
        {
            sourceTypePool.Where(item => item.Value == option).ToList().ForEach(SourceTypeOptions.Add);
        }

        var row = SelectedMediaItem?.Item;
        var defaultTypeValue = SelectedNavigationSource?.Value ?? row?.Type;
        // The current source value, or the row's Type, is preferred; when it matches no chip, the
        // selected chip is used.
        var defaultType = defaultTypeValue is null
            ? SourceTypeOptions.FirstOrDefault(item => item.IsSelected)
            : SourceTypeOptions.FirstOrDefault(item => item.Value == defaultTypeValue)
              ?? SourceTypeOptions.FirstOrDefault(item => item.IsSelected);
        if (defaultType is not null)
        {
            SelectedNavigationSource = defaultType;
        }
    }

    /// <summary>
    ///     The mode the editor will show for the selected Setup mode chip, falling back to the
    ///     selected media row. The mode chips drive their own source-type chips
    ///     independently of both, and START..END is the last-resort default only.
    /// </summary>
    private string ResolveSelectedMediaMode()
    {
        return NavigationInventory.ResolveEditorMode(
            SelectedSetupModeOption?.Value ?? SelectedMediaItem?.Type ?? SelectedNavigationSource?.Value);
    }

    private PlayoutNamedOption? ResolveFirstAirDefaultSlot()
    {
        return FirstAirDefaultSlots.FirstOrDefault(entry => entry.IsSelected) ?? FirstAirDefaultSlots.FirstOrDefault();
    }

    private PlayoutNamedOption PickSelectedTransport()
    {
        return Transports.FirstOrDefault(entry => entry.IsSelected)
               ?? PickFallbackTransport(SelectedMediaItem);
    }

    private PlayoutNamedOption? PickFallbackRoutingRule()
    {
        return PlacementRuleOptions.FirstOrDefault(entry => entry.IsSelected) ?? PlacementRuleOptions.FirstOrDefault();
    }

    private PlayoutNamedOption? PickFallbackVideoFormat()
    {
        return VideoFormatOptions.FirstOrDefault(entry => entry.IsSelected) ?? VideoFormatOptions.FirstOrDefault();
    }

    private PlayoutNamedOption? PickFallbackCompatibility(PlayoutMediaItemViewModel? item)
    {
        return CompatabilityOptions.FirstOrDefault(entry => entry.IsSelected)
               ?? CompatabilityOptions.FirstOrDefault(entry =>
                   item is not null && item.Transport.StartsWith(entry.Value, StringComparison.OrdinalIgnoreCase))
               ?? CompatabilityOptions.FirstOrDefault();
    }

    private PlayoutNamedOption? PickSelectedRoutingRule()
    {
        return PlacementRuleOptions.FirstOrDefault(entry => entry.IsSelected)
               ?? PickFallbackRoutingRule();
    }

    private PlayoutNamedOption? PickSelectedVideoFormat()
    {
        return VideoFormatOptions.FirstOrDefault(entry => entry.IsSelected)
               ?? PickFallbackVideoFormat();
    }

    private PlayoutNamedOption? PickSelectedCompatibility()
    {
        return CompatabilityOptions.FirstOrDefault(entry => entry.IsSelected)
               ?? PickFallbackCompatibility(SelectedMediaItem);
    }

    private PlayoutNamedOption? PickSelectedSource()
    {
        // Only count the source-type chips as a real selection: this collection is also
        // the source-mode pool, which stays populated after selection, so a bare
        // IsSelected chip there always wins and always looks legal.
        return SourceTypeOptions.FirstOrDefault(entry => entry.IsSelected)
               ?? PickSourceFromTransport();
    }

    private string ResolveFirstAirSlotType()
    {
        // The selected default slot wins, then the first slot, then the current source value.
        var configured = FirstAirDefaultSlots.FirstOrDefault(entry => entry.IsSelected)?.Value
                         ?? FirstAirDefaultSlots.FirstOrDefault()?.Value
                         ?? SelectedNavigationSource?.Value;

        // START..END is a routing route, not a slate slot: a first-air pick must always resolve to a
        // slate slot, never to the route. Re-default until the slot is actually a slate slot
        // (which also catches a stale START..END Source chip left over from a retired picker).
        if (configured is null || string.Equals(
                configured, RetiredNavigationSourceId, StringComparison.OrdinalIgnoreCase))
        {
            return "first-air-slate";
        }

        return configured;
    }

    private PlayoutNamedOption PickSourceFromTransport()
    {
        // "Decorate" and "LIVE" map to their own sources; any other value, including null, maps to
        // the retired source.
        return (SelectedNavigationSource?.Value ?? SelectedMediaItem?.Type) switch
        {
            "Decorate" => DecorateSource,
            "LIVE" => LiveSource,
            _ => RetiredNavigationSource,
        };
    }
}
