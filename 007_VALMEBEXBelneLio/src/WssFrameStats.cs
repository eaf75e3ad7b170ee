/*
 * Tracks the arrival timestamps of received frames to report a recent frame rate and a running
 * jitter estimate. FrameReceived stores each timestamp in a fixed-size ring buffer for FrameRate
 * to scan, and it updates the jitter from the change between consecutive intervals.
 */
using System.Linq;

namespace VALMEBEX.BelneLio
{
    internal class WssFrameStats
    {
        private RingBuffer<LongHolder> _ringBuffer;
        private long _currentJitter = 0;
        private long _lastTimestamp = -1;
        private long? _lastInterval = null;

        public WssFrameStats(int frameTotal)
        {
            _ringBuffer = new RingBuffer<LongHolder>(frameTotal, (size) => new LongHolder[size]);
        }

        public void FrameReceived(long timestamp)
        {
            var calculateJitter = true;
            if (_lastTimestamp == -1)
            {
                _lastTimestamp = timestamp;
                calculateJitter = false;
            }
            _ringBuffer.Enqueue(new LongHolder(timestamp));
            // The first frame only seeds _lastTimestamp and the second only sets _lastInterval, so
            // jitter starts changing at the third. Example: timestamps 100, 150 and 250 give
            // intervals 50 and then 100, and their difference of 50 yields 0 + 50/16 = 3.
            if (calculateJitter)
            {
                var timestampDiff = timestamp - _lastTimestamp;
                _lastTimestamp = timestamp;

                if (_lastInterval.HasValue)
                {
                    _currentJitter = CalculateJitter(timestampDiff - _lastInterval.Value);
                }
                _lastInterval = timestampDiff;
            }
        }

        public int FrameRate(long currentTimestamp)
        {
            var frameRate = 0;
            LongHolder[] items = _ringBuffer.ToArray();
            // Walks the array from its end backwards and stops at the first entry more than 1000
            // older than currentTimestamp, so the result is at most the number of stored entries.
            for (var i = (items.Length - 1);i >= 0; i--)
            {
                var timestamp = items[i].Value;
                var elapsed = currentTimestamp - timestamp;
                if (elapsed > 1000)
                {
                    break;
                }
                frameRate++;
            }
            return frameRate;
        }

        public long Jitter
        {
            get { return _currentJitter; }
        }

        // RTP Spec Section 6.4.1
        // JRTP = JRTP + (|(R2 - S2) - (R1 - S1)| - JRTP)/16
        private long CalculateJitter(long diff)
        {
            // Integer division truncates, so starting from zero jitter, a difference under 16
            // leaves it at 0.
            return _currentJitter + ((MathAssistant.Abs(diff) - _currentJitter) / 16);
        }
    }
}
