/*
 * Holds a TRANSACTION-TRANSMIT-COUNTER attribute as two counts, requests and responses, in a fixed
 * 4-byte value. The single-count constructor sets responses to 0.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
    // https://tools.ietf.org/html/draft-reddy-tram-stun-transaction-05

    public class TransactionTransmitCounterAttribute : Attribute
    {
        public override int TypeValue
        {
            get
            {
                return Attribute.TransactionTransmitCounterType;
            }
        }

        public int NumRequests { get; set; }

        public int NumResponses { get; set; }

        public TransactionTransmitCounterAttribute(int numRequests, int numResponses) {
            NumRequests = numRequests;
            NumResponses = numResponses;
        }

        public TransactionTransmitCounterAttribute(int numRequests) : this(numRequests, 0) {
        }

        /// <summary>
        /// The value layout is 2 reserved bytes, then the request count and the response count at
        /// one byte each. The reserved bytes are not read.
        /// </summary>
        public static TransactionTransmitCounterAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            var numRequests = buffer.Read8(offset + 2);
            var numResponses = buffer.Read8(offset + 3);

            return new TransactionTransmitCounterAttribute(numRequests, numResponses);
        }

        protected override int GetValueLength()
        {
            return 4;
        }

        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // Zeroes the 2 reserved bytes before writing the two counts.
            buffer.Write16(0, offset);
            buffer.Write8(NumRequests, offset + 2);
            buffer.Write8(NumResponses, offset + 3);
        }

        public override string ToString()
        {
            // A response count below 1 is left out, so counts (3, 0) give "Requests: 3".
            if (NumResponses < 1)
            {
                return string.Format("TRANSACTION-TRANSMIT-COUNTER Requests: {0}", NumRequests.ToString());
            }
            return string.Format("TRANSACTION-TRANSMIT-COUNTER Requests: {0}, Responses: {1}", NumRequests.ToString(), NumResponses.ToString());
        }
    }
}
