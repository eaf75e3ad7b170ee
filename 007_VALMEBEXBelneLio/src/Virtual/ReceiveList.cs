/*
 * Queues packets of one type and lets a receiver wait, up to a timeout, for the next one that is
 * due. Send stamps the packet's times, re-sorts the list and pulses the condition when the last
 * element is ready. Receive and GetPacket take from that same end. Every access to _Packets
 * happens under a lock on _Condition.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Virtual
{
    internal class ReceiveList
    {
        ManagedCondition _Condition = new ManagedCondition();
        List<Packet> _Packets = new List<Packet>();

        /// <summary>
        /// Only the last element is checked, because Receive and GetPacket also take packets from
        /// the end.
        /// </summary>
        private bool PacketReadyForReceive
        {
            get
            {
                if (_Packets.Count == 0)
                {
                    return false;
                }
                var packet = _Packets[_Packets.Count - 1];
                return packet.ReadyForReceive;
            }
        }

        public void Send(Packet packet)
        {
            lock (_Condition)
            {
                packet.SendTimestamp = ManagedStopwatch.GetTimestamp();
                if (packet.Delay > 0)
                {
                    // For example, a delay of 50 ms gives SendTimestamp plus 50 ×
                    // Constants.TicksPerMillisecond.
                    packet.MinReceiveTimestamp = packet.SendTimestamp + (packet.Delay * Constants.TicksPerMillisecond);
                }
                _Packets.Add(packet);
                Sort.QuickSort(_Packets, ComparePackets);
                if (PacketReadyForReceive)
                {
                    _Condition.Pulse();
                }
            }
        }

        /// <summary>
        /// Orders by MinReceiveTimestamp, then SendTimestamp. The packet with the earlier value
        /// gets Positive and the later one Negative. A packet with no delay keeps
        /// MinReceiveTimestamp at 0 unless a caller set it.
        /// </summary>
        private CompareResult ComparePackets(Packet packet1, Packet packet2)
        {
            if (packet1.MinReceiveTimestamp < packet2.MinReceiveTimestamp)
            {
                return CompareResult.Positive;
            }
            else if (packet1.MinReceiveTimestamp > packet2.MinReceiveTimestamp)
            {
                return CompareResult.Negative;
            }

            if (packet1.SendTimestamp < packet2.SendTimestamp)
            {
                return CompareResult.Positive;
            }
            else if (packet1.SendTimestamp > packet2.SendTimestamp)
            {
                return CompareResult.Negative;
            }

            return CompareResult.Equal;
        }

        public Packet Receive(int timeout)
        {
            lock (_Condition)
            {
                if (PacketReadyForReceive)
                {
                    return GetPacket();
                }

                // Waits up to timeout for a Pulse from Send; a false result falls through to
                // return null.
                var halt = _Condition.Halt(timeout);

                if (halt)
                {
                    return GetPacket();
                }
            }
            return null;
        }

        /// <summary>
        /// Called while the lock is held; removing the last element means no other entries shift.
        /// </summary>
        private Packet GetPacket()
        {
            var index = _Packets.Count - 1;
            var packet = _Packets[index];
            _Packets.RemoveAt(index);
            return packet;
        }
    }
}
