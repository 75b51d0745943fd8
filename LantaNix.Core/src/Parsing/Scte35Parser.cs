/*
 * Decodes SCTE-35 splice_info_section bytes into a Scte35Event: TryParse scans a byte window for
 * the 0xFC table ID and passes each candidate to ParseSection, returning the first one that
 * parses. ParseSection reads the fixed header (section length, encrypted flag, 33-bit PTS
 * adjustment, command length and type) and, for splice_insert only, the event ID, the
 * out-of-network and immediate flags and an optional break duration. Short, malformed or encrypted
 * sections yield null, while a splice_insert body cut short yields a partly filled event.
 */
namespace LantaNix.Core.Parsing
{
    /// <summary>
    /// Fields beyond CommandType and PtsAdjustment keep their defaults unless the command is a
    /// splice_insert with enough bytes to read them.
    /// </summary>
    public sealed class Scte35Event
    {
        public Scte35CommandType CommandType { get; set; }
        public uint SpliceEventId { get; set; }
        public bool IsAdStart { get; set; }      // true = splice_insert with OUT_of_network
        public bool IsImmediate { get; set; }    // splice_immediate_flag
        public double? BreakDurationSeconds { get; set; }
        /// <summary>
        /// Kept as the raw 33-bit field, not converted to seconds.
        /// </summary>
        public long PtsAdjustment { get; set; }
    }

    public static class Scte35Parser
    {
        private const byte Scte35TableId = 0xFC;

        /// <summary>
        /// Try to parse a complete SCTE-35 section from the provided byte stream window.
        /// Returns null if the data is not yet complete or doesn't contain a valid section.
        /// </summary>
        public static Scte35Event? TryParse(byte[] buffer, int offset, int length)
        {
            try
            {
                // Scan the raw bytes for the 0xFC table ID marker
                for (int i = offset; i < offset + length - 3; i++)
                {
                    // The loop bound leaves at least four bytes from i onward, and a 0xFC that
                    // fails to parse does not end the scan, since a later byte may start a valid
                    // section.
                    if (buffer[i] == Scte35TableId)
                    {
                        var ev = ParseSection(buffer, i, (offset + length) - i);
                        if (ev != null) return ev;
                    }
                }
                return null;
            }
            catch { return null; }
        }

        private static Scte35Event? ParseSection(byte[] data, int offset, int available)
        {
            // Section header: table_id(1) + section_syntax_indicator + private + reserved + section_length(2)
            // Encrypted bit(1) + pts_adjustment(33) + cw_index(8) + tier(12) + splice_command_length(12) + splice_command_type(8)

            if (available < 15) return null; // Too little data

            int pos = offset;

            byte tableId = data[pos++];
            if (tableId != Scte35TableId) return null;

            // section_syntax_indicator = 1, private_indicator = 0, reserved = 11
            int sectionLength = (data[pos] & 0x0F) << 8 | data[pos + 1];
            pos += 2;

            // Total bytes = 3 + sectionLength
            if (sectionLength < 11 || pos + sectionLength > offset + available) return null;

            // Protocol version and cw_index are read only to move pos forward; their values are
            // not used.
            byte protocolVersion = data[pos++];
            _ = protocolVersion;

            // Encrypted bit
            bool encrypted = (data[pos] & 0x80) != 0;
            if (encrypted) return null; // Can't parse encrypted sections

            // pts_adjustment: 33 bits (40 bits total with reserved)
            long pts = ((long)(data[pos] & 0x01)) << 32 |
                       (long)data[pos + 1] << 24 |
                       (long)data[pos + 2] << 16 |
                       (long)data[pos + 3] << 8 |
                       data[pos + 4];
            // The encrypted flag and the top PTS bit share the first of these five bytes, so pos
            // moves only now; for example bytes 01 00 00 00 00 give PtsAdjustment 4294967296.
            pos += 5;

            byte cwIndex = data[pos++];
            _ = cwIndex;

            // tier: 12 bits, splice_command_length: 12 bits
            int spliceCommandLength = (data[pos + 1] & 0x0F) << 8 | data[pos + 2];
            // Skips the three bytes of tier and command length; the 12-bit length is the low
            // nibble of the second byte followed by the third byte.
            pos += 3;

            if (pos >= offset + available) return null;

            byte spliceCommandType = data[pos++];

            // Build event
            var ev = new Scte35Event
            {
                PtsAdjustment = pts,
                CommandType = spliceCommandType switch
                {
                    0x00 => Scte35CommandType.SpliceNull,
                    0x05 => Scte35CommandType.SpliceInsert,
                    0x06 => Scte35CommandType.TimeSignal,
                    0x07 => Scte35CommandType.BandwidthReservation,
                    _ => Scte35CommandType.Unknown
                }
            };

            // Other command types, or a splice_insert claiming fewer than five bytes, return with
            // only type and PTS set.
            if (ev.CommandType == Scte35CommandType.SpliceInsert && spliceCommandLength >= 5)
            {
                // A body truncated before the event ID and flags returns the event with only type
                // and PTS filled.
                if (pos + 5 > offset + available) return ev;

                ev.SpliceEventId = (uint)data[pos] << 24 |
                                   (uint)data[pos + 1] << 16 |
                                   (uint)data[pos + 2] << 8 |
                                   data[pos + 3];
                pos += 4;

                bool spliceEventCancel = (data[pos] & 0x80) != 0;
                pos++; // skip flags byte

                // A cancelled event carries no further fields here, so IsAdStart, IsImmediate and
                // the duration stay at their defaults.
                if (!spliceEventCancel && pos + 1 <= offset + available)
                {
                    // bit 7: out_of_network_indicator
                    ev.IsAdStart = (data[pos] & 0x80) != 0;
                    bool programSpliceFlag = (data[pos] & 0x40) != 0;
                    bool durationFlag = (data[pos] & 0x20) != 0;
                    ev.IsImmediate = (data[pos] & 0x10) != 0; // splice_immediate_flag is bit 4
                    pos++;

                    // For a program splice that is not immediate, splice_time is skipped: five
                    // bytes when time_specified_flag is set, otherwise one.
                    if (programSpliceFlag && !ev.IsImmediate && pos < offset + available)
                    {
                        // time_specified_flag
                        bool timeSpecifiedFlag = (data[pos] & 0x80) != 0;
                        pos += timeSpecifiedFlag ? 5 : 1;
                    }

                    if (durationFlag && pos + 5 <= offset + available)
                    {
                        // break_duration: auto_return (1) reserved (6) duration (33)
                        long durTicks = ((long)(data[pos] & 0x01)) << 32 |
                                        (long)data[pos + 1] << 24 |
                                        (long)data[pos + 2] << 16 |
                                        (long)data[pos + 3] << 8 |
                                        data[pos + 4];
                        // Duration is in 90 kHz ticks; for example 2700000 ticks gives 30 seconds.
                        ev.BreakDurationSeconds = durTicks / 90000.0;
                    }
                }
            }

            return ev;
        }
    }
}
