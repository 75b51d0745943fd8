/*
 * Runs the window's startup work once it has been shown and reacts to events from the playback
 * transport. InitializeAfterShownAsync prepares the cast picker, cover-search domains and layout
 * metrics, hides the preview surface while the startup tab is applied, then shows it again and
 * wires preview output events. Progress events update the caller time labels and the position
 * slider. Output-ready events are posted to the UI thread, where AttachPreviewOutput wires the
 * rendering pipeline once and refreshes stage visibility, the picture-in-picture surface and the
 * output selection.
 */
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting.Xshd;
using LantaNix.UI.Abstractions;
using LantaNix.Core;
using LantaNix.Core.Data;
using LantaNix.Core.IO;
using LantaNix.Core.Output;
using LantaNix.Hub.Client;
using LantaNix.Update;
using LantaNix.UI;
using LantaNix.UI.Converters;
using LantaNix.UI.Localization;
using LantaNix.UI.Runtime;
using LantaNix.UI.Services;
using LantaNix.Modules.Sdk;
using LantaNix.Platform.Windows;

namespace LantaNix.UI.Desktop;

public partial class MainWindow
{
    private async Task InitializeAfterShownAsync()
    {
        InitializeCastDestinationPicker();
        await RefreshExternalCoverSearchDomainsAsync(preserveResults: false);

        _windowChrome.EnsureNativeMetricsInitialized();
        RefreshWindowLayoutMetrics();

        // The preview is made invisible and fully transparent here and restored after the two
        // yields below, so it stays hidden while the startup tab is being selected.
        if (PreviewPlayer is not null)
        {
            PreviewPlayer.IsVisible      = false;
            PreviewPlayer.Opacity        = 0.0;
        }

        _portablePlayer?.SetDefaultDevice();

        ApplyStartupTab();

        // Each Task.Yield posts the rest of the method back to the dispatcher, which lets work
        // queued by the tab selection run before the preview is shown again.
        await Task.Yield();
        await Task.Yield();

        if (PreviewPlayer is not null)
        {
            PreviewPlayer.IsVisible       = true;
            PreviewPlayer.Opacity         = 1.0;
        }

        if (_previewPlayer is not null)
        {
            // Removing the handlers before adding them keeps each one subscribed only once, even
            // if this method runs more than once.
            _previewPlayer.OutputReady  -= OnPreviewOutputReady;
            _previewPlayer.VideoPresented -= OnPreviewVideoPresented;
            _previewPlayer.OutputReady  += OnPreviewOutputReady;
            _previewPlayer.VideoPresented += OnPreviewVideoPresented;
            // If local output already exists, OutputReady may have fired before the subscription,
            // so the handler is called directly to catch up.
            if (_previewPlayer.HasLocalOutput)
                OnPreviewOutputReady(this, EventArgs.Empty);
        }
        else if (_portablePlayer?.IsOutputPresent == true)
        {
            UpdatePreviewStageVisibility();
        }

        await RefreshEffectiveLlmConfigAsync();
    }

    private void ApplyStartupTab()
    {
        // An empty or whitespace id and the "last used" marker both resolve to _lastUsedTabId. If
        // no button matches, the status tab is used, and if that is missing too, no tab is
        // selected.
        var startupTab = _settingsVm.StartupTabId?.Trim();
        if (string.IsNullOrEmpty(startupTab)
            || string.Equals(startupTab, AppPreferencesService.TabIdLastUsed, StringComparison.Ordinal))
            startupTab = _lastUsedTabId;

        var button = FindTabButton(startupTab) ?? FindTabButton(AppPreferencesService.TabIdStatus);
        if (button is not null)
            SelectTab(button);

        // Records the tab that is actually active, which can differ from the one requested when
        // the fallback was taken.
        _lastUsedTabId = ActiveTabId;
        _afterStatusFilteringRules = BuildDefaultAfterStatusFilteringFilterRules();
        _currentFilteringTab = AfterStatusFilteringTabStatus;
        SynchronizeAfterStatusFilterButtons();
        RefreshSelectedModuleSettings();
        UpdateCloudMonitorUi();
    }

    private void PlayerTransport_OnProgressChanged(object? sender, TransportProgressChangedEventArgs e)
    {
        // Progress updates are dropped while a volume adjustment is in progress.
        if (e is null || _volumeAdjustmentInProgress)
            return;

        var progressCaption = e.CurrentTimeText;
        var durationCaption = e.TotalTimeText;

        CallerTimeText.Text = FormatCallerTimeForDisplay(e.CurrentTimeText)
            .Trim();

        var durationText = Normalize(FormatCallerTimeForDisplay(e.TotalTimeText));
        CallerTimeTotalText.Text = durationText;
        CallerTimeTotalText.IsVisible = !string.IsNullOrWhiteSpace(durationText);

        // A missing position is treated as 0, so the slider goes back to the start instead of
        // keeping a stale value.
        SetCallerProgressSilently(e.Position ?? 0, e.Duration);
        ReportPlaybackRequestsStatus($"Live progress {progressCaption} / {durationCaption}");
    }

    private void SetCallerProgressSilently(int value, int maximum)
    {
        // The setter is created on first use and cached for every later progress event.
        _callerProgressSetter ??= CreateTrackedTransportValueSetter();
        _callerProgressSetter(CallerPositionSlider, value, maximum);
    }

    private void PlayerTransport_OnPlayedInternal(object? sender, TransportPlayedEventArgs e)
    {
        UpdatePipTransportState();
    }

    private void PlayerTransport_OnStopped(object? sender, EventArgs e)
    {
        UpdatePipTransportState();
    }

    private void OnPreviewOutputReady(object? sender, EventArgs e)
    {
        // The same checks are repeated in AttachPreviewOutput because the posted callback runs
        // later, and the player or output may have changed by then.
        if (PreviewPlayer is null || !TransportService.HasLocalOutput)
            return;

        Dispatcher.UIThread.Post(AttachPreviewOutput, DispatcherPriority.Normal);
    }

    private void AttachPreviewOutput()
    {
        if (PreviewPlayer is null || !TransportService.HasLocalOutput)
            return;

        // Only reattach the rendering pipeline when the output hasn't been wired yet.
        if (!PreviewPlayer.IsOutputReady && TransportService.MediaPlayer is not null)
            PreviewPlayer.ReattachPipeline(TransportService.MediaPlayer, TransportService.VideoView);

        // Setting the flag after the check means later calls skip the pipeline reattach.
        PreviewPlayer.IsOutputReady = true;
        UpdatePreviewStageVisibility();

        // The video surface is moved into the picture-in-picture host only when that window
        // exists.
        if (PipWindow is not null)
            TransportService.MoveVideoSurface(GetPipVideoHost());

        ApplyOutputSelection(_lastAppliedOutputId);
        UpdatePipTransportState();
    }
}
