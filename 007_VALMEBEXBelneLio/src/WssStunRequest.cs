/*
 * Three-byte packet that carries a 16-bit transaction id, which matches a request to the
 * WssStunResponse of the same layout. No stream id is set; bytes 1–2 hold the transaction id and
 * overlap the byte that other packets use for StreamId. The constructor writes the version, the
 * type and then the transaction id, and ParseBuffer wraps a received buffer.
 */
using System;

namespace VALMEBEX.BelneLio
{
    internal class WssStunRequest : WssPacket
    {
        /// <summary>
        /// The largest value that fits the 16-bit field at bytes 1–2.
        /// </summary>
        public static readonly int MaxTransactionId = 65535;
        private static readonly int BufferOverhead = 3;

        private WssStunRequest(DataBuffer buffer)
        {
            Buffer = buffer;
        }

        public int TransactionId
        {
            get { return Buffer.Read16(1); }
            set
            {
                // Only the upper bound is checked.
                if (value > MaxTransactionId)
                {
                    throw new Exception("Invalid TransactionId " + value.ToString());
                }

                Buffer.Write16(value, 1);
            }
        }

        public WssStunRequest(int transactionId) : this(transactionId, null)
        {
        }

        public WssStunRequest(int transactionId, Function1<int, DataBuffer> dataBufferGetter) : base()
        {
            Buffer = dataBufferGetter == null ? DataBuffer.Allocate(BufferOverhead) : dataBufferGetter(BufferOverhead);

            Version = 0;
            PacketType = WssPacketType.StunRequest;
            // Written into bytes 1–2, in place of the stream id, because this packet type has no
            // stream field.
            TransactionId = transactionId;
        }

        public static WssStunRequest ParseBuffer(DataBuffer buffer)
        {
            return new WssStunRequest(buffer);
        }

        internal override DataBuffer Buffer { get => base.Buffer; set => base.Buffer = value; }
    }
}
