namespace VALMEBEX.BelneLio.Sdp.Rtcp {
    /// <summary>
    /// RTCP feedback attribute types.
    /// </summary>
    public class FeedbackAttributeType {

        /// <summary>
        /// Acknowledgement.
        /// </summary>
        public static string Ack {
            // These are the tokens written as the second field of a feedback value. Parsed types
            // are stored verbatim, so matching against these is case-sensitive.
            get {
                return "ack";
            }
        }

        /// <summary>
        /// Application layer.
        /// </summary>
        public static string App {
            get {
                return "app";
            }
        }

        /// <summary>
        /// Codec Control Messages (CCM) type.
        /// </summary>
        public static string Ccm {
            get {
                return "ccm";
            }
        }

        /// <summary>
        /// Negative Acknowledgement (NACK) type.
        /// </summary>
        public static string Nack {
            get {
                return "nack";
            }
        }

        /// <summary>
        /// Google Receiver Estimated Maximum Bitrate (REMB) extension.
        /// </summary>
        public static string Remb {
            // Used with no subtype, e.g. '96 goog-remb'.
            get {
                return "goog-remb";
            }
        }

        /// <summary>
        /// TransportCC extension.
        /// </summary>
        public static string TransportCC {
            get {
                return "transport-cc";
            }
        }
    }
}
