/*
 * Integer codes for the H.264 RTP packetization modes: 0 is single NAL unit, 1 is non-interleaved
 * (the default), and 2 is interleaved. Depacketizer and Packet.Packetize compare against these
 * values.
 */
namespace VALMEBEX.BelneLio.H264 {
    public class PacketizationMode {

        public static int Default {
            get {
                return NonInterleaved;
            }
        }

        public static int SingleNal {
            get {
                return 0;
            }
        }

        public static int NonInterleaved {
            get {
                return 1;
            }
        }

        public static int Interleaved {
            get {
                return 2;
            }
        }

    }
}
