using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LantaNix.Core;
using LantaNix.Core.Data;
using LantaNix.Core.IO;
using LantaNix.Modules.BuiltIn;
using LantaNix.Update;
using LantaNix.UI;
using LantaNix.UI.Abstractions;
using LantaNix.UI.Runtime;
using LantaNix.UI.Services;
using LantaNix.Platform.Windows;

namespace LantaNix.UI.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
        : this(
            new MainWindowRuntimeDependencies
            {
                CoreHost = new AvaloniaCoreHost(),
                TransportFactory = static () => WindowsPortablePlayer.CreateDefault()
            })
    {
    }

    public MainWindow(MainWindowRuntimeDependencies dependencies)
    {
        _runtime = new MainWindowRuntime(dependencies ?? throw new ArgumentNullException(nameof(dependencies)));
        AuxiliaryWindows.ConfigureOwnerResolver(ResolveOwnerWindow);

#if DEBUG
        AvaloniaXamlLoader.Load(this);
#else
        InitializeComponent();
#endif
        CastDestinationVm.Changed += OnCastDestinationChanged;
        dependencies.Preferences.Saved += OnSettingsChanged;
        DataContext = MainWindowUiState;
        _windowChrome = new WindowsChromeController(this, exception => ReportSafeHostExceptionInternalAsync(
            $"Не удалось обработать сообщения окна AerofoilPlayer: {Title}",
            exception));
        UpdateCloudMonitorUi();
        _quickSetupHub = new QuickSetupHubController(
            this,
            MainWindowUiState,
            QuickSetupService,
            TranslationService,
            ApplyTheme,
            RefreshHubSessionState,
            ReportSafeHostExceptionInternalAsync);
        AttachedToVisualTree -= MainWindow_OnAttachedToVisualTree;
        AttachedToVisualTree += MainWindow_OnAttachedToVisualTree;
        _logWarningBadge.Initialize(FindLog, MainWindowUiState.SelectTabCommand, MainWindowUiState.RefreshCurrentTabCommand);

        LibraryListBox.ItemsSource = HistoryItemsView;
        LibraryListBox.SelectionChanged += LibraryListBox_OnSelectionChanged;
    }

    private void LibraryListBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox lb) return;
        if (ReferenceEquals(lb.SelectedItem, LibraryFolderItem.IncludeSubfoldersToggle))
        {
            lb.SelectedItem = null;
            _ffAggregateSubfolders = !_ffAggregateSubfolders;
            LibraryModuleHost.NotifyPropertyChanged(nameof(LibraryModuleHost.FilteredFoundFiles));
            return;
        }
        if (lb.SelectedItem is not HistoryPlaylistItem item) return;

        if (!string.IsNullOrWhiteSpace(item.FilePath) && File.Exists(item.FilePath))
        {
            item.TitleOverride = null;
            LibraryModuleHost.NotifyPropertyChanged(nameof(LibraryModuleHost.FilteredHistory));
        }
    }

    private Avalonia.Threading.DispatcherTimer? _scanCountdownTimer;
    private int _scanCountdownSeconds;
    private string _scanCountdownBaseHeader = "";

    private async Task TriggerFoundFilesScanAsync(bool manual)
    {
        if (_isScanning) return;

        if (manual && LibraryModuleHost.IsPendingScan)
        {
            _scanCountdownTimer?.Stop();
            _scanCountdownTimer = null;
            await StartFoundFilesScanPipelineAsync();
            return;
        }

        if (_scanCountdownTimer == null)
        {
            _scanCountdownBaseHeader = _lastFilesScanHeader;
            var idx = _scanCountdownBaseHeader.IndexOf('(');
            if (idx >= 0)
                _scanCountdownBaseHeader = _scanCountdownBaseHeader[..idx].TrimEnd();

            _scanCountdownSeconds = 3;
            UpdatePendingScanHeader();
            _scanCountdownTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _scanCountdownTimer.Tick += (_, _) =>
            {
                _scanCountdownSeconds--;
                UpdatePendingScanHeader();
                if (_scanCountdownSeconds <= 0)
                {
                    _scanCountdownTimer.Stop();
                    _scanCountdownTimer = null;
                    _ = StartFoundFilesScanPipelineAsync();
                }
            };
            _scanCountdownTimer.Start();
        }
        else
        {
            _scanCountdownTimer.Stop();
            _scanCountdownSeconds = 3;
            UpdatePendingScanHeader();
            _scanCountdownTimer.Start();
        }
    }

    private void UpdatePendingScanHeader()
    {
        _lastFilesScanHeader = $"{_scanCountdownBaseHeader} ({_scanCountdownSeconds})";
        LibraryModuleHost.IsPendingScan = true;
        LibraryModuleHost.NotifyPropertyChanged(nameof(LibraryModuleHost.FilesStatus));
        LibraryModuleHost.NotifyPropertyChanged(nameof(LibraryModuleHost.HeaderLabel));
    }

    private async Task StartFoundFilesScanPipelineAsync()
    {
        _isScanning = true;
        LibraryModuleHost.IsPendingScan = false;
        _lastFilesScanHeader = LocText("scanningFolders");
        LibraryModuleHost.NotifyPropertyChanged(nameof(LibraryModuleHost.FilesStatus));
        LibraryModuleHost.NotifyPropertyChanged(nameof(LibraryModuleHost.HeaderLabel));
        
        try
        {
            var settings = DraftSettingsSnapshot();
            var result = await _runtime.CoreService.ScanFilesAsync(settings);
            foreach (var rebased in result.Files)
                _ = _runtime.TryCorrectRebasedFilePath(rebased.Key, rebased.Value);
            ApplyLibraryProbeResults(result);
            UpdateLibraryDirectoryWatchers();
            _lastFilesScanHeader = LocFormat("scanComplete", result.Files.Count);
            LibraryModuleHost.Send(c => c.RestoreDefaultCollectionViews());
            ClearLibraryPreview();
        }
        catch (Exception exception)
        {
            await ReportSafeHostExceptionInternalAsync(LocText("scanErrorDetail"), exception);
            await ReportStatusAsync(LocText("scanErrorDetail"), exception.Message, exception: exception);
            _lastFilesScanHeader = LocText("scanCompletedWithErrors");
        }
        finally
        {
            _isScanning = false;
            LibraryModuleHost.NotifyPropertyChanged(nameof(LibraryModuleHost.FilesStatus));
            LibraryModuleHost.NotifyPropertyChanged(nameof(LibraryModuleHost.HeaderLabel));
        }
    }

}
