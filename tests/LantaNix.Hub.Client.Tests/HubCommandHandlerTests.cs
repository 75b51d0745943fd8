/*
 * Builds HubCommandHandler.CreateDefault with a recording action for every command and an ack
 * sender that keeps each ack. The tests then check dispatch, acknowledgement and query answers.
 * Plain actions record name:argument and throw on the argument boom, while queries return fixed
 * config and file text. The call list therefore shows which action ran, and the ack list shows
 * what each command acknowledged.
 */
namespace LantaNix.Hub.Client.Tests;

public class HubCommandHandlerTests
{
    private readonly List<string> _calls = new();
    private readonly List<string> _acks = new();
    private readonly RecordingLogger _log = new();
    private readonly HubCommandHandler _handler;

    public HubCommandHandlerTests()
    {
        // The argument boom throws before anything is recorded, which tests failure handling.
        Action<string> rec(string name) => a => { if (a == "boom") throw new InvalidOperationException("boom"); _calls.Add(name + ":" + a); };
        Func<string, Task> recAsync(string name) => a => { _calls.Add(name + ":" + a); return Task.CompletedTask; };
        // Arguments are positional in the order of CreateDefault's parameters; the config lookup
        // knows only m1, and the file setter reports success only for the content good.
        _handler = HubCommandHandler.CreateDefault(_log, a => { _acks.Add(a); return Task.CompletedTask; },
            () => _calls.Add("StartAll"), () => _calls.Add("StopAll"),
            rec("StartModule"), rec("StopModule"), rec("StartGroup"), rec("StopGroup"), rec("SetClientName"),
            () => _calls.Add("StartRTMP"), () => _calls.Add("StopRTMP"),
            recAsync("SetModuleConfig"), recAsync("AddModule"), rec("RemoveModule"),
            id => id == "m1" ? "cfg-m1" : null,
            id => "file-" + id,
            content => { _calls.Add("SetConfigFile:" + content); return Task.FromResult(content == "good"); },
            rec("MoveModuleToGroup"), rec("MoveModuleToRoot"),
            () => { _calls.Add("Disconnect"); return Task.CompletedTask; });
    }

    [Fact]
    public async Task Each_command_reaches_its_own_action_and_is_acked_whatever_its_case()
    {
        // Commands without an argument also get x; their recorders ignore it, so their calls show
        // the name alone.
        string[] noArg = { "StartAll", "StopAll", "StartRTMP", "StopRTMP", "Disconnect" };
        string[] withArg = { "StartModule", "StopModule", "StartGroup", "StopGroup", "SetClientName", "SetModuleConfig",
            "AddModule", "RemoveModule", "MoveModuleToGroup", "MoveModuleToRoot" };

        // Lower-casing each name checks that dispatch ignores case.
        foreach (var c in noArg.Concat(withArg))
            await _handler.HandleAsync(c.ToLowerInvariant(), "x");

        // Calls keep the canonical names, while acks echo each command as sent, in lower case.
        Assert.Equal(noArg.Concat(withArg.Select(c => c + ":x")), _calls);
        Assert.Equal(noArg.Concat(withArg).Select(c => c.ToLowerInvariant()), _acks);
    }

    [Fact]
    public async Task Unknown_or_failing_commands_are_logged_and_still_acked()
    {
        // An unknown command is logged as a warning and acked under the name sent.
        await _handler.HandleAsync("Reboot", "now");
        // A failing action records nothing, logs an error with the exception message and is still
        // acked.
        await _handler.HandleAsync("StartModule", "boom");

        Assert.Empty(_calls);
        Assert.True(_log.Has("Warning", "Unknown command: Reboot"));
        Assert.True(_log.Has("Error", "Command 'StartModule' failed: boom"));
        Assert.Equal(new[] { "Reboot", "StartModule" }, _acks);
    }

    [Fact]
    public async Task Queries_answer_through_the_ack_with_their_nonce()
    {
        await _handler.HandleAsync("GetModuleConfig", "m1");
        // A null lookup sends no answer ack, only the command's own ack.
        await _handler.HandleAsync("GetModuleConfig", "missing");
        // A JSON argument with a nonce gets an answer prefixed by the nonce and ::, with config
        // empty and content holding the file text.
        await _handler.HandleAsync("GetConfigFile", "{\"id\":\"m2\",\"nonce\":\"n1\"}");
        // A bare id is taken as the module id, and its answer has no nonce prefix.
        await _handler.HandleAsync("GetConfigFile", "m3");
        await _handler.HandleAsync("SetConfigFile", "{\"id\":\"m4\",\"content\":\"good\",\"nonce\":\"n2\"}");
        // Whitespace-only content answers success false without calling the setter.
        await _handler.HandleAsync("SetConfigFile", "{\"id\":\"m5\",\"content\":\" \"}");

        // Each answered query acks its answer first, then its command name.
        Assert.Equal(new[]
        {
            "cfg-m1", "GetModuleConfig",
            "GetModuleConfig",
            "n1::{\"id\":\"m2\",\"config\":\"\",\"content\":\"file-m2\"}", "GetConfigFile",
            "{\"id\":\"m3\",\"config\":\"\",\"content\":\"file-m3\"}", "GetConfigFile",
            "n2::{\"id\":\"m4\",\"success\":true}", "SetConfigFile",
            "{\"id\":\"m5\",\"success\":false}", "SetConfigFile",
        }, _acks);
        Assert.Equal(new[] { "SetConfigFile:good" }, _calls); // blank content never reaches the file
    }
}
