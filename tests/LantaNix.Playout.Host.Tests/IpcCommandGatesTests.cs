/*
 * Tests IpcCommandGates, which serialises IPC commands by scope. Each request kind maps to no
 * scope, the global scope or a channel scope, and a channel-scoped command reads its channel id
 * from the JSON payload. AcquireAsync returns null when no gate applies; otherwise it returns a
 * handle that holds the gate until disposed, so later commands for the same channel wait while
 * other channels proceed.
 */
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Host;

namespace LantaNix.Playout.Host.Tests;

public class IpcCommandGatesTests
{
    /// <summary>
    /// Clone makes the element independent of the parsed document it came from.
    /// </summary>
    private static JsonElement Payload(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void Commands_map_to_their_scope_and_channel()
    {
        Assert.Equal(IpcCommandGates.Scope.Channel, IpcCommandGates.ScopeOf(IpcRequestKind.Take));
        Assert.Equal(IpcCommandGates.Scope.Global, IpcCommandGates.ScopeOf(IpcRequestKind.Export));
        Assert.Equal(IpcCommandGates.Scope.None, IpcCommandGates.ScopeOf(IpcRequestKind.GetWorkspace));
        // The property name matches in any case, and a non-string value or a payload that is not
        // an object gives null.
        Assert.Equal("ch-1", IpcCommandGates.ChannelIdOf(Payload("""{"ChannelID":"ch-1"}""")));
        Assert.Null(IpcCommandGates.ChannelIdOf(Payload("""{"channelId":7}""")));
        Assert.Null(IpcCommandGates.ChannelIdOf(Payload("[]")));
    }

    [Fact]
    public async Task One_channel_runs_one_command_at_a_time_while_other_channels_proceed()
    {
        var gates = new IpcCommandGates();
        // A command with no scope returns null at once and holds nothing.
        Assert.Null(await gates.AcquireAsync(IpcRequestKind.GetWorkspace, Payload("{}"), CancellationToken.None));

        var first = await gates.AcquireAsync(IpcRequestKind.Take, Payload("""{"channelId":"a"}"""), CancellationToken.None);
        // Left unawaited: it must stay pending while channel "a" is held.
        var sameChannel = gates.AcquireAsync(IpcRequestKind.Cue, Payload("""{"channelId":"a"}"""), CancellationToken.None);
        // Channel "b" is granted within five seconds even though "a" is held.
        var otherChannel = await gates.AcquireAsync(IpcRequestKind.Take, Payload("""{"channelId":"b"}"""), CancellationToken.None)
            .WaitAsync(TimeSpan.FromSeconds(5));
        // The pause gives a wrongly granted waiter time to complete before IsCompleted is checked.
        await Task.Delay(50);
        Assert.False(sameChannel.IsCompleted);

        // Releasing the first holder lets the waiting "a" command through.
        first!.Dispose();
        (await sameChannel.WaitAsync(TimeSpan.FromSeconds(5)))!.Dispose();
        otherChannel!.Dispose();
    }

    [Fact]
    public async Task A_waiting_command_can_be_cancelled()
    {
        var gates = new IpcCommandGates();
        // Import waits on the global gate that Export holds, so the 50 ms cancellation ends the
        // wait with an OperationCanceledException.
        using var held = await gates.AcquireAsync(IpcRequestKind.Export, Payload("{}"), CancellationToken.None);
        using var cancel = new CancellationTokenSource(50);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => gates.AcquireAsync(IpcRequestKind.Import, Payload("{}"), cancel.Token));
    }
}
