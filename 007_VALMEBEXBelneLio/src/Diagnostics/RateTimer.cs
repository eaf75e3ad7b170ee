/*
 * Measures how often an event happens. AddTick counts atomically while timing is enabled. Each
 * GetStats divides the ticks since the last call by the seconds elapsed since then, and folds that
 * rate into min, max and a running average.
 */
using VALMEBEX.BelneLio;
using System.Linq;

namespace VALMEBEX.BelneLio.Diagnostics
{
    public class RateTimer : Timer
    {
        private long _lastWatchTick;
        private bool _hasData;
        private AtomicLong _counter;
        private double _min;
        private double _max;
        private double _avg;
        private int _averageCount;

        public override bool HasData
        {
            get { return _hasData; }
        }

        internal RateTimer(string tag)
            : base(tag)
        {
            _counter = new AtomicLong();
            _lastWatchTick = 0;
            _min = -1;
            _max = -1;
            _avg = 0;
            _averageCount = 0;
        }

        public void AddTick()
        {
            if (Timers.Enabled)
            {
                _hasData = true;
                _counter.Increment();
            }
        }

        public override string GetStats()
        {
            var watchMs = Watch.ElapsedMilliseconds;
            var lastCount = _counter.Value;
            // Subtracts the value read above instead of resetting to zero, so ticks added
            // concurrently are kept for the next call.
            _counter.Subtract(lastCount);
            var diffMs = watchMs - _lastWatchTick;
            _lastWatchTick = watchMs;
            // The first call measures from stopwatch start, because _lastWatchTick begins at 0.
            // For example, 50 ticks over 2000 ms give 25 hz.
            double diffSec = diffMs / 1000.0;

            double instRate = 0;
            // If no time has passed, the instant rate is reported as 0 and min, max and average
            // are left unchanged.
            if (diffSec > 0)
            {
                instRate = (lastCount / diffSec);
                _min = _min == -1 ? instRate : MathAssistant.Min(_min, instRate);
                _max = _max == -1 ? instRate : MathAssistant.Max(_max, instRate);
                _avg = _avg + ((instRate - _avg) / ++_averageCount);
            }

            return string.Format("{0}:\n\tInstant: {1}hz\n\tMin: {2}hz\n\tMax: {3}hz\n\tAvg: {4}hz",
                Tag, instRate.ToString(), _min.ToString(), _max.ToString(), _avg.ToString());
        }
    }
}
