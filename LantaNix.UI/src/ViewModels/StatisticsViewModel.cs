/*
 * Feeds a statistics screen from the statistics service. It filters resource samples to the
 * selected period, exposes the newest sample as current values and the last 60 as chart series,
 * and builds a per-module table from the collection passed to Start. Start loads once, then
 * reloads every two seconds on a DispatcherTimer until Dispose stops it, and changing
 * SelectedPeriod reloads at once. The public IP is fetched at construction when an IP service is
 * given, and again on the refresh command. Exports go to a CSV file through a save picker, or to
 * the view through ExportPngRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.ViewModels;

public partial class StatisticsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Null when built with the parameterless constructor, in which case LoadData returns without
    /// doing anything.
    /// </summary>
    private readonly IStatisticsService? _statisticsService;
    private readonly ILoggerService? _logger;
    /// <summary>
    /// Optional; when null, PublicIp is never set, so IsPublicIpUnavailable stays true.
    /// </summary>
    private readonly IPublicIpService? _publicIpService;
    /// <summary>
    /// Created by Start, replaced on each later Start, and stopped and cleared by Dispose.
    /// </summary>
    private DispatcherTimer? _refreshTimer;
    /// <summary>
    /// Holds the collection passed to Start rather than a copy, so changes to it appear at the next
    /// refresh.
    /// </summary>
    private ObservableCollection<ModuleModel>? _modules;

    [ObservableProperty]
    private ObservableCollection<ResourceSample> _samples = [];

    [ObservableProperty]
    private string _selectedPeriod = "5m";

    public string[] AvailablePeriods { get; } = ["5m", "30m", "1h", "6h", "24h", "72h"];

    // CPU chart history
    [ObservableProperty]
    private ObservableCollection<ChartPoint> _cpuHistory = [];

    // GPU chart history
    [ObservableProperty]
    private ObservableCollection<ChartPoint> _gpuHistory = [];

    // RAM chart history
    [ObservableProperty]
    private ObservableCollection<ChartPoint> _ramHistory = [];

    // Network down chart history
    [ObservableProperty]
    private ObservableCollection<ChartPoint> _netDownHistory = [];

    // Disk I/O chart history (written as a combined read + write sum)
    [ObservableProperty]
    private ObservableCollection<ChartPoint> _diskHistory = [];

    // Current snapshot values
    [ObservableProperty]
    private byte _currentCpu;

    [ObservableProperty]
    private byte _currentGpu;

    [ObservableProperty]
    private byte _currentRam;

    [ObservableProperty]
    private float _currentNetDown;

    [ObservableProperty]
    private float _currentNetUp;

    [ObservableProperty]
    private short _currentGpuTemp;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentDiskText))]
    private float _currentDiskRead;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentDiskText))]
    private float _currentDiskWrite;
    /// <summary>
    /// Uses the current culture, unlike the CSV export. The NotifyPropertyChangedFor attributes on
    /// both disk fields raise its change event so bindings re-read it.
    /// </summary>
    public string CurrentDiskText => string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.Get("uiDiskHistoryFormat", "Read: {0:F1} · Write: {1:F1} MB/s"), CurrentDiskRead, CurrentDiskWrite);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPublicIp))]
    [NotifyPropertyChangedFor(nameof(IsPublicIpUnavailable))]
    private string? _publicIp;

    public bool HasPublicIp => !string.IsNullOrWhiteSpace(PublicIp);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPublicIpUnavailable))]
    private bool _isPublicIpLoading;

    /// <summary>
    /// Becomes true once loading ends with no address, so a failed or blank lookup shows as
    /// unavailable.
    /// </summary>
    public bool IsPublicIpUnavailable => !IsPublicIpLoading && !HasPublicIp;

    [ObservableProperty]
    private bool _publicIpCopied;

    /// <summary>
    /// Assigned by the view; while null, CopyPublicIp does nothing.
    /// </summary>
    public Func<string, System.Threading.Tasks.Task>? CopyToClipboard { get; set; }

    [ObservableProperty]
    private ObservableCollection<ModuleStatRow> _moduleStats = [];

    public StatisticsViewModel() { }

    public StatisticsViewModel(IStatisticsService statisticsService, ILoggerService? logger = null, IPublicIpService? publicIpService = null)
    {
        _statisticsService = statisticsService;
        _logger = logger;
        _publicIpService = publicIpService;
        if (_publicIpService is not null)
        {
            // The task is discarded, so the constructor returns before the address arrives and
            // nothing here observes a failed lookup.
            _ = RefreshPublicIpAsync(forceRefresh: false);
        }
    }

    [RelayCommand]
    private Task RefreshPublicIp()
    {
        // Forces RefreshAsync instead of GetPublicIpAsync.
        return RefreshPublicIpAsync(forceRefresh: true);
    }

    private async Task RefreshPublicIpAsync(bool forceRefresh)
    {
        if (_publicIpService is null)
        {
            return;
        }

        // Cleared in finally so the loading state ends even when the service throws; the exception
        // still reaches the caller and PublicIp keeps its earlier value.
        IsPublicIpLoading = true;
        try
        {
            PublicIp = forceRefresh
                ? await _publicIpService.RefreshAsync()
                : await _publicIpService.GetPublicIpAsync();
        }
        finally
        {
            IsPublicIpLoading = false;
        }
    }

    [RelayCommand]
    private async Task CopyPublicIp()
    {
        if (CopyToClipboard is null || string.IsNullOrWhiteSpace(PublicIp))
        {
            return;
        }

        try
        {
            await CopyToClipboard(PublicIp);
            // The copied state shows for two seconds and then resets. A clipboard failure is
            // swallowed before the flag is set, so nothing shows.
            PublicIpCopied = true;
            await Task.Delay(2000);
            PublicIpCopied = false;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Calling Start again stops the earlier timer before creating another, so Dispose stops the
    /// only one left.
    /// </summary>
    public void Start(ObservableCollection<ModuleModel>? modules = null)
    {
        _modules = modules;
        LoadData();
        RefreshModuleStats();
        // Stopping the old timer before replacing it keeps a single timer ticking.
        _refreshTimer?.Stop();
        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        // A DispatcherTimer ticks on the UI thread, so the bound collections can be changed here
        // directly.
        _refreshTimer.Tick += (_, _) =>
        {
            LoadData();
            RefreshModuleStats();
        };
        _refreshTimer.Start();
    }

    public void LoadData()
    {
        if (_statisticsService is null)
        {
            return;
        }

        try
        {
            var allSamples = _statisticsService.GetResourceSamples();
            // The cutoff comes from DateTime.UtcNow minus the selected period, and samples at or
            // after it are kept and sorted oldest first.
            var cutoff = GetCutoff();
            var filtered = allSamples
                .Where(s => s.Timestamp >= cutoff)
                .OrderBy(s => s.Timestamp)
                .ToList();

            // A new collection instance is assigned on every load, so bindings see a property
            // change rather than item changes.
            Samples = new ObservableCollection<ResourceSample>(filtered);

            // With no samples in the window, the current values keep whatever they held before.
            if (filtered.Count > 0)
            {
                var latest = filtered[^1];
                CurrentCpu = latest.CpuPercent;
                CurrentGpu = latest.GpuPercent;
                CurrentRam = latest.RamPercent;
                CurrentNetDown = latest.NetworkDownMbps;
                CurrentNetUp = latest.NetworkUpMbps;
                CurrentGpuTemp = latest.GpuTemperature;
                CurrentDiskRead = latest.DiskReadMBps;
                CurrentDiskWrite = latest.DiskWriteMBps;
            }

            // Update chart histories (last 60 points)
            var recent = filtered.TakeLast(60).ToList();

            UpdateHistory(CpuHistory, recent, s => s.CpuPercent, "CPU");
            UpdateHistory(GpuHistory, recent, s => s.GpuPercent, "GPU");
            UpdateHistory(RamHistory, recent, s => s.RamPercent, "RAM");
            // The plotted value is capped at 100 while the tooltip shows the raw rates, so 250
            // Mbps down plots as 100 but reads ↓250.0.
            UpdateHistory(NetDownHistory, recent, s => Math.Min(s.NetworkDownMbps, 100), Localization.Get("uiNetwork", "Network"), " " + Localization.Get("uiMegabits", "Mbps"), s => string.Format(Localization.Get("uiNetworkBothFormat", "↓{0:F1} ↑{1:F1} Mbps"), s.NetworkDownMbps, s.NetworkUpMbps));
            // The plotted value is read plus write, capped at 100. For example, 30 read and 90
            // write plot as 100, while the tooltip shows 30.0 and 90.0.
            UpdateHistory(DiskHistory, recent, s => Math.Min(s.DiskReadMBps + s.DiskWriteMBps, 100f), Localization.Get("uiDiskIO", "Disk I/O"), " " + Localization.Get("uiMegabytesPerSecond", "MB/s"), s => string.Format(Localization.Get("uiDiskHistoryFormat", "Read: {0:F1} · Write: {1:F1} MB/s"), s.DiskReadMBps, s.DiskWriteMBps));
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, and values assigned before the failure stay in
            // place.
            _logger?.Error("Statistics", "Failed to load statistics data", ex);
        }
    }

    private static void UpdateHistory(ObservableCollection<ChartPoint> target, List<ResourceSample> samples, Func<ResourceSample, double> selector, string label, string unit = "%", Func<ResourceSample, string>? customTooltip = null)
    {
        // An empty window empties the chart.
        if (samples.Count == 0)
        {
            target.Clear();
            return;
        }

        // Try in-place update: if target already has matching entries (same first timestamp),
        // update values in place instead of clearing/recreating
        var firstTime = samples[0].Timestamp.ToLocalTime().ToString("HH:mm:ss");
        // Only points past the current count are appended, and existing points keep their old
        // values. For example, with 58 points and 60 samples, indices 58 and 59 are added. Once 60
        // points are shown, the next sample shifts the window, so the first label differs and the
        // rebuild below runs instead.
        if (target.Count > 0 && target[0].Time == firstTime && samples.Count >= target.Count)
        {
            // Check if this looks like the same range (first timestamp matches) and we have more data
            // Add new points at the end, trim from the front if over 60
            for (int i = target.Count; i < samples.Count; i++)
            {
                target.Add(MakePoint(samples[i], selector, label, unit, customTooltip));
            }
            // Trim from front if over limit
            while (target.Count > 60)
            {
                target.RemoveAt(0);
            }
            return;
        }

        // Full rebuild when range changed
        target.Clear();
        foreach (var s in samples)
        {
            target.Add(MakePoint(s, selector, label, unit, customTooltip));
        }
    }

    private static ChartPoint MakePoint(ResourceSample s, Func<ResourceSample, double> selector, string label, string unit, Func<ResourceSample, string>? customTooltip)
    {
        // A custom tooltip replaces the label, value and unit text, and the local time is appended
        // in both cases.
        var tooltip = customTooltip is not null
            ? $"{customTooltip(s)}  |  {s.Timestamp.ToLocalTime():HH:mm:ss}"
            : $"{label}: {selector(s):F1}{unit}  |  {s.Timestamp.ToLocalTime():HH:mm:ss}";
        return new ChartPoint
        {
            Value = selector(s),
            Time = s.Timestamp.ToLocalTime().ToString("HH:mm:ss"),
            Tooltip = tooltip,
        };
    }

    public void RefreshModuleStats()
    {
        if (_modules is not null && _modules.Count > 0)
        {
            var rows = new List<ModuleStatRow>();
            foreach (var m in _modules)
            {
                // Group entries have no row of their own.
                if (m.IsGroup)
                {
                    continue;
                }

                rows.Add(new ModuleStatRow
                {
                    Id = m.Id,
                    Name = m.Name,
                    Status = m.Status,
                    Uptime = m.IsRunning ? m.CurrentUptime : "-",
                    Restarts = m.RestartCounter,
                    AvgFps = m.IsRunning ? m.CurrentFps : 0,
                });
            }
            // When _modules is null or empty, this line is skipped and the previous rows stay.
            ModuleStats = new ObservableCollection<ModuleStatRow>(rows);
        }
    }

    private DateTime GetCutoff()
    {
        // For example, "6h" gives UtcNow minus 360 minutes.
        return DateTime.UtcNow.AddMinutes(SelectedPeriod switch
        {
            "5m" => -5,
            "30m" => -30,
            "1h" => -60,
            "6h" => -360,
            "24h" => -1440,
            "72h" => -4320,
            _ => -60,
        });
    }

    [RelayCommand]
    private async Task ExportCsv()
    {
        try
        {
            // Returns silently outside a classic desktop lifetime or when there is no main window.
            if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime
                || lifetime.MainWindow is not { } window)
            {
                return;
            }

            var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Localization.Get("uiExportCsvTitle", "Export CSV"),
                SuggestedFileName = $"lantanix_stats_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                FileTypeChoices = [new FilePickerFileType("CSV") { Patterns = ["*.csv"] }],
            });

            // A cancelled picker returns null, and nothing is written.
            if (file is not null)
            {
                var csv = BuildCsvContent();
                await using var stream = await file.OpenWriteAsync();
                await using var writer = new System.IO.StreamWriter(stream);
                await writer.WriteAsync(csv);
            }
        }
        catch (Exception ex)
        {
            _logger?.Error("Statistics", "Failed to export CSV", ex);
        }
    }

    /// <summary>Build the CSV text for the current <see cref="Samples"/> series.</summary>
    public string BuildCsvContent()
    {
        var sb = new System.Text.StringBuilder();
        // Only the time, CPU, GPU, RAM and network columns are written.
        sb.AppendLine("Timestamp,CPU%,GPU%,RAM%,NetDown Mbps,NetUp Mbps");
        foreach (var s in Samples)
        {
            // Invariant culture keeps decimal points as dots so they don't clash with the comma
            // separators; network rates get two decimals.
            sb.AppendLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{s.Timestamp:yyyy-MM-dd HH:mm:ss},{s.CpuPercent},{s.GpuPercent},{s.RamPercent},{s.NetworkDownMbps:F2},{s.NetworkUpMbps:F2}"));
        }

        return sb.ToString();
    }

    [RelayCommand]
    private void ExportPng()
    {
        // The view listens for this and does the image export itself.
        ExportPngRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ExportPngRequested;

    public event Action<string>? ModuleClicked;

    [RelayCommand]
    private void SelectModule(string? moduleId)
    {
        // A null id is passed on as is.
        ModuleClicked?.Invoke(moduleId!);
    }

    partial void OnSelectedPeriodChanged(string value)
    {
        // Reloads with the new cutoff at once instead of waiting for the next tick.
        LoadData();
    }

    [RelayCommand]
    private void Reset()
    {
        // Only local state is cleared; the service's samples are untouched, so the next tick
        // refills everything.
        Samples.Clear();
        CpuHistory.Clear();
        GpuHistory.Clear();
        RamHistory.Clear();
        NetDownHistory.Clear();
        CurrentCpu = 0;
        CurrentGpu = 0;
        CurrentRam = 0;
        CurrentNetDown = 0;
        CurrentNetUp = 0;
        ModuleStats.Clear();
    }

    /// <summary>Stops the periodic refresh timer so closed/hidden charts don't keep polling.</summary>
    public void Dispose()
    {
        // After this, calling Start again creates a new timer.
        _refreshTimer?.Stop();
        _refreshTimer = null;
    }
}
