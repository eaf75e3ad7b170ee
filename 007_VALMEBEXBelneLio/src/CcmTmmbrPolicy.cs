namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Codec control TMMBR (temporary maximum media stream bitrate request) feedback policies.
	/// </summary>
	public enum CcmTmmbrPolicy {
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
