namespace VALMEBEX.BelneLio {

	/// <summary>
	/// The system's monotonic clock, in 100-nanosecond ticks.
	/// </summary>
	public class SystemClock : ISystemClock {

		public long GetTimestamp() {
			// These values only have meaning as differences between two calls.
			return ManagedStopwatch.GetTimestamp();
		}

	}
}
