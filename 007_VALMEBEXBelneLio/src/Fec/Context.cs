using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Fec
{
    /// <summary>
    /// ULPFEC (RFC 5109) maths: builds FEC packets from RTP media packets and recovers a lost
    /// media packet from an FEC packet and the other packets it protects.
    /// FEC packet body: FEC header (10 bytes), level 0 header (protection length, 16- or 48-bit mask), XOR of payloads.
    /// </summary>
    public class Context
    {
        /// <summary>
        /// The most media packets one FEC packet can protect (48-bit mask).
        /// </summary>
        public const int MaxMediaPackets = 48;

        internal const int RtpHeaderLength = 12;
        internal const int FecHeaderLength = 10;

        /// <summary>
        /// Gets the number of FEC packets for a number of media packets and a protection factor
        /// (0-255, the share of FEC packets in 1/256), at least one when the factor is not zero.
        /// </summary>
        public static int GetFecPacketCount(int mediaPacketCount, int protectionFactor)
        {
            // Rounds to nearest; for example, 10 packets at factor 51 give (510 + 128) >> 8 = 2
            // FEC packets.
            var count = (mediaPacketCount * protectionFactor + 128) >> 8;
            if (protectionFactor > 0 && count == 0)
            {
                count = 1;
            }
            // Never more FEC packets than media packets; a zero factor gives zero.
            return Math.Min(count, mediaPacketCount);
        }

        /// <summary>
        /// Generates FEC packet bodies for RTP media packets.
        /// </summary>
        /// <param name="mediaPackets">Complete RTP packets, in sequence order, spanning at most 48 sequence numbers.</param>
        /// <param name="protectionFactor">The protection factor (0-255).</param>
        /// <param name="maskType">The mask type.</param>
        /// <returns>The FEC packet bodies (to be sent in RED with the ULPFEC payload type).</returns>
        public List<RawPacket> GenerateFec(List<RawPacket> mediaPackets, int protectionFactor, FecMaskType maskType)
        {
            var fecPackets = new List<RawPacket>();
            var k = mediaPackets.Count;
            // Empty input yields no FEC packets instead of an error.
            if (k == 0)
            {
                return fecPackets;
            }
            if (k > MaxMediaPackets)
            {
                throw new Exception(string.Format("Cannot protect more than {0} media packets.", MaxMediaPackets));
            }
            var m = GetFecPacketCount(k, protectionFactor);
            if (m == 0)
            {
                return fecPackets;
            }

            var snBase = mediaPackets[0].RtpSequenceNumber;
            var offsets = new int[k];
            var maxOffset = 0;
            for (var i = 0; i < k; i++)
            {
                if (mediaPackets[i].Length < RtpHeaderLength)
                {
                    throw new Exception("Media packet is shorter than an RTP header.");
                }
                // Masked to 16 bits so a run that wraps past 65535 still gives small offsets; base
                // 65535 and next 0 gives 1.
                offsets[i] = (mediaPackets[i].RtpSequenceNumber - snBase) & 0xFFFF;
                maxOffset = Math.Max(maxOffset, offsets[i]);
            }
            if (maxOffset >= MaxMediaPackets)
            {
                throw new Exception(string.Format("Media packets span more than {0} sequence numbers.", MaxMediaPackets));
            }
            // Offsets of 16 or more need the 48-bit mask; the L bit set below tells the reader
            // which length was used.
            var longMask = maxOffset >= 16;
            var maskLength = longMask ? 6 : 2;

            // The table row width follows the packet count, not the sequence span that sizes the
            // written mask.
            var tableMaskLength = k > 16 ? 6 : 2;
            var tableMasks = new PacketMaskTable(maskType, k).Table[k - 1][m - 1];

            for (var j = 0; j < m; j++)
            {
                var protectedPackets = new List<int>();
                for (var i = 0; i < k; i++)
                {
                    // The table mask picks packets by their list position, while the mask written
                    // below uses sequence offsets, so gaps in sequence numbers still mark the
                    // right packets.
                    if ((tableMasks[j * tableMaskLength + i / 8] & (0x80 >> (i % 8))) != 0)
                    {
                        protectedPackets.Add(i);
                    }
                }
                if (protectedPackets.Count == 0)
                {
                    continue;
                }

                var protectionLength = 0;
                foreach (var i in protectedPackets)
                {
                    // The longest protected payload sets the protection length.
                    protectionLength = Math.Max(protectionLength, mediaPackets[i].Length - RtpHeaderLength);
                }

                var payloadOffset = FecHeaderLength + 2 + maskLength;
                var fec = new RawPacket(payloadOffset + protectionLength);
                var data = fec.Data;
                var lengthRecovery = 0;
                foreach (var i in protectedPackets)
                {
                    var media = mediaPackets[i].Data;
                    var payloadLength = mediaPackets[i].Length - RtpHeaderLength;
                    // Only V/P/X/CC, M/PT and the timestamp are XORed; the sequence number and
                    // SSRC are supplied on recovery instead. The accumulation relies on the new
                    // packet's buffer starting zeroed.
                    data[0] ^= media[0];
                    data[1] ^= media[1];
                    data[4] ^= media[4];
                    data[5] ^= media[5];
                    data[6] ^= media[6];
                    data[7] ^= media[7];
                    // The XOR of payload lengths lets recovery find the missing packet's length.
                    lengthRecovery ^= payloadLength;
                    // Shorter payloads are XORed as if padded with zeros up to the protection
                    // length.
                    for (var b = 0; b < payloadLength; b++)
                    {
                        data[payloadOffset + b] ^= media[RtpHeaderLength + b];
                    }
                    var offset = offsets[i];
                    data[FecHeaderLength + 2 + offset / 8] |= (byte)(0x80 >> (offset % 8));
                }

                // E = 0, L, then P/X/CC recovery
                data[0] = (byte)((data[0] & 0x3F) | (longMask ? 0x40 : 0));
                data[2] = (byte)(snBase >> 8);
                data[3] = (byte)snBase;
                data[8] = (byte)(lengthRecovery >> 8);
                data[9] = (byte)lengthRecovery;
                data[FecHeaderLength] = (byte)(protectionLength >> 8);
                data[FecHeaderLength + 1] = (byte)protectionLength;
                fecPackets.Add(fec);
            }
            return fecPackets;
        }

        /// <summary>
        /// Gets the sequence numbers an FEC packet body protects.
        /// </summary>
        /// <param name="fec">The FEC packet body.</param>
        public int[] GetProtectedSequenceNumbers(RawPacket fec)
        {
            var data = fec.Data;
            var longMask = (data[0] & 0x40) != 0;
            var maskLength = longMask ? 6 : 2;
            // A body too short to hold the mask is treated as protecting nothing.
            if (fec.Length < FecHeaderLength + 2 + maskLength)
            {
                return new int[0];
            }
            var snBase = (data[2] << 8) | data[3];
            var result = new List<int>();
            for (var offset = 0; offset < maskLength * 8; offset++)
            {
                if ((data[FecHeaderLength + 2 + offset / 8] & (0x80 >> (offset % 8))) != 0)
                {
                    // Wraps like RTP sequence numbers; base 65534 with offset 3 gives 1.
                    result.Add((snBase + offset) & 0xFFFF);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Recovers the one missing media packet protected by an FEC packet.
        /// </summary>
        /// <param name="fec">The FEC packet body.</param>
        /// <param name="synchronizationSource">The SSRC of the protected stream.</param>
        /// <param name="missingSequenceNumber">The sequence number of the missing packet.</param>
        /// <param name="receivedPackets">The other protected packets (all received).</param>
        /// <returns>The recovered RTP packet, or null if the FEC packet is malformed.</returns>
        public RawPacket Recover(RawPacket fec, long synchronizationSource, int missingSequenceNumber, List<RawPacket> receivedPackets)
        {
            var data = fec.Data;
            var maskLength = (data[0] & 0x40) != 0 ? 6 : 2;
            var payloadOffset = FecHeaderLength + 2 + maskLength;
            if (fec.Length < payloadOffset)
            {
                return null;
            }
            var protectionLength = (data[FecHeaderLength] << 8) | data[FecHeaderLength + 1];
            if (fec.Length < payloadOffset + protectionLength)
            {
                return null;
            }

            // Working copies, so the FEC packet itself is left unchanged.
            var byte0 = data[0];
            var byte1 = data[1];
            var ts = new byte[] { data[4], data[5], data[6], data[7] };
            var lengthRecovery = (data[8] << 8) | data[9];
            var payload = new byte[protectionLength];
            Buffer.BlockCopy(data, payloadOffset, payload, 0, protectionLength);

            // Each other protected packet must be listed exactly once; XOR with each cancels its
            // share and leaves the missing packet's fields. A wrong set gives a wrong packet, not
            // null.
            foreach (var packet in receivedPackets)
            {
                var media = packet.Data;
                var payloadLength = packet.Length - RtpHeaderLength;
                byte0 ^= media[0];
                byte1 ^= media[1];
                for (var b = 0; b < 4; b++)
                {
                    ts[b] ^= media[4 + b];
                }
                lengthRecovery ^= payloadLength;
                // Bytes past the protection length are not in the FEC payload, so they are
                // skipped.
                var count = Math.Min(payloadLength, protectionLength);
                for (var b = 0; b < count; b++)
                {
                    payload[b] ^= media[RtpHeaderLength + b];
                }
            }

            // A recovered length beyond the protection length cannot be genuine.
            if (lengthRecovery > protectionLength)
            {
                return null;
            }

            var recovered = new RawPacket(RtpHeaderLength + lengthRecovery);
            var r = recovered.Data;
            // Forces version 2 and keeps the recovered P, X and CC bits; the caller's sequence
            // number and SSRC fill the fields FEC does not carry.
            r[0] = (byte)(0x80 | (byte0 & 0x3F));
            r[1] = byte1;
            r[2] = (byte)(missingSequenceNumber >> 8);
            r[3] = (byte)missingSequenceNumber;
            Buffer.BlockCopy(ts, 0, r, 4, 4);
            r[8] = (byte)(synchronizationSource >> 24);
            r[9] = (byte)(synchronizationSource >> 16);
            r[10] = (byte)(synchronizationSource >> 8);
            r[11] = (byte)synchronizationSource;
            Buffer.BlockCopy(payload, 0, r, RtpHeaderLength, lengthRecovery);
            return recovered;
        }
    }
}
