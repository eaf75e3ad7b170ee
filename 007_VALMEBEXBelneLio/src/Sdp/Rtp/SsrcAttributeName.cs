namespace VALMEBEX.BelneLio.Sdp.Rtp {
    /// <summary>
    /// SSRC attribute names.
    /// </summary>
    public class SsrcAttributeName {
        /// <summary>
        /// CNAME.
        /// </summary>
        public static string CName {
            // These are tokens written as the name before ':' in an SSRC value. Parsed names are
            // stored verbatim, so comparisons against these are case-sensitive.
            get {
                return "cname";
            }
        }

        /// <summary>
        /// Previous SSRC.
        /// </summary>
        public static string PreviousSsrc {
            get {
                return "previous-ssrc";
            }
        }

        /// <summary>
        /// Format parameters.
        /// </summary>
        public static string FormatParameters {
            get {
                return "fmtp";
            }
        }

        /// <summary>
        /// Media stream ID.
        /// </summary>
        public static string MediaStreamId {
            get {
                return "msid";
            }
        }

        /// <summary>
        /// Media stream label.
        /// </summary>
        public static string MediaStreamLabel {
            // Written with a value after ':', e.g. '12345 mslabel:x'.
            get {
                return "mslabel";
            }
        }

        /// <summary>
        /// Label.
        /// </summary>
        public static string Label {
            get {
                return "label";
            }
        }
    }
}
