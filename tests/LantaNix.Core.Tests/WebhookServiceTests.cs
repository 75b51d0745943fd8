/*
 * Starts an HttpListener on a free loopback port that records the path and body of each request. A
 * configured webhook and the Telegram API base URL both point at it. Two notices are sent:
 * process_error, which both channels accept, and process_started, which neither accepts, so
 * exactly two requests are expected, in order. The webhook payload must carry the event, the
 * server name and the data, and the Telegram form body the chat id and the text.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Configuration;
using LantaNix.Core.Services;

namespace LantaNix.Core.Tests;

public class WebhookServiceTests
{
    [Fact]
    public async Task Notices_reach_the_webhooks_and_Telegram_that_subscribed_to_the_event()
    {
        // Binding a TcpListener to port 0 and stopping it yields a free port number for the
        // HttpListener prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var received = new List<(string Path, string Body)>();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves one request at a time; each request's path and body are stored under the list's
        // lock, then it gets an empty response.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                using var reader = new StreamReader(context.Request.InputStream);
                var body = await reader.ReadToEndAsync();
                lock (received) received.Add((context.Request.Url!.AbsolutePath, body));
                context.Response.Close();
            }
        });
        // WebhookService takes the Telegram base URL from this variable, so the bot request
        // reaches the listener instead of the real API.
        Environment.SetEnvironmentVariable(WebhookService.TelegramApiUrlVariable, $"http://127.0.0.1:{port}");
        using var dir = new TempDir();
        var store = new JsonConfigurationStore(dir.Path);
        var settings = store.LoadSettings();
        settings.ServerName = "edge";
        settings.Notifications.WebhooksEnabled = true;
        settings.Notifications.Webhooks.Add(new WebhookConfig { Url = $"http://127.0.0.1:{port}/hook", NotifyOnStart = false });
        settings.Notifications.TelegramEnabled = true;
        settings.Notifications.TelegramBotToken = "TOKEN";
        settings.Notifications.TelegramChatId = "42";
        settings.Notifications.TelegramNotifyOnError = true;
        store.SaveSettings(settings);
        var errors = new List<Exception>();
        // Delivery errors go to onError, so an empty list shows that both sends succeeded.
        using var service = new WebhookService(store, onError: errors.Add);

        await service.SendNotificationAsync("process_error", new { moduleId = "m1" }, "noticeKey");
        await service.SendNotificationAsync("process_started", new { moduleId = "m1" }, "noticeKey");

        Assert.Empty(errors);
        // The webhook path comes from its URL; the Telegram path is bot, then the token, then
        // /sendMessage.
        Assert.Equal(["/hook", "/botTOKEN/sendMessage"], received.Select(r => r.Path));
        using var hook = JsonDocument.Parse(received[0].Body);
        Assert.Equal("process_error", hook.RootElement.GetProperty("event").GetString());
        Assert.Equal("edge", hook.RootElement.GetProperty("data").GetProperty("serverName").GetString());
        Assert.Equal("m1", hook.RootElement.GetProperty("data").GetProperty("moduleId").GetString());
        Assert.Contains("chat_id=42", received[1].Body);
        // The Telegram text starts with the server name between asterisks, then a newline and the
        // event name. Any + for a space in the form body is turned into %20 to match
        // EscapeDataString.
        Assert.Contains(Uri.EscapeDataString("*edge*\nprocess_error"), received[1].Body.Replace("+", "%20"));
    }
}
