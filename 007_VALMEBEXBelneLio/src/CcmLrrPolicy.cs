namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Codec control LRR (layer refresh request) feedback policies.
	/// </summary>
	public enum CcmLrrPolicy {
		/// <summary>
		/// Not offered or accepted.
		/// </summary>
		Disabled = 1,
		/// <summary>
		/// Offered, and used when the remote side supports it.
		/// </summary>
		Negotiated = 2
	}
}
