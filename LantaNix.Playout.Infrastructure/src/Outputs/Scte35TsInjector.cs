using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>Generates the 32-bit SCTE-35 identifier for an ad break.</summary>
public static class Scte35SpliceIds
{
    /// <summary>
    /// Stable per block and broadcast date. The first four SHA-256 bytes are
    /// read as an unsigned big-endian integer; zero is reserved for
    /// "no event", so it is remapped deterministically to one.
    /// </summary>
    public static uint ForBreak(DateOnly broadcastDate, string blockId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(blockId);
        // Example: date 2024-03-01 and block " A1 " hash the text "2024-03-01|A1"; surrounding
        // whitespace does not change the identifier.
        var material = $"{broadcastDate:yyyy-MM-dd}|{blockId.Trim()}";
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        var id = BinaryPrimitives.ReadUInt32BigEndian(digest);
        return id == 0 ? 1u : id;
    }
}

/// <summary>
/// Carries SCTE-35 splice_insert sections in an MPEG transport stream.
///
/// It identifies the source PMT by tracking the PAT, extends that PMT with
/// a CUEI registration descriptor and an SCTE-35 stream entry, and sends a
/// pending section right after it. A PMT already declaring an SCTE-35
/// stream is forwarded without any insertion.
/// </summary>
public sealed class Scte35TsInjector
{
    public const int PacketLength = 188;

    /// <summary>Conventional SCTE-35 PID.</summary>
    public const int DefaultScte35Pid = 0x1F0;

    private readonly int _scte35Pid;
    private readonly Queue<byte[]> _pendingSections = new();
    private int _pmtPid = -1;
    private byte _continuityCounter;
    private bool _rewriteUnsupported;

    public Scte35TsInjector(int scte35Pid = DefaultScte35Pid)
    {
        _scte35Pid = scte35Pid;
    }

    public long SectionsInjected { get; private set; }

    public bool RewriteUnsupported => _rewriteUnsupported;

    public void EnqueueSpliceInsert(
        uint eventId, bool outOfNetwork, double? breakDurationSeconds)
        => _pendingSections.Enqueue(
            BuildSpliceInsertSection(eventId, outOfNetwork, breakDurationSeconds));

    /// <summary>
    /// Writes the packet (whole or transformed) into <paramref name="output"/>
    /// and returns the number of bytes written — 188, 376 when a section
    /// packet is added after the tracked PMT, or the input length when it is
    /// not a transport packet.
    /// </summary>
    public int Process(ReadOnlySpan<byte> packet, Span<byte> output)
    {
        // Anything that is not a single sync-prefixed 188-byte packet passes through unchanged, so
        // output must hold at least the input length.
        if (packet.Length != PacketLength || packet[0] != 0x47)
        {
            packet.CopyTo(output);
            return packet.Length;
        }

        var pid = ((packet[1] & 0x1F) << 8) | packet[2];
        var unitStart = (packet[1] & 0x40) != 0;

        // Only the first non-zero program in the PAT is tracked.
        if (pid == 0 && unitStart) ReadPatForPmtPid(packet);

        // After one PMT fails to fit, rewriting stops for good and packets pass through.
        if (!_rewriteUnsupported && pid == _pmtPid && unitStart)
        {
            if (TryRewritePmt(packet, output))
            {
                var written = PacketLength;
                // At most one queued section follows each rewritten PMT, so output needs room for
                // 376 bytes.
                if (_pendingSections.Count > 0)
                {
                    var section = _pendingSections.Dequeue();
                    WriteSectionPacket(section, output[PacketLength..]);
                    SectionsInjected++;
                    written += PacketLength;
                }

                return written;
            }

            _rewriteUnsupported = true;
        }

        packet.CopyTo(output);
        return PacketLength;
    }

    private void ReadPatForPmtPid(ReadOnlySpan<byte> packet)
    {
        var payload = PayloadOffset(packet);
        if (payload < 0 || payload + 1 >= PacketLength) return;
        var table = payload + 1 + packet[payload];
        const int HeaderEnd = 8;
        const int CrcEnd = 4;
        if (table + HeaderEnd >= PacketLength || packet[table] != 0x00) return;

        var sectionLength = ((packet[table + 1] & 0x0F) << 8) | packet[table + 2];
        var entries = table + 8;
        var end = table + 3 + sectionLength - CrcEnd;
        for (var offset = entries; offset + 4 <= end && offset + 4 <= PacketLength;
             offset += 4)
        {
            var program = (packet[offset] << 8) | packet[offset + 1];
            if (program == 0) continue; // network_PID
            _pmtPid = ((packet[offset + 2] & 0x1F) << 8) | packet[offset + 3];
            return;
        }
    }

    /// <summary>
    /// Rewrites the tracked source PMT, which must fit one packet: the
    /// registration descriptor is appended to the program info descriptors,
    /// the SCTE-35 stream entry after the existing es_info entries, and the
    /// packet is padded after the new CRC with 0xFF.
    /// Returns false when the rewritten table would not fit.
    /// </summary>
    private bool TryRewritePmt(ReadOnlySpan<byte> packet, Span<byte> output)
    {
        const int SectionLengthOffset = 1;
        const int ProgramInfoLength = 10;
        const int CrcLength = 4;

        var payload = PayloadOffset(packet);
        if (payload < 0 || payload + 1 >= PacketLength) return false;
        var pointer = packet[payload];
        var table = payload + 1 + pointer;
        if (table + 12 >= PacketLength || packet[table] != 0x02) return false;

        var sectionLength = ((packet[table + SectionLengthOffset] & 0x0F) << 8)
            | packet[table + SectionLengthOffset + 1];
        var tableEnd = table + 3 + sectionLength;
        if (tableEnd > PacketLength) return false;

        var programInfoLength = ((packet[table + ProgramInfoLength] & 0x0F) << 8)
            | packet[table + ProgramInfoLength + 1];
        var entries = table + 12 + programInfoLength;
        var crcStart = tableEnd - CrcLength;

        // A PMT already carrying the SCTE-35 PID is already signalled.
        var cursor = entries;
        while (cursor + 5 <= crcStart)
        {
            var es = ((packet[cursor + 1] & 0x1F) << 8) | packet[cursor + 2];
            var es_info = ((packet[cursor + 3] & 0x0F) << 8) | packet[cursor + 4];
            // Stream type 0x86 or the configured PID in any entry counts as existing signalling.
            if (es == _scte35Pid || packet[cursor] == 0x86)
            {
                packet.CopyTo(output);
                return true;
            }

            cursor += 5 + es_info;
        }

        // registration_descriptor("CUEI") tells demultiplexers the payload
        // private data is SCTE-35.
        Span<byte> descriptor = [0x05, 0x04, (byte)'C', (byte)'U', (byte)'E', (byte)'I'];
        Span<byte> entry =
        [
            0x86,
            (byte)(0xE0 | (_scte35Pid >> 8)), (byte)_scte35Pid,
            0xF0, 0x00
        ];
        var growth = descriptor.Length + entry.Length;
        // Growth is 11 bytes: six for the descriptor, five for the stream entry.
        if (tableEnd + growth > PacketLength) return false;

        packet[..entries].CopyTo(output);
        descriptor.CopyTo(output[entries..]);
        // Existing es_info entries shift right by the descriptor length; the new entry lands after
        // them, where the old CRC was.
        packet[entries..crcStart].CopyTo(
            output[(entries + descriptor.Length)..]);
        entry.CopyTo(output[(crcStart + descriptor.Length)..]);

        var programInfoLengthValue = programInfoLength + descriptor.Length;
        output[table + 10] = (byte)((packet[table + 10] & 0xF0)
            | (programInfoLengthValue >> 8));
        output[table + 11] = (byte)programInfoLengthValue;
        var newSectionLength = sectionLength + growth;
        output[table + 1] = (byte)((packet[table + 1] & 0xF0) | (newSectionLength >> 8));
        output[table + 2] = (byte)newSectionLength;

        var newCrcStart = crcStart + growth;
        var newCrc = Crc32Mpeg2(output[table..newCrcStart]);
        BinaryPrimitives.WriteUInt32BigEndian(output[newCrcStart..], newCrc);
        output[(newCrcStart + CrcLength)..PacketLength].Fill(0xFF);
        return true;
    }

    private void WriteSectionPacket(byte[] section, Span<byte> output)
    {
        output[0] = 0x47;
        output[1] = (byte)(0x40 | (_scte35Pid >> 8));
        output[2] = (byte)_scte35Pid;
        // Payload-only adaptation; the counter wraps through 0..15 per injected packet.
        output[3] = (byte)(0x10 | (_continuityCounter & 0x0F));
        _continuityCounter++;
        output[4] = 0x00; // pointer_field
        section.CopyTo(output[5..]);
        output[(5 + section.Length)..PacketLength].Fill(0xFF);
    }

    /// <summary>
    /// When a break duration is given, the section carries it as a 33-bit
    /// 90 kHz duration with auto_return set.
    /// </summary>
    internal static byte[] BuildSpliceInsertSection(
        uint eventId, bool outOfNetwork, double? breakDurationSeconds)
    {
        // splice_insert(): event_id(32) + cancel(1)+rsv(7) + flags(1)
        // [+ break_duration(5)] + unique_program_id(16) + avail_num(8)
        // + avails_expected(8).
        var spliceBodyLength = 4 + 1 + 1
            + (breakDurationSeconds.HasValue ? 5 : 0) + 4;
        // Example: with a duration, body is 15, section_length is 11+15+2+4 = 32, array is 35
        // bytes.
        var sectionLength = 11 + spliceBodyLength + 2 + 4;
        var section = new byte[3 + sectionLength];
        var offset = 0;
        section[offset++] = 0xFC;
        section[offset++] = (byte)(0x30 | (sectionLength >> 8));
        section[offset++] = (byte)sectionLength;
        section[offset++] = 0x00; // protocol_version
        offset += 5; // encrypted_packet, encryption_algorithm,
                     // pts_adjustment(33)
        section[offset++] = 0x00; // cw_index
        section[offset++] = 0xFF; // tier (high 12 bits)
        section[offset++] = (byte)(0xF0 | (spliceBodyLength >> 8));
        section[offset++] = (byte)spliceBodyLength;
        section[offset++] = 0x05; // splice_insert
        BinaryPrimitives.WriteUInt32BigEndian(section.AsSpan(offset), eventId);
        offset += 4;
        section[offset++] = 0x7F; // cancel=0 + 7 reserved bits
        section[offset++] = (byte)((outOfNetwork ? 0x80 : 0)
            | 0x40 // program_splice_flag
            | (breakDurationSeconds.HasValue ? 0x20 : 0)
            | 0x10 // splice_immediate_flag
            | 0x0F);

        if (breakDurationSeconds is { } seconds)
        {
            // Example: 30 seconds gives 2,700,000 ticks; bit 32 goes in the auto_return byte, the
            // low 32 bits follow.
            var pts = (long)Math.Round(seconds * 90000);
            section[offset++] = (byte)(0xFE | ((pts >> 32) & 0x01)); // auto_return
            BinaryPrimitives.WriteUInt32BigEndian(section.AsSpan(offset), (uint)pts);
            offset += 4;
        }

        offset += 2; // unique_program_id
        section[offset++] = 0x00; // avail_num
        section[offset++] = 0x00; // avails_expected
        offset += 2; // descriptor_loop_length

        var crc = Crc32Mpeg2(section.AsSpan(0, offset));
        BinaryPrimitives.WriteUInt32BigEndian(section.AsSpan(offset), crc);
        return section;
    }

    private static int PayloadOffset(ReadOnlySpan<byte> packet)
    {
        var adaptation = (packet[3] >> 4) & 0x03;
        if ((adaptation & 0x01) == 0) return -1; // no payload
        // With an adaptation field, its length byte at offset 4 is skipped too.
        return (adaptation & 0x02) == 0 ? 4 : 5 + packet[4];
    }

    /// <summary>Poly 0x04C11DB7, initial value 0xFFFFFFFF, no reflection or
    /// final XOR (ISO/IEC 13818-1 Annex B).</summary>
    internal static uint Crc32Mpeg2(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var value in data)
        {
            // Bytes enter MSB-first; the result is written big-endian straight after the covered
            // data.
            crc ^= (uint)value << 24;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 0x80000000u) != 0 ? (crc << 1) ^ 0x04C11DB7u : crc << 1;
        }

        return crc;
    }
}
