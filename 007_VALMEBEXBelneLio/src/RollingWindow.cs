using System;

namespace VALMEBEX.BelneLio {
    /// <summary>
    /// Sliding window over the last windowSize integers with running sums. Two stacks give an
    /// amortised constant-time queue, and each entry stores the min and max of itself and
    /// everything beneath it.
    /// </summary>
    internal class RollingWindow {
		private readonly int _WindowSize;
		private readonly ManagedConcurrentStack<Sample> _PushStack;     // Stack for pushing new elements
		private readonly ManagedConcurrentStack<Sample> _PopStack;      // Stack for popping elements (batched pops)
		private readonly int _MaxValue;  // Define maximum safe value
		private readonly int _MinValue;  // Define minimum safe value
		private int _CurrentPosition;
		public int Minimum { get; private set; }
		public int Maximum { get; private set; }
		public int Average { get; private set; }
		public int StandardDeviation { get; private set; }
		public long Sum { get; private set; }
		public long SumOfSquares { get; private set; }
		public long SumXy { get; private set; }
		public long SumX { get; private set; }
		public long SumXx { get; private set; }
		public int Count { get; private set; }
		public int Range { get; private set; }
		public int LastValue { get; private set; } // Last pushed or popped value	
		public float TrendSlope { get; private set; } // Trend slope

		public RollingWindow(int windowSize) {
			if (windowSize < 1) {
				throw new Exception("Lookback must be a positive integer.");
			}

			_WindowSize = windowSize;

			_PushStack = new ManagedConcurrentStack<Sample>();
			_PopStack = new ManagedConcurrentStack<Sample>();
			_CurrentPosition = 0;

			// Calculate safe max/min values based on window size to avoid overflow
			var maxValueLong = (long)(MathAssistant.Sqrt(long.MaxValue / _WindowSize));
			// Bound chosen so windowSize squared values still fit a long sum of squares. Window
			// 100 gives sqrt(9.22e18 / 100) ≈ 3.04e8. At window 1 the root exceeds int range, so
			// the bounds become int.MaxValue and int.MinValue.
			_MaxValue = (int)MathAssistant.Min(int.MaxValue, maxValueLong);
			_MinValue = (int)MathAssistant.Max(int.MinValue, -maxValueLong);

			// Initialize statistics
			Minimum = 0;
			Maximum = 0;
			Average = 0;
			Sum = 0;
			SumOfSquares = 0;
			SumXy = 0;
			SumX = 0;
			SumXx = 0;
			Count = 0;
			Range = 0;
			LastValue = 0;
			TrendSlope = 0;
		}

        /// <summary>
        /// Adds a value to the window, removing the oldest values once the window size is exceeded,
        /// and updates the statistics.
        /// </summary>
        /// <param name="value">The integer value to be added. It is clamped to the safe range.</param>
        public void Add(int value) {
			if (value > _MaxValue) {
				value = _MaxValue; // Clamp value to safe range
			}
			if (value < _MinValue) {
				value = _MinValue; // Clamp value to safe range
			}

			// Increment position index
			_CurrentPosition += 1;

			// Add new element to the push stack
			var sample = Enqueue(value);

			// Update statistics
			int delta = 1;
			
			// The new sample is counted before trimming. Since one sample was added, the trim
			// below removes at most one.
			Count += delta;
			Sum += sample.Value;
			SumOfSquares += sample.Square;
			SumXy += sample.Xy;
			SumX += sample.Position;
			SumXx += (sample.Position * (long)sample.Position);

			// Remove old elements if exceeding lookback size
			while ((_PushStack.Count + _PopStack.Count) > _WindowSize) {
				// The oldest sample, whose position is needed to undo SumX and SumXx.
				Sample old = Dequeue();
				Count -= delta;
				Sum -= old.Value;
				SumOfSquares -= old.Square;
				SumXy -= old.Xy;
				SumX -= old.Position;
				SumXx -= (old.Position * (long)old.Position);
			}

			// Update minimum and maximum
			UpdateMinMax();

			// Update statistics
			UpdateStatistics();
			LastValue = sample.Value;
		}

		/// <summary>
		/// The top of each stack summarises that whole stack, so the window min and max come from
		/// combining the two tops.
		/// </summary>
		private void UpdateMinMax() {
			// Update minimum and maximum
			if (_PushStack.Count == 0) {
				Sample popped = null;

				if (_PopStack.TryPeek(out popped)) {
					Minimum = popped.Minimum;
					Maximum = popped.Maximum;
				}
			} else if (_PopStack.Count == 0) {
				Sample pushed = null;

				if (_PushStack.TryPeek(out pushed)) {
					Minimum = pushed.Minimum;
					Maximum = pushed.Maximum;
				}
			} else {
				Sample pushed = null;
				Sample popped = null;

				if (_PopStack.TryPeek(out popped) && _PushStack.TryPeek(out pushed)) {
					Minimum = MathAssistant.Min(popped.Minimum, pushed.Minimum);
					Maximum = MathAssistant.Max(popped.Maximum, pushed.Maximum);
				}
			}
		}

		private void UpdateStatistics() {
			// Count is at least 1 here, as Add has just pushed a value. Results are truncated
			// integers: values 1 and 2 give average 1 and deviation sqrt(5 / 2 - 1 * 1) = 1.
			Average = (int)(Sum / Count);
			StandardDeviation = (int)(MathAssistant.Sqrt((SumOfSquares / Count) - (Average * (long)Average)));
			Range = Maximum - Minimum;

			// Update LastValue
			Sample pushedItem = null;
			Sample poppedItem = null;
			// The top of the push stack is the newest sample.
			if ((_PushStack.Count > 0) && _PushStack.TryPeek(out pushedItem)) {
				LastValue = pushedItem.Value;
			} else if ((_PopStack.Count > 0) && _PopStack.TryPeek(out poppedItem)) {
				LastValue = poppedItem.Value;
			} else {
				LastValue = 0;
			}

			// Calculate trend slope
			float denominator = (Count * SumXx) - (SumX * SumX);
			// Least-squares slope against position; when it cannot be computed, the previous slope
			// is kept. Positions 1, 2, 3 give a denominator of 3 * 14 - 6 * 6 = 6.
			if ((Count > 1) && (denominator != 0)) {
				TrendSlope = ((Count * SumXy) - (SumX * Sum)) / (denominator);
			}
		}

		/// <summary>
		/// Checks if the trend is increasing.
		/// </summary>
		/// <param name="threshold">The slope threshold to consider trending up.</param>
		/// <returns>True if trending up, otherwise false.</returns>
		public bool IsTrendingUp(float threshold) {
			return TrendSlope > threshold;
		}

		/// <summary>
		/// Checks if the trend is decreasing.
		/// </summary>
		/// <param name="threshold">The slope threshold to consider trending down.</param>
		/// <returns>True if trending down, otherwise false.</returns>
		public bool IsTrendingDown(float threshold) {
			return TrendSlope < -threshold;
		}

		/// <summary>
		/// Checks if the trend is stable (i.e., close to horizontal).
		/// </summary>
		/// <param name="threshold">The slope threshold to consider stability.</param>
		/// <returns>True if stable, otherwise false.</returns>
		public bool IsStable(float threshold) {
			return MathAssistant.Abs(TrendSlope) <= threshold;
		}

		private Sample Enqueue(int value) {
			return Push(_PushStack, value);
		}

		/// <summary>
		/// Moving the push stack over reverses it, so the oldest sample lands on top, and min and
		/// max are rebuilt for the new order.
		/// </summary>
		private Sample Dequeue() {
			if (_PopStack.Count == 0) {
				// If Pop Stack is empty transfer Push Stack to Pop Stack
				while (_PushStack.Count > 0) {
					Sample sample = null;

					if (_PushStack.TryPop(out sample)) {
						// _CurrentPosition is swapped in so the rebuilt sample keeps its original
						// position, then restored.
						int position = _CurrentPosition;
						_CurrentPosition = sample.Position;
						Push(_PopStack, sample.Value);
						_CurrentPosition = position;
					}
				}
			}
			
			// Pop from Pop Stack
			Sample buffer = null;
			
			if (!_PopStack.TryPop(out buffer)) {
				throw new Exception("Cannot dequeue from empty queue.");
			}

			return buffer;
		}

		/// <summary>
		/// The new entry records min and max over itself and the entries beneath it in this stack,
		/// plus the current position.
		/// </summary>
		private Sample Push(ManagedConcurrentStack<Sample> stack, int value) {
			Sample sample = null;
			long square = (value * (long)value);

			// Stack is empty, operate like a regular Push
			if (stack.Count == 0) {
				sample = new Sample(value, value, value, square, _CurrentPosition);
				stack.Push(sample);
				return sample;
			}
			
			// Peek at the last element pushed and compare against the new value to determine if need to update minimum or maximum values.
			Sample peeked = null;

			if (stack.TryPeek(out peeked)) {
				// Calculate local minimum and maximum
				int minimum = MathAssistant.Min(peeked.Minimum, value);
				int maximum = MathAssistant.Max(peeked.Maximum, value);

				sample = new Sample(value, minimum, maximum, square, _CurrentPosition);
				stack.Push(sample);
				return sample;
			}

			throw new Exception($"Unable to push an element with value {value.ToString()}");
		}

		public override string ToString() {
			return $"Avg: {Average.ToString()}, StdDev: {StandardDeviation.ToString()}, Min: {Minimum.ToString()}, Max: {Maximum.ToString()}, Trend: {TrendSlope.ToString("F2")}";
		}
    }
}
