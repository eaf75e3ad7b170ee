/*
 * A two-state Kalman-style filter that takes one packet group per call and estimates a bitrate and
 * a time-to-send offset from the difference between inter-arrival and inter-departure times. State
 * is kept between calls: the covariance E, a noise variance, the previous group size and a ring of
 * recent inter-departure times. Calls must arrive in order.
 */
namespace VALMEBEX.BelneLio.Rtp {
	internal class ArrivalTimeFilter {
		private static double _Q11 = MathAssistant.Pow(10d, -13d);

		private static double _Q12 = 0d;

		private static double _Q21 = 0d;

		private static double _Q22 = MathAssistant.Pow(10d, -3d);

		private static double _Chi = 0.05;

		private static int _K = 5;

		private double _TimeToSendOffset;

		private int _PacketGroupSize;

		private double _E11;

		private double _E12;

		private double _E21;

		private double _E22;

		private long[] _InterdepartureTimes;

		private long _Observation;

		private double _Variance;

		private double _Bitrate = 1d;

		public ArrivalTimeFilter() {
			_InterdepartureTimes = new long[_K];
		}

		/// <summary>
		/// Feeds one packet group into the filter and returns the estimated bitrate and time-to-send offset.
		/// </summary>
		public Pair<long, long> Smooth(int interDepartureTime, int interArrivalTime, int packetGroupSize) {
			// The ring holds the last _K (5) inter-departure times, so observation 7 overwrites
			// slot 2.
			int slot = (int)(_Observation % _K);
			_InterdepartureTimes[slot] = interDepartureTime;

			int delayVariation = interArrivalTime - interDepartureTime;
			int sizeDelta = packetGroupSize - _PacketGroupSize;
			double residual = delayVariation - sizeDelta / _Bitrate - _TimeToSendOffset;

			long maxInterdepartureTime = 0L;
			// Before the ring fills, only written slots are read; on the first call only slot 0 is
			// read.
			for (int i = 0; i <= _Observation && i < _K; i++) {
				maxInterdepartureTime = MathAssistant.Max(_InterdepartureTimes[i], maxInterdepartureTime);
			}

			// A larger maximum shrinks the exponent and moves the weight toward 1. A maximum of 30
			// gives an exponent of 0.001 and a weight of about 0.99995.
			double varianceWeight = MathAssistant.Pow(1d - _Chi, 30d / (1000d * maxInterdepartureTime));

			// Outliers are capped at three standard deviations.
			double limitedResidual = residual;
			// Only positive residuals are capped, and only from the fourth observation on.
			if (3d * MathAssistant.Sqrt(_Variance) < residual && _Observation > 2L) {
				limitedResidual = 3d * MathAssistant.Sqrt(_Variance);
			}
			// The floor of 1 keeps the variance term in the denominator at least 1.
			_Variance = MathAssistant.Max(varianceWeight * _Variance + (1d - varianceWeight) * limitedResidual * limitedResidual, 1d);

			double bitrateNumerator = (_E11 + _Q11) * sizeDelta + _E12 + _Q12;
			double offsetNumerator = (_E21 + _Q21) * sizeDelta + _E22 + _Q22;
			double denominator = _Variance + (sizeDelta * (_E11 + _Q11) + _E21 + _Q21) * sizeDelta + sizeDelta * (_E12 + _Q12) + _E22 + _Q22;
			double bitrateGain = bitrateNumerator / denominator;
			double offsetGain = offsetNumerator / denominator;

			// E = (I - K * h^T) * (E + Q), with h = [sizeDelta, 1]
			double p11 = _E11 + _Q11, p12 = _E12 + _Q12, p21 = _E21 + _Q21, p22 = _E22 + _Q22;
			_E11 = (1d - bitrateGain * sizeDelta) * p11 - bitrateGain * p21;
			_E12 = (1d - bitrateGain * sizeDelta) * p12 - bitrateGain * p22;
			_E21 = (1d - offsetGain) * p21 - offsetGain * sizeDelta * p11;
			_E22 = (1d - offsetGain) * p22 - offsetGain * sizeDelta * p12;

			double bitrateCorrection = residual * bitrateGain;
			// A zero correction is replaced so that 1 / bitrateCorrection stays finite.
			if (bitrateCorrection == 0d) {
				bitrateCorrection = 0.001;
			}
			double bitrate = _Bitrate + 1d / bitrateCorrection;
			if (bitrate > 0d) {
				_Bitrate = bitrate;
			}

			double timeToSendOffset = _TimeToSendOffset + residual * offsetGain;
			if (timeToSendOffset > 0d) {
				_TimeToSendOffset = timeToSendOffset;
			}

			// Stored so the next call's sizeDelta is measured against this group.
			_PacketGroupSize = packetGroupSize;
			_Observation++;
			return new Pair<long, long>((long)_Bitrate, (long)_TimeToSendOffset);
		}
	}
}
