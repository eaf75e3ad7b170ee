namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Spaces out repeated attempts (e.g. to register or join) that keep failing: the first attempt
	/// goes at once, each later one must wait twice as long as the one before (1 s, 2 s, 4 s ... up to
	/// 32 s) after the previous attempt. A success calls <see cref="Reset"/>. Thread-safe.
	/// </summary>
	public class RateLimiter {

		private const int InitialDelay = 1000;
		private const int MaxDelay = 32000;
		private const long TicksPerMillisecond = 10000;

		private readonly object _Lock = new object();
		private int _Attempts;
		private long _LastAttemptTimestamp;

		/// <summary>
		/// Checks whether an attempt may go now. Returns 0 (and counts the attempt) if so, else the
		/// milliseconds to wait before trying again.
		/// </summary>
		/// <param name="timestamp">The current time in 100-nanosecond ticks (<see cref="ManagedStopwatch.GetTimestamp"/>).</param>
		public int CheckDelay(long timestamp) {
			lock (_Lock) {
				if (_Attempts > 0) {
					// Milliseconds since the last counted attempt. A refused check never moves
					// that timestamp.
					var elapsed = (timestamp - _LastAttemptTimestamp) / TicksPerMillisecond;
					if (elapsed >= 2L * MaxDelay) {
						// the failures are old: start over
						_Attempts = 0;
					} else {
						// For example, after 3 counted attempts the wait is 4000 ms, so a check
						// 2500 ms later returns 1500.
						var required = RequiredDelay(_Attempts);
						if (elapsed < required) {
							return (int)(required - elapsed);
						}
					}
				}
				_Attempts++;
				_LastAttemptTimestamp = timestamp;
				return 0;
			}
		}

		/// <summary>
		/// Forgets the previous attempts (after a success).
		/// </summary>
		public void Reset() {
			lock (_Lock) {
				_Attempts = 0;
			}
		}

		/// <summary>
		/// Attempts 1, 2 and 3 give 1000, 2000 and 4000 ms. From 6 attempts on, the result stays at
		/// 32000.
		/// </summary>
		private static long RequiredDelay(int attempts) {
			var delay = (long)InitialDelay;
			for (var i = 1; i < attempts && delay < MaxDelay; i++) {
				delay *= 2;
			}
			return delay < MaxDelay ? delay : MaxDelay;
		}

	}
}
