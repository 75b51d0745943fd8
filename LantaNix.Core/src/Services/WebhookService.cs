/*
 * Sends event notifications as JSON POSTs to configured custom webhooks and as messages to a
 * Telegram chat through the Bot API sendMessage method, and also sends one-off test messages to
 * each. SendNotificationAsync reloads settings on every call, checks the optional feature gate and
 * resolves a localized text, then posts one shared envelope to each enabled webhook whose
 * per-event flag allows it and, if configured, sends one Telegram message. Errors reach the
 * optional onError callback instead of being thrown, and one failing webhook does not stop the
 * rest. All requests share one HttpClient, released by Dispose.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Core.Services;

public sealed class WebhookService : IWebhookService, IDisposable
{
    private readonly IConfigurationStore _configStore;
    private readonly ILocalizer? _localizer;
    private readonly IAuthService? _authService;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Receives the exceptions caught during notification sends; the test methods report failure by
    /// returning false instead.
    /// </summary>
    private readonly Action<Exception>? _onError;

    public WebhookService(
        IConfigurationStore configStore,
        ILocalizer? localizer = null,
        Action<Exception>? onError = null,
        IAuthService? authService = null)
    {
        _configStore = configStore;
        _localizer = localizer;
        _onError = onError;
        _authService = authService;
        // The 10-second timeout applies to each request, and webhooks are awaited one after
        // another, so each slow endpoint delays the later ones by at most that long.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>Replaces the Telegram Bot API address, so runs and tests can point it at this machine.</summary>
    public const string TelegramApiUrlVariable = "LANTANIX_TELEGRAM_API_URL";

    /// <summary>
    /// Read on every access, so a changed variable takes effect on the next send; the trailing
    /// slash is trimmed so that appending "/bot" gives a single slash, and an unset or empty
    /// variable falls back to the public API.
    /// </summary>
    private static string TelegramApiUrl =>
        Environment.GetEnvironmentVariable(TelegramApiUrlVariable) is { Length: > 0 } url ? url.TrimEnd('/') : "https://api.telegram.org";

    public async Task SendNotificationAsync(
        string eventType,
        object? data,
        string messageKey,
        params object?[] messageArgs)
    {
        // The outer catch covers the feature check, settings loading and building the payload; the
        // inner catches keep one failing target from skipping the later ones.
        try
        {
            // Feature check — outbound webhooks/Telegram require the "webhooks" feature.
            if (_authService is not null && !_authService.IsFeatureAllowed("webhooks")) return;

            // Loaded per call, so settings edits apply to the next notification without
            // restarting.
            var settings = _configStore.LoadSettings();
            // The resolved text is used only for Telegram; webhooks receive the data object
            // instead.
            var messageText = ResolveMessage(messageKey, eventType, messageArgs);

            // ---------- Custom Webhook (JSON POST with event & data envelope) ----------
            if (settings.Notifications.WebhooksEnabled)
            {
                // Serialize data to JsonObject via JsonSerializer (object params serialize fine)
                // INCLUDE serverName in data so webhook consumers always see instance identity
                JsonObject? dataObj = data is not null
                    ? JsonSerializer.SerializeToNode(data)?.AsObject()
                    : new JsonObject();
                // SerializeToNode gives null for a JSON null, in which case data is sent as null
                // without serverName, and AsObject throws for non-object values such as strings or
                // arrays, which the outer catch reports before any send.
                if (dataObj is not null)
                    dataObj["serverName"] = settings.ServerName ?? "";

                // A single envelope is built and posted to every webhook, so all of them receive
                // the same timestamp.
                var payload = new JsonObject
                {
                    ["event"] = eventType,
                    ["timestamp"] = DateTime.UtcNow.ToString("O"),
                    ["data"] = dataObj
                };

                foreach (var wh in settings.Notifications.Webhooks)
                {
                    if (!wh.IsEnabled || string.IsNullOrWhiteSpace(wh.Url)) continue;
                    // Event types not listed in ShouldNotify always pass this filter.
                    if (!ShouldNotify(wh, eventType)) continue;

                    try
                    {
                        // The response status is not inspected; only exceptions such as timeouts
                        // or connection errors reach onError.
                        await _httpClient.PostAsJsonAsync(wh.Url, payload);
                    }
                    catch (Exception ex)
                    {
                        _onError?.Invoke(ex);
                    }
                }
            }

            // ---------- Telegram ----------
            if (settings.Notifications.TelegramEnabled
                && !string.IsNullOrWhiteSpace(settings.Notifications.TelegramBotToken)
                && !string.IsNullOrWhiteSpace(settings.Notifications.TelegramChatId)
                && ShouldNotifyTelegram(settings.Notifications, eventType))
            {
                try
                {
                    await SendTelegramAsync(settings, eventType, messageText);
                }
                catch (Exception ex)
                {
                    _onError?.Invoke(ex);
                }
            }
        }
        catch (Exception ex)
        {
            _onError?.Invoke(ex);
        }
    }

    // ─────────────────────────────────────────────────────
    //  LOCALIZED MESSAGE RESOLUTION
    // ─────────────────────────────────────────────────────
    private string ResolveMessage(string messageKey, string eventType, object?[] messageArgs)
    {
        string template;
        try
        {
            // A missing localizer, an empty template or an InvalidOperationException from the
            // localizer all fall back to the event type name; other exceptions propagate to the
            // caller's outer catch.
            template = _localizer?.Get(messageKey, "") ?? "";
        }
        catch (InvalidOperationException)
        {
            return eventType;
        }
        if (string.IsNullOrEmpty(template)) return eventType;

        try
        {
            // Arguments fill composite placeholders, so "Process {0} stopped" with "cam1" gives
            // "Process cam1 stopped"; a placeholder index beyond the arguments raises
            // FormatException and the unformatted template is returned.
            return messageArgs is { Length: > 0 }
                ? string.Format(template, messageArgs)
                : template;
        }
        catch (FormatException)
        {
            return template;
        }
    }

    private async Task SendTelegramAsync(AppSettings settings, string eventType, string messageBody)
    {
        var icon = GetTelegramIcon(eventType);
        // In Telegram Markdown the asterisks make the server name bold, with the message body on
        // the next line.
        var text = $"{icon} *{settings.ServerName}*\n{messageBody}";

        var token = settings.Notifications.TelegramBotToken;
        var chatId = settings.Notifications.TelegramChatId;

        // The bot token travels in the URL path, not in the form body.
        var url = $"{TelegramApiUrl}/bot{token}/sendMessage";

        var parameters = new Dictionary<string, string>
        {
            ["chat_id"] = chatId,
            ["text"] = text,
            ["parse_mode"] = "Markdown"
        };

        // message_thread_id is added only when a topic ID is set, so the message goes into that
        // topic.
        if (!string.IsNullOrWhiteSpace(settings.Notifications.TelegramTopicId))
        {
            parameters["message_thread_id"] = settings.Notifications.TelegramTopicId;
        }

        var content = new FormUrlEncodedContent(parameters);
        // The response status is not checked; only a thrown exception reaches the catch in
        // SendNotificationAsync.
        await _httpClient.PostAsync(url, content);
    }

    /// <summary>
    /// Maps each event type to its per-webhook flag; the three update events share one flag and any
    /// other type is always sent.
    /// </summary>
    private static bool ShouldNotify(WebhookConfig wh, string eventType) => eventType switch
    {
        "process_started" => wh.NotifyOnStart,
        "process_stopped" => wh.NotifyOnStop,
        "process_error" => wh.NotifyOnError,
        "backup_error" => wh.NotifyOnBackup,
        "program_started" => wh.NotifyOnProgramStart,
        "program_stopped" => wh.NotifyOnProgramStop,
        "stream_analysis_error" => wh.NotifyOnStreamAnalysis,
        "scte35_ad_start"  => wh.NotifyOnScte35AdStart,
        "scte35_ad_end"    => wh.NotifyOnScte35AdEnd,
        "input_failover"   => wh.NotifyOnFailover,
        "update_failed" or "update_available" or "update_installed" => wh.NotifyOnUpdate,
        _ => true
    };

    /// <summary>
    /// Same mapping as ShouldNotify but over the global Telegram flags, so the two switches need
    /// the same event names to stay in step.
    /// </summary>
    private static bool ShouldNotifyTelegram(NotificationSettings n, string eventType) => eventType switch
    {
        "process_started"       => n.TelegramNotifyOnStart,
        "process_stopped"       => n.TelegramNotifyOnStop,
        "process_error"         => n.TelegramNotifyOnError,
        "backup_error"          => n.TelegramNotifyOnBackup,
        "program_started"       => n.TelegramNotifyOnProgramStart,
        "program_stopped"       => n.TelegramNotifyOnProgramStop,
        "stream_analysis_error" => n.TelegramNotifyOnStreamAnalysis,
        "scte35_ad_start"       => n.TelegramNotifyOnScte35AdStart,
        "scte35_ad_end"         => n.TelegramNotifyOnScte35AdEnd,
        "input_failover"        => n.TelegramNotifyOnFailover,
        "update_failed" or "update_available" or "update_installed" => n.TelegramNotifyOnUpdate,
        _ => true
    };

    /// <summary>
    /// Checks run in order, so "process_error" gets red, "process_stopped" yellow,
    /// "scte35_ad_start" green and "input_failover" blue.
    /// </summary>
    private static string GetTelegramIcon(string eventType)
    {
        if (eventType.Contains("error")) return "🔴";
        if (eventType.Contains("stop")) return "🟡";
        if (eventType.Contains("start")) return "🟢";
        return "🔵";
    }

    public async Task<bool> SendTestTelegramAsync(NotificationSettings n, string serverName)
    {
        // Returns false without a request when the token or chat ID is missing; any exception also
        // gives false, and true needs a success status code.
        if (string.IsNullOrWhiteSpace(n.TelegramBotToken) || string.IsNullOrWhiteSpace(n.TelegramChatId))
            return false;
        try
        {
            var url = $"{TelegramApiUrl}/bot{n.TelegramBotToken}/sendMessage";
            var text = "✅ *" + serverName + "*\nLantaNix Transcoder — test message";
            var parameters = new Dictionary<string, string>
            {
                ["chat_id"] = n.TelegramChatId,
                ["text"] = text,
                ["parse_mode"] = "Markdown"
            };
            if (!string.IsNullOrWhiteSpace(n.TelegramTopicId))
                parameters["message_thread_id"] = n.TelegramTopicId;
            var res = await _httpClient.PostAsync(url, new FormUrlEncodedContent(parameters));
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> SendTestWebhookAsync(string url, string serverName)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        try
        {
            // @event lets the C# keyword serve as a property name, so the JSON key is event as in
            // the real envelope; serverName sits at top level here rather than inside data.
            var payload = new { @event = "test", timestamp = DateTime.UtcNow.ToString("O"), serverName, message = "LantaNix Transcoder — test webhook" };
            var res = await _httpClient.PostAsJsonAsync(url, payload);
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public void Dispose() => _httpClient.Dispose();
}
