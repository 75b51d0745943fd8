/*
 * Exposes an RTMP service's state to the UI as observable properties and Start/Stop commands. It
 * copies Status, IsEnabled and IsAvailable from the service at construction and again through
 * RefreshState after each command. Built without a service, commands and refresh do nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using System;

namespace LantaNix.UI.ViewModels;

public partial class RTMPViewModel : ObservableObject
{
    /// <summary>
    /// Null only when the parameterless constructor is used.
    /// </summary>
    private readonly RtmpService? _rtmpService;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _isAvailable;

    [ObservableProperty]
    private string _status = "stopped";

    public RTMPViewModel()
    {
    }

    public RTMPViewModel(RtmpService rtmpService)
    {
        _rtmpService = rtmpService;
        // Backing fields are set directly, so no change notifications fire during construction; a
        // pending restart overrides the service's status text.
        _status = rtmpService.RequiresRestart ? "restart-required" : rtmpService.Status;
        _isEnabled = rtmpService.IsEnabled;
        _isAvailable = rtmpService.IsAvailable;
    }

    [RelayCommand]
    private void Start()
    {
        if (_rtmpService is null)
        {
            return;
        }

        _rtmpService.Start();
        // Re-reads the service afterwards so the UI shows what Start actually did.
        RefreshState();
    }

    [RelayCommand]
    private void Stop()
    {
        if (_rtmpService is null)
        {
            return;
        }

        _rtmpService.Stop();
        RefreshState();
    }

    public void RefreshState()
    {
        if (_rtmpService is null)
        {
            return;
        }

        Status = _rtmpService.RequiresRestart ? "restart-required" : _rtmpService.Status;
        IsEnabled = _rtmpService.IsEnabled;
        IsAvailable = _rtmpService.IsAvailable;
    }

    internal MaintenanceVerdict EvaluateUpdateReadiness()
    {
        // Without a service, updates are never blocked.
        return _rtmpService?.EvaluateUpdateReadiness() ?? MaintenanceVerdict.Allowed;
    }

    internal IDisposable? ReserveForUpdate()
    {
        // Yields null when there is no service, so callers must accept a missing reservation.
        return _rtmpService?.ReserveForUpdate();
    }
}
