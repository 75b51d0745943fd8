/*
 * Plays media previews for the main window and handles several UI events. A module's preview URL
 * plays in an embedded LibVLC player while a separate ffmpeg process measures its loudness for a
 * meter. The playout view gets a muted moving preview, and a playing stream can open in a
 * borderless fullscreen window. The embedded player, its LibVLC instance, URL, analyzer process
 * and cancellation source are shared fields, and each new preview first tears down the previous
 * set. When the hub is enabled in settings, a hub client sends module summaries as heartbeats and
 * runs received commands on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Hub;
using LantaNix.Hub.Client;
using LantaNix.Modules.BuiltIn.Group;
using LantaNix.Modules.Sdk;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using LibVLCSharp.Shared;
using Avalonia.Input.Platform;
using System.Diagnostics;
using LantaNix.UI.Controls;
using LantaNix.Core.Services;

namespace LantaNix.UI.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The choice depends only on the embedded player's state: while it plays, the preview and
        /// its analyzer are torn down; otherwise the selected module's preview is started and the
        /// button switches to its stop look.
        /// </summary>
        private async void TogglePreview_Click(object? sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;

            if (_embeddedPlayer?.IsPlaying ?? false)
            {
                StopEmbeddedPreview();
                UpdatePreviewButton(false);
            }
            else
            {
                await PlayPreviewFromDetail();
                UpdatePreviewButton(true);
            }
        }

        /// <summary>
        /// Shows one of two icons and picks one of two background brushes; posting lets a caller on
        /// any thread update the button.
        /// </summary>
        private void UpdatePreviewButton(bool isPlaying)
        {
            Dispatcher.UIThread.Post(() =>
            {
                PreviewPlayIcon.IsVisible = !isPlaying;
                PreviewStopIcon.IsVisible = isPlaying;
                PreviewToggleBtn.Background = isPlaying
                    ? new SolidColorBrush(Color.Parse("#d9534f"))
                    : new SolidColorBrush(Color.Parse("#558baf"));
            });
        }

        /// <summary>
        /// Order matters: the analyzer goes first, then the view lets go of the player before the
        /// player is stopped and disposed, and LibVLC is disposed last because the player was
        /// created from it. Every field is checked for null, so calling this with nothing playing
        /// only hides the container.
        /// </summary>
        private void StopEmbeddedPreview()
        {
            StopEmbeddedAudioAnalyzer();
            if (_embeddedVideoView != null)
                _embeddedVideoView.MediaPlayer = null;
            // Stop can throw, and teardown continues regardless.
            try { _embeddedPlayer?.Stop(); } catch { }
            _embeddedPlayer?.Dispose();
            _embeddedPlayer = null;
            _embeddedVlc?.Dispose();
            _embeddedVlc = null;
            _embeddedPreviewUrl = null;
            EmbeddedPlayerContainer.IsVisible = false;
        }

        /// <summary>
        /// Starts ffmpeg on the same URL that LibVLC plays, so the meter follows a second,
        /// independent read of the stream. Without a configured ffmpeg path the meter stays at
        /// zero.
        /// </summary>
        private void StartEmbeddedAudioAnalyzer(string url)
        {
            StopEmbeddedAudioAnalyzer();

            var ffmpegPath = ViewModel?.PlayerVm?.FfmpegPath;
            if (string.IsNullOrWhiteSpace(ffmpegPath)) return;

            try
            {
                // Each run gets a fresh token, which StopEmbeddedAudioAnalyzer cancels and
                // disposes.
                _embeddedAnalyzerCts = new CancellationTokenSource();
                var ct = _embeddedAnalyzerCts.Token;

                // -vn skips video, the ebur128 filter with peak=true measures loudness and peak,
                // and -f null - discards the decoded output. ffmpeg writes the filter's readings
                // to standard error, which is the stream read below.
                _embeddedAudioAnalyzer = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        ArgumentList = { "-hide_banner", "-i", url, "-vn", "-af", "ebur128=peak=true", "-f", "null", "-" },
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true
                    },
                    EnableRaisingEvents = true
                };

                _embeddedAudioAnalyzer.Start();
                // The process id is claimed with PhantomProcessSweeper here and released in
                // StopEmbeddedAudioAnalyzer.
                LantaNix.UI.Services.PhantomProcessSweeper.Claim(_embeddedAudioAnalyzer.Id);

                // The reader runs off the UI thread, and each line goes to ParseEmbeddedEbur128,
                // which posts meter changes back. ReadLine blocks, so cancellation is noticed only
                // between lines. Killing the process ends the stream, so ReadLine returns null or
                // throws, and either ends the loop.
                Task.Run(() =>
                {
                    try
                    {
                        var proc = _embeddedAudioAnalyzer;
                        while (!ct.IsCancellationRequested && proc != null && !proc.HasExited)
                        {
                            var line = proc.StandardError.ReadLine();
                            if (line == null) break;
                            ParseEmbeddedEbur128(line);
                        }
                    }
                    catch { }
                }, ct);
            }
            catch
            {
                // If the start fails, the field is cleared so that teardown finds no process to
                // kill; the video preview keeps playing because the exception stops here.
                _embeddedAudioAnalyzer = null;
            }
        }

        /// <summary>
        /// Cancels the reader first, then kills the whole ffmpeg process tree if it is still
        /// running, releases its id and disposes it. The meter is reset on the UI thread whichever
        /// thread calls this. Each step checks for null, so calling this with no analyzer only
        /// resets the meter.
        /// </summary>
        private void StopEmbeddedAudioAnalyzer()
        {
            _embeddedAnalyzerCts?.Cancel();
            _embeddedAnalyzerCts?.Dispose();
            _embeddedAnalyzerCts = null;

            if (_embeddedAudioAnalyzer is { HasExited: false })
            {
                try { _embeddedAudioAnalyzer.Kill(entireProcessTree: true); } catch { }
            }
            try { if (_embeddedAudioAnalyzer is not null) LantaNix.UI.Services.PhantomProcessSweeper.Release(_embeddedAudioAnalyzer.Id); } catch { }
            _embeddedAudioAnalyzer?.Dispose();
            _embeddedAudioAnalyzer = null;

            Dispatcher.UIThread.Post(() =>
            {
                EmbeddedAudioMeter.Level = 0;
                EmbeddedAudioMeter.Peak = 0;
            });
        }

        /// <summary>
        /// Called on the reader's thread for every stderr line. A line may carry a momentary
        /// loudness, a peak, both or neither. Each value found is parsed with the invariant
        /// culture, so a decimal point parses the same in every locale.
        /// </summary>
        private void ParseEmbeddedEbur128(string line)
        {
            var momentaryMatch = EmbeddedMomentaryRx.Match(line);
            if (momentaryMatch.Success && double.TryParse(momentaryMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lufs))
            {
                // Maps -70..0 onto the meter's 0–100 scale: -23 gives (-23 + 70) / 70 × 100 ≈
                // 67.1. Anything at or below -70 shows 0, and anything at or above 0 shows 100.
                var level = Math.Clamp((lufs + 70.0) / 70.0 * 100.0, 0.0, 100.0);
                Dispatcher.UIThread.Post(() => EmbeddedAudioMeter.Level = level);
            }

            var peakMatch = EmbeddedPeakRx.Match(line);
            if (peakMatch.Success && double.TryParse(peakMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var peakDb))
            {
                // Uses the same mapping as the momentary level, so a peak of -6 gives about 91.4.
                var peak = Math.Clamp((peakDb + 70.0) / 70.0 * 100.0, 0.0, 100.0);
                Dispatcher.UIThread.Post(() => EmbeddedAudioMeter.Peak = peak);
            }
        }

        /// <summary>
        /// Does nothing without a selected module or a non-blank preview URL. Any exception along
        /// the way, such as one from an invalid URI, tears the preview down and is logged.
        /// </summary>
        private async Task PlayPreviewFromDetail()
        {
            if (ViewModel?.SelectedModule == null) return;

            var module = ViewModel.SelectedModule;
            var url = module.PreviewUrl;
            if (string.IsNullOrWhiteSpace(url)) return;

            try
            {
                // Each preview gets its own LibVLC instance, so the previous one must be released
                // first.
                StopEmbeddedPreview();

                _embeddedVlc = new LibVLC(false);
                _embeddedPlayer = new MediaPlayer(_embeddedVlc);

                // The VideoView is created once and kept in the host; later previews only hand it
                // the new player.
                if (_embeddedVideoView == null)
                {
                    _embeddedVideoView = new LibVLCSharp.Avalonia.VideoView();
                    EmbeddedPlayerHost.Child = _embeddedVideoView;
                }

                _embeddedVideoView.MediaPlayer = _embeddedPlayer;
                _embeddedPreviewUrl = url;
                EmbeddedPlayerContainer.IsVisible = true;

                // The container is visible and the view holds the player before this pause, so
                // playback starts only after the 200 ms wait.
                await Task.Delay(200);

                // network-caching is given in milliseconds. The using declaration disposes this
                // Media object when the method ends.
                using var media = new Media(_embeddedVlc, new Uri(url));
                media.AddOption(":network-caching=1000");
                _embeddedPlayer.Play(media);
                StartEmbeddedAudioAnalyzer(url);
            }
            catch (Exception ex)
            {
                StopEmbeddedPreview();
                _logger?.Error("Player", $"Embedded preview failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// PropertyChanged may be raised from any thread. Only the two preview properties lead to
        /// an update, and that update is posted to the UI thread.
        /// </summary>
        private void WirePlayoutMovingPreview(MainViewModel vm)
        {
            vm.Playout.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName is not (nameof(vm.Playout.IsMovingPreviewPlaying) or nameof(vm.Playout.MovingPreviewUrl)))
                    return;
                Dispatcher.UIThread.Post(() => UpdatePlayoutMovingPreview(vm));
            };
        }

        /// <summary>
        /// The moving preview's LibVLC instance, muted player and view are created on first use and
        /// kept. Later calls only stop the same player or play a new Media on it.
        /// </summary>
        private void UpdatePlayoutMovingPreview(MainViewModel vm)
        {
            try
            {
                // Stops when the flag is off or the URL is blank; the player is kept for the next
                // start.
                if (!vm.Playout.IsMovingPreviewPlaying || string.IsNullOrWhiteSpace(vm.Playout.MovingPreviewUrl))
                {
                    _playoutPreviewPlayer?.Stop();
                    return;
                }

                // The host is looked up by name in the visual tree. While no such Border is
                // present, nothing is created or played.
                var host = this.GetVisualDescendants()
                    .OfType<Border>()
                    .FirstOrDefault(item => item.Name == "MovingPreviewVideoHost");
                if (host is null) return;

                if (_playoutPreviewPlayer is null)
                {
                    // These options apply to every media played through this instance.
                    _playoutPreviewVlc = new LibVLC("--network-caching=300", "--no-video-title-show");
                    _playoutPreviewPlayer = new MediaPlayer(_playoutPreviewVlc) { Mute = true };
                }
                if (_playoutPreviewVideoView is null)
                {
                    _playoutPreviewVideoView = new LibVLCSharp.Avalonia.VideoView();
                    // The view is placed in the host found when it is first created and stays
                    // there.
                    host.Child = _playoutPreviewVideoView;
                }
                _playoutPreviewVideoView.MediaPlayer = _playoutPreviewPlayer;

                using var media = new Media(_playoutPreviewVlc!, new Uri(vm.Playout.MovingPreviewUrl!));
                _playoutPreviewPlayer.Play(media);
            }
            catch (Exception ex)
            {
                // Clearing the flag makes the view model show the preview as stopped. If that
                // change is raised, the handler from WirePlayoutMovingPreview posts another
                // update, which then takes the stop branch.
                _logger?.Warning("Playout", $"The moving preview could not start: {ex.Message}");
                vm.Playout.IsMovingPreviewPlaying = false;
            }
        }

        /// <summary>
        /// EnsureInitialized runs before the subscription, so the player view model is ready before
        /// any attach. The video view is attached whenever the panel expands, and at once if it is
        /// already expanded.
        /// </summary>
        private void InitPlayerVideoView(LantaNix.UI.ViewModels.MainViewModel vm)
        {
            try
            {
                vm.PlayerVm.EnsureInitialized();
                vm.PlayerVm.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(PlayerViewModel.IsPanelExpanded) &&
                        vm.PlayerVm.IsPanelExpanded)
                    {
                        EnsurePlayerVideoViewAttached(vm);
                    }
                };
                if (vm.PlayerVm.IsPanelExpanded)
                {
                    EnsurePlayerVideoViewAttached(vm);
                }
            }
            catch (Exception ex)
            {
                _logger?.Error("Player", $"Player init failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Posted to the UI thread. Does nothing until the player view model has a MediaPlayer;
        /// otherwise it reuses one VideoView and points it at the current player each time.
        /// </summary>
        private void EnsurePlayerVideoViewAttached(LantaNix.UI.ViewModels.MainViewModel vm)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (vm.PlayerVm.MediaPlayer == null) return;
                if (_playerVideoView == null)
                {
                    _playerVideoView = new LibVLCSharp.Avalonia.VideoView();
                    PlayerVideoHost.Child = _playerVideoView;
                }
                _playerVideoView.MediaPlayer = vm.PlayerVm.MediaPlayer;
            });
        }

        /// <summary>
        /// The embedded preview is used when it is playing and has a URL; otherwise the main
        /// player's current stream is used. With neither, nothing opens.
        /// </summary>
        private void PlayerFullscreen_Click(object? sender, RoutedEventArgs e)
        {
            string? previewMrl = null;
            string? previewName = null;

            if (_embeddedPlayer?.IsPlaying == true && !string.IsNullOrWhiteSpace(_embeddedPreviewUrl))
            {
                previewMrl = _embeddedPreviewUrl;
                previewName = ViewModel?.SelectedModule?.Name;
            }
            else if (ViewModel?.PlayerVm?.IsPlaying == true)
            {
                previewMrl = ViewModel.PlayerVm.CurrentStreamUrl;
                previewName = ViewModel.PlayerVm.CurrentStreamName;
            }

            if (string.IsNullOrWhiteSpace(previewMrl)) return;

            // A null result ends the handler. Otherwise the returned LibVLC instance and player
            // belong to this window alone and are released with it.
            var result = ViewModel?.PlayerVm?.CreateFullscreenPlayer(previewMrl);
            if (!result.HasValue) return;

            var (vlc, player) = result.Value;
            var videoView = new LibVLCSharp.Avalonia.VideoView { MediaPlayer = player };

            // The title falls back to the localized player subtitle when there is no name.
            var win = new Window
            {
                Title = previewName ?? Localization.Get("playerSubTitle", "Video Player"),
                WindowState = WindowState.FullScreen,
                SystemDecorations = SystemDecorations.None,
                Background = Brushes.Black,
                Content = videoView
            };
            if (Icon is not null)
                win.Icon = Icon;

            // Escape or F closes the window; other keys are ignored.
            win.KeyDown += (_, args) =>
            {
                switch (args.Key)
                {
                    case Key.Escape:
                    case Key.F:
                        win.Close();
                        break;
                }
            };

            // The view is detached before the player stops, so it no longer renders from it.
            // Disposal waits for Closed, and the player is disposed before its LibVLC instance.
            win.Closing += (_, _) =>
            {
                videoView.MediaPlayer = null;
                try { player.Stop(); } catch { }
            };

            win.Closed += (_, _) =>
            {
                player.Dispose();
                vlc.Dispose();
            };

            win.Show();
        }

        /// <summary>
        /// Plays the link bound to the clicked button in the main player.
        /// </summary>
        private void PlayerLink_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is LantaNix.UI.ViewModels.PlayerLink link)
            {
                ViewModel?.PlayerVm.PlayUrl(link.Url, link.Name);
            }
        }

        /// <summary>
        /// The link comes from the menu item's DataContext and is passed to the remove command.
        /// </summary>
        private void RemovePlayerLink_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext is LantaNix.UI.ViewModels.PlayerLink link)
            {
                ViewModel?.PlayerVm.RemoveStreamCommand.Execute(link);
            }
        }

        /// <summary>
        /// Enter moves focus from the text box to the window, which ends the edit. The key is
        /// marked handled so it goes no further.
        /// </summary>
        private void EditableTextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && sender is TextBox)
            {
                Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Only a Border bound to a ModuleModel reacts. The popup used is the first Popup among
        /// that Border's siblings in its parent Panel.
        /// </summary>
        private void GroupColorIndicator_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Border { DataContext: ModuleModel group }) return;

            e.Handled = true;

            var root = (sender as Border)?.Parent as Panel;
            if (root is not null)
            {
                foreach (var child in root.Children)
                {
                    if (child is Popup popup)
                    {
                        // The palette is built only while the popup's WrapPanel is empty, so
                        // swatches are added on the first click and reused after that. Each swatch
                        // carries its color id in Tag.
                        if (popup.Child is Border border && border.Child is WrapPanel wrap && wrap.Children.Count == 0)
                        {
                            foreach (var colorId in GroupModel.ColorPalette)
                            {
                                var swatch = new Border
                                {
                                    Width = 24,
                                    Height = 24,
                                    CornerRadius = new CornerRadius(4),
                                    Margin = new Thickness(2),
                                    Background = new SolidColorBrush(Color.Parse(colorId)),
                                    Cursor = new Cursor(StandardCursorType.Hand),
                                    Tag = colorId
                                };
                                // Picking a swatch sets the group's color and closes the popup.
                                // The press is handled either way so it does not reach the card
                                // below.
                                swatch.PointerPressed += (s, args) =>
                                {
                                    if (s is Border b && b.Tag is string id)
                                    {
                                        group.GroupColor = id;
                                        popup.IsOpen = false;
                                    }
                                    args.Handled = true;
                                };
                                wrap.Children.Add(swatch);
                            }
                        }
                        // Each click toggles the popup at this indicator and records it in
                        // _activeColorPopup. This also happens when the popup's content is not the
                        // expected Border and WrapPanel.
                        popup.PlacementTarget = (Control)sender!;
                        popup.IsOpen = !popup.IsOpen;
                        _activeColorPopup = popup;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clicking the public IP item copies the address through the monitoring view model's
        /// command.
        /// </summary>
        private void PublicIpStatusBar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
                vm.Monitoring.CopyPublicIpCommand.Execute(null);
        }

        private void UpdateBadge_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
                vm.UpdateBadgeClickCommand.Execute(null);
        }

        /// <summary>
        /// Keeps a single update window: while it is open, a call only brings it forward. The
        /// Closed handler clears the field, so the next call builds a new window. It is shown with
        /// this window as its owner.
        /// </summary>
        private void ShowUpdateWindow(LantaNix.UI.ViewModels.MainViewModel vm)
        {
            try
            {
                if (_updateWindow != null)
                {
                    _updateWindow.Activate();
                    return;
                }

                _updateWindow = new UpdateAvailableWindow(vm);
                _updateWindow.Closed += (_, _) => _updateWindow = null;
                _updateWindow.Show(this);
            }
            catch (Exception ex)
            {
                _logger?.Error("UI", "Update window failed", ex);
            }
        }

        /// <summary>
        /// Settings are read once, here. Without the hub enabled and a non-blank URL, no client is
        /// made. A blank client name falls back to the machine name.
        /// </summary>
        private void ConnectHubClient(MainViewModel vm, IServiceProvider services)
        {
            try
            {
                var configStore = services.GetRequiredService<LantaNix.Core.Abstractions.Services.IConfigurationStore>();
                var settings = configStore.LoadSettings();
                if (!settings.Hub.Enabled || string.IsNullOrWhiteSpace(settings.Hub.Url))
                    return;

                var eventBus = services.GetRequiredService<LantaNix.Core.Abstractions.Events.IEventBus>();
                var logger = services.GetRequiredService<LantaNix.Core.Abstractions.Services.ILoggerService>();
                var appService = services.GetRequiredService<LantaNix.Core.Abstractions.Services.IAppService>();
                var clientName = settings.Hub.Name;
                if (string.IsNullOrWhiteSpace(clientName))
                    clientName = Environment.MachineName;

                // GetService returns null when RtmpService is not registered, and the status
                // delegate then reports RTMP as not active.
                var rtmpService = services.GetService<LantaNix.Core.Services.RtmpService>();

                // The heartbeat and status are passed as delegates, so each call reads the current
                // module list and RTMP status. The status flag is true only when Status equals
                // "active".
                _hubClient = new HubClient(eventBus, logger,
                    () => BuildHeartbeatData(vm), settings.Hub.Url, settings.Hub.Secret, clientName, appService.Version, settings.Hub.Name, () => HubHeartbeatBuilder.BuildStatusString(rtmpService?.Status == "active", settings.Hub.Name), settings.Hub.AllowInsecureTls);

                // The handler's delegates capture this local, so they keep addressing this client
                // even if _hubClient is later replaced.
                var hub = _hubClient;
                // Only non-group modules match an id, so the start and stop delegates ignore
                // unknown ids and group ids.
                ModuleModel? FindModule(string id) => vm.Items.Modules.FirstOrDefault(m => m.Id == id && !m.IsGroup);
                var commandHandler = HubCommandHandler.CreateDefault(logger,
                    ack => hub.SendAckAsync(ack),
                    () => vm.StartAllCommand.Execute(null),
                    () => vm.StopAllCommand.Execute(null),
                    id => { if (FindModule(id) is { } m) vm.StartModuleCommand.Execute(m); },
                    id => { if (FindModule(id) is { } m) vm.StopModuleCommand.Execute(m); },
                    vm.StartGroup,
                    vm.StopGroup,
                    // The settings form's copy takes the name too, so its save does not put the old one back.
                    name => { vm.SetClientName(name); vm.SettingsVm.Settings.Hub.Name = name; },
                    () => vm.RtmpVm.StartCommand.Execute(null),
                    () => vm.RtmpVm.StopCommand.Execute(null),
                    json => { vm.SetModuleConfigFromHub(json); return Task.CompletedTask; },
                    json => { vm.AddModuleFromHub(json); return Task.CompletedTask; },
                    vm.RemoveModuleFromHub,
                    vm.GetModuleConfigJson,
                    vm.GetConfigFileJson,
                    json => { vm.SetConfigFileFromHub(json); return Task.FromResult(true); },
                    vm.MoveModuleToGroupFromHub,
                    vm.MoveModuleToRootFromHub,
                    () => hub.DisconnectAsync());

                _hubClient.CommandReceived += (module, command) =>
                {
                    var sw = Stopwatch.StartNew();

                    // The logging flags are read from the settings loaded at connect time, so
                    // later changes take effect only after reconnecting.
                    // HubSettings declares no such flags; they are read from the hub section's other keys.
                    bool HubFlag(string key) => settings.Hub.UnknownSettings?.TryGetValue(key, out var flag) == true
                        && flag.ValueKind == System.Text.Json.JsonValueKind.True;
                    // A flag is on only when its value is the JSON literal true; a missing key, a
                    // null map, false or the string "true" leave it off.
                    bool eventLogging = HubFlag("logEvents");
                    bool commandResults = HubFlag("logCommandResults");

                    // Only the last path segment of the command is logged.
                    if (eventLogging)
                        _logger?.Debug("Hub.Command", $"Received command for {module}: {Path.GetFileName(command)}");

                    // Commands change the module list, so they run on the UI thread.
                    Dispatcher.UIThread.Post(() => _ = commandHandler.HandleAsync(module, command));

                    sw.Stop();
                    if (commandResults)
                        _logger?.Debug("Hub.Command", $"Command {Path.GetFileName(command)} executed in {sw.ElapsedMilliseconds}ms");
                };

                // The connection is started without awaiting, so this method returns while it is
                // being made.
                _hubClient.ConnectAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Walks Items.Modules in order. A group becomes one group summary that holds a summary for
        /// each child from GetGroupChildren; any other module becomes its own summary. For example,
        /// a group with two children followed by one module gives two entries, the first holding
        /// two children.
        /// </summary>
        private static IReadOnlyList<ModuleSummary> BuildHeartbeatData(LantaNix.UI.ViewModels.MainViewModel vm)
        {
            var summaries = new List<ModuleSummary>();
            foreach (var module in vm.Items.Modules)
            {
                if (module.IsGroup)
                {
                    var childSummaries = new List<ModuleSummary>();
                    foreach (var child in vm.Items.GetGroupChildren(module.Id))
                    {
                        var childSummary = BuildModuleSummary(child, vm);
                        childSummaries.Add(childSummary);
                    }
                    var groupSummary = HubHeartbeatBuilder.BuildGroupSummary(module.Id, module.Name, module.Description, module.GroupColor, module.Status, childSummaries);
                    summaries.Add(groupSummary);
                }
                else
                {
                    summaries.Add(BuildModuleSummary(module, vm));
                }
            }
            return summaries;
        }

        private static ModuleSummary BuildModuleSummary(ModuleModel module, LantaNix.UI.ViewModels.MainViewModel vm)
        {
            // These are the values sent for a module that is not running: zero fps and drop, and
            // empty bitrate and uptime.
            var fps = 0;
            var bitrate = "";
            var uptime = "";
            var drop = 0;
            var runningModule = vm.GetRunningModule(module.Id);
            if (runningModule != null)
            {
                var m = runningModule.GetCurrentMetrics();
                // Fps is truncated toward zero and bitrate is formatted without decimals, so 29.97
                // fps becomes 29 and a bitrate of 2499.6 becomes "2500".
                fps = (int)m.Fps;
                bitrate = m.Bitrate.ToString("F0");
                uptime = m.Uptime;
                drop = m.Drop;
            }
            var confJson = "{}";
            // If serialization fails, the summary is still sent, with "{}" as its configuration.
            try { confJson = System.Text.Json.JsonSerializer.Serialize(LantaNix.UI.ViewModels.ItemsViewModel.SerializeModule(module)); } catch { }

            return HubHeartbeatBuilder.BuildSummaryWithJson(module.Id, module.Name, module.Type, module.Status, fps, bitrate, uptime, drop, confJson);
        }

        private async void RestartGroupAll_Click(object? sender, RoutedEventArgs e)
        {
            // Acts only for a control bound to a group and only while a view model exists. A
            // failing restart is logged under the group's name instead of escaping this async void
            // handler.
            if (ViewModel == null || sender is not Control { DataContext: ModuleModel group } || !group.IsGroup)
                return;
            try { await ViewModel.RestartGroupCommand.ExecuteAsync(group); }
            catch (Exception ex) { _logger?.Error(group.Name, $"Group restart failed", ex); }
        }

        private void GroupMenuButton_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            // Opens the context menu of the nearest ancestor Border that has one, as a right click on
            // that Border does: a context menu opens only on its own control, and only such a request
            // raises its Opening, which fills the group menu.
            var contentBorder = button.GetVisualAncestors().OfType<Border>()
                .FirstOrDefault(b => b.ContextMenu != null);
            // Without such a Border, nothing opens.
            contentBorder?.RaiseEvent(new ContextRequestedEventArgs());
        }

        private void GroupContextMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // While it opens, the menu has no DataContext yet: the group is that of the card whose
            // Border holds the menu.
            if (sender is not ContextMenu menu ||
                ModuleItemsControl.GetVisualDescendants().OfType<Border>()
                    .FirstOrDefault(b => b.ContextMenu == menu)?.DataContext is not ModuleModel group ||
                !group.IsGroup) return;

            var vm = ViewModel;
            if (vm == null) return;
            // The items are rebuilt on each opening, so the menu reflects the group at that
            // moment.
            menu.ItemsSource = BuildGroupMenu(vm, group);
        }
    }
}
