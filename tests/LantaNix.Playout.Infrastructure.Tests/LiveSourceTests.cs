using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Inputs;
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Infrastructure.Tests;

public sealed class LiveSourceTests
{
    private static int FreeUdpPort()
    {
        // The socket is closed on return, freeing the port for the sender.
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task A_udp_live_input_is_decoded_into_normalised_frames()
    {
        var port = FreeUdpPort();
        var input = new LiveInput("live-1", "channel-1", "Studio", true, LiveInputProtocol.Udp, $"udp://127.0.0.1:{port}",
            LiveInputAudioMode.Source, 10000, 10000, 0, LiveInputReturnPolicy.Manual);
        var format = new FfmpegRawInputFormat(320, 180, new Rational(25, 1), VideoScanMode.Progressive, 48000, "stereo");
        using var sender = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg",
            $"-nostdin -v error -re -f lavfi -i testsrc=size=320x180:rate=25 -f lavfi -i sine=sample_rate=48000 -t 40 " +
            $"-c:v mpeg2video -c:a mp2 -f mpegts udp://127.0.0.1:{port}?pkt_size=1316") { RedirectStandardError = true })!;
        try
        {
            await using var source = await FfmpegPreparedLiveSource.PrepareAsync("/usr/bin/ffmpeg",
                LiveInputExecutionDescriptor.From(input), format, 10, TimeSpan.FromSeconds(30), null, CancellationToken.None,
                captureCueAudio: true, captureScte: true);

            for (var index = 0; index < 10; index++)
            {
                var frame = await source.ReadFrameAsync();
                // Indices start at 0; audio per frame is 48000 / 25 = 1920 samples × 2 channels ×
                // 2 bytes = 7680 bytes.
                Assert.Equal((index, source.VideoFrameBytes, 48000 / 25 * 2 * 2), ((int)frame.SourceFrameIndex, frame.Video.Length, frame.Audio.Length));
                // The cue copy of the audio and the SCTE-35 reader ride along without marks in this origin.
                Assert.Equal((frame.Audio.Length, 0), (frame.CueAudio.Length, frame.CueScte.Count));
            }
            Assert.Equal(PreparedMediaSourceState.Reading, source.GetSnapshot().State);
            // Another read beyond these ten is refused while the state stays Reading.
            await Assert.ThrowsAsync<InvalidOperationException>(() => source.ReadFrameAsync());
        }
        finally
        {
            // Killed in finally so the sender never outlives a failed test.
            sender.Kill();
        }
    }

    [Fact]
    public async Task A_live_frame_written_twice_keeps_the_scte_mark_it_carried()
    {
        var source = new object();
        var heard = new List<AdMark>();
        await using var monitor = new ProgrammeScteMonitor();
        // The first write of frame 0 selects it.
        Assert.True(monitor.SelectBeforeWrite(source, 0));
        monitor.FeedSelected(source, 0, [new Scte35Mark(7, IsAdStart: true, IsImmediate: false, BreakDurationSeconds: 30)]);
        // The frame is held and written again before the mark it carried has been delivered.
        Assert.False(monitor.SelectBeforeWrite(source, 0));

        // Marks are delivered only once the monitor starts; CompleteAsync drains them.
        monitor.Start((mark, _) => { heard.Add(mark); return Task.CompletedTask; }, _ => Task.CompletedTask, _ => { });
        await monitor.CompleteAsync();

        // The mark is delivered once, with its start flag and break length intact.
        var delivered = Assert.Single(heard);
        Assert.True(delivered.IsStart);
        Assert.Equal(30, delivered.BreakDurationSeconds);
    }
}
