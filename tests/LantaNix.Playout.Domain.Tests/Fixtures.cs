/*
 * Builds the shared test channel: a configuration in the Berlin zone with a 06:00 day start, a
 * 1080p 25 fps progressive SDR format, overridable slate, fallback and filler revision ids, and a
 * channel at revision 0 in any starting state.
 */
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Tests;

internal static class Fixtures
{
    public const string Zone = "Europe/Berlin";

    public static PlayoutChannelConfiguration Configuration(
        string slate = "rev-slate", string fallback = "rev-fallback", string filler = "rev-filler") => new(
        "Channel One", Zone, new TimeOnly(6, 0),
        new ChannelFormat(1920, 1080, new Rational(25, 1), VideoScanModeSetting.Progressive, "yuv420p",
            ChannelColorProfile.SdrRec709, ChannelHdrMode.Sdr, 48000, "stereo"),
        slate, fallback, filler, TimeSpan.FromMinutes(5),
        PlayoutRecoveryPolicy.ResumeCurrent, PlayoutAutoStartPolicy.Never);

    /// <summary>
    /// Starting at revision 0 lets tests pass 0 as the expected revision for the first change.
    /// </summary>
    public static PlayoutChannel Channel(PlayoutChannelState state = PlayoutChannelState.Idle) =>
        new("channel-1", "default", Configuration(), 0, state);
}
