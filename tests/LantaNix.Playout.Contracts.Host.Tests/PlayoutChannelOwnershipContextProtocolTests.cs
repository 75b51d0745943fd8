/*
 * Exercises the validation of channel ownership views: a single host's view, and a pair of views
 * that must describe the same two hosts and agree on one owner and epoch. Each refusal surfaces as
 * JsonException, except a malformed channel id in a request, which gives ArgumentException.
 */
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.Playout.Contracts.Host.Tests;

public class PlayoutChannelOwnershipContextProtocolTests
{
    /// <summary>
    /// Three random host ids in "D" format; C never belongs to the pair of A and B.
    /// </summary>
    private static readonly string A = Guid.NewGuid().ToString("D"), B = Guid.NewGuid().ToString("D"), C = Guid.NewGuid().ToString("D");

    /// <summary>
    /// Null owner and epoch fall back to A and 3, so both ends of a pair agree unless a test
    /// overrides one of them.
    /// </summary>
    private static PlayoutChannelOwnershipContext View(string local, string other, string? owner = null, long? epoch = null) =>
        new("ch-1", local, other, owner ?? A, epoch ?? 3, null, null);

    [Fact]
    public void Two_ends_of_one_pair_that_agree_on_the_owner_pass()
    {
        PlayoutChannelOwnershipContextProtocol.Validate(new PlayoutChannelPairOwnership(View(A, B), View(B, A), "Primary", "Standby"));
    }

    [Fact]
    public void A_third_host_or_disagreeing_owners_are_refused()
    {
        Assert.Throws<JsonException>(() => PlayoutChannelOwnershipContextProtocol.Validate(View(A, B, owner: C)));
        // The with expression clears only the epoch, leaving an owner that has no epoch.
        Assert.Throws<JsonException>(() => PlayoutChannelOwnershipContextProtocol.Validate(View(A, B) with { Epoch = null }));
        Assert.Throws<JsonException>(() => PlayoutChannelOwnershipContextProtocol.Validate(
            new PlayoutChannelPairOwnership(View(A, B), View(B, A, owner: B), "Primary", "Standby")));
        // The second view names C as its local host, so the two ends do not describe the same
        // pair.
        Assert.Throws<JsonException>(() => PlayoutChannelOwnershipContextProtocol.Validate(
            new PlayoutChannelPairOwnership(View(A, B), View(C, A), "Primary", "Standby")));
        // A leading space in the channel id is rejected as an argument error, not as a protocol
        // error.
        Assert.Throws<ArgumentException>(() => PlayoutChannelOwnershipContextProtocol.Validate(new GetPlayoutChannelOwnershipRequest(" ch-1")));
    }
}
