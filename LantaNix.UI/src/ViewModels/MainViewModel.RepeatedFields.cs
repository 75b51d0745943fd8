using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Core.Abstractions.Models;

namespace LantaNix.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Whether the Charts tab is the active tab.
    /// </summary>
    [ObservableProperty]
    private bool _isChartsTabActive;

    /// <summary>
    /// The process output lines shown in the main window's "Process output" panel for the
    /// selected module; kept in sync with selection changes.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ProcessOutputLine> _selectedModuleOutput;

    /// <summary>Whether the Process output panel wraps long lines or scrolls horizontally instead.</summary>
    [ObservableProperty]
    private bool _isDetailWrapEnabled;

    /// <summary>The Process output panel's own search box text — filters its own lines.</summary>
    [ObservableProperty]
    private string _detailSearchText = string.Empty;

    /// <summary>
    /// Every edit to the search box re-runs the output filter at once, so the panel never shows
    /// lines that don't match the current text, an empty string included.
    /// </summary>
    partial void OnDetailSearchTextChanged(string value) => RefreshFilteredOutput();

    /// <summary>
    /// Whether the Process output panel colour-codes lines that hit any of the selected
    /// group's error/warning keyword lists — defaulted on.
    /// </summary>
    [ObservableProperty]
    private bool _isOutputHighlightEnabled = true;

    /// <summary>The selected group's merged error patterns.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> _mergedErrorPatterns = [];

    /// <summary>The selected group's merged warning patterns — same resolution as <see cref="MergedErrorPatterns"/>.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> _mergedWarningPatterns = [];

    /// <summary>The selected install's banner image URL, if it has one.</summary>
    [ObservableProperty]
    private string? _bannerImageUrl;

    /// <summary>The selected install's banner link URL; null if none.</summary>
    [ObservableProperty]
    private string? _bannerHref;

    /// <summary>Whether <see cref="BannerImageUrl"/> has a banner to show at all.</summary>
    [ObservableProperty]
    private bool _isBannerVisible;

    /// <summary>Whether the terms notice is currently shown.</summary>
    [ObservableProperty]
    private bool _isTermsNoticeVisible;

    /// <summary>The selected install's autostart reminder text.</summary>
    [ObservableProperty]
    private string _autostartReminderText;

    /// <summary>Whether <see cref="AutostartReminderText"/> has text to show at all.</summary>
    [ObservableProperty]
    private bool _isAutostartReminderVisible;

    /// <summary>
    /// Whether an update has been found.
    /// </summary>
    [ObservableProperty]
    private bool _isUpdateAvailable;

    /// <summary>Whether a downloaded update is waiting for the next restart.</summary>
    [ObservableProperty]
    private bool _isUpdateQueued;

    /// <summary>
    /// Status line for the update check or download; "" when there is nothing to report.
    /// </summary>
    [ObservableProperty]
    private string _updateStatusText = "";

    /// <summary>The bare version of a found update (no leading "v"); "" otherwise.</summary>
    [ObservableProperty]
    private string _updateVersion = "";

    /// <summary>The found update's release notes.</summary>
    [ObservableProperty]
    private string _updateNotes = "";

    /// <summary>The found update's total download size, or "" if unknown.</summary>
    [ObservableProperty]
    private string _updateSizeText = "";

    /// <summary>0..100 during a download.</summary>
    [ObservableProperty]
    private int _updateDownloadPercent;

    /// <summary>
    /// True while an update download is in progress, the span in which UpdateDownloadPercent moves
    /// through 0..100.
    /// </summary>
    [ObservableProperty]
    private bool _isUpdateDownloading;

    /// <summary>
    /// Label of the update action button; starts as "Install update" and can be replaced to suit
    /// the current update state.
    /// </summary>
    [ObservableProperty]
    private string _updateActionText = "Install update";

    /// <summary>
    /// Headline shown with a found update; starts with a default line and can be replaced.
    /// </summary>
    [ObservableProperty]
    private string _updateHeadline = "More current LantaNix is available";

    /// <summary>
    /// Marks a found update as important, apart from the badge's own IsUpdateBadgeImportant flag.
    /// </summary>
    [ObservableProperty]
    private bool _isUpdateImportant;

    /// <summary>The NUMA nodes available for selection.</summary>
    [ObservableProperty]
    private IReadOnlyList<uint> _availableNumaNodes = [];

    /// <summary>
    /// True while an update check is running.
    /// </summary>
    [ObservableProperty]
    private bool _isUpdateChecking;

    /// <summary>
    /// Whether the update badge is shown at all; the important and muted flags and the badge text
    /// only count when it is.
    /// </summary>
    [ObservableProperty]
    private bool _isUpdateBadgeVisible;

    [ObservableProperty]
    private bool _isUpdateBadgeImportant;

    [ObservableProperty]
    private bool _isUpdateBadgeMuted;

    /// <summary>The mode badge's own painted text.</summary>
    [ObservableProperty]
    private string _updateBadgeText = "";

    /// <summary>The mode badge's own hover tooltip.</summary>
    [ObservableProperty]
    private string _updateBadgeToolTip = "";

    /// <summary>
    /// Workspace-wide transcoder health derived from ffmpeg/ffprobe reporter logs — drives the
    /// global header badge.
    /// </summary>
    [ObservableProperty]
    private WorkspaceHealthSnapshot _transcoderHealth;

    /// <summary>
    /// Group view text shown beside the right panel title for the currently selected group's membership.
    /// </summary>
    [ObservableProperty]
    private string _groupNoticeText;

    /// <summary>
    /// Whether the group notice is visible.
    /// </summary>
    [ObservableProperty]
    private bool _isGroupNoticeVisible;
}
