using System.Threading.Tasks;
using LantaNix.Core.Abstractions.Configuration;

namespace LantaNix.Core.Abstractions.Services;

public interface IWebhookService
{
    /// <summary>
    /// Sends a notification to all registered webhooks (HTTP and Telegram).
    /// </summary>
    /// <param name="eventType">Type of event (e.g. ModuleStarted, ModuleStopped, ModuleError, BackupCompleted, ProgramStarted, ProgramStopped).</param>
    /// <param name="data">Context data containing modules, error details, etc.</param>
    /// <param name="messageKey">Optional localization key for Telegram notifications (e.g. "notify.program.started").</param>
    /// <param name="messageArgs">Optional format arguments for the localized message.</param>
    /// <returns>Async Task.</returns>
    Task SendNotificationAsync(string eventType, object data, string? messageKey, params object[] messageArgs);

    /// <summary>
    /// Sends a test Telegram message using temporary, unsaved notification settings.
    /// </summary>
    Task<bool> SendTestTelegramAsync(NotificationSettings notifications, string serverName);

    /// <summary>
    /// Sends a test payload to an arbitrary URL to verify HTTP webhook delivery.
    /// </summary>
    Task<bool> SendTestWebhookAsync(string url, string serverName);
}
