/*
 * Checks rational frame rates and frame arithmetic: rates print as numerator/denominator,
 * durations stay exact at 30000/1001, instants map to frame numbers by rounding up or down
 * relative to an origin, and a zero numerator or denominator is refused.
 */
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Domain.Tests;

public class FrameMathTests
{
    private static readonly Rational Ntsc = new(30000, 1001);

    [Fact]
    public void Rational_rates_read_as_ffmpeg_writes_them()
    {
        // Printed as numerator/denominator, and compared by value.
        Assert.Equal("30000/1001", Ntsc.ToString());
        Assert.Equal(29.97, Ntsc.AsDouble, 2);
        Assert.True(Ntsc.IsValid);
        Assert.False(new Rational(25, 0).IsValid);
        Assert.Equal(new Rational(25, 1), new Rational(25, 1));
    }

    [Fact]
    public void Frame_durations_are_exact_at_fractional_rates()
    {
        // 3 frames × 1001/30000 s = 0.1001 s, which is exactly 1,001,000 ticks of 100 ns.
        Assert.Equal(TimeSpan.FromTicks(1_001_000), FrameMath.Duration(3, Ntsc));
        // 30000 frames at 30000/1001 last exactly 1001 seconds.
        Assert.Equal(TimeSpan.FromSeconds(1001), FrameMath.Duration(30000, Ntsc));
    }

    [Fact]
    public void Instants_map_to_the_frame_at_or_around_them()
    {
        var origin = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var rate = new Rational(25, 1);
        // At 25 fps a frame lasts 40 ms, so one second is exactly frame 25; a single tick later,
        // rounding up gives 26 while rounding down stays at 25.
        Assert.Equal(25, FrameMath.FrameAtOrAfter(origin, origin.AddSeconds(1), rate));
        Assert.Equal(26, FrameMath.FrameAtOrAfter(origin, origin.AddSeconds(1).AddTicks(1), rate));
        Assert.Equal(25, FrameMath.FrameAtOrBefore(origin, origin.AddSeconds(1).AddTicks(1), rate));
        // One tick before the origin rounds down to frame -1, so instants before the origin give
        // negative frame numbers.
        Assert.Equal(-1, FrameMath.FrameAtOrBefore(origin, origin.AddTicks(-1), rate));
        Assert.Equal(origin.AddMilliseconds(40), FrameMath.TimestampAtFrame(origin, 1, rate));
    }

    [Fact]
    public void An_invalid_rate_is_refused()
    {
        // A zero denominator and a zero numerator are both refused with
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => FrameMath.Duration(1, new Rational(25, 0)));
        Assert.Throws<ArgumentOutOfRangeException>(() => FrameMath.Duration(1, new Rational(0, 1)));
    }
}
