using System;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A pseudo-random number generator. Not thread-safe: see <see cref="LockedRandomizer"/>.
	/// </summary>
	public class Randomizer {

		private readonly Random _Random;

		public Randomizer() {
			// seed from the shared generator, so instances made together differ
			_Random = new Random(LockedRandomizer.Next());
		}

		/// <summary>
		/// Gets a random integer from 0 up to (not including) <paramref name="maxValue"/>.
		/// </summary>
		public int Next(int maxValue) {
			// Throws ArgumentOutOfRangeException if maxValue is negative, and returns 0 when
			// maxValue is 0.
			return _Random.Next(maxValue);
		}

		/// <summary>
		/// Gets a random integer from <paramref name="minValue"/> up to (not including) <paramref name="maxValue"/>.
		/// </summary>
		public int Next(int minValue, int maxValue) {
			// Throws if minValue is greater than maxValue, and returns minValue when the two are
			// equal.
			return _Random.Next(minValue, maxValue);
		}

		/// <summary>
		/// Fills <paramref name="buffer"/> with random bytes.
		/// </summary>
		public void NextBytes(byte[] buffer) {
			_Random.NextBytes(buffer);
		}

	}
}
