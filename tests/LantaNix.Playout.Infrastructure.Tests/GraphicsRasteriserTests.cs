/*
 * Checks that the ffmpeg-backed rasteriser turns text and crawl layer data into a positioned BGRA
 * bitmap for a 1280x720 channel and refuses a bad background colour. It also checks that the
 * compositor gives each layer its own error code when the permission callback fails for one layer
 * and refuses another.
 */
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Tests;

public sealed class GraphicsRasteriserTests
{
    /// <summary>
    /// The expected offsets and bounds below are all computed from these 1280x720 dimensions.
    /// </summary>
    private static readonly ChannelFormat Format = new(1280, 720, new Rational(25, 1), VideoScanModeSetting.Progressive, "yuv420p",
        ChannelColorProfile.SdrRec709, ChannelHdrMode.Sdr, 48000, "stereo");

    /// <summary>
    /// Passes null! as the source, so these layers carry no resolved source and the rasteriser
    /// works from the data alone.
    /// </summary>
    private static ExecutionPlanGraphicsLayer Layer(SecondaryEventData data) =>
        new("layer", "event", data.Kind, 1, 0, 250, data, SecondaryFailurePolicy.ContinueWithoutLayer, null!);

    [Fact]
    public async Task Text_is_drawn_cropped_and_anchored_and_a_crawl_spans_the_frame()
    {
        var rasteriser = new GraphicsLayerRasteriser("/usr/bin/ffmpeg");

        var text = await rasteriser.RasteriseAsync(Layer(new TextLayerData("News at six", SecondaryAnchor.BottomRight, 40, 30)),
            Format, DateTimeOffset.UtcNow, "UTC", CancellationToken.None);
        // The bitmap must fit inside the frame with a 40-pixel margin on each side, so its width
        // must fall between 40 and 1200.
        Assert.InRange(text.Width, 40, 1280 - 80);
        // With BottomRight and margins 40 and 30, a 300x50 bitmap gives X = 1280 - 300 - 40 = 940
        // and Y = 720 - 50 - 30 = 640.
        Assert.Equal((1280 - text.Width - 40, 720 - text.Height - 30), (text.X, text.Y));
        // Byte pixel*4+3 is the alpha of that BGRA pixel, so at least one fully opaque pixel shows
        // that glyphs were drawn.
        Assert.Contains(Enumerable.Range(0, text.Width * text.Height), pixel => text.Bgra[pixel * 4 + 3] == 255);

        var crawl = await rasteriser.RasteriseAsync(Layer(new CrawlLayerData("Breaking: a long headline that scrolls")),
            Format, DateTimeOffset.UtcNow, "UTC", CancellationToken.None);
        // A crawl is at least one frame wide and sits on the left edge against the bottom.
        Assert.True(crawl.Width >= 1280);
        Assert.Equal((0, 720 - crawl.Height), (crawl.X, crawl.Y));

        // A layer whose BackgroundColour is "red" must make RasteriseAsync throw
        // GraphicsLayerException.
        await Assert.ThrowsAsync<GraphicsLayerException>(() => rasteriser.RasteriseAsync(
            Layer(new TextLayerData("x", BackgroundColour: "red")), Format, DateTimeOffset.UtcNow, "UTC", CancellationToken.None));
    }

    [Fact]
    public async Task A_permission_read_that_times_out_on_its_own_fails_only_its_layer()
    {
        var source = new ResolvedScheduleSource(new ScheduleSourceReference(ScheduleSourceKind.MediaAssetRevision, "rev-1"),
            "rev-1", new string('a', 64), "file:///media/rev-1.mxf");
        // Both layers share one resolved source and differ only in id and layer number, so each
        // goes through the permission callback.
        ExecutionPlanGraphicsLayer Sourced(string id, int layer) =>
            new(id, "event", SecondaryEventKind.Text, layer, 0, 250, new TextLayerData(id), SecondaryFailurePolicy.ContinueWithoutLayer, source);
        await using var compositor = new ProgramGraphicsCompositor(Format, [Sourced("slow", 1), Sourced("denied", 2)],
            new GraphicsLayerRasteriser("/usr/bin/ffmpeg"));

        var reads = 0;
        // The first layer's source read gives up on its own timeout while the shared token stays live.
        await compositor.CheckPermissionsAsync(0, async (_, _) =>
        {
            // Only the first call, for the layer "slow", hangs until its own 1 ms token cancels,
            // which throws TaskCanceledException out of the callback.
            if (reads++ == 0)
            {
                using var read = new CancellationTokenSource(TimeSpan.FromMilliseconds(1));
                await Task.Delay(Timeout.Infinite, read.Token);
            }
            return "graphics.permission_denied";
        }, CancellationToken.None);

        // The timed-out layer gets the generic check-failed code, and the second layer keeps the
        // code the callback returned.
        Assert.Equal(["graphics.permission_check_failed", "graphics.permission_denied"],
            compositor.GetSnapshot(0).Select(layer => layer.ErrorCode));
    }
}
