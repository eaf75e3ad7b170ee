namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Enumerates the possible states for MetricMonitor.
	/// </summary>
	public enum MetricMonitorState { 
		/// <summary>
		/// Normal operating conditions - metrics are within acceptable ranges.
		/// </summary>
		Normal, 

		/// <summary>
		/// Soft threshold exceeded - metrics are elevated but may not require immediate action.
		/// </summary>
		SoftThresholdExceeded, 

		/// <summary>
		/// Hard threshold exceeded - metrics are critically elevated and require immediate attention.
		/// </summary>
		HardThresholdExceeded };
}
