/*
 * Groups one or more simulcast stream ids and refuses a null or empty set.
 */
namespace VALMEBEX.BelneLio.Sdp.Rtp {
    using System;

    public class SimulcastStream {
        public SimulcastStreamId[] Ids { get; private set; }

        /// <summary>
        /// A null id becomes a null array, so the array constructor's null check throws.
        /// </summary>
        public SimulcastStream(SimulcastStreamId id)
            : this(id == null ? null : new SimulcastStreamId[] { id }) {
        }

        public SimulcastStream(SimulcastStreamId[] ids) {
            if (ids == null) {
                throw new System.Exception("Simulcast stream 'IDs' cannot be null.");
            }
            if (ids.Length == 0) {
                throw new System.Exception("Simulcast stream requires at least one ID.");
            }
            Ids = ids;
        }
    }
}
