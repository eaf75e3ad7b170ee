/*
 * Two-byte packet holding only the common header (version, type and stream id) that asks for a key
 * frame on one stream. The constructors write the header into a new or supplied 2-byte buffer, and
 * ParseBuffer wraps a received buffer as it is.
 */
using System;

namespace VALMEBEX.BelneLio
{
    internal class WssKeyFrameRequest : WssPacket
    {
        /// <summary>
        /// Header bytes only: version and type in byte 0, stream id in byte 1.
        /// </summary>
        private static readonly int BufferOverhead = 2;

        public WssKeyFrameRequest(int streamId) : this(streamId, null)
        {
        }

        public WssKeyFrameRequest(int streamId, Function1<int, DataBuffer> dataBufferGetter) : base()
        {
            Buffer = dataBufferGetter == null ? DataBuffer.Allocate(BufferOverhead) : dataBufferGetter(BufferOverhead);

            Version = 0;
            PacketType = WssPacketType.KeyFrameRequest;
            StreamId = streamId;
        }

        WssKeyFrameRequest(DataBuffer buffer)
        {
            Buffer = buffer;
        }

        public static WssKeyFrameRequest ParseBuffer(DataBuffer buffer)
        {
            return new WssKeyFrameRequest(buffer);
        }

        internal override DataBuffer Buffer { get => base.Buffer; set => base.Buffer = value; }
    }
}
