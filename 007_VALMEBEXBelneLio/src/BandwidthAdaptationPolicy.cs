namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Bandwidth adaptation policies: whether a stream adapts its send bitrate to the estimated bandwidth.
	/// </summary>
	public enum BandwidthAdaptationPolicy {
		/// <summary>
		/// The send bitrate does not follow the bandwidth estimate.
		/// </summary>
		Disabled = 1,
		/// <summary>
		/// The send bitrate follows the bandwidth estimate.
		/// </summary>
		Enabled = 2
	}
}
