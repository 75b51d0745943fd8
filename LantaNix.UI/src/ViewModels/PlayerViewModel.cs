/*
 * Backs the media player panel: it plays stream URLs through LibVLC, shows a status derived from
 * the loading and playing flags, and feeds a loudness meter from an ffmpeg ebur128 process that is
 * started alongside each playback. PlayUrl is the single entry point for playback, so the commands
 * and SelectStream all funnel into it. A cancellation token under _playLock makes sure only the
 * most recent start request can reach MediaPlayer.Play. User-added links are kept in PlayerLinks
 * and saved through the configuration store. The module preview streams are merged with those
 * links in Streams, and only the links are saved.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;
using LantaNix.UI.Services;
using LibVLCSharp.Shared;

namespace LantaNix.UI.ViewModels;

public partial class PlayerViewModel : ObservableObject, IDisposable
{
    private LibVLC? _libVLC;
    private IConfigurationStore? _configStore;
    private ILoggerService? _logger;
    private readonly object _playLock = new();
    /// <summary>
    /// Token source for the pending delayed start. It is replaced on each PlayUrl call and
    /// cancelled by Stop and Dispose.
    /// </summary>
    private CancellationTokenSource? _playCts;

    [ObservableProperty] private MediaPlayer? _mediaPlayer;
    [ObservableProperty] private string _currentStreamUrl = string.Empty;
    [ObservableProperty] private string _currentStreamName = string.Empty;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _playerStatus = "stopped";
    [ObservableProperty] private bool _isPanelExpanded;
    [ObservableProperty] private bool _isSettingsOpen;
    /// <summary>
    /// Starts muted, and EnsureInitialized copies this value to the new MediaPlayer.
    /// </summary>
    [ObservableProperty] private bool _isMuted = true;

    public ObservableCollection<PlayerLink> PlayerLinks { get; set; } = new();
    [ObservableProperty] private ObservableCollection<PlayerLink> _streams = new();

    [ObservableProperty] private string _newStreamName = string.Empty;
    [ObservableProperty] private string _newStreamUrl = string.Empty;

    /// <summary>
    /// Изменения статуса для обновления PlayerStatus
    /// </summary>
    partial void OnIsPlayingChanged(bool value) => UpdatePlayerStatus();
    partial void OnIsLoadingChanged(bool value) => UpdatePlayerStatus();

    /// <summary>
    /// Loading takes precedence over playing. PlayUrl sets both flags to true, so the status reads
    /// "starting" until the VLC Playing event clears IsLoading and the status becomes "active".
    /// </summary>
    private void UpdatePlayerStatus()
    {
        if (IsLoading)
            PlayerStatus = "starting";
        else if (IsPlaying)
            PlayerStatus = "active";
        else
            PlayerStatus = "stopped";
    }

    // Audio analyzer
    [ObservableProperty] private double _audioLevel;
    [ObservableProperty] private double _audioPeak;
    private Process? _audioAnalyzer;
    private CancellationTokenSource? _analyzerCts;
    public string? FfmpegPath { get; set; }

    /// <summary>
    /// Accepts only a numeric momentary value. A line with "M: -inf" does not match, so AudioLevel
    /// keeps its previous value.
    /// </summary>
    private static readonly Regex EburMomentaryRegex = new(@"M:\s*(-?\d+\.?\d*)", RegexOptions.Compiled);
    /// <summary>
    /// Only a negative number followed by dBFS is captured as the peak.
    /// </summary>
    private static readonly Regex EburPeakRegex = new(@"(?:FTPK|TPK).*?(-\d+\.?\d*)\s*dBFS", RegexOptions.Compiled);

    public void SetConfigStore(IConfigurationStore store)
    {
        _configStore = store;
        LoadLinks();
    }

    public void SetLogger(ILoggerService logger)
    {
        _logger = logger;
    }

    public void EnsureInitialized()
    {
        // Runs only once. Later calls return early after the first one has created the LibVLC
        // instance.
        if (_libVLC != null) return;

        try
        {
            _libVLC = new LibVLC();
            var mp = new MediaPlayer(_libVLC);

            // VLC raises these events on its own threads, so every flag change is posted to the UI
            // thread.
            mp.Playing += (s, e) =>
                Dispatcher.UIThread.Post(() => IsLoading = false);

            mp.EncounteredError += (s, e) =>
                Dispatcher.UIThread.Post(() =>
                {
                    IsLoading = false;
                    IsPlaying = false;
                });

            mp.EndReached += (s, e) =>
                Dispatcher.UIThread.Post(() =>
                {
                    IsLoading = false;
                    IsPlaying = false;
                });

            mp.Mute = IsMuted;
            MediaPlayer = mp;
        }
        catch
        {
            // VLC not available
        }
    }

    public void PlayUrl(string url, string name = "")
    {
        EnsureInitialized();
        if (_libVLC == null || MediaPlayer == null) return;

        // Не даём падать на невалидном URL
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            _logger?.Warning("Player", $"PlayUrl ignored — invalid URL: '{url}'");
            return;
        }

        // The status flags are updated at once so the UI shows "starting" before the delayed start
        // runs.
        CurrentStreamUrl = url;
        CurrentStreamName = name;
        IsLoading = true;
        IsPlaying = true;

        if (!IsPanelExpanded)
            IsPanelExpanded = true;

        // Отменяем предыдущую загрузку, но НЕ блокируем UI.
        // Play() выполняется в фоне, только если токен не отменён
        // (защита от гонки "пользователь нажал Stop/кликнул другой поток").
        CancellationTokenSource cts;
        // The previous request is cancelled under the same lock that guards Play in the background
        // task, so an older request cannot start playback after a newer one.
        lock (_playLock)
        {
            try { _playCts?.Cancel(); _playCts?.Dispose(); } catch { }
            cts = _playCts = new CancellationTokenSource();
        }

        if (MediaPlayer.IsPlaying)
        {
            try { MediaPlayer.Stop(); }
            catch (Exception ex) { _logger?.Warning("Player", $"MediaPlayer.Stop threw: {ex.Message}"); }
        }

        var mp = MediaPlayer;
        var libvlc = _libVLC;
        var ct = cts.Token;

        _ = Task.Run(async () =>
        {
            // This 300 ms delay lets a quick Stop or a click on another stream cancel the start
            // before any Media object is created.
            try { await Task.Delay(300, ct); }
            catch (OperationCanceledException) { return; }
            if (ct.IsCancellationRequested) return;
            if (_libVLC == null || MediaPlayer == null) return;

            try
            {
                using Media media = new(libvlc, uri);
                @media.AddOption(":network-caching=1000");
                lock (_playLock)
                {
                    // The token is checked again inside the lock. Without this, a cancel arriving
                    // between the delay and Play could still start an outdated stream.
                    if (ct.IsCancellationRequested) return;
                    mp.Play(media);
                }
            }
            catch (OperationCanceledException)
            {
                // отменено во время запуска — ок
            }
            catch (Exception ex)
            {
                _logger?.Error("Player", $"PlayUrl failed for '{url}': {ex.Message}", ex);
                // If the media fails to start, both flags are reset so the status returns to
                // "stopped".
                Dispatcher.UIThread.Post(() =>
                {
                    IsLoading = false;
                    IsPlaying = false;
                });
            }
        }, ct);

        // The analyzer starts right away, without waiting for the delay, and it runs whether or
        // not VLC succeeds in playing the stream.
        StartAudioAnalyzer(url);
    }

    [RelayCommand]
    private void Play()
    {
        if (!string.IsNullOrWhiteSpace(CurrentStreamUrl))
        {
            PlayUrl(CurrentStreamUrl, CurrentStreamName);
            return;
        }

        // Фоллбэк, если превью не запущено, — порядок: статические ссылки плейера, потом потоки из модулей
        var first = PlayerLinks.FirstOrDefault() ?? Streams.FirstOrDefault();
        if (first != null)
            PlayUrl(first.Url, first.Name);
    }

    [RelayCommand]
    private void Stop()
    {
        StopAudioAnalyzer();

        lock (_playLock)
        {
            // Only cancels the start request. The token source is left for the next PlayUrl call
            // to dispose.
            try { _playCts?.Cancel(); } catch { }
        }

        if (MediaPlayer != null)
        {
            var mp = MediaPlayer;
            // The player's Stop runs on a background task, so the UI thread does not wait for VLC.
            Task.Run(() =>
            {
                try { mp.Stop(); }
                catch (Exception ex) { _logger?.Warning("Player", $"Stop threw: {ex.Message}"); }
            });
        }

        IsPlaying = false;
        IsLoading = false;
    }

    [RelayCommand]
    private void ToggleMute()
    {
        IsMuted = !IsMuted;
        if (MediaPlayer != null)
            MediaPlayer.Mute = IsMuted;
    }

    [RelayCommand]
    private void PlayLink(PlayerLink link)
    {
        PlayUrl(link.Url, link.Name);
    }

    public void SelectStream(PlayerLink link)
    {
        PlayUrl(link.Url, link.Name);
    }

    /// <summary>
    /// Rebuilds Streams from scratch. The user links come first, as the same instances, and after
    /// them every module that has a non-blank PreviewUrl and is not a group. Passing null leaves
    /// only the user links.
    /// </summary>
    public void RefreshStreamsFromModules(IEnumerable<ModuleModel>? modules)
    {
        Streams.Clear();
        foreach (var link in PlayerLinks)
            Streams.Add(link);

        if (modules is not null)
        {
            foreach (var m in modules)
            {
                if (!string.IsNullOrWhiteSpace(m.PreviewUrl) && !m.IsGroup)
                {
                    Streams.Add(new PlayerLink { Name = m.Name, Url = m.PreviewUrl });
                }
            }
        }
    }

    private void StartAudioAnalyzer(string url)
    {
        // Any earlier ffmpeg process is killed first, so at most one analyzer process exists.
        StopAudioAnalyzer();

        // Without an ffmpeg path the meter stays at zero.
        if (string.IsNullOrWhiteSpace(FfmpegPath)) return;

        try
        {
            _analyzerCts = new CancellationTokenSource();
            var ct = _analyzerCts.Token;

            _audioAnalyzer = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = FfmpegPath,
                    ArgumentList = { "-hide_banner", "-i", url, "-vn", "-af", "ebur128=peak=true", "-f", "null", "-" },
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                },
                EnableRaisingEvents = true
            };

            _audioAnalyzer.Start();
            // Each id passed to Claim here is passed to Release in StopAudioAnalyzer.
            PhantomProcessSweeper.Claim(_audioAnalyzer.Id);

            _ = Task.Run(() => ReadAnalyzerOutput(_audioAnalyzer, ct), ct);
        }
        catch
        {
            _audioAnalyzer = null;
        }
    }

    private void StopAudioAnalyzer()
    {
        _analyzerCts?.Cancel();
        _analyzerCts?.Dispose();
        _analyzerCts = null;

        var p = _audioAnalyzer;
        // The whole process tree is killed, and any error from the kill is ignored.
        if (p is not null && !p.HasExited)
        {
            try { _audioAnalyzer!.Kill(entireProcessTree: true); }
            catch { }
        }
        try { if (_audioAnalyzer is not null) PhantomProcessSweeper.Release(_audioAnalyzer.Id); } catch { }
        _audioAnalyzer?.Dispose();
        _audioAnalyzer = null;

        // The meter is reset on the UI thread so the bars fall to zero once analysis stops.
        Dispatcher.UIThread.Post(() =>
        {
            AudioLevel = 0;
            AudioPeak = 0;
        });
    }

    private void ReadAnalyzerOutput(Process proc, CancellationToken ct)
    {
        try
        {
            // Cancellation is checked only between lines. The loop also ends when stderr closes,
            // and any exception ends it silently.
            while (!ct.IsCancellationRequested && !proc.HasExited)
            {
                var line = proc.StandardError.ReadLine();
                if (line == null) break;

                ParseEbur128Line(line);
            }
        }
        catch { }
    }

    private void ParseEbur128Line(string line)
    {
        // ebur128 output format: "[Parsed_ebur128_0 @ 0x...] t: 0.1   M:   -23.5 S: -inf I: ... LRA: ..."
        var momentaryMatch = EburMomentaryRegex.Match(line);
        if (momentaryMatch.Success && double.TryParse(momentaryMatch.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double momentary))
        {
            // Convert LUFS to 0-100 scale: -70 LUFS = 0%, 0 LUFS = 100%
            double level = Math.Clamp(((momentary + 70) / 70) * 100, 0, 100);
            Dispatcher.UIThread.Post(() => AudioLevel = level);
        }

        var peakMatch = EburPeakRegex.Match(line);
        if (peakMatch.Success && double.TryParse(peakMatch.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double peak))
        {
            // The peak uses the same mapping. A peak of -1.0 dBFS gives (69/70)*100 ≈ 98.6.
            double peakLevel = Math.Clamp(((peak + 70) / 70) * 100, 0, 100);
            Dispatcher.UIThread.Post(() => AudioPeak = peakLevel);
        }
    }

    [RelayCommand]
    private void AddStream()
    {
        var name = NewStreamName.Trim();
        var url = NewStreamUrl.Trim();
        // Blank input is ignored after trimming. The URL is not validated here, but PlayUrl
        // rejects invalid URLs later.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(url))
            return;

        PlayerLinks.Add(new PlayerLink { Name = name, Url = url });
        NewStreamName = string.Empty;
        NewStreamUrl = string.Empty;
        // Every add or remove writes the whole list to the configuration store.
        SaveLinks();
    }

    [RelayCommand]
    private void RemoveStream(PlayerLink link)
    {
        PlayerLinks.Remove(link);
        SaveLinks();
    }

    private void LoadLinks()
    {
        try
        {
            var settings = _configStore?.LoadSettings();
            // If no settings or no link list are found, the links already in memory are kept.
            if (settings?.PlayerLinks == null) return;
            PlayerLinks.Clear();
            foreach (var l in settings.PlayerLinks)
                PlayerLinks.Add(new PlayerLink { Name = l.Name, Url = l.Url });
        }
        catch { }
    }

    private void SaveLinks()
    {
        try
        {
            if (_configStore == null) return;
            // Fresh settings are loaded and only their PlayerLinks are replaced, so other settings
            // are saved unchanged. Any failure is swallowed without a message.
            var settings = _configStore.LoadSettings();
            settings.PlayerLinks.Clear();
            foreach (var link in PlayerLinks)
                settings.PlayerLinks.Add(new Core.Abstractions.Configuration.PlayerLinkSettings { Name = link.Name, Url = link.Url });
            _configStore.SaveSettings(settings);
        }
        catch { }
    }

    /// <summary>
    /// Builds a separate LibVLC and player that this view model does not track. The caller owns the
    /// returned pair and must dispose it. It returns null if creation fails, including when the URL
    /// is not absolute.
    /// </summary>
    public (LibVLC, MediaPlayer)? CreateFullscreenPlayer(string url)
    {
        try
        {
            var libVLC = new LibVLC();
            var mp = new MediaPlayer(libVLC);
            // The Media object can be disposed right after Play is called, because the player has
            // already been given it.
            using var media = new Media(libVLC, new Uri(url));
            media.AddOption(":network-caching=1000");
            mp.Play(media);
            return (libVLC, mp);
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        StopAudioAnalyzer();
        // The pending start is cancelled first so the background task cannot call Play on a player
        // that is being disposed.
        lock (_playLock)
        {
            try { _playCts?.Cancel(); _playCts?.Dispose(); _playCts = null; } catch { }
        }
        try { MediaPlayer?.Stop(); } catch { }

        // Both properties are cleared before disposal so that later calls see null. The player is
        // then disposed before the LibVLC instance that created it.
        var mp = MediaPlayer;
        var vlc = _libVLC;
        MediaPlayer = null;
        _libVLC = null;
        try { mp?.Dispose(); } catch { }
        try { vlc?.Dispose(); } catch { }
        GC.SuppressFinalize(this);
    }
}
