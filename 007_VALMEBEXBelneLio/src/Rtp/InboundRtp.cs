/*
 * A received RTP packet: its header, its raw buffer and two timestamps. Footprint tracks the
 * buffer length.
 */
using System;

namespace VALMEBEX.BelneLio.Rtp
{
    class InboundRtp
    {
        private DataBuffer _Buffer;

        public RtpPacketHeader Header { get; set; }

        /// <summary>
        /// Footprint is updated on each assignment, and null gives 0.
        /// </summary>
        public DataBuffer Buffer { get { return _Buffer; } set { Footprint = value == null ? 0 : value.Length;  _Buffer = value; } }

        public long NetworkSystemTimestamp { get; set; }

        public long TransportSystemTimestamp { get; set; }

        public int Footprint { get; private set; }

        public InboundRtp() { }
    }
}
