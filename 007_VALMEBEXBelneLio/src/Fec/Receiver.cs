using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Fec
{
    /// <summary>
    /// Receiver side of ULPFEC in RED (RFC 5109, RFC 2198): unwraps RED packets, hands media packets
    /// on, keeps recent media and FEC packets and recovers a lost media packet whenever an FEC packet
    /// lacks exactly one of the packets it protects.
    /// </summary>
    public class Receiver
    {
        /// <summary>
        /// At most 256 media packets are remembered, and the oldest by arrival is dropped first.
        /// </summary>
        private const int _MaxKnownPackets = 256;
        /// <summary>
        /// At most 64 unused FEC packets are kept, and the oldest is dropped first.
        /// </summary>
        private const int _MaxFecPackets = 64;

        private class FecEntry
        {
            public RawPacket Body;
            public long SynchronizationSource;
            public int[] Protected;
        }

        private class Received
        {
            public bool IsFec;
            public RawPacket Packet;
            public long SynchronizationSource;
        }

        private readonly object _Lock = new object();
        private readonly Context _Context = new Context();
        private readonly Action2<RawPacket, bool> _Callback;
        private readonly List<Received> _Pending = new List<Received>();
        private readonly Dictionary<int, RawPacket> _Known = new Dictionary<int, RawPacket>();
        private readonly Queue<int> _KnownOrder = new Queue<int>();
        private readonly List<FecEntry> _FecPackets = new List<FecEntry>();

        /// <summary>
        /// Gets whether the last RED packet carried only FEC (no media).
        /// </summary>
        public bool LastPacketReceivedSoloFec { get; private set; }

        /// <summary>
        /// Creates a receiver.
        /// </summary>
        /// <param name="callback">Called with each media packet (received, or recovered when the flag is true).</param>
        public Receiver(Action2<RawPacket, bool> callback)
        {
            _Callback = callback;
        }

        /// <summary>
        /// Adds a received RED packet; call <see cref="ProcessReceivedFec"/> next.
        /// </summary>
        /// <param name="headerLength">The RTP header length.</param>
        /// <param name="sequenceNumber">The RTP sequence number.</param>
        /// <param name="data">The packet bytes.</param>
        /// <param name="length">The packet length.</param>
        /// <param name="ulpFecPayloadType">The ULPFEC payload type.</param>
        /// <returns>Whether the packet could be parsed.</returns>
        public bool AddReceivedRedPacket(int headerLength, long sequenceNumber, byte[] data, int length, int ulpFecPayloadType)
        {
            // The packet must go past the RTP header, since at least the one-byte final RED header
            // must follow it.
            if (data == null || headerLength < Context.RtpHeaderLength || length <= headerLength || data.Length < length)
            {
                return false;
            }

            // The SSRC is unsigned 32-bit, held in a long so it is never negative.
            var ssrc = ((long)data[8] << 24) | ((long)data[9] << 16) | ((long)data[10] << 8) | data[11];

            // block headers: F(1) PT(7) [timestamp offset(14) block length(10)] ... final: F=0 PT(7)
            var index = headerLength;
            var blocks = new List<int[]>();
            // An F bit of 1 means a 4-byte header. Its block length is 10 bits: header bytes 0x01
            // and 0x2C give 300, and the maximum is 1023.
            while (index < length && (data[index] & 0x80) != 0)
            {
                // A truncated block header rejects the whole packet.
                if (index + 4 > length)
                {
                    return false;
                }
                var blockPayloadType = data[index] & 0x7F;
                var blockLength = ((data[index + 2] & 0x03) << 8) | data[index + 3];
                blocks.Add(new int[] { blockPayloadType, blockLength });
                index += 4;
            }
            // There is no room for the final one-byte header.
            if (index >= length)
            {
                return false;
            }
            var primaryPayloadType = data[index] & 0x7F;
            index++;

            var items = new List<Received>();
            foreach (var block in blocks)
            {
                // Redundant blocks come before the primary data, in the order of their headers,
                // and each must fit in the packet.
                if (index + block[1] > length)
                {
                    return false;
                }
                if (block[0] == ulpFecPayloadType)
                {
                    items.Add(new Received { IsFec = true, Packet = Slice(data, index, block[1]), SynchronizationSource = ssrc });
                }
                // redundant media blocks carry no sequence number of their own: not used for recovery
                index += block[1];
            }

            var primaryLength = length - index;
            // The primary block is everything after the redundant blocks.
            if (primaryPayloadType == ulpFecPayloadType)
            {
                items.Add(new Received { IsFec = true, Packet = Slice(data, index, primaryLength), SynchronizationSource = ssrc });
                // Counted as solo FEC only when no redundant block came with it.
                LastPacketReceivedSoloFec = blocks.Count == 0;
            }
            else
            {
                var media = new RawPacket(headerLength + primaryLength);
                Buffer.BlockCopy(data, 0, media.Data, 0, headerLength);
                // Rebuilds the media packet with its own payload type, keeping the marker bit.
                media.Data[1] = (byte)((data[1] & 0x80) | primaryPayloadType);
                Buffer.BlockCopy(data, index, media.Data, headerLength, primaryLength);
                items.Add(new Received { IsFec = false, Packet = media, SynchronizationSource = ssrc });
                LastPacketReceivedSoloFec = false;
            }

            // Parsing happens outside the lock, because only the pending list is shared.
            lock (_Lock)
            {
                _Pending.AddRange(items);
            }
            return true;
        }

        private static RawPacket Slice(byte[] data, int offset, int length)
        {
            var packet = new RawPacket(length);
            Buffer.BlockCopy(data, offset, packet.Data, 0, length);
            return packet;
        }

        /// <summary>
        /// Hands on the media packets added since the last call and recovers what the FEC packets allow.
        /// </summary>
        /// <returns>Whether processing succeeded.</returns>
        public bool ProcessReceivedFec()
        {
            var delivered = new List<KeyValuePair<RawPacket, bool>>();
            lock (_Lock)
            {
                foreach (var item in _Pending)
                {
                    if (item.IsFec)
                    {
                        // Bodies shorter than this are ignored without an error.
                        if (item.Packet.Length >= Context.FecHeaderLength + 4)
                        {
                            _FecPackets.Add(new FecEntry
                            {
                                Body = item.Packet,
                                SynchronizationSource = item.SynchronizationSource,
                                Protected = _Context.GetProtectedSequenceNumbers(item.Packet)
                            });
                            if (_FecPackets.Count > _MaxFecPackets)
                            {
                                _FecPackets.RemoveAt(0);
                            }
                        }
                    }
                    else if (AddKnown(item.Packet))
                    {
                        delivered.Add(new KeyValuePair<RawPacket, bool>(item.Packet, false));
                    }
                }
                _Pending.Clear();

                // each recovery may make another FEC packet usable
                var progress = true;
                while (progress)
                {
                    progress = false;
                    // Iterating backwards keeps RemoveAt(f) from skipping an entry.
                    for (var f = _FecPackets.Count - 1; f >= 0; f--)
                    {
                        var entry = _FecPackets[f];
                        // Only the last missing number is kept, which is enough because recovery
                        // runs only when exactly one is missing.
                        var missing = -1;
                        var missingCount = 0;
                        var received = new List<RawPacket>();
                        foreach (var sequenceNumber in entry.Protected)
                        {
                            RawPacket packet;
                            if (_Known.TryGetValue(sequenceNumber, out packet))
                            {
                                received.Add(packet);
                            }
                            else
                            {
                                missing = sequenceNumber;
                                missingCount++;
                            }
                        }
                        // An FEC packet with nothing missing cannot help any more.
                        if (missingCount == 0)
                        {
                            _FecPackets.RemoveAt(f);
                        }
                        else if (missingCount == 1)
                        {
                            var recovered = _Context.Recover(entry.Body, entry.SynchronizationSource, missing, received);
                            // Dropped whether or not recovery worked. Entries with two or more
                            // missing stay until more packets arrive or they age out.
                            _FecPackets.RemoveAt(f);
                            // Storing the recovered packet can leave another FEC packet one short,
                            // so the outer loop runs again.
                            if (recovered != null && AddKnown(recovered))
                            {
                                delivered.Add(new KeyValuePair<RawPacket, bool>(recovered, true));
                                progress = true;
                            }
                        }
                    }
                }
            }

            // Callbacks run after the lock is released: received packets first in arrival order,
            // then recovered ones in recovery order.
            foreach (var pair in delivered)
            {
                _Callback(pair.Key, pair.Value);
            }
            return true;
        }

        private bool AddKnown(RawPacket packet)
        {
            // Packets are keyed by the 16-bit sequence number alone, so a number counts as new
            // again only once it has left the 256-entry window.
            var sequenceNumber = packet.RtpSequenceNumber;
            if (_Known.ContainsKey(sequenceNumber))
            {
                return false;
            }
            _Known[sequenceNumber] = packet;
            _KnownOrder.Enqueue(sequenceNumber);
            while (_KnownOrder.Count > _MaxKnownPackets)
            {
                _Known.Remove(_KnownOrder.Dequeue());
            }
            return true;
        }
    }
}
