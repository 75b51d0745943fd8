/*
 * Tests two host token stores. The first is an unlock-token registry whose single-use grants are
 * bound to a channel, a day and an actor, and which expire. The second is the wall access, which
 * trades a short-lived one-time link token for a longer session and admits requests by header
 * token or session.
 */
using LantaNix.Playout.Host;

namespace LantaNix.Playout.Host.Tests;

public class AccessTokenTests
{
    private static readonly DateTimeOffset Now = new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly DateOnly Day = new(2026, 5, 1);

    [Fact]
    public void An_unlock_token_opens_one_edit_of_its_own_channel_day_and_actor()
    {
        var registry = new UnlockTokenRegistry();
        // The grant is bound to channel "ch", Day and the issuing actor.
        var grant = registry.Issue("ch", Day, "alice", Now);

        // A wrong actor, a wrong day or a wrong token string is refused, and none of these
        // refusals spends the grant, since the matching consume below still succeeds.
        Assert.False(registry.Consume("ch", Day, "bob", grant.Token, Now));
        Assert.False(registry.Consume("ch", Day.AddDays(1), "alice", grant.Token, Now));
        Assert.False(registry.Consume("ch", Day, "alice", "other", Now));
        Assert.True(registry.Consume("ch", Day, "alice", grant.Token, Now));
        // A second use of a spent token fails.
        Assert.False(registry.Consume("ch", Day, "alice", grant.Token, Now));
    }

    [Fact]
    public void An_unlock_token_expires_and_a_reissue_replaces_the_earlier_one()
    {
        // With a one-minute lifetime, a consume at exactly one minute after issue is refused, and
        // afterwards nothing is outstanding.
        var registry = new UnlockTokenRegistry(TimeSpan.FromMinutes(1));
        var expired = registry.Issue("ch", Day, "alice", Now);
        Assert.False(registry.Consume("ch", Day, "alice", expired.Token, Now.AddMinutes(1)));
        Assert.Equal(0, registry.OutstandingCount);

        var earlier = registry.Issue("ch", Day, "alice", Now);
        // Issuing again for the same channel, day and actor replaces the earlier token, which then
        // no longer works.
        var later = registry.Issue("ch", Day, "alice", Now);
        Assert.False(registry.Consume("ch", Day, "alice", earlier.Token, Now));
        Assert.True(registry.Consume("ch", Day, "alice", later.Token, Now));
    }

    [Fact]
    public void A_wall_link_token_is_spent_on_first_use_and_becomes_a_session()
    {
        var wall = new WallAccess();
        var once = wall.MintOnce(Now);

        // Redeeming returns a new session token that differs from the link token, and the link
        // token cannot be redeemed twice.
        var session = wall.RedeemOnce(once, Now);
        Assert.NotNull(session);
        Assert.NotEqual(once, session);
        Assert.Null(wall.RedeemOnce(once, Now));
        // The session holds at eleven hours and has lapsed by twelve.
        Assert.True(wall.IsSession(session, Now.AddHours(11)));
        Assert.False(wall.IsSession(session, Now.AddHours(12)));
        // A link token redeemed 60 seconds after minting is refused.
        Assert.Null(wall.RedeemOnce(wall.MintOnce(Now), Now.AddSeconds(60)));
    }

    [Fact]
    public void The_wall_admits_the_token_header_or_a_session_cookie_when_a_token_is_required()
    {
        var wall = new WallAccess();
        var session = wall.RedeemOnce(wall.MintOnce(Now), Now);

        // When no token is required, any request is admitted; when one is required, the header
        // must match exactly, including case.
        Assert.True(wall.IsAuthorised(false, "secret-token", null, null, Now));
        Assert.True(wall.IsAuthorised(true, "secret-token", "secret-token", null, Now));
        Assert.False(wall.IsAuthorised(true, "secret-token", "secret-tokeN", null, Now));
        Assert.False(wall.IsAuthorised(true, null, null, null, Now));
        // A valid session admits the request even when the header token is wrong.
        Assert.True(wall.IsAuthorised(true, "secret-token", "wrong", session, Now));
    }
}
