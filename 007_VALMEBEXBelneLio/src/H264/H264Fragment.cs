/*
 * Converts one RTP payload into a Fragment whose Buffer holds start-code-delimited NAL bytes ready
 * to be joined into a frame. Packet.Wrap parses the payload, and First and Last are derived from
 * the first and last NAL units and the RTP marker bit. The output buffer is sized exactly before
 * anything is written. Each NAL unit gets a four-byte start code, except FU-A continuation
 * fragments. Those drop their one-byte rebuilt header so their bytes follow directly on from the
 * start fragment.
 */
namespace VALMEBEX.BelneLio.H264 {
    public class Fragment : VideoFragment {

        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Fragment));

        public Fragment(RtpPacketHeader header, DataBuffer dataBuffer) {

            var packet = Packet.Wrap(dataBuffer);
            if (packet == null) { 
                throw new System.Exception("Could not parse H.264 packet.");
            }

            // Set first.
            if (packet.NaluType == NaluType.FuA && !packet.FragmentStart) {
                First = false;
            } else {
                // A slice with first_mb_in_slice 0 starts a picture, and non-slice units report
                // -1, so both count as first. For an FU-A start fragment this reads the rebuilt
                // header and the beginning of the original slice header.
                First = packet.Nalus[0].FirstMbInSlice <= 0;
            }

            // Set last.
            if (packet.Nalus[packet.Nalus.Length - 1].Type > NaluType.Idr) {
                Last = true;
            } else {
                Last = header.Marker;
            }

            // Allocate data buffer.
            var size = 0;
            foreach (var nalu in packet.Nalus) {
                if (packet.NaluType != NaluType.FuA || packet.FragmentStart) {
                    size += Nalu.StartCode.Length;
                    size += nalu.Buffer.Length;
                } else {
                    size += nalu.Buffer.Length - 1;
                }
            }
            // The buffer is taken from the class's tracing pool, and Destroy frees it.
            Buffer = _DataBufferPool.Take(size);

            // Write data.
            int writeIndex = 0;
            foreach (var nalu in packet.Nalus) {
                if (packet.NaluType != NaluType.FuA || packet.FragmentStart) {
                    Buffer.Write(Nalu.StartCode, writeIndex, out writeIndex);
                    Buffer.Write(nalu.Buffer, writeIndex, out writeIndex);
                } else {
                    Buffer.Write(nalu.Buffer.Subset(1), writeIndex, out writeIndex);
                }
            }
        }

        public override void Destroy() {
            Buffer.Free();
        }

    }
}
