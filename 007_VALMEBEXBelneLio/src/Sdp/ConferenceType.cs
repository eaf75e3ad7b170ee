/*
 * Known values for the conference type carried by ConferenceTypeAttribute ("a=type"). That class
 * does not check its value against these, so they are conveniences rather than a closed set.
 */
namespace VALMEBEX.BelneLio.Sdp {
    public static class ConferenceType {

        public static string Broadcast {
            get {
                return "broadcast";
            }
        }
        public static string Meeting {
            get {
                return "meeting";
            }
        }
        public static string Moderated {
            get {
                return "moderated";
            }
        }
        public static string Test {
            get {
                return "test";
            }
        }
        public static string H332 {
            get {
                return "H332";
            }
        }
    }

}
