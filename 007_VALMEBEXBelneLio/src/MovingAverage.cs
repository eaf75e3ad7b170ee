namespace VALMEBEX.BelneLio {

	/// <summary>
	/// The average of the last N values added. Thread-safe.
	/// </summary>
	public class MovingAverage {

		/// <summary>
		/// All fields are guarded by _Lock. _Values is a ring buffer in which _Next is the slot to
		/// overwrite and _Count grows to the window size, then stays there.
		/// </summary>
		private readonly object _Lock = new object();
		private readonly double[] _Values;
		private int _Count;
		private int _Next;
		private double _Sum;

		/// <summary>
		/// Creates an average over the last <paramref name="windowSize"/> values.
		/// </summary>
		public MovingAverage(int windowSize) {
			if (windowSize <= 0) {
				throw new System.ArgumentOutOfRangeException("windowSize", "The window size must be positive.");
			}
			_Values = new double[windowSize];
		}

		/// <summary>
		/// Gets the average of the values in the window (0 if none).
		/// </summary>
		public double Average {
			get {
				lock (_Lock) {
					return _Count == 0 ? 0 : _Sum / _Count;
				}
			}
		}

		/// <summary>
		/// Adds a value, dropping the oldest once the window is full.
		/// </summary>
		public void Add(double value) {
			lock (_Lock) {
				if (_Count == _Values.Length) {
					// When the window is full, the slot at _Next holds the oldest value, so it
					// leaves the sum before it is overwritten.
					_Sum -= _Values[_Next];
				} else {
					_Count++;
				}
				_Values[_Next] = value;
				_Sum += value;
				// Wraps to 0 after every windowSize adds. With a window of 3, the slots go 0, 1,
				// 2, 0.
				_Next = (_Next + 1) % _Values.Length;
				if (_Next == 0) {
					// resum once a lap, so rounding errors do not build up
					_Sum = 0;
					for (var i = 0; i < _Count; i++) {
						_Sum += _Values[i];
					}
				}
			}
		}

	}
}
