/*
 * Carries what a resend needs: the packet bytes, which the second constructor leaves null, a
 * TcbState and a settable type byte.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    class ResendArgs
    {
        public byte Type { get; set; }
        public TcbState State { get; protected set; }
        public DataBuffer PacketBytes { get; set; }

        public ResendArgs(DataBuffer packetBytes, TcbState state)
        {
            this.PacketBytes = packetBytes;
            this.State = state;
        }

        public ResendArgs(TcbState state)
            : this(null, state)
        { }
    }
}
