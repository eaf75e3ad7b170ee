namespace VALMEBEX.BelneLio.Rtp
{
    class JitterEstimator
    {
        static ILog _log = Log.GetLogger(typeof(JitterEstimator));

        private string _LogScope;

        // Constants.
        private const int _OperatingSystemJitter = 10;
        private const double _Phi = 0.97;
        private const double _Psi = 0.9999;
        private const int _AlphaCountMax = 400;
        private const double _ThetaLow = 1e-06;
        private const int _NumStdDevDelayOutlier = 15;
        private const int _NumStdDevFrameSizeOutlier = 3;
        private const double _NoiseStdDevs = 2.33;
        private const double _NoiseStdDevOffset = 30.0;

        // Variables.
        // Estimated parameters
        private double[] _Theta = new double[2];    // Estimated line parameters.
        private double[][] _ThetaCov;                  // Estimate covariance.
        private double[][] _QCov;                      // Process noise covariance.
        // Filtered values
        private double _AvgFrameSize;	                 // Average frame size (bytes).
        private double _VarFrameSize;	                 // Frame size variance (bytes^2).
        private double _MaxFrameSize;                  // Largest frame size received (descending with a factor x per second)
        private double _VarNoise;	                     // Variance of the time-deviation from the line (ms^2).
        private long _FrameSizeSum;
        private int _FrameSizeCount;

        private double NoiseThreshold
        {
            get
            {
                // Example: the reset variance of 4 gives 2.33 * 2 - 30 = -25.34, clamped to 1. A
                // variance of 400 gives 16.6.
                var noiseThreshold = _NoiseStdDevs * MathAssistant.Sqrt(_VarNoise) - _NoiseStdDevOffset;
                if (noiseThreshold < 1.0)
                {
                    noiseThreshold = 1.0;
                }
                return noiseThreshold;
            }
        }
        private double _PrevEstimate;        // The previously returned jitter estimate.
        private int _PrevFrameSize;            // Frame size of the previous frame.
        private double _AvgNoise;		        // Average of the random jitter (ms).
        private int _AlphaCount;	                // Counter used when averaging the random jitter.
        private double _FilterJitterEstimate;	// The filtered collection of jitter estimates.
        private int _StartupCount;		        // Counter used to remove outlying frames when calculating estimations.

        // Startup values
        private int StartupDelaySamples = 30;
        private int FrameSizeAccuStartupSamples = 5;

        public JitterEstimator(string logScope)
        {
            _LogScope = logScope;

            // Allocate memory for covariance matrices
            _ThetaCov = new double[2][];
            for (var i = 0; i < _ThetaCov.Length; i++)
            {
                _ThetaCov[i] = new double[2];
            }

            _QCov = new double[2][];
            for (var i = 0; i < _QCov.Length; i++)
            {
                _QCov[i] = new double[2];
            }

            Reset();
        }

        public void Reset()
        {
            _Theta[0] = 1.562500E-05;
            _Theta[1] = 0;
            _VarNoise = 4.0;

            _ThetaCov[0][0] = 1e-04;
            _ThetaCov[1][1] = 1e+2;
            _ThetaCov[0][1] = _ThetaCov[1][0] = 0;
            _QCov[0][0] = 2.5e-10;
            _QCov[1][1] = 1e-10;
            _QCov[0][1] = _QCov[1][0] = 0;
            _AvgFrameSize = 500;
            _MaxFrameSize = 500;
            _VarFrameSize = 100;
            _PrevEstimate = -1.0;
            _PrevFrameSize = 0;
            _AvgNoise = 0.0;
            _AlphaCount = 1;
            _FilterJitterEstimate = 0.0;

            _FrameSizeSum = 0;
            _FrameSizeCount = 0;
            _StartupCount = 0;
        }

        public void UpdateEstimate(long frameDelayMillis, int frameLength)
        {
            UpdateEstimate(frameDelayMillis, frameLength, false);
        }

        public void UpdateEstimate(long frameDelayMillis, int frameLength, bool incompleteFrame)
        {
            if (frameLength == 0)
            {
                return;
            }

            var frameSizeDelta = frameLength - _PrevFrameSize;

            // The first 5 non-empty frames are only summed. The 6th replaces the average with
            // their mean and is not part of the sum. After that the count stays at 6.
            if (_FrameSizeCount < FrameSizeAccuStartupSamples)
            {
                // Size is not adjusted for packet size yet
                _FrameSizeSum += frameLength;
                _FrameSizeCount++;
            }
            else if (_FrameSizeCount == FrameSizeAccuStartupSamples)
            {
                // Have gotten enough frames for a mean
                _AvgFrameSize = _FrameSizeSum / (double)_FrameSizeCount;
                _FrameSizeCount++;
            }

            // An incomplete frame adjusts the size statistics only when it is larger than the
            // average.
            if (!incompleteFrame || frameLength > _AvgFrameSize)
            {
                var deltaFrame = _Phi * _AvgFrameSize + (1 - _Phi) * frameLength;
                // Frames 2 standard deviations or more above the average leave the average alone
                // but still widen the variance.
                if (frameLength < _AvgFrameSize + 2 * MathAssistant.Sqrt(_VarFrameSize))
                {
                    // Only update the average frame size if this
                    // sample wasn't a key frame

                    // Update the average frame size
                    _AvgFrameSize = deltaFrame;
                }
                // Update the frame size variance
                _VarFrameSize = MathAssistant.Max(_Phi * _VarFrameSize + (1 - _Phi) * (frameLength - deltaFrame) * (frameLength - deltaFrame), 1.0);
            }

            // The max decays by a factor of 0.9999 per call, not per second.
            _MaxFrameSize = MathAssistant.Max(_Psi * _MaxFrameSize, frameLength);
            // The first non-empty frame after Reset only seeds the previous size. No delay sample
            // is used.
            if (_PrevFrameSize == 0)
            {
                _PrevFrameSize = frameLength;
                return;
            }
            _PrevFrameSize = frameLength;

            // Outlier rejection

            // Only update the Kalman filter if the sample is not an
            // outlier

            var deviation = DeviationFromExpectedDelay(frameDelayMillis, frameSizeDelta);

            // A sample is kept if it lies within 15 standard deviations of the line, or if the
            // frame is over 3 deviations above the average size.
            if (MathAssistant.Abs(deviation) < _NumStdDevDelayOutlier * MathAssistant.Sqrt(_VarNoise) || frameLength > _AvgFrameSize + _NumStdDevFrameSizeOutlier * MathAssistant.Sqrt(_VarFrameSize))
            {

                // Update the variance and the Kalman filter

                EstimateRandomJitter(deviation, incompleteFrame);

                // The line is not refit from an incomplete frame that arrived early. It is also
                // not refit when the frame shrank by more than a quarter of the max size.
                if ((!incompleteFrame || deviation >= 0) && frameSizeDelta > -0.25 * _MaxFrameSize)
                {
                    KalmanEstimateChannel(frameDelayMillis, frameSizeDelta);
                }
            }
            else
            {
                // Rejected samples still feed the noise estimate, clipped to plus or minus 15
                // standard deviations.
                var nStdDev = (deviation >= 0) ? _NumStdDevDelayOutlier : -_NumStdDevDelayOutlier;
                EstimateRandomJitter(nStdDev * MathAssistant.Sqrt(_VarNoise), incompleteFrame);
            }

            // The filtered estimate stays 0 until 30 samples have passed this point.
            if (_StartupCount >= StartupDelaySamples)
            {
                PostProcessEstimate();
            }
            else
            {
                _StartupCount++;
            }
        }

        public int JitterEstimate
        {
            get
            {
                // Calls CalculateEstimate, so each read also updates _PrevEstimate.
                var largestEstimate = CalculateEstimate() + _OperatingSystemJitter;
                if (_FilterJitterEstimate > largestEstimate)
                {
                    largestEstimate = _FilterJitterEstimate;
                }

                return (int)MathAssistant.Ceil(largestEstimate);
            }
        }

        public void UpdateMaxFrameSize(int frameSizeBytes)
        {
            // Only ever raises the max. Decay happens in UpdateEstimate.
            if (_MaxFrameSize < frameSizeBytes)
            {
                _MaxFrameSize = frameSizeBytes;
            }
        }

        /// <summary>
        /// Kalman filter
        /// </summary>
        private bool KalmanEstimateChannel(long frameDelayMillis, int frameSizeDelta)
        {
            // Prediction
            // M = M + Q
            _ThetaCov[0][0] += _QCov[0][0];
            _ThetaCov[0][1] += _QCov[0][1];
            _ThetaCov[1][0] += _QCov[1][0];
            _ThetaCov[1][1] += _QCov[1][1];

            var dMK = new double[2];
            dMK[0] = _ThetaCov[0][0] * frameSizeDelta + _ThetaCov[0][1];
            dMK[1] = _ThetaCov[1][0] * frameSizeDelta + _ThetaCov[1][1];

            // Returning here leaves the covariance already grown by Q, with theta unchanged.
            if (_MaxFrameSize < 1.0)
            {
                return false;
            }
            // Measurement noise is largest for frames of similar size. With _VarNoise 4 and a size
            // delta of 0, h = 301 * 2 = 602. It shrinks toward sqrt(_VarNoise) as |delta| nears
            // _MaxFrameSize.
            var h = (300.0 * MathAssistant.Exp(-MathAssistant.Abs(frameSizeDelta) / (1.0 * _MaxFrameSize)) + 1) * MathAssistant.Sqrt(_VarNoise);
            if (h < 1.0)
            {
                h = 1.0;
            }

            // Residual covariance
            var sigma = frameSizeDelta * dMK[0] + dMK[1] + h;

            // A residual covariance within 1e-9 of zero would blow up the gain, so the update is
            // skipped.
            if (sigma < 1e-9 && sigma >= 0 || sigma > -1e-9 && sigma <= 0)
            {
                return false;
            }
            // Kalman gain
            var kalmanGain = new double[2];
            kalmanGain[0] = dMK[0] / sigma;
            kalmanGain[1] = dMK[1] / sigma;

            // State update
            var measureRes = frameDelayMillis - (frameSizeDelta * _Theta[0] + _Theta[1]);
            _Theta[0] += kalmanGain[0] * measureRes;
            _Theta[1] += kalmanGain[1] * measureRes;
            // The slope is kept at 1e-6 or more, so larger frames never predict less delay.
            if (_Theta[0] < _ThetaLow)
            {
                _Theta[0] = _ThetaLow;
            }
            // Row 0 is overwritten first, but rows 1 still need its values from before the update.
            var temp11 = _ThetaCov[0][0];
            var temp12 = _ThetaCov[0][1];

            // Covariance update
            _ThetaCov[0][0] = (1 - kalmanGain[0] * frameSizeDelta) * temp11 - kalmanGain[0] * _ThetaCov[1][0];
            _ThetaCov[0][1] = (1 - kalmanGain[0] * frameSizeDelta) * temp12 - kalmanGain[0] * _ThetaCov[1][1];
            _ThetaCov[1][0] = _ThetaCov[1][0] * (1 - kalmanGain[1]) - kalmanGain[1] * frameSizeDelta * temp11;
            _ThetaCov[1][1] = _ThetaCov[1][1] * (1 - kalmanGain[1]) - kalmanGain[1] * frameSizeDelta * temp12;

            // Covariance for the jitter estimate should always be positive;
            // anything else indicates an error in the model
            if (_ThetaCov[0][0] + _ThetaCov[1][1] >= 0 && _ThetaCov[0][0] * _ThetaCov[1][1] - _ThetaCov[0][1] * _ThetaCov[1][0] >= 0 && _ThetaCov[0][0] >= 0)
            {
                return true;
            }

            return false;
        }

        private bool EstimateRandomJitter(double dev, bool incompleteFrame)
        {
            if (_AlphaCount == 0)
            {
                _log.Warn(_LogScope, "Alpha count cannot be zero.");
                return false;
            }

            // Running-average weight. Count 1 gives alpha 0, so the first sample replaces the
            // average; count 2 gives 0.5. The cap of 400 fixes alpha at 399/400 = 0.9975.
            var alpha = (_AlphaCount - 1.0) / _AlphaCount;
            _AlphaCount++;
            if (_AlphaCount > _AlphaCountMax)
                _AlphaCount = _AlphaCountMax;

            var avgNoise = alpha * _AvgNoise + (1 - alpha) * dev;
            var varNoise = alpha * _VarNoise + (1 - alpha) * (dev - _AvgNoise) * (dev - _AvgNoise);
            // Incomplete frames may only raise the noise variance, never lower it.
            if (!incompleteFrame || varNoise > _VarNoise)
            {
                _AvgNoise = avgNoise;
                _VarNoise = varNoise;
            }

            if (_VarNoise < 1)
            {
                _VarNoise = 1;
            }

            return true;
        }

        /// <summary>
        /// Calculate difference in delay between a sample and the
        /// expected delay estimated by the Kalman filter
        /// </summary>
        private double DeviationFromExpectedDelay(long frameDelayMillis, int frameSizeDelta)
        {
            return frameDelayMillis - (_Theta[0] * frameSizeDelta + _Theta[1]);
        }

        /// <summary>
        /// Calculates the current jitter estimate from the line given by theta
        /// and the noise threshold.
        /// </summary>
        private double CalculateEstimate()
        {
            // With the reset values, max equals average, so this is 0 + 1 = 1.
            var ret = _Theta[0] * (_MaxFrameSize - _AvgFrameSize) + NoiseThreshold;

            // A very low estimate (or probably even negative,) could be caused by an incorrect estimate of the bandwidth
            if (ret < 1.0)
            {
                // An estimate below 1 falls back to the previous one, or to 1 if there is none
                // yet.
                if (_PrevEstimate <= 0.01)
                {
                    ret = 1.0;
                }
                else
                {
                    ret = _PrevEstimate;
                }
            }
            if (ret > 10000.0) // 10 seconds in ms
            {
                ret = 10000.0;
            }
            _PrevEstimate = ret;
            return ret;
        }

        private void PostProcessEstimate()
        {
            _FilterJitterEstimate = CalculateEstimate();
        }
    }
}
