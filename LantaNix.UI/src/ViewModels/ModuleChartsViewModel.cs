/*
 * Loads a module's metrics history and turns it into four chart series (FPS, bitrate, speed,
 * drop), each holding at most the newest 60 samples inside the selected time window. LoadAsync
 * does a full asynchronous load and then starts a two-second dispatcher timer whose ticks call
 * Refresh. Refresh appends only samples newer than the last one held and rebuilds the series.
 * Changing SelectedPeriod reapplies the window to the samples already held. Stop ends the timer
 * and clears state, while Dispose only stops the timer.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.UI.ViewModels;

public partial class ModuleChartsViewModel : ObservableObject, IDisposable
{
    private readonly IStatisticsService _statisticsService;
    private readonly ILoggerService? _logger;
    private DispatcherTimer? _refreshTimer;
    private string? _currentModuleId;

    [ObservableProperty]
    private string _selectedPeriod = "1h";

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Accumulated history for the current module: the loaded samples plus appended ones.
    /// BuildCharts filters and sorts it.
    /// </summary>
    private IReadOnlyList<ModuleMetricsSample> _allSamples = Array.Empty<ModuleMetricsSample>();

    [ObservableProperty]
    private ObservableCollection<ChartPoint> _fpsHistory = new();

    [ObservableProperty]
    private ObservableCollection<ChartPoint> _bitrateHistory = new();

    [ObservableProperty]
    private ObservableCollection<ChartPoint> _speedHistory = new();

    [ObservableProperty]
    private ObservableCollection<ChartPoint> _dropHistory = new();

    public string[] AvailablePeriods { get; } = ["5m", "30m", "1h", "6h", "24h", "72h"];

    public ModuleChartsViewModel() { }

    public ModuleChartsViewModel(IStatisticsService statisticsService, ILoggerService? logger = null)
    {
        _statisticsService = statisticsService;
        _logger = logger;
    }

    public async Task LoadAsync(string moduleId)
    {
        // This is recorded before the checks, so later ticks target the latest requested module.
        // An empty id makes Refresh a no-op.
        _currentModuleId = moduleId;

        if (string.IsNullOrEmpty(moduleId) || _statisticsService == null)
        {
            ClearCharts();
            return;
        }

        IsLoading = true;
        ClearCharts();
        try
        {
            _allSamples = await _statisticsService.LoadModuleHistoryAsync(moduleId);
            BuildCharts();
        }
        catch (Exception ex)
        {
            _logger?.Error("ModuleCharts", $"Failed to load module history for {moduleId}", ex);
        }
        finally
        {
            IsLoading = false;
        }

        // This also runs after a failed load, when the history is empty, so the timer keeps
        // refreshing from whatever the in-memory history holds.
        StartRefreshTimer();
    }

    public void Refresh()
    {
        if (string.IsNullOrEmpty(_currentModuleId) || _statisticsService == null)
            return;

        try
        {
            var all = _statisticsService.GetModuleHistory(_currentModuleId);
            if (all.Count > 0)
            {
                // With no samples held, DateTime.MinValue lets every in-memory sample through.
                // Otherwise only samples strictly later than the last held element's timestamp are
                // appended.
                var lastLoaded = _allSamples.Count > 0 ? _allSamples[^1].Timestamp : DateTime.MinValue;
                var newSamples = all.Where(s => s.Timestamp > lastLoaded).ToList();
                if (newSamples.Count > 0)
                {
                    var combined = new List<ModuleMetricsSample>(_allSamples);
                    combined.AddRange(newSamples);
                    _allSamples = combined;
                }
            }

            BuildCharts();
        }
        catch (Exception ex)
        {
            _logger?.Error("ModuleCharts", "Failed to refresh charts", ex);
        }
    }

    public void Stop()
    {
        _refreshTimer?.Stop();
        _refreshTimer = null;
        _currentModuleId = null;
        ClearCharts();
    }

    private void StartRefreshTimer()
    {
        if (_refreshTimer != null)
            return;

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _refreshTimer.Tick += (_, _) => Refresh();
        _refreshTimer.Start();
    }

    private void BuildCharts()
    {
        var cutoff = GetCutoff();
        // The window is measured from UtcNow. For example, 200 samples within the last hour under
        // period 1h yield the 60 newest after sorting.
        var filtered = _allSamples
            .Where(s => s.Timestamp >= cutoff)
            .OrderBy(s => s.Timestamp)
            .ToList()
            .TakeLast(60)
            .ToList();

        UpdateHistory(FpsHistory, filtered, s => s.Fps, "FPS", "");
        UpdateHistory(BitrateHistory, filtered, s => s.Bitrate, "Bitrate", " kbps");
        UpdateHistory(SpeedHistory, filtered, s => s.Speed, "Speed", "x");
        UpdateHistory(DropHistory, filtered, s => s.Drop, "Drop", "");
    }

    private void ClearCharts()
    {
        _allSamples = Array.Empty<ModuleMetricsSample>();
        FpsHistory.Clear();
        BitrateHistory.Clear();
        SpeedHistory.Clear();
        DropHistory.Clear();
    }

    private DateTime GetCutoff() => SelectedPeriod switch
    {
        "5m" => DateTime.UtcNow.AddMinutes(-5),
        "30m" => DateTime.UtcNow.AddMinutes(-30),
        "6h" => DateTime.UtcNow.AddHours(-6),
        "24h" => DateTime.UtcNow.AddHours(-24),
        "72h" => DateTime.UtcNow.AddHours(-72),
        _ => DateTime.UtcNow.AddHours(-1), // 1h default
    };

    private static void UpdateHistory(
        ObservableCollection<ChartPoint> target,
        List<ModuleMetricsSample> samples,
        Func<ModuleMetricsSample, double> selector,
        string label,
        string unit)
    {
        if (samples.Count == 0)
        {
            target.Clear();
            return;
        }

        // Incremental update: if existing data matches and we have more samples, append only new ones
        var firstTime = samples[0].Timestamp.ToLocalTime().ToString("HH:mm:ss");
        // Points are appended only when the first kept sample's local HH:mm:ss label equals the
        // first existing point's label and there are at least as many samples. For example, 40
        // points and 45 samples starting at the same second add indices 40 to 44. Matching is by
        // second-resolution label only.
        if (target.Count > 0 && target[0].Time == firstTime && samples.Count >= target.Count)
        {
            for (int i = target.Count; i < samples.Count; i++)
                target.Add(MakePoint(samples[i], selector, label, unit));
            // Trim overflow
            while (target.Count > 60) target.RemoveAt(0);
        }
        else
        {
            // Any shift of the window's start, such as the 60-sample cap dropping the oldest
            // sample, changes the first label and forces a full rebuild.
            target.Clear();
            foreach (var s in samples)
                target.Add(MakePoint(s, selector, label, unit));
        }
    }

    private static ChartPoint MakePoint(ModuleMetricsSample s, Func<ModuleMetricsSample, double> selector, string label, string unit)
    {
        var value = selector(s);
        var tooltip = $"{label}: {value:F1}{unit}  |  {s.Timestamp.ToLocalTime():HH:mm:ss}";
        return new ChartPoint { Value = value, Time = s.Timestamp.ToLocalTime().ToString("HH:mm:ss"), Tooltip = tooltip };
    }

    /// <summary>
    /// This uses only the samples already held, so a longer period triggers no reload.
    /// </summary>
    partial void OnSelectedPeriodChanged(string value)
    {
        BuildCharts();
    }

    public void Dispose()
    {
        _refreshTimer?.Stop();
        _refreshTimer = null;
    }
}
