namespace VALMEBEX.BelneLio.Rtp {
	/// <summary>
	/// Smooths RTT samples with an exponential average and variance, but reports the running
	/// maximum. Outliers are held back until five in a row confirm a jump or drift, and then the
	/// filter is re-seeded from those five samples.
	/// </summary>
	internal class RoundTripTimeFilter {
		private const int MaxDriftJumpCount = 5;

		/// <summary>
		/// Log scope.
		/// </summary>
		private string _LogScope;
		private bool _GotNonZeroUpdate;

		private double _AvgRoundTripTime;
		private double _VarRoundTripTime;
		private int _MaxRoundTripTime;

		private int _FiltFactCount;

		private const int _FiltFactMax = 35;

		private const double _JumpStdDevs = 2.5;

		private const double _DriftStdDevs = 3.5;

		private int _JumpCount;

		// buffer for RTT jump detection
		private int[] _JumpBuffer = new int[MaxDriftJumpCount];

		private int _DriftCount;

		// buffer for RTT drift detection
		private int[] _DriftBuffer = new int[MaxDriftJumpCount];

		// threshold for RTT jump/drift detection for rtt filter update
		private const int _DetectThreshold = MaxDriftJumpCount;

		/// <summary>
		/// Gets the round trip time.
		/// </summary>
		/// <value>
		/// The round trip time.
		/// </value>
		public int RoundTripTime {
			get { return _MaxRoundTripTime; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RoundTripTimeFilter" /> class.
		/// </summary>
		/// <param name="logScope">The log scope.</param>
		public RoundTripTimeFilter(string logScope) {
			_LogScope = logScope;
			Reset();
		}

		/// <summary>
		/// Resets this instance.
		/// </summary>
		public void Reset() {
			_GotNonZeroUpdate = false;
			_AvgRoundTripTime = 0.0;
			_VarRoundTripTime = 0.0;
			_MaxRoundTripTime = 0;
			_FiltFactCount = 1;

			_JumpCount = 0;
			_DriftCount = 0;

			for(int i = 0; i < _JumpBuffer.Length; i++) {
				_JumpBuffer[i] = 0;
			}

			for(int i = 0; i < _DriftBuffer.Length; i++) {
				_DriftBuffer[i] = 0;
			}
		}

		/// <summary>
		/// Updates the specified round trip time.
		/// </summary>
		/// <param name="roundTripTime">The round trip time.</param>
		public void Update(int roundTripTime) {
			// Zero samples are dropped only until the first non-zero one arrives. After that, a
			// zero is filtered like any other value.
			if (_GotNonZeroUpdate == false) {
				if (roundTripTime == 0) {
					return;
				}
				_GotNonZeroUpdate = true;
			}

			// Samples are clamped to 3000 before any statistic sees them.
			if (roundTripTime > 3000) {
				roundTripTime = 3000;
			}

			// The weight is (n-1)/n, where n is the count before the increment. The first sample
			// after Reset gets weight 0 and becomes the average outright, the second gets 0.5, and
			// from the cap onward the weight stays at 34/35.
			double unusedBeta = 0.0;
			if (_FiltFactCount > 1) {
				unusedBeta = (_FiltFactCount - 1) / (double)_FiltFactCount;
			}
			_FiltFactCount++;
			if (_FiltFactCount > _FiltFactMax) {
				// This prevents that we never adapt if RTT suddenly becomes 7 times larger that it was previously, filter gets stuck.
				// This also ensures that we are able to adapt to a new RTT if the filter is restarted.
				_FiltFactCount = _FiltFactMax;
			}

			double prevAvgRoundTripTime = _AvgRoundTripTime;
			double prevVarRoundTripTime = _VarRoundTripTime;

			// Kalman filter
			// E(r_bar(t)) = a*E(r_bar(t-1)) + (1 - a)*r(t)
			_AvgRoundTripTime = unusedBeta * _AvgRoundTripTime + (1.0 - unusedBeta) * roundTripTime;
			// Var(r_bar(t)) = a*Var(r_bar(t-1)) + (1 - a)*(r(t) - r_bar(t))^2
			_VarRoundTripTime = unusedBeta * _VarRoundTripTime + (1.0 - unusedBeta) * (roundTripTime - _AvgRoundTripTime) * (roundTripTime - _AvgRoundTripTime);

			// use max of average RTT and last received RTT -- necessary to prevent underestimates (sudden increase in RTT) from expiring our earliest frames
			_MaxRoundTripTime = MathAssistant.Max(roundTripTime, _MaxRoundTripTime);

			// ceilling should have already been applied at the beginning of the update function
			// no floor because at startup with some network configurations, RTT == 0 which would prevent us from ever receiving a valid RTT
			// let the adapt timeout algorithm handle the floor -- so jitter buffer should always at least be 20ms long

			/* The jump and drift detectors may result in changes to _AvgRoundTripTime, which will no longer make it in agreement with the other
			 * variables. These detectors can be considered as a resetting the filter if a step change occurs or if the drift is too steep. By
			 * copying the old filter memory, we can refrain from resetting. */
			if (!JumpDetection(roundTripTime) || !DriftDetection(roundTripTime)) {
				_AvgRoundTripTime = prevAvgRoundTripTime;
				_VarRoundTripTime = prevVarRoundTripTime;
			}
		}

		/// <summary>
		/// The count is signed: positive for consecutive samples below the average, negative for
		/// samples above it. Example: average 100 and variance 100 give a band of 25, so 130 counts
		/// and 120 clears the count. With zero variance, any sample that differs counts.
		/// </summary>
		private bool JumpDetection(int roundTripTime) {
			double abcx = _AvgRoundTripTime - roundTripTime;
			if (MathAssistant.Abs(abcx) > _JumpStdDevs * MathAssistant.Sqrt(_VarRoundTripTime)) {
				int s1 = (abcx >= 0.0) ? 1 : -1; // sign bit
				int s2 = (_JumpCount >= 0) ? 1 : -1; // sign bit
				if (s1 != s2) {
					// The sign of the jump has changed, start a new count
					_JumpCount = 0;
				}

				if (MathAssistant.Abs(_JumpCount) < MaxDriftJumpCount) {
					// The guard above keeps this index within 0..4.
					_JumpBuffer[MathAssistant.Abs(_JumpCount)] = roundTripTime;
					_JumpCount += s1;
				}
				if (MathAssistant.Abs(_JumpCount) >= _DetectThreshold) {
					// Detected RTT jump
					ShortRoundTripTimeFilter(_JumpBuffer, MathAssistant.Abs(_JumpCount));
					// Setting the count to 6 makes the next update weigh the old average by 5/6,
					// so the filter settles on the new level faster than at the 34/35 cap.
					_FiltFactCount = _DetectThreshold + 1;
					_JumpCount = 0;
					if (_log.IsVerboseEnabled) {
						_log.Verbose(_LogScope, "Detected a round-trip-time jump.");
					}
				} else {
					// RTT jump not detected
					return false;
				}
			} else {
				// New RTT within the jump threshold of the average, signal counter down
				_JumpCount = 0;
			}
			return true;
		}

		/// <summary>
		/// Counts consecutive samples while the running maximum exceeds the average by more than
		/// 3.5 standard deviations. Five in a row re-seed the filter.
		/// </summary>
		private bool DriftDetection(int roundTripTime) {
			if ((_MaxRoundTripTime - _AvgRoundTripTime) > _DriftStdDevs * MathAssistant.Sqrt(_VarRoundTripTime)) {
				// Drift detected
				if (_DriftCount < MaxDriftJumpCount) {
					_DriftBuffer[_DriftCount] = roundTripTime;
					_DriftCount++;
				}
				if (_DriftCount >= _DetectThreshold) {
					// Detected an RTT drift
					ShortRoundTripTimeFilter(_DriftBuffer, _DriftCount);
					_FiltFactCount = _DetectThreshold + 1;
					_DriftCount = 0;
					if (_log.IsVerboseEnabled) {
						_log.Verbose(_LogScope, "Detected a round-trip-time drift.");
					}
				}
			} else {
				// No drift, signal counter down
				_DriftCount = 0;
			}
			return true;
		}

		/// <summary>
		/// Replaces the average with the mean of the first length samples and the maximum with
		/// their largest value; the variance is kept. Example: 200, 210, 220, 230, 240 give 220 and
		/// 240. A length of 0 changes nothing.
		/// </summary>
		private void ShortRoundTripTimeFilter(int[] buffer, int length) {
			if (length == 0) {
				return;
			}

			// Starting from 0 lets the maximum drop below its previous value.
			_MaxRoundTripTime = 0;
			_AvgRoundTripTime = 0.0;
			for (int i = 0; i < length; i++) {
				if (buffer[i] > _MaxRoundTripTime) {
					_MaxRoundTripTime = buffer[i];
				}
				_AvgRoundTripTime += buffer[i];
			}
			_AvgRoundTripTime /= length;
		}

		private static ILog _log = Log.GetLogger(typeof(RoundTripTimeFilter));
	}
}
