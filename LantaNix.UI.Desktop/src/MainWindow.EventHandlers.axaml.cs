/*
 * Handles the main window's pointer and click events. These cover expanding headers, starting,
 * stopping, restarting and duplicating modules, telling a card click from a drag, and switching
 * detail tabs behind an authentication gate. They also open the secondary windows (settings,
 * statistics, activation, paywall, help, about, player, compact view) and scroll or copy the
 * detail output. Most handlers take the module from the sender's DataContext and forward it to a
 * ViewModel command. Three pointer handlers share drag fields: a press arms a pending drag, a move
 * past 5 pixels starts it, and a release while still pending counts as a selection click. The
 * compact and player windows are kept in fields so a second open reactivates them, and their
 * Closed handlers clear the fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;
using LantaNix.UI;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views;
using LantaNix.UI.Views.Components;
using LantaNix.UI.Views.Dialogs;
using LantaNix.UI.Views.Pages;
using VlcPlayerView = LantaNix.UI.Views.Components.PlayerView;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using LibVLCSharp.Avalonia;

namespace LantaNix.UI.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Walks from the event source up the Parent chain and returns true if the source or any
    /// ancestor is a Button, TextBox or ComboBox. Header and card handlers use this to ignore
    /// clicks aimed at controls nested inside them. A source that is not a Control yields false at
    /// once.
    /// </summary>
    private static bool IsInteractiveSource(RoutedEventArgs e)
    {
        Control? source = e.Source as Control;
        while (source is not null)
        {
            if (source is Button or TextBox or ComboBox)
                return true;
            source = source.Parent as Control;
        }
        return false;
    }

    // --- Player header expand/collapse ---
    private void PlayerHeader_Click(object? sender, PointerReleasedEventArgs e)
    {
        // Without this guard, pressing a button inside the player header would also toggle the
        // panel.
        if (IsInteractiveSource(e)) return;
        if (ViewModel?.PlayerVm is { } playerVm)
            playerVm.IsPanelExpanded = !playerVm.IsPanelExpanded;
    }

    // --- Group header expand/collapse ---
    private void GroupHeader_Click(object? sender, PointerReleasedEventArgs e)
    {
        if (IsInteractiveSource(e)) return;
        // Only a Border bound to a group ModuleModel toggles; any other sender is ignored.
        if (sender is Border { DataContext: ModuleModel { IsGroup: true } group })
            group.IsGroupExpanded = !group.IsGroupExpanded;
    }

    /// <summary>
    /// Children are started one at a time, each awaited before the next, and only those whose
    /// Status is exactly the string "stopped".
    /// </summary>
    private async void StartGroupAll_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        if (sender is Button { DataContext: ModuleModel { IsGroup: true } group })
        {
            _logger?.Info(group.Name, "Starting all modules in group");
            foreach (var module in ViewModel.Items.GetGroupChildren(group.Id))
            {
                if (module.Status == "stopped")
                    await ViewModel.StartModuleCommand.ExecuteAsync(module);
            }
        }
    }

    /// <summary>
    /// Stops every child whose Status is any value other than "stopped", awaiting each in turn so
    /// the stops run sequentially.
    /// </summary>
    private async void StopGroupAll_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        if (sender is Button { DataContext: ModuleModel { IsGroup: true } group })
        {
            _logger?.Info(group.Name, "Stopping all modules in group");
            foreach (var module in ViewModel.Items.GetGroupChildren(group.Id))
            {
                if (module.Status != "stopped")
                    await ViewModel.StopModuleCommand.ExecuteAsync(module);
            }
        }
    }

    /// <summary>
    /// Execute fires the command without awaiting it. Through GetModuleFromSender, a Button with no
    /// module DataContext acts on the currently selected module.
    /// </summary>
    private void StartModule_Click(object? sender, RoutedEventArgs e)
    {
        var module = GetModuleFromSender(sender);
        if (module != null)
            ViewModel?.StartModuleCommand.Execute(module);
    }

    private void StopModule_Click(object? sender, RoutedEventArgs e)
    {
        var module = GetModuleFromSender(sender);
        if (module != null)
            ViewModel?.StopModuleCommand.Execute(module);
    }

    /// <summary>
    /// The restart is awaited inside try/catch, so a failure is logged rather than escaping this
    /// async void handler.
    /// </summary>
    private async void RestartModule_Click(object? sender, RoutedEventArgs e)
    {
        var module = GetModuleFromSender(sender);
        if (module != null && ViewModel != null)
        {
            _logger?.Info(module.Name, "Manual restart requested");
            try
            {
                await ViewModel.RestartModuleCommand.ExecuteAsync(module);
            }
            catch (Exception ex)
            {
                _logger?.Error(module.Name, "Manual restart failed", ex);
            }
        }
    }

    private void DuplicateModule_Click(object? sender, RoutedEventArgs e)
    {
        var module = GetModuleFromSender(sender);
        if (module != null && ViewModel != null)
        {
            // A serialize/deserialize round trip makes a deep copy. Identity and runtime state are
            // then reset: a fresh 32-hex-digit id ("N" format, no hyphens), the name suffixed
            // (e.g. "Cam 1" becomes "Cam 1 (copy)"), status "stopped", autostart off and output
            // cleared.
            var cloned = ItemsViewModel.DeserializeModule(ItemsViewModel.SerializeModule(module));
            cloned.Id = Guid.NewGuid().ToString("N");
            cloned.Name = module.Name + " (copy)";
            cloned.Status = "stopped";
            cloned.IsAutostart = false;
            cloned.ClearProcessOutput();

            // The clone is added as a batch with no group. TryAddBatch returns an error string or
            // null; a non-null error is shown as a group notice instead of the success log.
            var error = ViewModel.TryAddBatch(new GroupTransfer.Batch(
                Group: null,
                Modules: new[] { cloned }));

            if (error != null)
                ViewModel.ShowGroupNotice(error, MainViewModel.GroupNoticeAction.DuplicatedToRoot);
            else
                _logger?.Info("App",
                    $"Module duplicated: {module.Name} → {cloned.Name}");
        }
    }

    /// <summary>
    /// Arms are checked in order. A Button bound to a module gives that module; any other Button
    /// falls back to the selected module, which may be null. A MenuItem counts only with a module
    /// DataContext, and everything else gives null.
    /// </summary>
    private ModuleModel? GetModuleFromSender(object? sender)
    {
        return sender switch
        {
            Button { DataContext: ModuleModel m } => m,
            Button => ViewModel?.SelectedModule,
            MenuItem { DataContext: ModuleModel m } => m,
            _ => null
        };
    }

    /// <summary>
    /// Only a left-button press outside nested controls arms a drag, and nothing is selected yet,
    /// so a press that becomes a drag leaves the selection alone. The position is in window
    /// coordinates to match PointerMoved.
    /// </summary>
    private void ModuleCard_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (IsInteractiveSource(e)) return;
        if (sender is Border { DataContext: ModuleModel module })
        {
            var point = e.GetCurrentPoint(this);
            if (point.Properties.IsLeftButtonPressed)
            {
                _dragStartPoint = e.GetPosition(this);
                _isDragPending = true;
                _isDragging = false;
                _dragModule = module;
            }
        }
    }

    private void ModuleCard_PointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves are ignored unless a press armed a drag and no drag is currently running.
        if (!_isDragPending || _isDragging || _dragModule is null)
            return;

        var currentPoint = e.GetPosition(this);
        var dx = currentPoint.X - _dragStartPoint.X;
        var dy = currentPoint.Y - _dragStartPoint.Y;

        // The threshold is more than 5 pixels on either axis. A move from (100,100) to (104,106)
        // has dy = 6 and starts a drag; a move to (103,104) does not.
        if (Math.Abs(dx) > 5 ||
            Math.Abs(dy) > 5)
        {
            // Clearing _isDragPending first means the later release is not treated as a click.
            // _isDragging is true only for the duration of the StartDrag call.
            _isDragPending = false;
            _isDragging = true;

            ModuleDropHandler.StartDrag(e, _dragModule);

            _isDragging = false;
            _dragModule = null;
        }
    }

    private void ModuleCard_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release with the drag still pending means the pointer never crossed the threshold, so
        // it is a click. The card's settings collapse, and selection is posted at Background
        // priority so it runs after the current input handling.
        if (_isDragPending && !_isDragging && _dragModule != null)
        {
            var module = _dragModule;
            module.IsSettingsExpanded = false;
            Dispatcher.UIThread.Post(() =>
            {
                ViewModel?.SelectModuleCommand.Execute(module);
            }, DispatcherPriority.Background);
        }

        // Drag state is reset on every release, whether or not it counted as a click.
        _isDragPending = false;
        _isDragging = false;
        _dragModule = null;
    }

    // --- Drag-and-Drop ---
    private void ModuleList_DragOver(object? sender, DragEventArgs e)
    {
        // Validation of the dragged data is left entirely to ModuleDropHandler.
        ModuleDropHandler.HandleDragOver(e);
    }

    private void ModuleList_Drop(object? sender, DragEventArgs e)
    {
        if (ViewModel is null) return;
        // The drop receives the modules collection, the items control (used for positioning) and
        // the Items view model.
        ModuleDropHandler.HandleDrop(ViewModel.Items.Modules, e, ModuleItemsControl, ViewModel.Items);
    }

    // --- Detail panel tabs ---
    private void DetailTab_Click(object? sender, RoutedEventArgs e)
    {
        // The tab name comes from the ToggleButton's Tag.
        if (sender is ToggleButton btn && btn.Tag is string tab)
        {
            // Charts and analytics need AuthVm.IsAuthenticated. Otherwise the button is unchecked,
            // a localized paywall is shown and the current tab stays. With no ViewModel, the gate
            // is skipped.
            if ((tab == "charts" || tab == "analytics") && ViewModel is not null && !ViewModel.AuthVm.IsAuthenticated)
            {
                btn.IsChecked = false;
                var paywallTitle = tab == "charts" ? Localization.Get("paywallChartsTitle", "Module Charts") : Localization.Get("paywallAnalyticsTitle", "Stream Analysis");
                var paywallDesc = tab == "charts" ? Localization.Get("paywallChartsDesc", "View historical FPS, bitrate, speed, and drop charts for your modules.") : Localization.Get("paywallAnalyticsDesc", "Detect black frames, silence, freeze, and audio issues in real-time.");
                ShowPaywall(paywallTitle, paywallDesc);
                return;
            }

            // All four buttons are unchecked and the clicked one rechecked, so exactly one appears
            // selected. Content visibility follows the Tag, so a Tag matching no tab hides every
            // content panel.
            TabSettings.IsChecked = false;
            TabOutput.IsChecked = false;
            TabAnalytics.IsChecked = false;
            TabCharts.IsChecked = false;
            btn.IsChecked = true;

            TabSettingsContent.IsVisible = tab == "settings";
            TabOutputContent.IsVisible = tab == "output";
            TabAnalyticsContent.IsVisible = tab == "analytics";
            TabChartsContent.IsVisible = tab == "charts";

            // IsChartsTabActive is true only while the charts content is the visible tab.
            if (ViewModel is not null)
                ViewModel.IsChartsTabActive = tab == "charts";
        }
    }

    // Click on matrix card selects the module
    private void MatrixCard_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Matrix cards select immediately with no drag handling, and group cards are ignored.
        if (sender is Border { DataContext: ModuleModel module })
        {
            if (module.IsGroup) return;
            ViewModel?.SelectModuleCommand.Execute(module);
        }
    }

    // --- Menu event handlers ---

    public void OpenSettingsFromTray()
    {
        // The settings click handler is reused with a null sender, which it never reads.
        OpenSettings_Click(null, new RoutedEventArgs());
    }

    private void OpenCompactView_Click(object? sender, RoutedEventArgs e)
    {
        OpenCompactView();
    }

    public void OpenCompactViewFromTray()
    {
        OpenCompactView();
    }

    /// <summary>
    /// Only one compact window exists at a time. If one is open it is brought forward and the main
    /// window hidden. Otherwise a new one gets this window and the ViewModel, copies the icon, and
    /// clears the field on Closed so the next call builds a new one. The main window is hidden, not
    /// closed.
    /// </summary>
    private void OpenCompactView()
    {
        if (_compactWindow != null)
        {
            _compactWindow.Activate();
            Hide();
            return;
        }

        if (ViewModel is null) return;

        _compactWindow = new SmallAppWindow(this, ViewModel);
        if (Icon != null)
            _compactWindow.Icon = Icon;
        _compactWindow.Closed += (_, _) =>
        {
            _compactWindow = null;
        };
        _compactWindow.Show();

        Hide();
    }

    public SmallAppWindow? CompactWindow => _compactWindow;

    private void OpenSettings_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;

        // The settings window is modal over this window, but ShowDialog's task is not awaited, so
        // the method returns at once.
        var settingsWindow = new Window
        {
            Title = Localization.Get("windowTitleSettings", "Settings — LantaNix Transcoder"),
            Width = 900,
            Height = 640,
            MinWidth = 800,
            MinHeight = 500,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new SettingsView { DataContext = ViewModel.SettingsVm }
        };
        ViewModel.SettingsVm.PaywallRequested += OnPaywallRequested;
        // Closing sets PaywallRequested to null, which drops every handler attached to it, so
        // repeated opens don't stack OnPaywallRequested.
        settingsWindow.Closed += (_, _) => ViewModel.SettingsVm.PaywallRequested = null;

        settingsWindow.ShowDialog(this);
    }

    private void OpenStatistics_Click(object? sender, RoutedEventArgs e)
    {
        // Services resolved from Program.Services may be null and are passed to the view model as
        // they are. Start gets a null collection when there is no ViewModel.
        var statsService = Program.Services?.GetService<IStatisticsService>();
        var logger = Program.Services?.GetService<ILoggerService>();
        var publicIpService = Program.Services?.GetService<IPublicIpService>();
        var statsVm = new StatisticsViewModel(statsService, logger, publicIpService);
        statsVm.Start(ViewModel?.Items.Modules);

        var statsWindow = new Window
        {
            Title = Localization.Get("windowTitleMonitoring", "Monitoring — LantaNix Transcoder"),
            Width = 900,
            Height = 650,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StatisticsView { DataContext = statsVm }
        };

        var win = statsWindow;
        // The lambdas capture win so clipboard access and closing target the statistics window,
        // not the main one.
        statsVm.CopyToClipboard = async text =>
        {
            if (win.Clipboard is not null)
                await win.Clipboard.SetTextAsync(text);
        };
        // Clicking a module in statistics closes the window, then selects that module and opens
        // its charts tab in the main window.
        statsVm.ModuleClicked += moduleId =>
        {
            win.Close();
            SelectModuleAndOpenCharts(moduleId);
        };
        // The statistics view model is disposed when its window closes, so each open creates and
        // starts a fresh one.
        statsWindow.Closed += (_, _) => statsVm.Dispose();

        statsWindow.ShowDialog(this);
    }

    private void SelectModuleAndOpenCharts(string moduleId)
    {
        if (ViewModel is null) return;
        // An id matching no module makes this a no-op.
        var module = ViewModel.Items.Modules.FirstOrDefault(m => m.Id == moduleId);
        if (module == null) return;

        // Select the module
        ViewModel.SelectModuleCommand.Execute(module);

        // Open Charts tab
        if (!ViewModel.AuthVm.IsAuthenticated)
        {
            ShowPaywall(Localization.Get("paywallChartsTitle", "Module Charts"), Localization.Get("paywallChartsDesc", "View historical FPS, bitrate, speed, and drop charts for your modules."));
            return;
        }
        // This applies the same tab state that DetailTab_Click sets for the "charts" tag.
        TabSettings.IsChecked = false;
        TabOutput.IsChecked = false;
        TabAnalytics.IsChecked = false;
        TabCharts.IsChecked = true;
        TabSettingsContent.IsVisible = false;
        TabOutputContent.IsVisible = false;
        TabAnalyticsContent.IsVisible = false;
        TabChartsContent.IsVisible = true;
        ViewModel.IsChartsTabActive = true;
    }

    private void OpenAuth_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;

        var authView = new AuthView { DataContext = ViewModel.AuthVm };
        var authWindow = new Window
        {
            Title = Localization.Get("windowTitleActivation", "Activation — LantaNix Transcoder"),
            Width = 480,
            Height = 560,
            MinWidth = 420,
            MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = authView
        };
        var win = authWindow;

        // The background uses the "AppBg" resource for the current theme variant when it resolves
        // to a brush; otherwise it copies this window's background.
        if (Application.Current is not null &&
            Application.Current.TryFindResource("AppBg", ActualThemeVariant, out var bg) &&
            bg is Avalonia.Media.IBrush appBg)
            win.Background = appBg;
        else
            win.Background = this.Background;

        // Connect AuthVm actions
        var vm = ViewModel;
        // CloseRequested is reassigned on each open, so it always closes the most recent
        // activation window.
        vm.AuthVm.CloseRequested = () => win.Close();
        // The window also closes by itself once IsAuthenticated changes to true.
        vm.AuthVm.PropertyChanged += (s, args) =>
        {
            if (args.PropertyName == nameof(vm.AuthVm.IsAuthenticated) && vm.AuthVm.IsAuthenticated)
                win.Close();
        };

        // Pro-features requests from the activation view open the full-version paywall on top of
        // it.
        authView.ViewProFeaturesRequested += () => ShowPaywall(Localization.Get("paywallAllFeaturesTitle", "Full Version"), Localization.Get("paywallAllFeaturesDesc", "Unlock all features of LantaNix Transcoder."));

        win.ShowDialog(this);
    }

    private async void ShowPaywall(string featureTitle, string featureDescription)
    {
        if (ViewModel is null) return;

        var paywallDialog = new PaywallDialog();
        // The machine id from AuthVm is shown in the paywall.
        paywallDialog.SetContent(featureTitle, featureDescription, ViewModel.AuthVm.MachineId);

        var paywallWindow = new Window
        {
            Title = "LantaNix Transcoder",
            Width = 440,
            Height = 540,
            MinWidth = 380,
            MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = paywallDialog
        };
        var win = paywallWindow;

        if (Application.Current is not null &&
            Application.Current.TryFindResource("AppBg", ActualThemeVariant, out var bg) &&
            bg is Avalonia.Media.IBrush appBg)
            win.Background = appBg;
        else
            win.Background = this.Background;

        // Awaiting the dialog lets the WantsActivation flag be read only after the user closes it.
        await win.ShowDialog(this);

        // If user clicked "Activate" button, open auth window
        if (paywallDialog.WantsActivation)
            OpenAuth_Click(null, new RoutedEventArgs());
    }

    private void OnFirstOpenedShowAuth(object? sender, EventArgs e)
    {
        // A one-shot handler: it unsubscribes on the first Opened so later openings don't trigger
        // it.
        Opened -= OnFirstOpenedShowAuth;
        if (ViewModel is null) return;
        if (ViewModel.AuthVm.IsAuthenticated) return;
        // Posting at Background priority opens the activation dialog only after the main window
        // has finished opening.
        Dispatcher.UIThread.Post(() => OpenAuth_Click(null, new RoutedEventArgs()), DispatcherPriority.Background);
    }

    private void OpenHelp_Click(object? sender, RoutedEventArgs e)
    {
        var helpWindow = new Window
        {
            Title = Localization.Get("windowTitleHelp", "Help — LantaNix Transcoder"),
            Width = 750,
            Height = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new HelpView()
        };

        helpWindow.ShowDialog(this);
    }

    private void OpenAbout_Click(object? sender, RoutedEventArgs e)
    {
        // Version falls back to Constants.AppVersion when there is no ViewModel or its Version is
        // null.
        var aboutVm = new AboutViewModel
        {
            Version = ViewModel?.Version ?? Constants.AppVersion
        };

        var aboutWindow = new Window
        {
            Title = Localization.Get("windowTitleAbout", "About — LantaNix Transcoder"),
            Width = 480,
            Height = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new AboutView { DataContext = aboutVm }
        };

        aboutWindow.ShowDialog(this);
    }

    // --- Output auto-scroll + search ---
    private void OutputScrollViewer_Loaded(object? sender, RoutedEventArgs e)
    {
        // When the content is an ItemsControl whose source raises change notifications, each
        // change posts ScrollToEnd at Background priority, so the scroll happens after the new
        // items are laid out. A subscription is added each time Loaded fires.
        if (sender is ScrollViewer sv)
        {
            if (sv.Content is ItemsControl ic)
            {
                if (ic.ItemsSource is INotifyCollectionChanged ncc)
                    ncc.CollectionChanged += (_, _) =>
                    {
                        Dispatcher.UIThread.Post(() => sv.ScrollToEnd(),
                            DispatcherPriority.Background);
                    };
            }
        }
    }

    private void ScrollToNextError_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;

        var lines = ViewModel.SelectedModuleOutput;
        var patterns = ViewModel.MergedErrorPatterns;
        if (lines.Count == 0 || patterns.Count == 0) return;

        var scroller = this.FindControl<ScrollViewer>("DetailOutputScrollViewer");
        if (scroller is null) return;

        const double estimatedLineHeight = 18;
        int startIndex = Math.Max(0, (int)(scroller.Offset.Y / estimatedLineHeight) + 1);
        // The index wraps modulo the count, so each line is checked once, continuing from the
        // start after the end. The first line containing any pattern (case-insensitive substring)
        // is scrolled to idx × 18; with no match the offset stays put.
        for (int i = 0; i < lines.Count; i++)
        {
            int idx = (startIndex + i) % lines.Count;
            var line = lines[idx].Line;
            foreach (var pattern in patterns)
            {
                if (line.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                {
                    scroller.Offset = new Avalonia.Vector(scroller.Offset.X, idx * estimatedLineHeight);
                    return;
                }
            }
        }
    }

    private async void CopyAllDetailOutput_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        var lines = ViewModel.SelectedModuleOutput;
        if (lines.Count == 0) return;

        // Each line becomes "[HH:mm:ss] text" from its UTC timestamp, and lines are joined with
        // the platform newline.
        var text = string.Join(
            Environment.NewLine,
            lines.Select(l => $"[{l.TimestampUtc:HH:mm:ss}] {l.Line}"));

        // The clipboard comes from the enclosing TopLevel, and nothing is copied if there is none.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.Clipboard is not null)
            await topLevel.Clipboard.SetTextAsync(text);
    }

    private void OpenPlayer_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;

        // Only one player window exists at a time; a second click just activates it.
        if (_playerWindow is not null)
        {
            _playerWindow.Activate();
            return;
        }

        try
        {
            var playerVm = ViewModel.PlayerVm;
            // Streams are refreshed from the current modules before each new player window opens.
            playerVm.RefreshStreamsFromModules(ViewModel.Items.Modules);

            var playerView = new VlcPlayerView { DataContext = playerVm };
            _playerWindow = new Window
            {
                Title = Localization.Get("windowTitlePlayer", "Player — LantaNix Transcoder"),
                Width = 720,
                Height = 480,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = playerView
            };
            // Closing stops playback and clears the field so the next click builds a new window.
            _playerWindow.Closed += (_, _) =>
            {
                playerVm.StopCommand.Execute(null);
                _playerWindow = null;
            };
            _playerWindow.Show();
        }
        catch (Exception ex)
        {
            // On failure the field is reset so a later click retries, and the exception is logged
            // and shown in the exception window.
            _playerWindow = null;
            _logger?.Error("Player", $"Player window failed: {ex.Message}", ex);
            Program.ShowExceptionWindow(ex);
        }
    }

    private async void PlayPreview_Click(object? sender, RoutedEventArgs e)
    {
        var module = GetModuleFromSender(sender);
        if (module is null || ViewModel is null) return;

        var url = module.PreviewUrl;
        // A null, empty or whitespace preview URL ends the method before anything is initialized.
        if (string.IsNullOrWhiteSpace(url)) return;

        try
        {
            var playerVm = ViewModel.PlayerVm;
            // EnsureInitialized runs before MediaPlayer is read. The VideoView is created once,
            // only if a MediaPlayer exists, and reused for later previews.
            playerVm.EnsureInitialized();
            if (_embeddedVideoView is null && playerVm.MediaPlayer is not null)
            {
                _embeddedVideoView = new VideoView { MediaPlayer = playerVm.MediaPlayer };
                EmbeddedPlayerHost.Child = _embeddedVideoView;
            }
            EmbeddedPlayerContainer.IsVisible = true;
            // The 200 ms await lets the UI process the container becoming visible before PlayUrl
            // starts playback.
            await Task.Delay(200);
            playerVm.PlayUrl(url, module.Name);
        }
        catch (Exception ex)
        {
            // On any failure the embedded container is hidden again and the error logged.
            EmbeddedPlayerContainer.IsVisible = false;
            _logger?.Error("Player", $"Player failed: {ex.Message}", ex);
        }
    }

    private void StopPreview_Click(object? sender, RoutedEventArgs e)
    {
        // All stopping and cleanup of the embedded preview happens in StopEmbeddedPreview.
        StopEmbeddedPreview();
    }
}
