/*
 * Records for an SRT preflight check. A request pairs input and output settings, and the result
 * reports whether creation may proceed, any issues by side, and when the check ran.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutFirstAirSrtSettings(
    string Address,
    string Mode,
    int LatencyMilliseconds,
    bool HasPassphrase)
{
    /// <summary>
    /// Masks the address and omits the passphrase flag, so logged settings do not expose them.
    /// </summary>
    public override string ToString() => $"{nameof(PlayoutFirstAirSrtSettings)} {{ Address = [redacted], Mode = {Mode}, LatencyMilliseconds = {LatencyMilliseconds} }}";
}

public sealed record GetPlayoutFirstAirSrtPreflightRequest(
    PlayoutFirstAirSrtSettings Input,
    PlayoutFirstAirSrtSettings Output);

public sealed record PlayoutFirstAirSrtPreflightIssue(string Side, string Code, string Detail);

public sealed record PlayoutFirstAirSrtPreflightSnapshot(
    bool CanCreate,
    PlayoutFirstAirSrtPreflightIssue[] Issues,
    DateTimeOffset CheckedAt);
