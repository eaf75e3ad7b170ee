using System.Diagnostics;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A monotonic stopwatch. Ticks are 100-nanosecond units.
	/// </summary>
	public class ManagedStopwatch {

		/// <summary>
		/// Converts Stopwatch ticks to 100-nanosecond ticks. For example, a frequency of 1,000,000
		/// gives a factor of 10.0.
		/// </summary>
		private static readonly double _TickFrequency = 10000000.0 / Stopwatch.Frequency;

		private readonly Stopwatch _Stopwatch = new Stopwatch();

		/// <summary>
		/// Gets the elapsed time in 100-nanosecond ticks.
		/// </summary>
		public long ElapsedTicks {
			get { return (long)(_Stopwatch.ElapsedTicks * _TickFrequency); }
		}

		/// <summary>
		/// Gets the elapsed time in milliseconds.
		/// </summary>
		public long ElapsedMilliseconds {
			get { return _Stopwatch.ElapsedMilliseconds; }
		}

		public void Start() {
			_Stopwatch.Start();
		}

		public void Stop() {
			_Stopwatch.Stop();
		}

		public void Restart() {
			_Stopwatch.Restart();
		}

		/// <summary>
		/// Gets a monotonic timestamp in 100-nanosecond ticks.
		/// </summary>
		public static long GetTimestamp() {
			return (long)(Stopwatch.GetTimestamp() * _TickFrequency);
		}

		/// <summary>
		/// Gets a monotonic timestamp in milliseconds.
		/// </summary>
		public static long GetTimestampMillis() {
			// There are 10,000 ticks of 100 nanoseconds in a millisecond.
			return GetTimestamp() / 10000;
		}

	}
}
