namespace VALMEBEX.BelneLio.Sdp.Rtp {
    /// <summary>
    /// Simulcast stream ID.
    /// </summary>
    public class SimulcastStreamId {
        /// <summary>
        /// ID.
        /// </summary>
        public string Id {
            get;
            private set;
        }

        /// <summary>
        /// Paused.
        /// </summary>
        public bool Paused {
            get;
            private set;
        }

        /// <summary>
        /// Create a new simulcast stream ID.
        /// </summary>
        /// <param name="id">ID.</param>
        public SimulcastStreamId(string id)
            : this(id, false) {
        }

        /// <summary>
        /// Create a new simulcast stream ID.
        /// </summary>
        /// <param name="id">ID.</param>
        /// <param name="paused">Paused.</param>
        public SimulcastStreamId(string id, bool paused) {
            // Null is rejected but an empty id is accepted. A paused id is written with a leading
            // '~', which is not stored in Id.
            if (id == null) {
                throw new System.Exception("Simulcast stream 'ID' cannot be null.");
            }

            Id = id;
            Paused = paused;
        }
    }
}
