/*
 * Tracks long samples in running totals (count, sum, minimum, maximum, last value) and in a
 * fixed-size ring of recent samples from which Average is computed. Count and sum use atomic adds,
 * and minimum and maximum use compare-and-swap retry loops so that concurrent callers keep the
 * extreme value. The ring slot for each sample comes from an atomic pointer taken modulo the
 * window size.
 */
using System;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    public class DiagnosticSampler
    {
        public string Label {
            get;
            private set;
        }

        private AtomicInteger _arrayPointer;

        /// <summary>
        /// Size of averaging window.
        /// </summary>
        private long[] _samples;

        private AtomicLong _min;
        private AtomicLong _max;
        private AtomicLong _count;
        private AtomicLong _sum;

        public long Count {
            get { return _count.Value; }
        }

        public int SamplesInAverage {
            get { return _samples.Length; }
        }

        public long Min {
            get { return _min.Value; }
        }

        public long Max {
            get { return _max.Value; }
        }

        public long LastValue {
            get;
            private set;
        }

        public long Sum {
            get { return _sum.Value; }
        }

        public double Average {
            get {
                // Sums the first min(window size, Count) ring slots and divides by that number;
                // e.g. with a window of 100 and Count 250, all 100 slots are averaged.
                var length = MathAssistant.Min(_samples.Length, Count);
                var sum = 0.0;
                for (var i = 0; i < length; i++) {
                    sum += _samples[i];
                }
                return sum / length;
            }
        }

        public DiagnosticSampler() : this(null) {
        }

        public DiagnosticSampler(int averageSampleCount) : this(averageSampleCount, null) {
        }

        /// <summary>
        /// Labelled and unlabelled samplers created without a size get a 100-sample window.
        /// </summary>
        public DiagnosticSampler(string label) : this(100, label) {
        }

        public DiagnosticSampler(int averageSampleCount, string label) {
            LastValue = 0;
            Label = label;
            // Starts at Int64.MaxValue so that the first sample is lower and replaces it.
            _min = new AtomicLong(Int64.MaxValue);
            _max = new AtomicLong();
            _count = new AtomicLong();
            _sum = new AtomicLong();
            _arrayPointer = new AtomicInteger();
            // averageSampleCount must be positive: with 0, the modulo in AddSample throws
            // DivideByZeroException.
            _samples = new long[averageSampleCount];
        }

        public void AddSample(long longSample) {
            LastValue = longSample;
            _count.Increment();
            _sum.Add(longSample);
            // The pointer wraps into the ring; e.g. with a window of 100, a pointer value of 250
            // writes slot 50, overwriting an older sample.
            var wrapIndex = _arrayPointer.Increment() % _samples.Length;
            _samples[wrapIndex] = longSample;

            if (_min.Value > longSample) {
                long oldValue = _min.Value;
                long newValue = MathAssistant.Min(oldValue, longSample);
                // The loop repeats while CompareAndSwap returns something other than the value
                // just read, re-reading and recomputing each time so that a lower minimum stored
                // by another thread is not overwritten.
                while (_min.CompareAndSwap(oldValue, newValue) != oldValue) {
                    oldValue = _min.Value;
                    newValue = MathAssistant.Min(oldValue, longSample);
                }
            }

            if (_max.Value < longSample) {
                long oldValue = _max.Value;
                long newValue = MathAssistant.Max(oldValue, longSample);
                while (_max.CompareAndSwap(oldValue, newValue) != oldValue) {
                    oldValue = _max.Value;
                    newValue = MathAssistant.Max(oldValue, longSample);
                }
            }
        }
    }
}
