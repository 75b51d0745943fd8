/*
 * Sends each hub command, by name, to a registered callback and then acknowledges it. HandleAsync
 * looks up the handler without regard to case, awaits it and logs a failure instead of rethrowing.
 * It then sends the command name as an ack when a sender was set through CreateDefault.
 * CreateDefault registers the standard command set. Its config get and set commands parse a JSON
 * argument and send their own ack, prefixed with a nonce when one is given.
 */
using System.Text.Json;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Hub.Client;

public sealed class HubCommandHandler
{
    /// <summary>
    /// Keys are compared ordinally and ignoring case, so "startall" and "StartAll" reach the same
    /// entry; registering a name again replaces its handler.
    /// </summary>
    private readonly Dictionary<string, Func<string, Task>> _handlers = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILoggerService _logger;
    private Func<string, Task>? _sendAck;

    public HubCommandHandler(ILoggerService logger)
    {
        _logger = logger;
    }

    public void Register(string command, Func<string, Task> handler)
    {
        _handlers[command] = handler;
    }

    public void Register(string command, Action<string> handler)
    {
        // Wraps a synchronous handler in a completed task; anything it throws is caught by the try
        // in HandleAsync.
        _handlers[command] = argument => { handler(argument); return Task.CompletedTask; };
    }

    public async Task HandleAsync(string command, string argument)
    {
        if (_handlers.TryGetValue(command, out var handler))
        {
            try
            {
                await handler(argument);
                _logger.Debug("Hub", "Command handled: " + command);
            }
            catch (Exception ex)
            {
                _logger.Error("Hub", "Command '" + command + "' failed: " + ex.Message, ex);
            }
        }
        else
        {
            _logger.Warning("Hub", "Unknown command: " + command);
        }

        // The command name is sent as an ack after every command, whether known, unknown or
        // failed; errors while sending it are ignored.
        if (_sendAck != null)
        {
            try { await _sendAck(command); }
            catch { }
        }
    }

    public static HubCommandHandler CreateDefault(ILoggerService logger,
        Func<string, Task> sendAck,
        Action startAll, Action stopAll,
        Action<string> startModule, Action<string> stopModule,
        Action<string> startGroup, Action<string> stopGroup,
        Action<string> setClientName,
        Action startRtmp, Action stopRtmp,
        Func<string, Task> setModuleConfig,
        Func<string, Task> addModule,
        Action<string> removeModule,
        Func<string, string?> getModuleConfig,
        Func<string, string?> getConfigFile,
        Func<string, Task<bool>> setConfigFile,
        Action<string> moveModuleToGroup,
        Action<string> moveModuleToRoot,
        Func<Task> disconnect)
    {
        var handler = new HubCommandHandler(logger)
        {
            _sendAck = sendAck
        };

        // Commands registered with a discard parameter ignore their argument.
        handler.Register("StartAll", _ => startAll());
        handler.Register("StopAll", _ => stopAll());
        handler.Register("StartModule", startModule);
        handler.Register("StopModule", stopModule);
        handler.Register("StartGroup", startGroup);
        handler.Register("StopGroup", stopGroup);
        handler.Register("SetClientName", setClientName);
        handler.Register("StartRTMP", _ => startRtmp());
        handler.Register("StopRTMP", _ => stopRtmp());
        handler.Register("SetModuleConfig", setModuleConfig);
        handler.Register("AddModule", addModule);
        handler.Register("RemoveModule", removeModule);
        // Sends the config only when one exists; the name ack from HandleAsync follows either way.
        handler.Register("GetModuleConfig", async arg =>
        {
            var result = getModuleConfig(arg);
            if (result != null)
                await sendAck(result);
        });
        handler.Register("GetConfigFile", async arg =>
        {
            // The argument may be a plain id or JSON. If parsing fails or "id" is absent, the raw
            // argument is the id. {"id":"m1","nonce":"n7"} gives the ack
            // n7::{"id":"m1","config":"","content":"..."}.
            var moduleId = arg;
            var nonce = "";
            try
            {
                using var doc = JsonDocument.Parse(arg);
                moduleId = doc.RootElement.TryGetProperty("id", out var idElement) ? idElement.GetString() ?? arg : arg;
                nonce = doc.RootElement.TryGetProperty("nonce", out var nonceElement) ? nonceElement.GetString() ?? "" : "";
            }
            catch { }
            var content = getConfigFile(moduleId);
            var ackJson = JsonSerializer.Serialize(new { id = moduleId, config = "", content = content ?? "" });
            var withNonce = !string.IsNullOrWhiteSpace(nonce) ? nonce + "::" + ackJson : ackJson;
            await sendAck(withNonce);
        });
        handler.Register("SetConfigFile", async arg =>
        {
            var id = "";
            var content = "";
            var nonce = "";
            try
            {
                using var doc = JsonDocument.Parse(arg);
                id = doc.RootElement.TryGetProperty("id", out var idElement) ? idElement.GetString() ?? "" : "";
                content = doc.RootElement.TryGetProperty("content", out var contentElement) ? contentElement.GetString() ?? "" : "";
                nonce = doc.RootElement.TryGetProperty("nonce", out var nonceElement) ? nonceElement.GetString() ?? "" : "";
            }
            catch { }
            // Empty or whitespace content, including when the JSON fails to parse, reports false
            // without calling setConfigFile; the id is only echoed in the ack.
            var success = !string.IsNullOrWhiteSpace(content) && await setConfigFile(content);
            var ackJson = JsonSerializer.Serialize(new { id, success });
            var withNonce = !string.IsNullOrWhiteSpace(nonce) ? nonce + "::" + ackJson : ackJson;
            await sendAck(withNonce);
        });
        handler.Register("MoveModuleToGroup", moveModuleToGroup);
        handler.Register("MoveModuleToRoot", moveModuleToRoot);
        handler.Register("Disconnect", _ => disconnect());

        return handler;
    }
}
