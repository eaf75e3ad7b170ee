/*
 * Tracks a stream of integer samples in a rolling window and switches between Stable and Unstable,
 * raising OnStateChange on each switch. Add stores each sample and, once the window holds enough
 * samples, hands the newest value to CheckThresholdState. A Stable monitor turns Unstable when a
 * value is above the larger of (average + 2 standard deviations) and MinimumThreshold while the
 * window trends up. An Unstable monitor is rechecked only at scheduled times
 * StabilizationCheckIntervalMs apart. It returns to Stable only after as many passing checks as
 * its unstable-event count, which is capped at 5 and drops by one for each interval that stays
 * stable.
 */
using System.Globalization;

namespace VALMEBEX.BelneLio {
    class MetricMonitor {

        /// <summary>
        /// The five static defaults are read only by the one-argument constructor, so changing one
        /// affects monitors created afterwards and not existing ones.
        /// </summary>
        public static int DefaultWindowSize { get => _defaultWindowSize; set => _defaultWindowSize = value;  }

        public static int DefaultMinimumSamplesForThresholdDetection { get => _defaultMinimumSamplesForThresholdDetection; set => _defaultMinimumSamplesForThresholdDetection = value;  }

        public static int DefaultMinimumThreshold { get => _defaultMinimumThreshold; set => _defaultMinimumThreshold = value;  }

        public static float DefaultTrendThreshold { get => _defaultTrendThreshold; set => _defaultTrendThreshold = value;  }

        public static int DefaultStabilizationIntervalCheckMilliseconds { get => _defaultStabilizationIntervalCheckMilliseconds; set => _defaultStabilizationIntervalCheckMilliseconds = value;  }

        /// <summary>
        /// Raised only from TransitionState, and only when the state actually changes.
        /// </summary>
        public event Action1<MetricMonitorStateChangeEventArgs> OnStateChange;

        public RollingWindow RollingWindow { get; private set; }        

        public int MinimumThreshold { get; private set; }       

        public int MinimumSamplesForThresholdDetection { get; private set; }       

        public float TrendThreshold { get; private set; }       

        public int StabilizationCheckIntervalMs { get; private set; }       

        public MetricMonitorState State { get; private set; }

        /// <summary>
        /// Default settings: a 120-sample window, 30 samples before any evaluation, a floor
        /// threshold of 200, a trend threshold of 0.2, and a 30000 ms (30 s) check interval.
        /// </summary>
        private static int _defaultWindowSize = 120;
        private static int _defaultMinimumSamplesForThresholdDetection = 30;
        private static int _defaultMinimumThreshold = 200;
        private static float _defaultTrendThreshold = 0.2f;
        private static int _defaultStabilizationIntervalCheckMilliseconds = 30000;

        private static readonly ILog _log = Log.GetLogger(typeof(MetricMonitor));

        private readonly string _connectionId;
        /// <summary>
        /// Raised by one on each switch to Unstable and capped at 5; lowered by one for each
        /// interval that stays stable. While Unstable, it sets how many passing checks are needed
        /// to recover.
        /// </summary>
        private int _numberOfUnstableEvents = 0;
        /// <summary>
        /// Passing stability checks counted while Unstable. It is reset to 0 on each new unstable
        /// event and after a successful recovery.
        /// </summary>
        private int _numberOfStabilizationAttempts = 0;

        public MetricMonitor(string connectionId) :
            this(connectionId, DefaultWindowSize, DefaultMinimumSamplesForThresholdDetection, DefaultMinimumThreshold, DefaultTrendThreshold, DefaultStabilizationIntervalCheckMilliseconds)
        {            
        }

        /// <summary>
        /// Every monitor starts Stable, with no stabilization check scheduled.
        /// </summary>
        public MetricMonitor(string connectionId, int windowSize, int minimumSamplesForThresholdDetection, int minimumThreshold, float trendThreshold, int stabilizationCheckIntervalMs)
        {
            _connectionId = connectionId;
            this.RollingWindow = new RollingWindow(windowSize);
            this.MinimumSamplesForThresholdDetection = minimumSamplesForThresholdDetection;
            this.MinimumThreshold = minimumThreshold;
            this.TrendThreshold = trendThreshold;
            this.StabilizationCheckIntervalMs = stabilizationCheckIntervalMs;
            this.State = MetricMonitorState.Stable;
            _log.Debug(connectionId, $"Metric Monitor initialized with values Window Size: {windowSize}, Min Samples: {this.MinimumSamplesForThresholdDetection.ToString()}, Min Threshold: {this.MinimumThreshold}, Trend Threshold: {this.TrendThreshold.ToString(CultureInfo.InvariantCulture)}, Stability Check Interval (ms): {this.StabilizationCheckIntervalMs.ToString()}");
        }

        /// <summary>
        /// The value, threshold and trend are passed only so the event can report them. Calling
        /// with the current state does nothing and raises no event.
        /// </summary>
        public void TransitionState(MetricMonitorState newState, int metricValue, int metricThreshold, float metricTrend)
        {
            if (this.State != newState)
            {
                this.State = newState;
                this.OnStateChange?.Invoke(new MetricMonitorStateChangeEventArgs(this.State, metricValue, metricThreshold, metricTrend));
            }
        }

        public void Add(int value)
        {
            this.RollingWindow.Add(value);
            // Samples are stored from the start, but none is evaluated until the window Count
            // reaches MinimumSamplesForThresholdDetection (30 by default).
            if (this.RollingWindow.Count >= MinimumSamplesForThresholdDetection)
            {
                var nowMs = UnixTimestamp.UtcNowMillis;
                CheckThresholdState(value, nowMs);
            }
        }

        /// <summary>
        /// Example: average 150 and standard deviation 40 give 230, which beats the floor of 200.
        /// Average 100 and deviation 20 give 140, so the floor of 200 is used.
        /// </summary>
        public int MinimumCalculatedThreshold { get => MathAssistant.Max(TwoStandardDeviations, MinimumThreshold); }

        private int TwoStandardDeviations
        {
            get => this.RollingWindow.Average + (2 * this.RollingWindow.StandardDeviation);
        }

        private bool IsStableState
        {
            get => this.State == MetricMonitorState.Stable;
        }

        private bool IsUnstableState
        {
            get => this.State == MetricMonitorState.Unstable;
        }

        private void CheckThresholdState(int value, long nowMs)
        {
            _log.Verbose(_connectionId, $"Checking value {value.ToString()} against threshold {MinimumCalculatedThreshold.ToString()} with trend {this.RollingWindow.TrendSlope.ToString()}. Rolling Window: {this.RollingWindow.ToString()}");
            if (this.IsStableState)
            {
                EvaluateUnstable(value, nowMs);
                // Stability is checked again because EvaluateUnstable may have just switched to
                // Unstable. No decay can happen before the first unstable event, because no check
                // is scheduled until then.
                if (this.IsStableState && DoStabilizationCheck(nowMs))
                {
                    // Each fully stable interval lowers the count by one, never below 0. This
                    // makes later recoveries quicker.
                    _numberOfUnstableEvents = MathAssistant.Max(0, _numberOfUnstableEvents - 1);
                    _log.Debug(_connectionId, $"Stability has been maintained, decreasing unstable count to {this._numberOfUnstableEvents.ToString()}");
                    ScheduleNextCheck(nowMs);
                }
            }
            else if (this.IsUnstableState)
            {
                EvaluateStable(value, nowMs);
            }
        }

        private bool IsUnstable(int value)
        {
            // Both conditions must hold. A single high value without an upward trend does not
            // count as unstable.
            return value > MinimumCalculatedThreshold && this.RollingWindow.IsTrendingUp(this.TrendThreshold);
        }

        private void EvaluateUnstable(int value, long nowMs)
        {
            if (this.IsStableState && IsUnstable(value))
            {
                // The cap of 5 limits recovery to at most 5 passing checks.
                _numberOfUnstableEvents = MathAssistant.Min(5, _numberOfUnstableEvents + 1);
                _numberOfStabilizationAttempts = 0;
                _log.Info(_connectionId, $"Values are unstable. New Unstable Count: {this._numberOfUnstableEvents.ToString()}, Value: {value.ToString()}, Calculated Threshold: {MinimumCalculatedThreshold.ToString()}, Trend Slope: {this.RollingWindow.TrendSlope.ToString()}");
                TransitionState(MetricMonitorState.Unstable, value, MinimumCalculatedThreshold, this.RollingWindow.TrendSlope);
                // The first recovery check only runs once a full interval has passed, so Unstable
                // lasts at least one interval.
                ScheduleNextCheck(nowMs);
            }
        }

        private bool IsStable(int value)
        {
            // The comparison is strict. A value exactly equal to the threshold counts as neither
            // unstable nor stable.
            return value < MinimumCalculatedThreshold && this.RollingWindow.IsStable(this.TrendThreshold);
        }  

        private void EvaluateStable(int value, long nowMs)
        {
            // While Unstable, samples that arrive between scheduled checks are ignored.
            if (DoStabilizationCheck(nowMs))
            {                
                _log.Debug(_connectionId, $"Checking if values have stabilized: {this.RollingWindow.ToString()}");
                if (IsStable(value))
                {
                    // Example: with an unstable count of 3, the third passing check switches back
                    // to Stable, which takes about 90 s at the default interval.
                    if (ProcessStabilizationUpgradeAttempt())
                    {
                        _log.Info(_connectionId, $"Values have stabilized. Value: {value.ToString()}, Calculated Threshold: {MinimumCalculatedThreshold.ToString()}, Trend Slope: {this.RollingWindow.TrendSlope.ToString()}");
                        TransitionState(MetricMonitorState.Stable, value, MinimumCalculatedThreshold, this.RollingWindow.TrendSlope);
                    }
                    else
                    {
                        _log.Info(_connectionId, $"Waiting to determine stability. Exceeded events: {this._numberOfUnstableEvents.ToString()}, Stabilization attempts: {this._numberOfStabilizationAttempts.ToString()}");
                    }                    
                }
                else
                {
                    _log.Debug(_connectionId, $"Values are still unstable: {this.RollingWindow.ToString()}");
                }
                // A new check is scheduled whether or not this one passed, so checks continue once
                // per interval.
                ScheduleNextCheck(nowMs);
            }
        }

        /// <summary>
        /// A value of -1 means no check is scheduled, and DoStabilizationCheck returns false for
        /// it.
        /// </summary>
        private long _nextStabilizationCheckMs = -1;

        private bool DoStabilizationCheck(long nowMs)
        {
            return _nextStabilizationCheckMs > 0 && nowMs > _nextStabilizationCheckMs;
        }

        private void ScheduleNextCheck(long nowMs)
        {
            _nextStabilizationCheckMs = nowMs + StabilizationCheckIntervalMs;
            _log.Debug(_connectionId, $"Scheduled next check in {StabilizationCheckIntervalMs.ToString()} ms ");
        }

        private bool ProcessStabilizationUpgradeAttempt()
        {
            _log.Verbose(_connectionId, $"Attempting Stabilization Upgrade. Number of Stabilization events: {this._numberOfStabilizationAttempts.ToString()}, Number of Exceeded events: {this._numberOfUnstableEvents.ToString()}");
            _numberOfStabilizationAttempts++;
            // The unstable count is at least 1 whenever the monitor is Unstable, because each
            // switch to Unstable raises it. So at least one passing check is always needed.
            if (_numberOfStabilizationAttempts >= _numberOfUnstableEvents)
            {
                _numberOfStabilizationAttempts = 0;
                return true;
            }
            return false;            
        }
    }
}
