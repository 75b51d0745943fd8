/*
 * Frames JSON messages on a stream as a 4-byte little-endian length prefix followed by the UTF-8
 * JSON payload. WriteAsync serializes, checks the size, then writes the header, the payload and a
 * flush. ReadAsync reads the header, checks the length and reads exactly that many bytes before
 * deserializing with the supplied JsonTypeInfo. Both directions share the same size limit. An end
 * of stream before any header byte returns default; a cut-off header or payload throws.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace LantaNix.Playout.Contracts.Host;

public static class IpcFrameCodec
{
    private const int MaxFrameBytes = PlayoutProtocol.MaximumFrameBytes;

    public static async Task<T?> ReadAsync<T>(
        Stream stream,
        JsonTypeInfo<T> typeInfo,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(typeInfo);
        var header = new byte[sizeof(int)];
        // A return of 0 means the stream closed cleanly between frames, which is why it is kept
        // apart from a partial header.
        var headerReadCount = await ReadHeaderAsync(stream, header, cancellationToken);
        if (headerReadCount == 0)
        {
            return default;
        }

        if (headerReadCount != header.Length)
        {
            throw new EndOfStreamException("IPC stream ended in the middle of a frame header.");
        }

        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Header bytes 05 00 00 00 give 5. A fourth byte with its high bit set gives a negative
        // length, so it is rejected along with zero and oversized values.
        if (payloadLength is <= 0 or > MaxFrameBytes)
        {
            throw new InvalidDataException($"IPC frame length {payloadLength} is outside the allowed range.");
        }

        var payload = GC.AllocateUninitializedArray<byte>(payloadLength);
        // ReadExactlyAsync throws if the stream ends before the buffer is full, so a truncated
        // frame never reaches the deserializer.
        await stream.ReadExactlyAsync(payload, cancellationToken);
        // A payload that is the JSON literal null is an error here, so default is only returned
        // for end of stream.
        return JsonSerializer.Deserialize(payload, typeInfo)
            ?? throw new JsonException("IPC frame deserialized to null.");
    }

    public static async Task WriteAsync<T>(
        Stream stream,
        T value,
        JsonTypeInfo<T> typeInfo,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(typeInfo);
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, typeInfo);
        // This uses the same limit as ReadAsync, so any frame the writer accepts is never refused
        // by the reader for size.
        if (payload.Length > MaxFrameBytes)
        {
            throw new InvalidDataException($"IPC payload exceeds {MaxFrameBytes} bytes.");
        }

        var header = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, cancellationToken);
        await stream.WriteAsync(payload, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    private static async Task<int> ReadHeaderAsync(
        Stream stream,
        byte[] header,
        CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < header.Length)
        {
            // AsMemory(total) carries on filling from where a short previous read stopped.
            var read = await stream.ReadAsync(header.AsMemory(total), cancellationToken);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }
}
