/*
 * Builds the Playout operator workspace by restoring saved operator preferences through optional
 * load delegates, keeping the matching save delegates and services in fields, and then choosing
 * default selections for format, channel filter, time zone, media sort and group. Every dependency
 * is optional. A missing launcher is replaced with UnavailablePlayoutHostLauncher.Instance, and a
 * missing load delegate leaves that property at its initial value.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.UI.Services;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// The operator workspace for Playout.
/// </summary>
public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// All parameters default to null, so the workspace can be created with no arguments at all.
    /// </summary>
    public PlayoutWorkspaceViewModel(IPlayoutHostLauncher? launcher = null, ILoggerService? logger = null, Func<PlayoutAccess>? accessProvider = null, Func<string?>? loadOperatorLayout = null, Action<string>? saveOperatorLayout = null, Func<PlayoutSchedulePanelState>? loadSchedulePanels = null, Action<PlayoutSchedulePanelState>? saveSchedulePanels = null, IFileDialogService? fileDialog = null, Func<string?>? loadBrandingPresets = null, Action<string>? saveBrandingPresets = null, Func<string?>? loadScheduleImportProfiles = null, Action<string>? saveScheduleImportProfiles = null, Func<bool>? loadMonitorMode = null, Action<bool>? saveMonitorMode = null, Func<string?>? loadTextDensity = null, Action<string>? saveTextDensity = null, Func<string>? clientLogDirectory = null, Func<string?>? loadOverviewMode = null, Action<string>? saveOverviewMode = null)
    {
        _clientLogDirectory = clientLogDirectory;
        var overviewMode = loadOverviewMode?.Invoke();
        // Ids are matched case-insensitively, so a saved value that differs only in case still
        // matches; a null or unknown value falls back to the first option.
        SelectedOverviewMode = OverviewModeOptions.FirstOrDefault(
                               option => string.Equals(option.Id, overviewMode, StringComparison.OrdinalIgnoreCase))
                               ?? OverviewModeOptions[0];
        _saveOverviewMode = saveOverviewMode;
        _loadScheduleImportProfiles = loadScheduleImportProfiles;
        _saveScheduleImportProfiles = saveScheduleImportProfiles;
        if (loadTextDensity is not null)
        {
            // The stored string is passed to PlayoutDensityScale.Parse as-is, even when it is
            // null.
            TextDensity = PlayoutDensityScale.Parse(loadTextDensity());
        }

        _saveTextDensity = saveTextDensity;
        if (loadMonitorMode is not null)
        {
            IsMonitorMode = loadMonitorMode();
        }

        _saveMonitorMode = saveMonitorMode;
        _fileDialog = fileDialog;
        // The fallback instance guarantees that _launcher is never null.
        _launcher = launcher ?? UnavailablePlayoutHostLauncher.Instance;
        _logger = logger;
        _accessProvider = accessProvider;
        _saveOperatorLayout = saveOperatorLayout;
        // A saved value that is not a PlayoutOperatorLayout name (ignoring case) is skipped, and
        // OperatorLayout keeps its current value.
        if (loadOperatorLayout is not null &&
            Enum.TryParse<PlayoutOperatorLayout>(loadOperatorLayout(), ignoreCase: true, out var savedLayout))
        {
            OperatorLayout = savedLayout;
        }

        if (loadSchedulePanels is not null)
        {
            // All four panel values come from a single state snapshot, and the widths are not
            // range-checked here.
            var state = loadSchedulePanels();
            IsScheduleLibraryOpen = state.LibraryOpen;
            IsSchedulePreviewOpen = state.PreviewOpen;
            ScheduleLibraryWidth = state.LibraryWidth;
            SchedulePreviewWidth = state.PreviewWidth;
        }

        _saveSchedulePanels = saveSchedulePanels;
        _loadBrandingPresets = loadBrandingPresets;
        _saveBrandingPresets = saveBrandingPresets;
        // These index-0 defaults require FormatOptions, ChannelFilterOptions and MediaSortOptions
        // to be non-empty.
        SelectedFormatOption = FormatOptions[0];
        SelectedChannelFilter = ChannelFilterOptions[0];
        SelectedEditedFormatOption = FormatOptions[0];
        // Prefers the option whose Id exactly equals the local machine's time zone Id, otherwise
        // the first option; the null-forgiving operator assumes the list has at least one entry.
        SelectedTimeZoneOption = TimeZoneOptions.FirstOrDefault(
                                     option => option.Id == TimeZoneInfo.Local.Id) ?? TimeZoneOptions.FirstOrDefault()!;
        SelectedEditedTimeZoneOption = SelectedTimeZoneOption;
        SelectedMediaSort = MediaSortOptions[0];
        // Adds an "Ungrouped" entry with a null id; it is the selected entry only if GroupOptions
        // was empty before this call.
        GroupOptions.Add(new PlayoutGroupOption(null, "Ungrouped", true, "playoutUngrouped"));
        SelectedGroupOption = GroupOptions[0];
    }
}
