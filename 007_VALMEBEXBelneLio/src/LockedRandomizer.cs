using System;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A shared, thread-safe pseudo-random number generator.
	/// </summary>
	public static class LockedRandomizer {

		private static readonly object _Lock = new object();
		private static readonly Random _Random = new Random();

		/// <summary>
		/// Gets a non-negative random integer.
		/// </summary>
		public static int Next() {
			lock (_Lock) {
				return _Random.Next();
			}
		}

		/// <summary>
		/// Gets a random integer from 0 up to (not including) <paramref name="maxValue"/>.
		/// </summary>
		public static int Next(int maxValue) {
			lock (_Lock) {
				return _Random.Next(maxValue);
			}
		}

		/// <summary>
		/// Gets a random integer from <paramref name="minValue"/> up to (not including) <paramref name="maxValue"/>.
		/// </summary>
		public static int Next(int minValue, int maxValue) {
			lock (_Lock) {
				return _Random.Next(minValue, maxValue);
			}
		}

		/// <summary>
		/// Gets a non-negative random long.
		/// </summary>
		public static long NextLong() {
			var bytes = new byte[8];
			lock (_Lock) {
				_Random.NextBytes(bytes);
			}
			return BitConverter.ToInt64(bytes, 0) & long.MaxValue;
		}

		/// <summary>
		/// Gets a random double from 0.0 up to (not including) 1.0.
		/// </summary>
		public static double NextDouble() {
			lock (_Lock) {
				return _Random.NextDouble();
			}
		}

		/// <summary>
		/// Fills <paramref name="buffer"/> with random bytes.
		/// </summary>
		public static void NextBytes(byte[] buffer) {
			lock (_Lock) {
				_Random.NextBytes(buffer);
			}
		}

	}
}
