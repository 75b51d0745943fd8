/*
 * Holds an editable copy of the stored settings for the settings page and writes it back when Save
 * runs. The constructor loads the settings, the warning-pattern list and the backup list. Warning
 * patterns are edited in their own observable collection and copied into the settings only on
 * Save, while webhooks and error patterns are changed directly on the settings object. Licensed
 * features (the statistics tab and adding webhooks) are checked through the auth service and, when
 * refused, reported through PaywallRequested without acting. Results of saves, tests and backups
 * are shown through SaveStatus.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// The settings page: the loaded AppSettings that the page edits in place, the tab on show, and
/// the lists (webhooks, error and warning patterns, backups) with their commands. Save writes the
/// whole settings back through the configuration store.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly IConfigurationStore _configStore;
    private readonly IBackupService _backupService;
    private readonly IWebhookService _webhookService;
    private readonly IAuthService _authService;
    private readonly ILoggerService _logger;

    [ObservableProperty] private AppSettings _settings;
    [ObservableProperty] private string _selectedTab = "Main";
    [ObservableProperty] private string _saveStatus = "";
    [ObservableProperty] private string _newWebhookUrl = "";
    [ObservableProperty] private string _newErrorPattern = "";
    [ObservableProperty] private string _newWarningPattern = "";
    [ObservableProperty] private BackupInfo? _selectedBackup;

    public ObservableCollection<string> WarningPatterns { get; } = new();
    public ObservableCollection<BackupInfo> Backups { get; } = new();

    /// <summary>Set by the window that shows the page: a licensed feature was asked for.</summary>
    public Action<string>? PaywallRequested { get; set; }

    /// <summary>A backup was chosen for restore; the main view model runs it.</summary>
    public event Action<BackupInfo>? BackupRestoreRequested;

    public SettingsViewModel(IConfigurationStore configStore, IBackupService backupService,
        IWebhookService webhookService, IAuthService authService, ILoggerService logger)
    {
        _configStore = configStore;
        _backupService = backupService;
        _webhookService = webhookService;
        _authService = authService;
        _logger = logger;
        // Gives the field a value before LoadSettings runs; LoadSettings then replaces it with the
        // stored or a default instance.
        _settings = new AppSettings();
        LoadSettings();
    }

    /// <summary>
    /// Reloads from the store and drops unsaved edits on the page. A load failure is logged and
    /// falls back to default settings instead of throwing, and the warning-pattern collection is
    /// rebuilt from whichever settings were set.
    /// </summary>
    public void LoadSettings()
    {
        try
        {
            Settings = _configStore.LoadSettings();
        }
        catch (Exception ex)
        {
            _logger.Error("Settings", "Failed to load settings", ex);
            Settings = new AppSettings();
        }
        WarningPatterns.Clear();
        foreach (var pattern in Settings.Logs.WarningPatterns)
            WarningPatterns.Add(pattern);
        // RefreshBackups catches its own listing errors, so a backup listing failure does not fail
        // loading.
        RefreshBackups();
    }

    [RelayCommand]
    private void SelectTab(string tab)
    {
        // Statistics settings belong to a licensed feature.
        if (tab == "Statistics" && !_authService.IsFeatureAllowed("statistics"))
        {
            // When refused, SelectedTab keeps its old value; with no handler set, nothing visible
            // happens.
            PaywallRequested?.Invoke(Localization.Get("paywallStatisticsTitle", "Statistics"));
            return;
        }
        SelectedTab = tab;
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            // Warning patterns stay in the separate collection until this copy; without it, their
            // additions and removals would not be saved.
            Settings.Logs.WarningPatterns = WarningPatterns.ToList();
            // Other paths load, change and save on their own since the form's copy was loaded: keep theirs.
            var stored = _configStore.LoadSettings();
            (Settings.TermsAcknowledgedVersion, Settings.TermsAcknowledgedAtUtc, Settings.WindowState, Settings.PlayerLinks, Settings.Widget) =
                (stored.TermsAcknowledgedVersion, stored.TermsAcknowledgedAtUtc, stored.WindowState, stored.PlayerLinks, stored.Widget);
            // If the reload or this save throws, the catch runs instead: the logger is not
            // reconfigured and the status shows the error text.
            _configStore.SaveSettings(Settings);
            // The logger reads its level and folder from the saved settings.
            _logger.Reconfigure();
            SaveStatus = Localization.Get("settingsStatusSaved", "Settings saved");
        }
        catch (Exception ex)
        {
            _logger.Error("Settings", "Failed to save settings", ex);
            SaveStatus = Localization.Get("settingsStatusSaveError", "Saving failed — see logs");
        }
    }

    [RelayCommand]
    private void AddWebhook()
    {
        if (!_authService.IsFeatureAllowed("webhooks"))
        {
            PaywallRequested?.Invoke(Localization.Get("paywallWebhooksTitle", "Webhooks"));
            return;
        }
        var url = NewWebhookUrl.Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            SaveStatus = Localization.Get("settingsWebhookInvalidUrl", "Enter an http:// or https:// address");
            return;
        }
        // The webhook is added to the settings at once but reaches the store only on Save.
        Settings.Notifications.Webhooks.Add(new WebhookConfig { Url = url });
        NewWebhookUrl = "";
    }

    [RelayCommand]
    private void RemoveWebhook(WebhookConfig? webhook)
    {
        if (webhook != null)
            Settings.Notifications.Webhooks.Remove(webhook);
    }

    [RelayCommand]
    private async Task TestWebhook(WebhookConfig? webhook)
    {
        if (webhook == null) return;
        // The test uses the URL as it stands in the form, saved or not.
        var ok = await _webhookService.SendTestWebhookAsync(webhook.Url, Settings.ServerName);
        SaveStatus = ok
            ? Localization.Get("settingsWebhookTestOk", "Test message sent")
            : Localization.Get("settingsWebhookTestFailed", "Test message failed — see logs");
    }

    [RelayCommand]
    private async Task TestTelegram()
    {
        var ok = await _webhookService.SendTestTelegramAsync(Settings.Notifications, Settings.ServerName);
        SaveStatus = ok
            ? Localization.Get("settingsTelegramTestOk", "Test message sent to Telegram")
            : Localization.Get("settingsTelegramTestFailed", "Telegram test failed — see logs");
    }

    [RelayCommand]
    private void AddErrorPattern()
    {
        var pattern = NewErrorPattern.Trim();
        // Empty input and a pattern already in the list are ignored; the input box is cleared
        // either way.
        if (pattern.Length > 0 && !Settings.ErrorPatterns.Contains(pattern))
            Settings.ErrorPatterns.Add(pattern);
        NewErrorPattern = "";
    }

    [RelayCommand]
    private void RemoveErrorPattern(string? pattern)
    {
        if (pattern != null)
            Settings.ErrorPatterns.Remove(pattern);
    }

    [RelayCommand]
    private void AddWarningPattern()
    {
        var pattern = NewWarningPattern.Trim();
        // Same rules as error patterns, but checked against the page's collection with ordinal,
        // case-sensitive string equality.
        if (pattern.Length > 0 && !WarningPatterns.Contains(pattern))
            WarningPatterns.Add(pattern);
        NewWarningPattern = "";
    }

    [RelayCommand]
    private void RemoveWarningPattern(string? pattern)
    {
        if (pattern != null)
            WarningPatterns.Remove(pattern);
    }

    [RelayCommand]
    private async Task BackupNow()
    {
        try
        {
            await _backupService.PerformBackupAsync();
            SaveStatus = Localization.Get("settingsBackupDone", "Backup created");
        }
        catch (Exception ex)
        {
            _logger.Error("Settings", "Backup failed", ex);
            SaveStatus = Localization.Get("settingsBackupFailed", "Backup failed — see logs");
        }
        // Runs after success or failure, so a partly written backup would also show up if the
        // service lists it.
        RefreshBackups();
    }

    [RelayCommand]
    private void RestoreBackup()
    {
        // Restore is not done here; the event is raised only when a backup is selected and a
        // handler is attached.
        if (SelectedBackup is { } backup)
            BackupRestoreRequested?.Invoke(backup);
    }

    [RelayCommand]
    private void RefreshBackups()
    {
        // Cleared before listing, so a listing failure leaves the list empty rather than stale.
        Backups.Clear();
        try
        {
            // Newest first by timestamp.
            foreach (var backup in _backupService.ListBackups().OrderByDescending(b => b.Timestamp))
                Backups.Add(backup);
        }
        catch (Exception ex)
        {
            _logger.Warning("Settings", "Could not list backups: " + ex.Message);
        }
    }
}
