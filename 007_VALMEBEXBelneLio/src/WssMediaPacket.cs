/*
 * Frames a media payload for one stream with a 32-bit timestamp and an optional width and height.
 * Byte 6 records where the payload begins: 10 without a resolution or 14 with one. Every reader of
 * the resolution or the payload locates its data through that byte. The constructor computes the
 * total size, obtains the buffer, writes the header fields and Resolution, and copies the payload
 * last, because the payload setter depends on the offset that Resolution writes.
 */
using System;

namespace VALMEBEX.BelneLio
{
    internal class WssMediaPacket : WssPacket
    {
        /// <summary>
        /// Header (2) + timestamp (4) + offset byte (1) + 24-bit length (3) = 10 bytes ahead of a
        /// payload without a resolution.
        /// </summary>
        private static readonly int BufferOverheadNominal = 10;
        /// <summary>
        /// Width and height take two bytes each, which moves the length field and the payload back
        /// by four bytes.
        /// </summary>
        private static readonly int ResolutionOverhead = 4;

        private WssMediaPacket(DataBuffer buffer)
        {
            Buffer = buffer;
        }

        public WssMediaPacket(byte[] payload, int streamId, long timestamp) : this(payload, streamId, timestamp, -1, -1, null)
        {
        }

        public WssMediaPacket(byte[] payload, int streamId, long timestamp, int width, int height) : this(payload, streamId, timestamp, width, height, null)
        {
        }

        public WssMediaPacket(byte[] payload, int streamId, long timestamp, int width, int height, Function1<int, DataBuffer> dataBufferGetter) : base()
        {
            var payloadSize = payload.Length;
            // A width of -1 marks "no resolution". For example, a 1000-byte payload gives a
            // 1010-byte buffer, or 1014 bytes with a resolution.
            var resolutionSize = width == -1 ? 0 : ResolutionOverhead;
            var bufferSize = payloadSize + resolutionSize + BufferOverheadNominal;

            if (dataBufferGetter == null)
            {
                Buffer = DataBuffer.Allocate(bufferSize);
            }
            else
            {
                Buffer = dataBufferGetter(bufferSize);
                Buffer.TryKeep();
            }

            Version = 0;
            PacketType = WssPacketType.WssMediaPacket;
            StreamId = streamId;
            Timestamp = timestamp;
            // Must run before PayloadBytes, because it writes the payload offset in byte 6 that
            // the payload setter reads.
            Resolution = width > -1 ? new Size(width, height) : null;
            PayloadBytes = payload;
        }

        public static WssMediaPacket ParseBuffer(DataBuffer buffer)
        {
            return new WssMediaPacket(buffer);
        }

        internal override DataBuffer Buffer { get => base.Buffer; set => base.Buffer = value; }

        public DataBuffer InternalBuffer => Buffer;

        public Size Resolution
        {
            get
            {
                // Byte 6 also serves as the resolution flag, and an offset of 10 means none.
                // Otherwise, the leading two bits of bytes 7 and 9 must be zero, as the setter
                // writes them, and the remaining 14 bits of each pair hold the width and the
                // height, up to 16383 each.
                if (Buffer.Read8(6) == 10)
                {
                    return null;
                }
                else if (Buffer.Read2(7, 0) == 0)
                {
                    return new Size(Buffer.Read14(7, 2), Buffer.Read14(9, 2));
                }

                return null;
            }
            private set
            {
                if (value == null)
                {
                    Buffer.Write8(10, 6);
                }
                else
                {
                    Buffer.Write8(14, 6);
                    Buffer.Write2(0, 7, 0);
                    Buffer.Write14(value.Width, 7, 2);
                    Buffer.Write2(0, 9, 0);
                    Buffer.Write14(value.Height, 9, 2);
                }
            }
        }

        public DataBuffer Payload
        {
            get
            {
                // The length is the 24-bit field just before the payload: bytes 7–9 when the
                // offset is 10, or bytes 11–13 when it is 14.
                var payloadOffset = Buffer.Read8(6);
                var payloadLength = Buffer.Read24(payloadOffset - 3);
                return Buffer.Subset(payloadOffset, payloadLength);
            }
            set
            {
                // The payload is copied in at the current offset and its length is written into
                // the three bytes in front of it, so Resolution must already be set.
                var payloadOffset = Buffer.Read8(6);
                Buffer.Write(value, payloadOffset);
                Buffer.Write24(value.Length, payloadOffset - 3);
            }
        }

        public byte[] PayloadBytes
        {
            set
            {
                var payloadOffset = Buffer.Read8(6);
                Buffer.WriteBytes(value, payloadOffset);
                Buffer.Write24(value.Length, payloadOffset - 3);
            }
        }

        public long Timestamp
        {
            get
            {
                // The timestamp occupies 32 bits at bytes 2–5, even though the property type is
                // long.
                return Buffer.Read32(2);
            }
            set
            {
                Buffer.Write32(value, 2);
            }
        }
    }
}
