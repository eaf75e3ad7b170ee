namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Codec control FIR (full intra request) feedback policies.
	/// </summary>
	public enum CcmFirPolicy {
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
