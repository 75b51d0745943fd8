using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// View-model for the Monitoring dashboard page.
/// Exposes the server's current public IP address and its CPU, GPU, RAM and network use.
/// </summary>
public partial class MonitoringViewModel : ObservableObject
{
    private readonly IPublicIpService? _publicIpService;
    private ISystemMonitor? _systemMonitor;
    private DispatcherTimer? _usageTimer;

    /// <summary>One bar of the CPU history; 100 % is 60 px high.</summary>
    public sealed record UsageBar(double Height);

    [ObservableProperty] private byte _cpuUsage;
    [ObservableProperty] private byte _gpuUsage;
    [ObservableProperty] private byte _ramUsage;
    [ObservableProperty] private string _networkDown = "";
    [ObservableProperty] private string _networkUp = "";

    /// <summary>The last 60 CPU readings, oldest first.</summary>
    public ObservableCollection<UsageBar> CpuHistory { get; } = [];

    /// <summary>
    /// The platform's resource sampler. While one is set, the usage is read at once and then every
    /// two seconds on the UI thread.
    /// </summary>
    public ISystemMonitor? SystemMonitor
    {
        get => _systemMonitor;
        set
        {
            _usageTimer?.Stop();
            _usageTimer = null;
            _systemMonitor = value;
            if (value is null)
                return;
            _ = RefreshUsageAsync();
            _usageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _usageTimer.Tick += (_, _) => _ = RefreshUsageAsync();
            _usageTimer.Start();
        }
    }

    /// <summary>
    /// Delegate for copying text to the system clipboard.
    /// </summary>
    public Func<string, Task>? CopyToClipboard { get; set; }

    /// <summary>
    /// Current public IP address displayed in the UI.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPublicIp))]
    [NotifyPropertyChangedFor(nameof(IsPublicIpUnavailable))]
    [NotifyPropertyChangedFor(nameof(PublicIpDisplay))]
    private string? _publicIp;

    /// <summary>
    /// When true, the public IP is being retrieved.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPublicIpUnavailable))]
    private bool _isPublicIpLoading;

    /// <summary>
    /// Whether the public IP has been successfully retrieved.
    /// </summary>
    public bool HasPublicIp => !string.IsNullOrWhiteSpace(PublicIp);

    /// <summary>
    /// True when public IP retrieval has completed but no IP is available.
    /// </summary>
    public bool IsPublicIpUnavailable => !IsPublicIpLoading && !HasPublicIp;

    /// <summary>
    /// Display text for the public IP — shows "—" when unavailable.
    /// </summary>
    public string PublicIpDisplay => HasPublicIp ? PublicIp! : "—";

    /// <summary>
    /// Flash state for copy-to-clipboard confirmation.
    /// </summary>
    [ObservableProperty]
    private bool _publicIpCopied;

    /// <summary>
    /// Initializes a new instance of <see cref="MonitoringViewModel"/>.
    /// </summary>
    /// <param name="publicIpService">Optional: public IP retrieval service.</param>
    /// <param name="systemMonitor">Optional: the platform's resource sampler (see <see cref="SystemMonitor"/>).</param>
    public MonitoringViewModel(IPublicIpService? publicIpService = null, ISystemMonitor? systemMonitor = null)
    {
        _publicIpService = publicIpService;
        SystemMonitor = systemMonitor;

        // Load the public IP at construction
        if (_publicIpService is not null)
        {
            // Fire-and-forget: the constructor cannot await, so any exception from the initial
            // lookup is left on the discarded task and never surfaces here.
            _ = RefreshPublicIpAsync(forceRefresh: false);
        }
    }

    /// <summary>Reads the current CPU, GPU, RAM and network use from the system monitor.</summary>
    public async Task RefreshUsageAsync()
    {
        if (_systemMonitor is not { } monitor)
            return;
        CpuUsage = await monitor.GetCpuUsageAsync();
        GpuUsage = await monitor.GetGpuUsageAsync();
        RamUsage = await monitor.GetRamUsageAsync();
        var (down, up) = await monitor.GetNetworkThroughputAsync();
        var unit = Localization.Get("uiMegabits", "Mbps");
        NetworkDown = string.Format(CultureInfo.CurrentCulture, "{0:F1} {1}", down, unit);
        NetworkUp = string.Format(CultureInfo.CurrentCulture, "{0:F1} {1}", up, unit);
        CpuHistory.Add(new UsageBar(Math.Min((int)CpuUsage, 100) * 0.6));
        while (CpuHistory.Count > 60)
            CpuHistory.RemoveAt(0);
    }

    /// <summary>
    /// Forces a reload of the public IP from the service.
    /// </summary>
    [RelayCommand]
    private async Task RefreshPublicIp() => await RefreshPublicIpAsync(forceRefresh: true);

    private async Task RefreshPublicIpAsync(bool forceRefresh)
    {
        if (_publicIpService is null)
            return;

        // Loading is raised before the await so IsPublicIpUnavailable stays false while the lookup
        // runs, rather than showing the dash as a final state.
        IsPublicIpLoading = true;
        try
        {
            // Only a forced refresh calls RefreshAsync; the initial load uses GetPublicIpAsync,
            // which is left to the service to answer however it chooses.
            var ip = forceRefresh
                ? await _publicIpService.RefreshAsync()
                : await _publicIpService.GetPublicIpAsync();
            PublicIp = ip;
        }
        finally
        {
            // Cleared in finally so an exception from the service cannot leave the page stuck in
            // the loading state; that exception still propagates to the caller.
            IsPublicIpLoading = false;
        }
    }

    /// <summary>
    /// Copies the current public IP to the system clipboard.
    /// Shows a brief flash confirmation, then resets.
    /// </summary>
    [RelayCommand]
    private async Task CopyPublicIp()
    {
        // Nothing is copied when no delegate was supplied or the IP is blank, so the confirmation
        // flash never appears for an empty address.
        if (CopyToClipboard is null || string.IsNullOrWhiteSpace(PublicIp))
            return;

        try
        {
            await CopyToClipboard(PublicIp);
            PublicIpCopied = true;
            // The confirmation stays visible for two seconds, then resets; a second copy during
            // that time starts its own two-second timer.
            await Task.Delay(2000);
            PublicIpCopied = false;
        }
        catch
        {
            // Clipboard operation failed; silently ignore.
        }
    }
}
