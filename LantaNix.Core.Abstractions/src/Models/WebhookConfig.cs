/*
 * Holds the settings for sending webhook notifications: an enable switch, a target URL and one
 * flag per event kind, most on by default.
 */
namespace LantaNix.Core.Abstractions.Models;

/// <summary>
/// Webhook entegrasyon yapılandırma modeli.
/// </summary>
public sealed class WebhookConfig
{
    public bool IsEnabled { get; set; } = true;
    public string Url { get; set; } = "";

    public bool NotifyOnStart { get; set; } = true;
    public bool NotifyOnStop { get; set; } = true;
    public bool NotifyOnError { get; set; } = true;
    /// <summary>
    /// Backup and program start/stop notifications start off by default; all other event flags
    /// start on.
    /// </summary>
    public bool NotifyOnBackup { get; set; } = false;
    public bool NotifyOnStreamAnalysis { get; set; } = true;
    public bool NotifyOnScte35AdStart { get; set; } = true;
    public bool NotifyOnScte35AdEnd { get; set; } = true;
    public bool NotifyOnFailover { get; set; } = true;
    public bool NotifyOnUpdate { get; set; } = true;
    public bool NotifyOnProgramStart { get; set; } = false;
    public bool NotifyOnProgramStop { get; set; } = false;
}
