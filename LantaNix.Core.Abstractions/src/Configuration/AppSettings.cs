using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LantaNix.Core.Abstractions.Configuration;

public sealed class AppSettings
{
    public bool IsAutostart { get; set; } = true;
    public string ServerName { get; set; } = Environment.MachineName;

    // Culture-aware default; resolved once per process on first access so that
    // nothing sees "" for Language (settings/PO-language-selector must not treat
    // an empty value as a failure and silently overwrite it with "en").
    public static string SystemDefaultLanguage { get; } = DefaultLanguageFor(CultureInfo.CurrentUICulture);

    /// <summary>
    /// Only the two-letter code is matched, so any Ukrainian or Russian region maps to one fixed
    /// tag; a null culture or any other language falls back to "en", so the result is never empty.
    /// </summary>
    public static string DefaultLanguageFor(CultureInfo? culture) => culture?.TwoLetterISOLanguageName switch
    {
        "uk" => "uk-UA",
        "ru" => "ru-RU",
        _ => "en",
    };
    /// <summary>
    /// Defaults to the culture resolved at type load, not at save, so a settings file without a
    /// Language key takes the current machine's language.
    /// </summary>
    public string Language { get; set; } = SystemDefaultLanguage;
    public string Theme { get; set; } = "Light";
    public bool ShowCompactOnMinimize { get; set; } = true;
    public bool IsCompactWindowAlwaysOnTop { get; set; } = true;

    public HubSettings Hub { get; set; } = new();
    public ObservableCollection<string> ErrorPatterns { get; set; } = new();
    public ObservableCollection<PlayerLinkSettings> PlayerLinks { get; set; } = new();
    public NotificationSettings Notifications { get; set; } = new();
    public BackupSettings Backups { get; set; } = new();
    public LogsSettings Logs { get; set; } = new();
    public StatisticsSettings Statistics { get; set; } = new();
    public LicenseSettings License { get; set; } = new();
    public WindowStateSettings WindowState { get; set; } = new();
    public WidgetSettings Widget { get; set; } = new();
    public UpdateSettings Updates { get; set; } = new();
    public bool IsAuthenticated { get; set; }

    public string? TermsAcknowledgedVersion { get; set; }

    public DateTime? TermsAcknowledgedAtUtc { get; set; }

    /// <summary>
    /// Settings written by a NEWER LantaNix than this build. Captured so a cross-version round-trip
    /// (new saved settings read by an older build, which then rewrites) doesn't silently delete
    /// them — same principle as OutputConfig's known/unknown JSON split: keep it every load, give
    /// it back on save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownSettings { get; set; }
}

public sealed class PlayerLinkSettings
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class WindowStateSettings
{
    public double Width { get; set; } = 980;
    public double Height { get; set; } = 750;
    /// <summary>
    /// Minus one in Left and Top stands for a position that has not been saved yet.
    /// </summary>
    public double Left { get; set; } = -1;
    public double Top { get; set; } = -1;
    public bool IsMaximized { get; set; }
    public bool IsLogsPanelOpen { get; set; }
    public bool IsDetailPanelOpen { get; set; }
    public bool CompactModuleList { get; set; }
    public bool PlayoutMonitorMode { get; set; }
    public string LastWorkspace { get; set; } = "Transcoder";
    public string PlayoutOperatorLayout { get; set; } = "Plan";
    public string PlayoutTextDensity { get; set; } = "Normal";
    public string PlayoutOverviewMode { get; set; } = "List";
    public bool PlayoutScheduleLibraryOpen { get; set; } = true;
    public bool PlayoutSchedulePreviewOpen { get; set; } = true;
    public double PlayoutScheduleLibraryWidth { get; set; } = 240;
    public double PlayoutSchedulePreviewWidth { get; set; } = 280;
    /// <summary>
    /// These two hold raw JSON text rather than typed objects; "[]" and "{}" are the empty array
    /// and empty object, so a fresh install parses to nothing rather than failing.
    /// </summary>
    public string PlayoutBrandingPresets { get; set; } = "[]";
    public string PlayoutScheduleImportProfiles { get; set; } = "{}";
    public Dictionary<string, ModuleCardExpansionState> ModuleCardExpansions { get; set; } = new();
}

/// <summary>
/// Only RemoteEnabled raises PropertyChanged; changing any other property here notifies no one.
/// </summary>
public sealed class BackupSettings : INotifyPropertyChanged
{
    public bool RemoteEnabled
    {
        get => _remoteEnabled;
        set => Set(ref _remoteEnabled, value);
    }

    private bool _remoteEnabled;
    public string LocalPath { get; set; } = "backups";
    public int KeepDays { get; set; } = 30;
    public int RemoteKeepDays { get; set; } = 30;
    public string Scope { get; set; } = "all";
    public int IntervalMinutes { get; set; } = 5;
    /// <summary>
    /// Status text is stored with the settings, so it survives a restart instead of being
    /// recomputed.
    /// </summary>
    public string LastBackupStatus { get; set; } = "idle";
    public string LastBackupTimeText { get; set; } = "-";
    public string RemoteType { get; set; } = "FTP";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 21;
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string RemotePath { get; set; } = "/";

    // Same case as AppSettings.UnknownSettings: settings saved by a NEWER build land
    // here, round-tripped back out on the next save rather than dropped.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownSettings { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Assigning the same value again raises no event, which keeps bindings from looping on
        // echoed writes.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
