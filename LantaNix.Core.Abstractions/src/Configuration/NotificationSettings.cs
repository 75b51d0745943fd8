using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using LantaNix.Core.Abstractions.Models;

namespace LantaNix.Core.Abstractions.Configuration;

/// <summary>
/// Notification and webhook settings.
/// </summary>
public sealed class NotificationSettings : INotifyPropertyChanged
{
    /// <summary>
    /// Only these five properties raise PropertyChanged; the Telegram notify flags and the Webhooks
    /// list are plain auto-properties, so setting them raises no event from this class.
    /// </summary>
    private bool _webhooksEnabled;
    private bool _telegramEnabled;
    private string _telegramBotToken = "";
    private string _telegramChatId = "";
    /// <summary>
    /// Empty means no topic; string setters turn null into an empty string, so readers never see
    /// null.
    /// </summary>
    private string _telegramTopicId = "";

    /// <summary>
    /// List of custom HTTP/HTTPS webhooks to trigger on events.
    /// </summary>
    public ObservableCollection<WebhookConfig> Webhooks { get; set; } = new();

    /// <summary>
    /// Whether the webhook service is enabled at all.
    /// </summary>
    public bool WebhooksEnabled
    {
        get => _webhooksEnabled;
        set => Set(ref _webhooksEnabled, value);
    }

    /// <summary>
    /// Whether Telegram notifications are enabled.
    /// </summary>
    public bool TelegramEnabled
    {
        get => _telegramEnabled;
        set => Set(ref _telegramEnabled, value);
    }

    /// <summary>
    /// Telegram Bot API Token.
    /// </summary>
    public string TelegramBotToken
    {
        get => _telegramBotToken;
        set => Set(ref _telegramBotToken, value ?? "");
    }

    /// <summary>
    /// Telegram Chat ID (e.g. numeric ID or @channelname).
    /// </summary>
    public string TelegramChatId
    {
        get => _telegramChatId;
        set => Set(ref _telegramChatId, value ?? "");
    }

    /// <summary>
    /// Telegram Topic / Thread ID for supergroups (optional).
    /// </summary>
    public string TelegramTopicId
    {
        get => _telegramTopicId;
        set => Set(ref _telegramTopicId, value ?? "");
    }

    /// <summary>
    /// Notify on module start.
    /// </summary>
    public bool TelegramNotifyOnStart { get; set; }

    /// <summary>
    /// Notify on module stop.
    /// </summary>
    public bool TelegramNotifyOnStop { get; set; }

    /// <summary>
    /// Notify on module error/unexpected exit.
    /// </summary>
    public bool TelegramNotifyOnError { get; set; }

    /// <summary>
    /// Notify on backup completion.
    /// </summary>
    public bool TelegramNotifyOnBackup { get; set; }

    /// <summary>
    /// Notify on LantaNix app startup.
    /// </summary>
    public bool TelegramNotifyOnProgramStart { get; set; }

    /// <summary>
    /// Notify on LantaNix app shutdown.
    /// </summary>
    public bool TelegramNotifyOnProgramStop { get; set; }

    /// <summary>
    /// Notify when a module transitions into or out of a known-issue problem scope.
    /// </summary>
    public bool TelegramNotifyOnStreamAnalysis { get; set; } = true;

    /// <summary>
    /// Notify when a detected SCTE-35 break starts.
    /// </summary>
    public bool TelegramNotifyOnScte35AdStart { get; set; } = true;

    /// <summary>
    /// Notify when a detected SCTE-35 break ends.
    /// </summary>
    public bool TelegramNotifyOnScte35AdEnd { get; set; } = true;

    /// <summary>
    /// Notify when a ducking module enters or leaves fallback protection.
    /// </summary>
    public bool TelegramNotifyOnFailover { get; set; } = true;

    /// <summary>
    /// Notify when desktop update availability first appears.
    /// </summary>
    public bool TelegramNotifyOnUpdate { get; set; } = true;

    /// <summary>
    /// Keeps undeclared JSON properties so that saving these settings does not discard them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownSettings { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Skips the event when the new value equals the current one under the default equality
    /// comparer.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
