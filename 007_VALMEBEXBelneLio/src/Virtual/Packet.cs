/*
 * Describes one packet in the virtual network: protocol, source and destination, type, payload,
 * and the timestamps ReceiveList uses to hold delayed packets back until they are due. A new
 * packet's Type defaults to Data.
 */
using System;

namespace VALMEBEX.BelneLio.Virtual
{
    internal class Packet
    {
        public ProtocolType ProtocolType { get; set; }
        public string SourceIPAddress { get; set; }
        public int SourcePort { get; set; }
        public string DestinationHostname { get; set; }
        public string DestinationIPAddress { get; set; }
        public int DestinationPort { get; set; }
        public PacketType Type { get; set; }
        public DataBuffer Payload { get; set; }
        public long SendTimestamp { get; set; }
        public long MinReceiveTimestamp { get; set; }
        /// <summary>
        /// Milliseconds, fixed at construction; zero means the packet can be received as soon as it
        /// is queued.
        /// </summary>
        public int Delay { get; private set; }

        public Packet() : this(0)
        {
        }

        public Packet(int delay)
        {
            Type = PacketType.Data;
            Delay = delay;
        }

        /// <summary>
        /// ReceiveList.Send sets MinReceiveTimestamp only for a positive Delay, so a packet with no
        /// delay counts as ready without reading the clock.
        /// </summary>
        public bool ReadyForReceive
        {
            get
            {
                return Delay == 0 || MinReceiveTimestamp <= ManagedStopwatch.GetTimestamp();
            }
        }

        /// <summary>
        /// Protocol is shown in upper case and packet type in lower case after the two address:port
        /// pairs.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "{0}:{1} -> {2}:{3} ({4} {5})",
                SourceIPAddress,
                SourcePort.ToString(),
                DestinationIPAddress,
                DestinationPort.ToString(),
                ProtocolType.ToString().ToUpper(),
                Type.ToString().ToLower());
        }
    }
}
