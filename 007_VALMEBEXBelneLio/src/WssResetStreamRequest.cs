/*
 * Two-byte, header-only packet that asks the peer to reset one stream, or every stream when the
 * stream id is 0. The constructors write the header into a new or supplied buffer, and ParseBuffer
 * wraps a received buffer as it is.
 */
using System;

namespace VALMEBEX.BelneLio
{
    internal class WssResetStreamRequest : WssPacket
    {
        private static readonly int BufferOverhead = 2;

        private WssResetStreamRequest(DataBuffer buffer)
        {
            Buffer = buffer;
        }

        public WssResetStreamRequest(int streamId) : this(streamId, null)
        {
        }

        public WssResetStreamRequest(int streamId, Function1<int, DataBuffer> dataBufferGetter) : base()
        {
            Buffer = dataBufferGetter == null ? DataBuffer.Allocate(BufferOverhead) : dataBufferGetter(BufferOverhead);

            Version = 0;
            PacketType = WssPacketType.ResetStreamRequest;
            StreamId = streamId;
        }

        public static WssResetStreamRequest ParseBuffer(DataBuffer buffer)
        {
            return new WssResetStreamRequest(buffer);
        }

        /// <summary>
        /// Stream id 0 is the all-streams marker, so a reset aimed at stream 0 alone reads back as
        /// a reset of all streams.
        /// </summary>
        public bool AllStreams
        {
            get
            {
                return StreamId == 0;
            }
            set
            {
                // Assigning false changes nothing; to target a single stream, set StreamId
                // instead.
                if (value)
                {
                    StreamId = 0;
                }
            }
        }

        internal override DataBuffer Buffer { get => base.Buffer; set => base.Buffer = value; }
    }
}
