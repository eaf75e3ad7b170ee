/*
 * Three-byte packet that reports a ConnectionState for one stream: the common two-byte header
 * followed by the state in byte 2. The constructor writes the header and then the state, and
 * ParseBuffer wraps a received buffer as it is.
 */
using System;

namespace VALMEBEX.BelneLio
{
    internal class WssStreamStateUpdate : WssPacket
    {
        private static readonly int BufferOverhead = 3;

        private WssStreamStateUpdate(DataBuffer buffer)
        {
            Buffer = buffer;
        }

        public WssStreamStateUpdate(int streamId, ConnectionState state) : this(streamId, state, null)
        {
        }

        public WssStreamStateUpdate(int streamId, ConnectionState state, Function1<int, DataBuffer> dataBufferGetter) : base()
        {
            Buffer = dataBufferGetter == null ? DataBuffer.Allocate(BufferOverhead) : dataBufferGetter(BufferOverhead);

            Version = 0;
            PacketType = WssPacketType.StreamStateUpdate;
            StreamId = streamId;
            State = state;
        }

        public static WssStreamStateUpdate ParseBuffer(DataBuffer buffer)
        {
            return new WssStreamStateUpdate(buffer);
        }

        public ConnectionState State
        {
            get
            {
                // The byte is cast straight to the enum with no range check, so an unknown byte
                // yields an unnamed ConnectionState value.
                var stateByte = Buffer.Read8(2);
                return (ConnectionState) stateByte;
            }
            set
            {
                // The enum's integer value is stored in one byte, so only values 0 to 255 fit.
                var stateByte = (int) value;
                Buffer.Write8(stateByte, 2);
            }
        }

        internal override DataBuffer Buffer { get => base.Buffer; set => base.Buffer = value; }
    }
}
