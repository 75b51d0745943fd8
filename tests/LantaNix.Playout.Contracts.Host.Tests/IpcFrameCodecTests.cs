/*
 * Checks the frame codec used on the host link: each frame is a four-byte little-endian length
 * followed by that many bytes of JSON, written and read through a source-generated serializer
 * context. The tests cover a round trip, the end of a stream between frames, the header range
 * check done before any body is read, truncated input, a null body, and the size limit on the
 * writing side.
 */
using System.Buffers.Binary;
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.Playout.Contracts.Host.Tests;

public class IpcFrameCodecTests
{
    private static readonly PlayoutContractsJsonContext Json = PlayoutContractsJsonContext.Default;

    [Fact]
    public async Task A_written_envelope_reads_back_and_a_clean_end_between_frames_reads_as_null()
    {
        using var stream = new MemoryStream();
        var request = new IpcRequestEnvelope("r1", PlayoutProtocol.CurrentVersion, IpcRequestKind.TakeNext,
            JsonSerializer.SerializeToElement(new TakeNextPlayoutChannelRequest("ch-1", "late"), Json.TakeNextPlayoutChannelRequest));
        await IpcFrameCodec.WriteAsync(stream, request, Json.IpcRequestEnvelope);
        stream.Position = 0;

        // The same stream is reused, so this read consumes exactly one frame and leaves the
        // position at the end.
        var read = await IpcFrameCodec.ReadAsync(stream, Json.IpcRequestEnvelope);

        Assert.Equal(IpcRequestKind.TakeNext, read!.Kind);
        Assert.Equal("late", read.Payload.Deserialize(Json.TakeNextPlayoutChannelRequest)!.Comment);
        // Ending exactly on a frame boundary yields null rather than an exception; the serving
        // loops in the other tests rely on this to end a session when the client closes.
        Assert.Null(await IpcFrameCodec.ReadAsync(stream, Json.IpcRequestEnvelope));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    [InlineData(PlayoutProtocol.MaximumFrameBytes + 1)]
    public async Task A_header_outside_one_byte_to_16_MiB_is_refused_before_reading_the_body(int length)
    {
        var header = new byte[4];
        // No body bytes follow the header, so a codec that read the body before checking the
        // length would throw EndOfStreamException instead of the InvalidDataException expected
        // here.
        BinaryPrimitives.WriteInt32LittleEndian(header, length);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            IpcFrameCodec.ReadAsync(new MemoryStream(header), Json.IpcRequestEnvelope));
    }

    [Fact]
    public async Task Truncated_frames_and_a_null_body_are_errors()
    {
        // Two bytes: the stream ends inside the four-byte header itself.
        await Assert.ThrowsAsync<EndOfStreamException>(() =>
            IpcFrameCodec.ReadAsync(new MemoryStream([8, 0]), Json.IpcRequestEnvelope));
        // The header announces 8 body bytes but only one follows.
        await Assert.ThrowsAsync<EndOfStreamException>(() =>
            IpcFrameCodec.ReadAsync(new MemoryStream([8, 0, 0, 0, (byte)'{']), Json.IpcRequestEnvelope));
        // "null" is valid JSON of the announced length 4, yet gives no envelope; it must fail as
        // JsonException so it cannot be mistaken for the null that means a clean end.
        await Assert.ThrowsAsync<JsonException>(() =>
            IpcFrameCodec.ReadAsync(new MemoryStream([4, 0, 0, 0, .. "null"u8]), Json.IpcRequestEnvelope));
    }

    [Fact]
    public async Task A_payload_over_16_MiB_is_not_written_at_all()
    {
        using var stream = new MemoryStream();
        // The string alone already holds MaximumFrameBytes characters, so with its quotes and
        // property name the encoded body is over the limit.
        var tooLarge = new ListSystemFontsRequest(new string('a', PlayoutProtocol.MaximumFrameBytes));

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            IpcFrameCodec.WriteAsync(stream, tooLarge, Json.ListSystemFontsRequest));
        // An empty stream shows the size is checked before anything, header included, is written.
        Assert.Equal(0, stream.Length);
    }
}
