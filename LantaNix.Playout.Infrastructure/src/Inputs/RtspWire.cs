/*
 * Reads and writes RTSP messages on a stream. Reader pulls bytes through its own 8 KiB buffer and
 * returns either a Message with a start line, headers and body, or a frame Message with only
 * Channel and Body set. Bytes buffered past one message are kept for the next ReadAsync, so a
 * single Reader must own the reading side. The writers hold a caller-supplied semaphore around
 * their writes, so writers sharing it never interleave bytes.
 */
using System.Linq;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Inputs;

/// <summary>Parses an RFC 2326 request or status line and its headers, bounded to 32 KiB up to the terminator.
/// Duplicate ordinary fields are rejected while the repeatable authenticate challenges remain ordered.
/// Reads exactly Content-Length bytes, up to 256 KiB, after the header terminator, and returns interleaved
/// channel frames separately.</summary>
internal static class RtspWire
{
    /// <summary>
    /// The encoder omits a byte-order mark and throws on invalid bytes or lone surrogates instead
    /// of substituting characters.
    /// </summary>
    internal static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);

    internal sealed class Message(string line, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> headers, byte[] body)
    {
        internal string Line { get; } = line;
        internal System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> Headers { get; } = new(headers, System.StringComparer.OrdinalIgnoreCase);
        internal byte[] Body { get; set; } = body;
        internal byte? Channel { get; init; }
        /// <summary>
        /// Returns null when the header is absent and throws when it has more than one value.
        /// </summary>
        internal string? One(string name) => Headers.TryGetValue(name, out var values) ? values.Count == 1 ? values[0] : throw Invalid() : null;
        /// <summary>
        /// NumberStyles.None accepts digits only, so a sign or padding around CSeq is rejected.
        /// </summary>
        internal int Sequence => int.TryParse(One("CSeq"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : throw Invalid();
        /// <summary>
        /// Needs exactly three digits after "RTSP/1.0 ", followed by the end or a space. "RTSP/1.0
        /// 200 OK" gives 200, while "RTSP/1.0 2000" is rejected.
        /// </summary>
        internal int Status => Line.StartsWith("RTSP/1.0 ", System.StringComparison.Ordinal) && Line.Length >= 12 && (Line.Length == 12 || Line[12] == ' ')
            && int.TryParse(Line.AsSpan(9, 3), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var status) ? status : throw Invalid();
        internal bool TryRequest(out string method, out string target)
        {
            method = target = "";
            var line = Line.Split(' ');
            // Methods must be 1–64 token characters. A leading '$' is refused separately because
            // '$' is a token character yet marks an interleaved frame.
            if (line.Length != 3 || line[2] != "RTSP/1.0" || line[0] is not { Length: > 0 and <= 64 } || line[0][0] == '$' || !line[0].All(c => char.IsAsciiLetterOrDigit(c) || "!#$%&'*+-.^_`|~".Contains(c)))
                return false;
            method = line[0];
            target = line[1];
            return true;
        }
        /// <summary>
        /// Formatting a message never prints its line, headers or body.
        /// </summary>
        public override string ToString() => "RTSP message ([redacted])";
    }

    internal sealed class Reader(System.IO.Stream stream)
    {
        private readonly byte[] _buffer = new byte[8192];
        private int _at, _length;
        private async System.Threading.Tasks.ValueTask<byte> ByteAsync(System.Threading.CancellationToken token)
        {
            // When the buffer is used up it refills. The assignment resets _at to 0, and a
            // zero-byte read means the stream ended.
            if (_at == _length && (_length = await stream.ReadAsync(_buffer, token)) == (_at = 0))
                throw new System.IO.EndOfStreamException();
            return _buffer[_at++];
        }
        internal async System.Threading.Tasks.Task<Message> ReadAsync(System.Threading.CancellationToken token)
        {
            byte first = await ByteAsync(token);
            if (first == (byte)'$')
            {
                byte channel = await ByteAsync(token);
                // The frame length is a 16-bit big-endian value, and zero-length frames are
                // rejected.
                int size = await ByteAsync(token) << 8 | await ByteAsync(token);
                return size == 0 ? throw Invalid() : new Message("", new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(), await BodyAsync(size, token)) { Channel = channel };
            }
            var header = new byte[1 << 15];
            header[0] = first;
            int used = 1;
            // Copies bytes until the last four are CRLFCRLF or the 32 KiB buffer is full. A full
            // buffer without the terminator fails the check below.
            for (; used < header.Length && (header[used++] = await ByteAsync(token)) is var _ &&
                (used < 4 || !header.AsSpan(used - 4, 4).SequenceEqual("\r\n\r\n"u8));) { }
            if (!header.AsSpan(0, used).EndsWith("\r\n\r\n"u8))
                throw Invalid();
            var lines = StrictUtf8.GetString(header, 0, used - 4).Split("\r\n");
            // Rejects control characters in any line, so stray CR, LF or tab bytes, as well as
            // folded or empty header lines, are refused.
            if (lines[0].Length > 8192 || lines.Any(x => x.Any(char.IsControl)))
                throw Invalid();
            var headers = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                var split = line.IndexOf(':');
                // Field names are letters, digits and hyphens. The limit counts distinct names, so
                // once 64 exist every further line fails.
                if (split <= 0 || (!line[..split].All(c => char.IsAsciiLetterOrDigit(c) || c == '-') || headers.Count >= 64))
                    throw Invalid();
                string name = line[..split], value = line[(split + 1)..].Trim(' ');
                if (!headers.TryGetValue(name, out var values))
                    headers.Add(name, values = []);
                // Only WWW-Authenticate may repeat; its values keep their arrival order.
                if (values.Count != 0 && !name.Equals("WWW-Authenticate", System.StringComparison.OrdinalIgnoreCase))
                    throw Invalid();
                values.Add(value);
            }
            int length = 0;
            // Since duplicates were refused, the first value is the only one. A missing
            // Content-Length means an empty body.
            if (headers.TryGetValue("Content-Length", out var lengths) && (!int.TryParse(lengths[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out length) || length is < 0 or > 262_144))
                throw Invalid();
            return new(lines[0], headers, await BodyAsync(length, token));
        }
        private async System.Threading.Tasks.Task<byte[]> BodyAsync(int count, System.Threading.CancellationToken token)
        {
            var body = new byte[count];
            // Serves bytes already buffered first and reads the rest straight from the stream, so
            // bytes the Reader already consumed are neither lost nor reordered.
            int buffered = System.Math.Min(count, _length - _at);
            _buffer.AsSpan(_at, buffered).CopyTo(body);
            _at += buffered;
            if (buffered < count)
                await stream.ReadExactlyAsync(body.AsMemory(buffered), token);
            return body;
        }
    }

    internal static async System.Threading.Tasks.Task WriteAsync(System.IO.Stream stream, System.Threading.SemaphoreSlim gate, Message message, System.Threading.CancellationToken token)
    {
        var output = new System.Text.StringBuilder(message.Line).Append("\r\n");
        // Any stored Content-Length is skipped and rewritten from Body.Length, so the header
        // always matches the bytes sent.
        foreach (var header in message.Headers)
            if (!header.Key.Equals("Content-Length", System.StringComparison.OrdinalIgnoreCase))
                foreach (var value in header.Value)
                    output.Append(header.Key).Append(": ").Append(value).Append("\r\n");
        var bytes = StrictUtf8.GetBytes(output.Append("Content-Length: ").Append(message.Body.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n\r\n").ToString());
        // The bytes are encoded before the gate is taken, so the semaphore is held only for the
        // writes.
        await gate.WaitAsync(token);
        try
        {
            await stream.WriteAsync(bytes, token);
            if (message.Body.Length != 0)
                await stream.WriteAsync(message.Body, token);
        }
        finally { gate.Release(); }
    }

    internal static async System.Threading.Tasks.Task WriteFrameAsync(System.IO.Stream stream, System.Threading.SemaphoreSlim gate, byte channel, System.ReadOnlyMemory<byte> body, System.Threading.CancellationToken token)
    {
        // The length must fit the frame's 16-bit field, and zero is refused, just as Reader
        // refuses it.
        if (body.Length is 0 or > 65_535)
            throw Invalid();
        var header = new byte[] { (byte)'$', channel, 0, 0 };
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)body.Length);
        await gate.WaitAsync(token);
        try
        {
            await stream.WriteAsync(header, token);
            await stream.WriteAsync(body, token);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// For example, Response(200, 3) gives "RTSP/1.0 200 Response" with CSeq 3 and an empty body,
    /// and WriteAsync adds Content-Length: 0.
    /// </summary>
    internal static Message Response(int status, int sequence) => new($"RTSP/1.0 {status} Response",
        new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>
        {
            ["CSeq"] = [sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)]
        }, []);
    /// <summary>
    /// Every rejection raises the same fixed failure key.
    /// </summary>
    private static PreparedMediaSourceException Invalid() => AuthenticatedRtspRelay.SafeFailure("engine.live.rtsp.exchange_invalid");
}
