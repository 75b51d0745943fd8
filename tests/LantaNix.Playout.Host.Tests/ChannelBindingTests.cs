/*
 * Tests static checks the IPC server applies to channel binding requests: the ids must be in
 * canonical form, the two named hosts must differ, this host and the caller must be that pair, and
 * only the identical pending intent may be continued. Refusal runs an action that must throw
 * PlayoutHostCommandException and returns its code, so each assertion compares refusal codes.
 */
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.Playout.Host.Tests;

public class ChannelBindingTests
{
    /// <summary>
    /// Host and operation ids in lowercase canonical GUID form; C belongs to neither side of the
    /// pair.
    /// </summary>
    private const string A = "11111111-1111-4111-8111-111111111111";
    private const string B = "22222222-2222-4222-8222-222222222222";
    private const string C = "33333333-3333-4333-8333-333333333333";
    private const string Operation = "4444abcd-4444-4444-8444-444444444444";

    private static string Refusal(Action action) => Assert.Throws<PlayoutHostCommandException>(action).Code;

    [Fact]
    public void A_binding_names_two_canonical_hosts_of_which_this_host_and_the_caller_are_the_pair()
    {
        var request = new PlayoutChannelBindingRequest(Operation, "news", A, B);
        // Accepted when this host is the owner and the caller is the other host, or when this host
        // is the other host and no caller is given.
        PlayoutIpcServer.ValidateBindingRequest(request, A, B);
        PlayoutIpcServer.ValidateBindingRequest(request, B, null);

        // Naming the same host twice, an upper-cased operation id or a channel id with a leading
        // space is a malformed request, refused with binding_invalid.
        Assert.Equal("channel.ownership.binding_invalid", Refusal(() => PlayoutIpcServer.ValidateBindingRequest(request with { OtherHostId = A }, A, null)));
        Assert.Equal("channel.ownership.binding_invalid", Refusal(() => PlayoutIpcServer.ValidateBindingRequest(request with { OperationId = Operation.ToUpperInvariant() }, A, null)));
        Assert.Equal("channel.ownership.binding_invalid", Refusal(() => PlayoutIpcServer.ValidateBindingRequest(request with { ChannelId = " news" }, A, null)));
        // A well-formed request that this host or the caller does not belong to gets a distinct
        // identity-mismatch code.
        Assert.Equal("redundancy.peer.identity_mismatch", Refusal(() => PlayoutIpcServer.ValidateBindingRequest(request, C, null)));
        Assert.Equal("redundancy.peer.identity_mismatch", Refusal(() => PlayoutIpcServer.ValidateBindingRequest(request, A, C)));
    }

    [Fact]
    public void Only_the_identical_pending_intent_is_continued()
    {
        var request = new PlayoutChannelBindingRequest(Operation, "news", A, B);
        var intent = new ChannelBindingIntent(Operation, "news", A, B, BindingIntentState.Pending, DateTimeOffset.UtcNow, null!);
        // A matching pending intent is returned as the same instance.
        Assert.Same(intent, PlayoutIpcServer.RequirePendingBindingContinuation(intent, request));

        // A missing intent, a completed one or one whose owner and other host are swapped is
        // refused as a conflict.
        Assert.Equal("channel.ownership.binding_conflict", Refusal(() => PlayoutIpcServer.RequirePendingBindingContinuation(null, request)));
        Assert.Equal("channel.ownership.binding_conflict", Refusal(() => PlayoutIpcServer.RequirePendingBindingContinuation(intent with { State = BindingIntentState.Completed }, request)));
        Assert.Equal("channel.ownership.binding_conflict", Refusal(() => PlayoutIpcServer.RequirePendingBindingContinuation(intent, request with { InitialOwnerHostId = B, OtherHostId = A })));
    }
}
