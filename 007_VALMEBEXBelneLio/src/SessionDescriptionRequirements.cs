/*
 * Holds the four settings that CreateOffer and CreateAnswer read: the tie breaker copied onto the
 * description, and the trickle ICE, multiplexing and bundle policies applied while building it.
 */
using System;

namespace VALMEBEX.BelneLio {
	internal class SessionDescriptionRequirements {
		public String TieBreaker { get; set; }
		public TrickleIcePolicy TrickleIcePolicy { get; set; }
		public MultiplexPolicy MultiplexPolicy { get; set; }
		public BundlePolicy BundlePolicy { get; set; }

		public SessionDescriptionRequirements(String tieBreaker, TrickleIcePolicy trickleIcePolicy, MultiplexPolicy multiplexPolicy, BundlePolicy bundlePolicy) {
			this.TieBreaker = tieBreaker;
			this.TrickleIcePolicy = trickleIcePolicy;
			this.MultiplexPolicy = multiplexPolicy;
			this.BundlePolicy = bundlePolicy;
		}
	}
}
