/*
 * Measures how long operations take, using a stopwatch owned by the base Timer. DurationSample
 * records begin and end milliseconds. DurationTimer queues finished samples, and GetStats later
 * drains the queue into running min, max, cumulative and average figures. Stats are also given for
 * the batch drained in that call. When Timers is disabled, sampling is skipped entirely.
 */
using System;
using System.Linq;

namespace VALMEBEX.BelneLio.Diagnostics
{
    /// <summary>
    /// One begin/end pair of stopwatch readings in milliseconds.
    /// </summary>
    public class DurationSample
    {
        public long BeginMillis { get; private set; }

        public long EndMillis { get; private set; }

        public DurationSample(long beginMillis)
        {
            BeginMillis = beginMillis;
            // -1 marks a sample that has not ended; calling End a second time throws.
            EndMillis = -1;
        }

        public void End(long endMillis)
        {
            if (EndMillis != -1)
            {
                throw new Exception("Sample has already ended.");
            }
            EndMillis = endMillis;
        }
    }

    public class DurationTimer : Timer
    {
        private ManagedConcurrentQueue<DurationSample> _Samples;
        private double _min;
        private double _max;
        private double _avg;
        private double _cum;
        private int _averageCount;

        public override bool HasData
        {
            get
            {
                // _min stays -1 until GetStats has processed a sample, so data exists once stats
                // were computed or while samples are queued.
                return _min != -1 || _Samples.Count > 0;
            }
        }

        internal DurationTimer(string tag)
            : base(tag)
        {
            _Samples = new ManagedConcurrentQueue<DurationSample>();
            _max = -1;
            _min = -1;
            _avg = 0;
            _cum = 0;
            _averageCount = 0;
        }

        /// <summary>
        /// Returns null when timing is disabled; pass the result to EndSample unchanged.
        /// </summary>
        public DurationSample BeginSample()
        {
            if (Timers.Enabled)
            {
                return new DurationSample(Watch.ElapsedMilliseconds);
            }
            else
            {
                return null;
            }
        }

        public bool EndSample(DurationSample sample)
        {
            if (Timers.Enabled)
            {
                // A null sample is accepted only while timing is disabled; if timing became
                // enabled after BeginSample returned null, this throws.
                if (sample == null)
                {
                    throw new Exception("Sample cannot be null.");
                }
                sample.End(Watch.ElapsedMilliseconds);
                _Samples.Enqueue(sample);
                return true;
            }
            else
            {
                return false;
            }
        }

        public override string GetStats()
        {
            // Drains only as many samples as were queued on entry; samples added meanwhile wait
            // for the next call.
            var count = _Samples.Count;
            double instAvg = 0;
            if (count > 0)
            {
                DurationSample sample = null;
                for (int i = 0; i < count; i++)
                {
                    if (_Samples.TryDequeue(out sample))
                    {
                        var sampleMs = (sample.EndMillis - sample.BeginMillis);
                        // -1 means no value yet, so the first sample sets both min and max.
                        _min = _min == -1 ? sampleMs : MathAssistant.Min(_min, sampleMs);
                        _max = _max == -1 ? sampleMs : MathAssistant.Max(_max, sampleMs);
                        _cum += sampleMs;
                        // Incremental means: samples of 10 ms then 20 ms give 10, then 10 +
                        // (20-10)/2 = 15. _avg does the same across all calls, counting with
                        // _averageCount.
                        instAvg = instAvg + ((sampleMs - instAvg) / (i + 1));
                        _avg = _avg + ((sampleMs - _avg) / ++_averageCount);
                    }
                }
            }

            var instAvgStr = count == 0 ? "No Samples" : instAvg.ToString();
            return string.Format("{0}:\n\tInstant Avg: {1}ms\n\tMin: {2}ms\n\tMax: {3}ms\n\tAvg: {4}ms\n\tCum: {5}ms",
                Tag, instAvgStr, _min.ToString(), _max.ToString(), _avg.ToString(), _cum.ToString());
        }
    }
}
