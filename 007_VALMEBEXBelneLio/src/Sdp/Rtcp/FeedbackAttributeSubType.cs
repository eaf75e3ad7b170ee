namespace VALMEBEX.BelneLio.Sdp.Rtcp {
    /// <summary>
    /// RTCP feedback attribute subtypes.
    /// </summary>
    public class FeedbackAttributeSubType {

        /// <summary>
        /// Picture Loss Indication (PLI).
        /// </summary>
        public static string Pli {
            // These are the lower-case tokens written after the feedback type, separated by a
            // space. Parsing stores the subtype verbatim, so comparisons against these values are
            // case-sensitive.
            get {
                return "pli";
            }
        }

        /// <summary>
        /// Slice Loss Indication (SLI).
        /// </summary>
        public static string Sli {
            get {
                return "sli";
            }
        }

        /// <summary>
        /// Reference Picture Selection Indication (RPSI).
        /// </summary>
        public static string Rpsi {
            get {
                return "rpsi";
            }
        }

        /// <summary>
        /// Full Intra Request (FIR).
        /// </summary>
        public static string Fir {
            // The FeedbackAttribute factories pair Fir, Lrr, Tmmbr and Tmmbn with the ccm type,
            // and Pli, Sli and Rpsi with nack.
            get {
                return "fir";
            }
        }

        /// <summary>
        /// Layer Refresh Request (LRR).
        /// </summary>
        public static string Lrr {
            get {
                return "lrr";
            }
        }

        /// <summary>
        /// Temporary Maximum Media Stream Bit Rate Request (TMMBR).
        /// </summary>
        public static string Tmmbr {
            get {
                return "tmmbr";
            }
        }

        /// <summary>
        /// Temporary Maximum Media Stream Bit Rate Notification (TMMBN).
        /// </summary>
        public static string Tmmbn {
            get {
                return "tmmbn";
            }
        }
    }
}
