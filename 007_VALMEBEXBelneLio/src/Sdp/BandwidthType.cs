/*
 * Modifier strings for the type part of SDP b= lines, as used by Bandwidth; since Bandwidth stores
 * a plain string, it also accepts modifiers not listed here.
 */
namespace VALMEBEX.BelneLio.Sdp {
    public static class BandwidthType {

        public static string ConferenceTotal {
            get {
                return "CT";
            }
        }
        public static string ApplicationSpecific {
            get {
                return "AS";
            }
        }
        public static string RtcpSenders {
            get {
                return "RS";
            }
        }
        public static string RtcpReceivers {
            get {
                return "RR";
            }
        }
        public static string TransportIndependentApplicationSpecificMaximum {
            get {
                return "TIAS";
            }
        }

    }

}
