/*
 * Pairs a payload kind with the remote address it came from and an AtomicLong counter that starts
 * at 1 on construction. ToString renders all three as one summary line.
 */
using System.Collections.Concurrent;
using VALMEBEX.BelneLio.Sdp;

namespace VALMEBEX.BelneLio.Ice
{
    class ApplicationDataRecord
    {
        public ApplicationDataRecord(PayloadType payloadType, TransportAddress transportAddress)
        {
            Count = new AtomicLong(1);
            PayloadType = payloadType;
            RemoteAddress = transportAddress;
        }

        public PayloadType PayloadType { get; set; }

        public AtomicLong Count { get; set; }

        public TransportAddress RemoteAddress { get; set; }

        public override string ToString()
        {
            string payloadType = string.Empty;

            // Only STUN, ZRTP, DTLS, TURN and RTP get labels; every other payload type prints as
            // Unknown.
            if (PayloadType == PayloadType.Stun)
            {
                payloadType = "STUN";
            }
            else if (PayloadType == PayloadType.ZRtp)
            {
                payloadType = "ZRTP";
            }
            else if (PayloadType == PayloadType.Dtls)
            {
                payloadType = "DTLS";
            }
            else if (PayloadType == PayloadType.Turn)
            {
                payloadType = "TURN";
            }
            else if (PayloadType == PayloadType.Rtp)
            {
                payloadType = "RTP";
            }
            else
            {
                payloadType = "Unknown";
            }

            return string.Format("Sender: {0}, Payload: {1}, Count: {2}.", RemoteAddress.ToString(), payloadType, Count.Value.ToString());
        }
    }
}
