namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Event arguments for MetricMonitor state change events.
	/// Contains information about the state transition and current metric values.
	/// </summary>
	public class MetricMonitorStateChangeEventArgs {
		/// <summary>
		/// Gets the new state that triggered this event.
		/// </summary>
		public MetricMonitorState State { get; private set; }

		/// <summary>
		/// Gets the current metric value at the time of state change.
		/// </summary>
		public int Value { get; private set; }

		/// <summary>
		/// Gets the threshold that was exceeded (or returned to normal from).
		/// </summary>
		public int Threshold { get; private set; }

		/// <summary>
		/// Gets the trend slope at the time of state change.
		/// </summary>
		public float Trend { get; private set; }

		/// <summary>
		/// Creates a new MetricMonitorStateChangeEventArgs instance.
		/// </summary>
		/// <param name="state">The new monitoring state</param>
		/// <param name="value">The current metric value</param>
		/// <param name="threshold">The threshold that triggered the state change</param>
		/// <param name="trend">The trend slope</param>
		public MetricMonitorStateChangeEventArgs(MetricMonitorState state, int value, int threshold, float trend) {
			// Every value is fixed here because the setters are private, so handlers get a
			// read-only snapshot.
			State = state;
			Value = value;
			Threshold = threshold;
			Trend = trend;
		}
	}
}
