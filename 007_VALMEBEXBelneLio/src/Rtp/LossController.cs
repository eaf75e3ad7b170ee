/*
 * Adapts a bandwidth estimate from reported packet loss, with SystemClock timestamps used to
 * measure every time span. An estimate of -1 means soft mode: Update tracks the highest
 * CurrentBitrate seen and, after enough sending time, soft-resets to that value. With a real
 * estimate, Update waits out a grace period and then keeps a time-weighted loss average. It
 * raises, keeps or cuts the estimate from that average and always caps it at MaxBandwidthEstimate.
 * Callers set CurrentBitrate before calling Update.
 */
using System;

namespace VALMEBEX.BelneLio.Rtp
{
    class LossController
    {
        private double _MaxCurrentBitrate;
        private double _PercentLostAverage;
        private double _PercentLostWindow;
        private long _SoftBandwidthEstimateStartTimestamp;
        private long _LossGracePeriodStartTimestamp;
        private long _LastUpdateTimestamp = -1;

        /// <summary>
        /// Both intervals are compared against differences of SystemClock.GetTimestamp values, so
        /// they share its tick unit.
        /// </summary>
        private const long _SoftBandwidthEstimateInterval = 70000000L;

        private const long _LossGracePeriodInterval = 30000000L;

        public ISystemClock SystemClock { get; private set; }

        public double BandwidthEstimate { get; private set; }

        public double MaxBandwidthEstimate { get; private set; }

        public double CurrentBitrate { get; set; }

        public double InitialBandwidthEstimate { get; private set; }

        public double SoftInitialBandwidthEstimateMultiplier { get; private set; }

        public double SoftMaxBandwidthEstimateMultiplier { get; private set; }

        /// <summary>
        /// The shorter constructors fall back to soft multipliers 1.05 and 1.5.
        /// </summary>
        public LossController(ISystemClock systemClock, double initialBandwidthEstimate) : this(systemClock, initialBandwidthEstimate, 1.05)
        {
        }

        public LossController(ISystemClock systemClock, double initialBandwidthEstimate, double softInitialBandwidthEstimateMultiplier) : this(systemClock, initialBandwidthEstimate, softInitialBandwidthEstimateMultiplier, 1.5)
        {
        }

        public LossController(ISystemClock systemClock, double initialBandwidthEstimate, double softInitialBandwidthEstimateMultiplier, double softMaxBandwidthEstimateMultiplier)
        {
            SystemClock = systemClock;
            SoftInitialBandwidthEstimateMultiplier = softInitialBandwidthEstimateMultiplier;
            SoftMaxBandwidthEstimateMultiplier = softMaxBandwidthEstimateMultiplier;
            MaxBandwidthEstimate = -1;
            // An initial estimate of -1 cannot go through HardReset, which throws on it, so it
            // takes the soft path.
            if (initialBandwidthEstimate == -1)
            {
                SoftReset(initialBandwidthEstimate);
            }
            else
            {
                HardReset(initialBandwidthEstimate);
            }
        }

        public void HardReset(double initialBandwidthEstimate)
        {
            if (initialBandwidthEstimate == -1)
            {
                throw new Exception($"Hard resets require a positive initial bandwidth estimate.");
            }
            // Hard resets use the estimate unscaled and allow up to 1.5 times it.
            Reset(initialBandwidthEstimate, 1, 1.5);
        }

        public void SoftReset(double initialBandwidthEstimate)
        {
            Reset(initialBandwidthEstimate, SoftInitialBandwidthEstimateMultiplier, SoftMaxBandwidthEstimateMultiplier);
        }

        /// <summary>
        /// MaxBandwidthEstimate only ever rises through Max across resets. For example, a hard
        /// reset with 1000 gives estimate 1000 and max 1500, while a soft reset with 1000 gives
        /// estimate 1050 and max 1500.
        /// </summary>
        private void Reset(double initialBandwidthEstimate, double initialBandwidthEstimateMultiplier, double maxBandwidthEstimateMultiplier)
        {
            CurrentBitrate = 0;
            InitialBandwidthEstimate = initialBandwidthEstimate;
            if (initialBandwidthEstimate == -1)
            {
                BandwidthEstimate = -1;
                MaxBandwidthEstimate = ConstraintUtility.Max(MaxBandwidthEstimate, -1);
            }
            else
            {
                BandwidthEstimate = initialBandwidthEstimate * initialBandwidthEstimateMultiplier;
                MaxBandwidthEstimate = ConstraintUtility.Max(MaxBandwidthEstimate, initialBandwidthEstimate * maxBandwidthEstimateMultiplier);
            }
            _MaxCurrentBitrate = 0;
            _SoftBandwidthEstimateStartTimestamp = -1;
            _LossGracePeriodStartTimestamp = -1;
            _LastUpdateTimestamp = -1;
            ResetPacketLoss();
        }

        private void ResetPacketLoss()
        {
            _PercentLostAverage = -1;
            _PercentLostWindow = 0;
        }

        private void UpdateBandwidthEstimate(double bandwidthEstimate)
        {
            // Clearing the loss history after each change means the new estimate is judged only by
            // loss measured after it.
            BandwidthEstimate = ConstraintUtility.Min(bandwidthEstimate, MaxBandwidthEstimate);
            ResetPacketLoss();
        }

        public void Update(double percentLost)
        {
            var now = SystemClock.GetTimestamp();
            try
            {
                var bandwidthEstimate = BandwidthEstimate;
                if (bandwidthEstimate == -1)
                {
                    // this is a soft reset
                    var currentBitrate = CurrentBitrate;
                    // A zero bitrate cancels a running soft measurement, so the interval must
                    // restart from the next nonzero bitrate.
                    if (currentBitrate == 0)
                    {
                        if (_SoftBandwidthEstimateStartTimestamp != -1)
                        {
                            _SoftBandwidthEstimateStartTimestamp = -1;
                            _MaxCurrentBitrate = 0;
                        }
                    }
                    else
                    {
                        // keep track of our maximum bitrate observed since this soft reset
                        _MaxCurrentBitrate = MathAssistant.Max(currentBitrate, _MaxCurrentBitrate);

                        if (_SoftBandwidthEstimateStartTimestamp == -1)
                        {
                            _SoftBandwidthEstimateStartTimestamp = now;
                        }
                        // if we've been sending for some time using a soft reset value, reset to our max bitrate observed
                        else if (now - _SoftBandwidthEstimateStartTimestamp >= _SoftBandwidthEstimateInterval)
                        {
                            // The grace period start is set after SoftReset, because Reset clears
                            // it to -1. SoftReset with the floored maximum moves the controller
                            // out of soft mode, with an estimate of that maximum times the soft
                            // multiplier.
                            SoftReset(MathAssistant.Floor(_MaxCurrentBitrate));
                            _LossGracePeriodStartTimestamp = now;
                        }
                    }
                }
                else
                {
                    // apply this bandwidth estimate

                    // check whether we're starting up here
                    if (_LossGracePeriodStartTimestamp == -1)
                    {
                        // The first update in estimate mode only starts the grace period; no loss
                        // is sampled.
                        _LossGracePeriodStartTimestamp = now;
                    }
                    // if we're still within the grace period after a reset, don't do anything
                    else if (now - _LossGracePeriodStartTimestamp <= _LossGracePeriodInterval)
                    {
                    }
                    else if (_LastUpdateTimestamp != -1)
                    {
                        var timeSpan = (now - _LastUpdateTimestamp) / (double)Constants.TicksPerSecond;
                        var averagingPercentLostAverage = _PercentLostAverage;
                        var averagingPercentLostTime = _PercentLostWindow;
                        var averagingPercentLostTotalTime = _PercentLostWindow + timeSpan;
                        if (averagingPercentLostTotalTime != 0)
                        {
                            // Each sample is weighted by the time since the last update. The
                            // initial average of -1 has a window of 0, so it carries no weight.
                            // For example, an average of 0.01 over 4 s plus a sample of 0.04 over
                            // 1 s gives (0.04+0.04)/5 = 0.016 over 5 s.
                            _PercentLostAverage = (averagingPercentLostAverage * averagingPercentLostTime + percentLost * timeSpan) / averagingPercentLostTotalTime;
                            _PercentLostWindow = averagingPercentLostTotalTime;
                        }

                        // Rounding to eight decimals keeps tiny floating-point error from moving a
                        // value across a threshold.
                        var percentLostAverage = MathAssistant.Round(_PercentLostAverage * 100000000.0) / 100000000.0;
                        var percentLostWindow = MathAssistant.Round(_PercentLostWindow * 100000000.0) / 100000000.0;

                        // Low loss raises the estimate by 5% only after at least 5 s of averaging.
                        // In the example above, 0.016 over 5 s triggers the increase.
                        if (percentLostAverage < 0.02)
                        {
                            if (percentLostWindow >= 5)
                            {
                                UpdateBandwidthEstimate(bandwidthEstimate * 1.05);
                            }
                        }
                        else if (percentLostAverage < 0.1)
                        {
                            // Moderate loss keeps the current estimate but, after 1 s, clears the
                            // average so a new window starts.
                            if (percentLostWindow >= 1)
                            {
                                UpdateBandwidthEstimate(bandwidthEstimate);
                            }
                        }
                        else
                        {
                            var divisor = percentLostAverage;
                            divisor = MathAssistant.Round(divisor * 100000000.0) / 100000000.0;
                            // High loss cuts the estimate on every update with no minimum window.
                            // For example, loss 0.2 multiplies the estimate by 0.9.
                            UpdateBandwidthEstimate(bandwidthEstimate * (1 - divisor * 0.5));
                        }

                    }
                }
            }
            finally
            {
                // The update time is recorded on every path, including soft mode and the grace
                // period. This keeps the next timeSpan to just the time since this call.
                _LastUpdateTimestamp = now;
            }
        }
    }
}
