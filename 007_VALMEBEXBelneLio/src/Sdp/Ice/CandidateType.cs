namespace VALMEBEX.BelneLio.Sdp.Ice {
    /// <summary>
    /// ICE candidate types.
    /// </summary>
    public static class CandidateType {
        /// <summary>
        /// Host.
        /// </summary>
        public static string Host {
            // CandidateAttribute compares against this with ordinal string equality to decide
            // whether raddr and rport are written, so case must match exactly.
            get {
                return "host";
            }
        }

        /// <summary>
        /// Server reflexive.
        /// </summary>
        public static string ServerReflexive {
            get {
                return "srflx";
            }
        }

        /// <summary>
        /// Peer reflexive.
        /// </summary>
        public static string PeerReflexive {
            get {
                return "prflx";
            }
        }

        /// <summary>
        /// Relayed.
        /// </summary>
        public static string Relayed {
            get {
                return "relay";
            }
        }
    }
}
