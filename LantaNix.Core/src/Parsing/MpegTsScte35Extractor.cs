using System;
using System.Collections.Generic;

namespace LantaNix.Core.Parsing
{
    /// <summary>
    /// Extracts SCTE-35 section bytes from an MPEG-TS byte stream.
    /// Feed raw SRT-TS chunks via Push(); complete section byte arrays are returned.
    /// Uses a global transport-layer buffer to recover from packet boundary issues.
    /// </summary>
    public sealed class MpegTsScte35Extractor
    {
        private readonly List<byte> _transport = new();

        private sealed class PidState
        {
            public int? LastContinuity { get; set; }
            public List<byte> Buffer { get; } = new();
            public bool CarriesSections { get; set; }
        }

        private readonly Dictionary<int, PidState> _pids = new();

        private const int PacketSize = 188;
        private const byte SyncByte = 0x47;

        /// <summary>
        /// Feed incoming bytes. Returns any complete SCTE-35 section byte[] arrays found.
        /// May return zero or more per call.
        /// </summary>
        public IReadOnlyList<byte[]> Push(ReadOnlySpan<byte> bytes)
        {
            foreach (byte b in bytes)
                _transport.Add(b);

            var result = new List<byte[]>();

            while (_transport.Count >= PacketSize)
            {
                // Must start at a valid sync byte, and the *next* packet must also start with sync
                if (_transport[0] != SyncByte ||
                    (_transport.Count >= PacketSize * 2 && _transport[PacketSize] != SyncByte))
                {
                    int syncAt = FindSync();
                    if (syncAt < 0)
                    {
                        // Keep up to 187 trailing bytes in case sync straddles a chunk
                        int keepFrom = Math.Max(0, _transport.Count - (PacketSize - 1));
                        if (keepFrom > 0)
                            _transport.RemoveRange(0, keepFrom);
                        break;
                    }
                    _transport.RemoveRange(0, syncAt);
                    if (_transport.Count < PacketSize) break;
                }

                var packet = _transport.GetRange(0, PacketSize).ToArray();
                _transport.RemoveRange(0, PacketSize);

                ProcessPacket(packet, result);
            }

            return result;
        }

        /// <summary>Find the next valid sync byte that can produce a full packet.</summary>
        private int FindSync()
        {
            for (int i = 1; i < _transport.Count; i++)
            {
                if (_transport[i] == SyncByte &&
                    (i + PacketSize >= _transport.Count || _transport[i + PacketSize] == SyncByte))
                    return i;
            }
            return -1;
        }

        private void ProcessPacket(byte[] packet, List<byte[]> result)
        {
            // TS packet is always exactly 188 bytes
            bool pusi = (packet[1] & 0x40) != 0;
            int pid = ((packet[1] & 0x1F) << 8) | packet[2];
            int adaptationField = (packet[3] >> 4) & 0x03;
            int continuity = packet[3] & 0x0F;

            if (adaptationField != 1 && adaptationField != 3)
                return;

            int payloadOffset = 4;
            if (adaptationField == 3)
            {
                payloadOffset += 1 + packet[payloadOffset];
                if (payloadOffset >= PacketSize) return;
            }

            // Get or create per-PID state
            if (!_pids.TryGetValue(pid, out var state))
                _pids[pid] = state = new PidState();

            // Handle continuity counter loss — discard partial section
            if (state.LastContinuity.HasValue)
            {
                int expected = (state.LastContinuity.Value + 1) & 0x0F;
                if (continuity != expected)
                    state.Buffer.Clear();
            }
            state.LastContinuity = continuity;

            // A unit starting with the PES start code prefix is media, not a section
            if (pusi)
                state.CarriesSections = !(payloadOffset + 2 < PacketSize &&
                    packet[payloadOffset] == 0x00 && packet[payloadOffset + 1] == 0x00 && packet[payloadOffset + 2] == 0x01);
            if (!state.CarriesSections)
                return;

            if (pusi)
            {
                int pointerField = packet[payloadOffset++];
                int payloadStart = payloadOffset;
                int pointerLength = Math.Min(pointerField, PacketSize - payloadStart);

                if (pointerLength > 0)
                {
                    // Close out the current partial section using the pointer bytes
                    if (state.Buffer.Count > 0)
                        AppendPayload(state, packet.AsSpan(payloadStart, pointerLength), result);
                }

                payloadOffset = payloadStart + pointerLength;

                // Start fresh for any new section
                if (state.Buffer.Count > 0)
                    state.Buffer.Clear();
            }

            // Append remaining payload bytes
            if (payloadOffset < PacketSize)
                AppendPayload(state, packet.AsSpan(payloadOffset), result);
        }

        private static void AppendPayload(PidState state, ReadOnlySpan<byte> payload, List<byte[]> result)
        {
            foreach (byte b in payload)
            {
                if (state.Buffer.Count == 0)
                {
                    // Waiting for SCTE-35 table ID (0xFC)
                    if (b == 0xFC)
                        state.Buffer.Add(b);
                    continue;
                }

                state.Buffer.Add(b);

                // Parse total section length once we have the 3-byte header
                if (state.Buffer.Count >= 3)
                {
                    int sectionLength = ((state.Buffer[1] & 0x0F) << 8) | state.Buffer[2];

                    // Accept section_length 11-4093 only
                    if (sectionLength < 11 || sectionLength > 4093)
                    {
                        state.Buffer.Clear();
                        continue;
                    }

                    int totalLength = 3 + sectionLength;
                    if (state.Buffer.Count == totalLength)
                    {
                        result.Add(state.Buffer.ToArray());
                        state.Buffer.Clear();
                    }
                    else if (state.Buffer.Count > totalLength)
                    {
                        // Corrupt/oversized — discard
                        state.Buffer.Clear();
                    }
                }
            }
        }
    }
}
