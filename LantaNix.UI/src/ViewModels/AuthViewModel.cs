/*
 * Keeps the page's authenticated flag in step with the licence service and runs an activation from
 * the key box. Authenticate trims the key, stops on an empty key before the service is called, and
 * on success clears the box and shows the tier. The view supplies the clipboard callback and the
 * host window the close callback; without them the matching commands do nothing.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// The activation page: the machine id to quote, the key box, and the outcome of an activation.
/// All checks are the licence service's; this only shows them.
/// </summary>
public partial class AuthViewModel : ObservableObject
{
    private readonly IAuthService _authService;

    [ObservableProperty] private bool _isAuthenticated;
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private string _errorText = "";
    [ObservableProperty] private bool _isSuccess;
    [ObservableProperty] private string _successTierName = "";
    [ObservableProperty] private bool _machineIdCopied;

    /// <summary>Set by the view: puts text on the clipboard.</summary>
    public Func<string, Task>? CopyToClipboard { get; set; }

    /// <summary>Set by the window that hosts the page.</summary>
    public Action? CloseRequested { get; set; }

    public AuthViewModel(IAuthService authService)
    {
        _authService = authService;
        _isAuthenticated = authService.IsAuthenticated;
        // The service's event is marshalled onto the UI thread, and the handler re-reads the
        // service rather than relying on any state carried by the event.
        _authService.IsAuthenticatedChanged += () =>
            Dispatcher.UIThread.Post(() => IsAuthenticated = _authService.IsAuthenticated);
    }

    public string MachineId => _authService.MachineId;

    public string FreeTierHint => string.Format(
        Localization.Get("authFreeTierHint", "Without activation LantaNix runs as Free, with up to {0} modules."),
        Constants.ModulesCountFreeLimit);

    [RelayCommand]
    private void Authenticate()
    {
        // Both outcome flags are cleared first so a previous error or success never shows beside
        // the new result.
        IsError = false;
        IsSuccess = false;
        // A null or whitespace-only key becomes empty here and never reaches the service.
        var key = (Password ?? "").Trim();
        if (key.Length == 0)
        {
            ShowError(Localization.Get("authErrorEmpty", "Enter your licence key."));
            return;
        }

        if (!_authService.Authenticate(key))
        {
            ShowError(Localization.Get("authErrorInvalid", "The licence key could not be activated."));
            return;
        }

        // The key box is cleared only after a successful activation; a failed attempt leaves the
        // typed key for correction.
        Password = "";
        SuccessTierName = _authService.Tier.ToString();
        IsSuccess = true;
        IsAuthenticated = _authService.IsAuthenticated;
    }

    [RelayCommand]
    private void ActivateLater() => CloseRequested?.Invoke();

    [RelayCommand]
    private async Task CopyMachineId()
    {
        // Without a clipboard callback from the view nothing is copied and MachineIdCopied stays
        // unchanged.
        if (CopyToClipboard is null) return;
        await CopyToClipboard(MachineId);
        MachineIdCopied = true;
    }

    private void ShowError(string text)
    {
        ErrorText = text;
        IsError = true;
    }
}
