/*
 * Reads a stream of 188-byte MPEG transport packets, following the programme clock from PCR fields
 * and extracting SCTE-35 splice_insert marks from PES payloads on one data PID. Clock latches the
 * first PID that carries a PCR and builds a continuous 90 kHz count from then on, across 33-bit
 * wraparound. Payload strips the PES header, limits the bytes to the declared PES length, and
 * feeds them to Scte35SectionAssembler. That class rebuilds sections across packets and parses
 * them. ReadAheadAsync reports absolute clock times as fast as the stream yields data, while
 * ReadAsync paces the marks against wall time.
 */
using System.Diagnostics;
using System.IO;

namespace LantaNix.Playout.Infrastructure.Inputs;

internal sealed class Scte35ClockedTransportReader
{
    internal const int DataPid = 496;
    /// <summary>
    /// 2^33, the modulus of the 33-bit PCR base.
    /// </summary>
    private const long ClockWrap = 0x2_0000_0000L;
    private readonly int _dataPid;
    private int? _clockPid;
    private long _previousPcr;
    private long _elapsedPcr;
    private long _initialPcr;
    private int _pesRemaining;
    private readonly Scte35SectionAssembler _sections = new();

    private Scte35ClockedTransportReader(int dataPid = DataPid)
    {
        // Allowed values run from 32 to 8190.
        if (dataPid is < 32 or >= 8191) throw new ArgumentOutOfRangeException(nameof(dataPid));
        _dataPid = dataPid;
    }
    internal static async Task ReadAheadAsync(Stream stream, int dataPid, Action<TimeSpan, IReadOnlyList<Scte35Mark>> onPacket, CancellationToken token)
    {
        var reader = new Scte35ClockedTransportReader(dataPid);
        // Holds 32 packets; any partial packet left at the end is moved to the front and completed
        // by the next read.
        var buffer = new byte[188 * 32];
        var carry = 0;
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(carry), token);
            if (read == 0)
            {
                // A stream that ends partway through a packet is rejected, but one that ends on a
                // packet boundary finishes normally.
                if (carry != 0) throw new InvalidDataException("Truncated SCTE clock transport packet.");
                return;
            }
            var available = carry + read;
            var complete = available / 188 * 188;
            for (var offset = 0; offset < complete; offset += 188)
            {
                var packet = buffer.AsSpan(offset, 188);
                var firstPcr = reader.Clock(packet);
                var marks = reader.Payload(packet);
                // The timestamp includes the initial PCR, so it is absolute programme time. A
                // packet is reported only if it carried a PCR on the latched PID or produced
                // marks.
                if (firstPcr.HasValue || marks.Count != 0) onPacket(TimeSpan.FromSeconds((reader._initialPcr + reader._elapsedPcr) / 90000d), marks);
            }

            carry = available - complete;
            if (carry != 0) buffer.AsSpan(complete, carry).CopyTo(buffer);
        }
    }

    internal static async Task ReadAsync(Stream stream, Action<Scte35Mark> onMark, CancellationToken token, Func<TimeSpan, CancellationToken, ValueTask>? waitUntil = null)
    {
        var reader = new Scte35ClockedTransportReader();
        var wall = new Stopwatch();
        // The default pacer starts its stopwatch at the first PCR, whose elapsed value is zero, so
        // later PCRs wait until the same amount of wall time has passed.
        waitUntil ??= async (target, cancellationToken) =>
        {
            if (!wall.IsRunning) wall.Start();
            var delay = target - wall.Elapsed;
            if (delay > TimeSpan.Zero) await Task.Delay(delay, cancellationToken);
        };

        var packet = new byte[188];
        while (true)
        {
            var read = await stream.ReadAtLeastAsync(packet, 188, throwOnEndOfStream: false, cancellationToken: token);
            if (read == 0) return;
            if (read != 188) throw new InvalidDataException("Truncated SCTE clock transport packet.");
            // The wait happens before that packet's marks are delivered, so each mark goes out no
            // earlier than its clock time.
            if (reader.Clock(packet) is { } pcr) await waitUntil(pcr, token);
            foreach (var mark in reader.Payload(packet)) onMark(mark);
        }
    }

    private TimeSpan? Clock(ReadOnlySpan<byte> packet)
    {
        // Needs the 0x47 sync byte, a clear transport-error bit and clear scrambling bits.
        if (packet[0] != 0x47 || (packet[1] & 0x80) != 0 || (packet[3] & 0xc0) != 0) throw new InvalidDataException("Invalid SCTE clock transport packet.");
        if ((packet[3] & 0x20) == 0) return null;
        int adaptationLength = packet[4];
        if (adaptationLength > 183) throw new InvalidDataException("Invalid SCTE clock adaptation field.");
        if (adaptationLength < 1 || (packet[5] & 0x10) == 0) return null;
        if (adaptationLength < 7) throw new InvalidDataException("Truncated SCTE transport PCR.");
        int pid = ((packet[1] & 0x1f) << 8) | packet[2];
        // PCRs from any other PID are ignored once the clock PID is latched.
        if (_clockPid is { } existingClockPid && pid != existingClockPid) return null;
        // Builds the 33-bit PCR base from bytes 6 to 10 and drops the 9-bit extension.
        long pcr = ((long)packet[6] << 25) | ((long)packet[7] << 17) | ((long)packet[8] << 9) | ((long)packet[9] << 1) | packet[10] >> 7;
        if (_clockPid is null)
        {
            _clockPid = pid;
            // A first value above 2^32 becomes negative, so that a clock starting just before the
            // wrap stays continuous.
            _initialPcr = pcr > 0x1_0000_0000L ? pcr - ClockWrap : pcr;
        }
        else
        {
            // The modular difference handles wraparound. From previous 0x1_FFFF_FF00 to new 0x100,
            // delta is 0x200.
            var delta = (pcr - _previousPcr + ClockWrap) % ClockWrap;
            // A forward step of more than half the 33-bit range is treated as the clock moving
            // backwards.
            if (delta > 0x1_0000_0000L) throw new InvalidDataException("SCTE transport PCR moved backwards.");
            _elapsedPcr = checked(_elapsedPcr + delta);
        }
        _previousPcr = pcr;
        return TimeSpan.FromSeconds(_elapsedPcr / 90000d);
    }

    private IReadOnlyList<Scte35Mark> Payload(ReadOnlySpan<byte> packet)
    {
        var pid = ((packet[1] & 0x1f) << 8) | packet[2];
        if (pid != _dataPid || (packet[3] & 0x10) == 0) return [];

        // Payload starts after the 4-byte header and any adaptation field, which is its length
        // byte plus that many bytes.
        var offset = (packet[3] & 0x20) == 0 ? 4 : 4 + 1 + packet[4];
        if (offset >= 188) return [];
        var payload = packet[offset..];
        if ((packet[1] & 0x40) != 0)
        {
            // At a payload unit start, this needs the 00 00 01 start code and the '10' marker bits
            // in byte 6.
            if (payload.Length < 9 || payload[0] != 0 || payload[1] != 0 || payload[2] != 1 || (payload[6] & 0xc0) != 0x80) throw new InvalidDataException("Invalid SCTE transport PES header.");
            int headerLength = 9 + payload[8];
            int declaredLength = (payload[4] << 8) | payload[5];
            if (headerLength > payload.Length || (declaredLength != 0 && declaredLength < headerLength - 6)) throw new InvalidDataException("Truncated SCTE transport PES header.");
            // PES_packet_length counts bytes after byte 6, so the header bytes past it are
            // subtracted. For example, declared 40 and header 14 leave 32. A length of 0 means
            // unbounded.
            _pesRemaining = declaredLength == 0 ? int.MaxValue : declaredLength - (headerLength - 6);
            payload = payload[headerLength..];
        }
        // Bytes that come before the first PES start, or after a PES has been fully consumed, are
        // ignored.
        if (_pesRemaining == 0) return [];
        if (_clockPid is null) throw new InvalidDataException("SCTE section arrived without a programme PCR clock.");
        var count = Math.Min(_pesRemaining, payload.Length);
        _pesRemaining -= count;
        return _sections.Feed(payload[..count]);
    }
}
public sealed record Scte35Mark(uint EventId, bool IsAdStart, bool IsImmediate, double? BreakDurationSeconds);

public sealed class Scte35SectionAssembler
{
    private const byte TableId = 0xfc;
    private const int MaximumSectionBytes = 4096;
    private readonly List<byte> _buffer = [];

    public IReadOnlyList<Scte35Mark> Feed(ReadOnlySpan<byte> data)
    {
        foreach (var value in data) _buffer.Add(value);
        List<Scte35Mark>? marks = null;
        while (true)
        {
            // Bytes before the next 0xfc table id are discarded, which resyncs after junk or a
            // lost section.
            var start = _buffer.IndexOf(TableId);
            if (start < 0)
            {
                _buffer.Clear();
                break;
            }
            if (start > 0) _buffer.RemoveRange(0, start);
            if (_buffer.Count < 3) break;
            var length = ((_buffer[1] & 0x0f) << 8) | _buffer[2];
            var total = 3 + length;
            // An implausible length means the 0xfc byte was not a real section start, so only that
            // byte is dropped and the scan runs again.
            if (length < 11 || total > MaximumSectionBytes) { _buffer.RemoveAt(0); continue; }
            // A partial section stays buffered until later feeds complete it.
            if (_buffer.Count < total) break;
            var mark = ParseSection([.. _buffer.GetRange(0, total)]);
            _buffer.RemoveRange(0, total);
            if (mark is not null) (marks ??= []).Add(mark);
        }
        return marks ?? (IReadOnlyList<Scte35Mark>)Array.Empty<Scte35Mark>();
    }

    private static Scte35Mark? ParseSection(byte[] section)
    {
        try
        {
            var offset = 3;
            offset++;
            // Sections with the encrypted_packet bit set yield no mark.
            if ((section[offset] & 0x80) != 0) return null;
            offset += 5;
            offset++;
            offset += 3;
            // The offset skips protocol_version, the encryption and pts_adjustment bytes,
            // cw_index, and tier/splice_command_length, landing on splice_command_type, where only
            // splice_insert (0x05) is accepted.
            if (section[offset++] != 0x05) return null;
            var eventId = ((uint)section[offset] << 24) | ((uint)section[offset + 1] << 16) | ((uint)section[offset + 2] << 8) | section[offset + 3];
            offset += 4;
            var cancelled = (section[offset] & 0x80) != 0;
            offset++;
            // Cancelled events yield no mark.
            if (cancelled) return null;
            var flags = section[offset++];
            var isStart = (flags & 0x80) != 0;
            var programSplice = (flags & 0x40) != 0;
            var durationFollows = (flags & 0x20) != 0;
            var immediate = (flags & 0x10) != 0;
            // A splice_time with time_specified_flag set takes 5 bytes; otherwise it takes 1.
            if (programSplice && !immediate) offset += (section[offset] & 0x80) != 0 ? 5 : 1;
            double? duration = null;
            if (durationFollows)
            {
                // Takes the 33-bit duration from the low bit of the first byte plus four bytes,
                // skipping auto_return and the reserved bits.
                var durationTicks = ((long)(section[offset] & 1) << 32) | ((long)section[offset + 1] << 24) | ((long)section[offset + 2] << 16) | ((long)section[offset + 3] << 8) | section[offset + 4];
                duration = durationTicks / 90000.0;
                offset += 5;
            }
            return new Scte35Mark(eventId, isStart, immediate, duration);
        }
        catch (IndexOutOfRangeException)
        {
            // A section too short for the fields its flags announce is treated as no mark rather
            // than an error.
            return null;
        }
    }
}
