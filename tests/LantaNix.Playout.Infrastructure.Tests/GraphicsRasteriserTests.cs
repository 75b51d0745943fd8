using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Tests;

public sealed class GraphicsRasteriserTests
{
    /// <summary>
    /// 1280×720 at 25 fps; the anchor arithmetic below depends on these sizes.
    /// </summary>
    private static readonly ChannelFormat Format = new(1280, 720, new Rational(25, 1), VideoScanModeSetting.Progressive, "yuv420p",
        ChannelColorProfile.SdrRec709, ChannelHdrMode.Sdr, 48000, "stereo");

    private static ExecutionPlanGraphicsLayer Layer(SecondaryEventData data) =>
        new("layer", "event", data.Kind, 1, 0, 250, data, SecondaryFailurePolicy.ContinueWithoutLayer, null!);

    [Fact]
    public async Task Text_is_drawn_cropped_and_anchored_and_a_crawl_spans_the_frame()
    {
        var rasteriser = new GraphicsLayerRasteriser("/usr/bin/ffmpeg");

        var text = await rasteriser.RasteriseAsync(Layer(new TextLayerData("News at six", SecondaryAnchor.BottomRight, 40, 30)),
            Format, DateTimeOffset.UtcNow, "UTC", CancellationToken.None);
        // The text box is at least as wide as its margin and fits inside the frame less both
        // margins.
        Assert.InRange(text.Width, 40, 1280 - 80);
        // Bottom-right anchor: X = 1280 − width − 40, Y = 720 − height − 30.
        Assert.Equal((1280 - text.Width - 40, 720 - text.Height - 30), (text.X, text.Y));
        // At least one pixel is fully opaque; alpha is the fourth byte of each BGRA pixel.
        Assert.Contains(Enumerable.Range(0, text.Width * text.Height), pixel => text.Bgra[pixel * 4 + 3] == 255);

        var crawl = await rasteriser.RasteriseAsync(Layer(new CrawlLayerData("Breaking: a long headline that scrolls")),
            Format, DateTimeOffset.UtcNow, "UTC", CancellationToken.None);
        // A crawl spans at least the frame width and sits flush with the bottom-left corner.
        Assert.True(crawl.Width >= 1280);
        Assert.Equal((0, 720 - crawl.Height), (crawl.X, crawl.Y));

        // A named colour such as "red" is refused.
        await Assert.ThrowsAsync<GraphicsLayerException>(() => rasteriser.RasteriseAsync(
            Layer(new TextLayerData("x", BackgroundColour: "red")), Format, DateTimeOffset.UtcNow, "UTC", CancellationToken.None));
    }
}
