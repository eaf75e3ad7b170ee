namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Codec control TMMBN (temporary maximum media stream bitrate notification) feedback policies.
	/// </summary>
	public enum CcmTmmbnPolicy {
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
