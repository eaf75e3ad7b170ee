using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Measures a bitrate (in kbps) from a running total of bits, over a sliding window.
    /// </summary>
    public class BitrateMonitor
    {
        private struct Sample
        {
            public long Timestamp;
            public long Bits;
        }

        private readonly object _Lock = new object();
        private readonly Queue<Sample> _Samples = new Queue<Sample>();

        /// <summary>
        /// Gets the clock used to timestamp updates.
        /// </summary>
        public ISystemClock SystemClock { get; private set; }

        /// <summary>
        /// Gets the length of the sliding window in ticks (100ns).
        /// </summary>
        public long WindowTicks { get; private set; }

        /// <summary>
        /// Gets the current bitrate in kbps (0 until two updates span some time).
        /// </summary>
        public double Bitrate { get; private set; }

        /// <summary>
        /// Creates a monitor with a one-second window.
        /// </summary>
        /// <param name="systemClock">The clock.</param>
        public BitrateMonitor(ISystemClock systemClock)
            : this(systemClock, Constants.TicksPerSecond)
        {
        }

        /// <summary>
        /// Creates a monitor.
        /// </summary>
        /// <param name="systemClock">The clock.</param>
        /// <param name="windowTicks">The window length in ticks (100ns).</param>
        public BitrateMonitor(ISystemClock systemClock, long windowTicks)
        {
            SystemClock = systemClock;
            WindowTicks = windowTicks;
        }

        /// <summary>
        /// Records the running total of bits sent or received.
        /// </summary>
        /// <param name="totalBits">The total bit count so far.</param>
        public void Update(long totalBits)
        {
            var now = SystemClock.GetTimestamp();
            lock (_Lock)
            {
                // Bits is a running total, so the rate comes from the difference between the
                // newest and oldest kept samples.
                _Samples.Enqueue(new Sample { Timestamp = now, Bits = totalBits });
                // keep one sample at or before the window start
                while (_Samples.Count > 2)
                {
                    var oldest = _Samples.Peek();
                    if (now - oldest.Timestamp <= WindowTicks)
                    {
                        break;
                    }
                    _Samples.Dequeue();
                    if (now - _Samples.Peek().Timestamp < WindowTicks)
                    {
                        // dequeued too far: the new oldest is inside the window, fine
                        break;
                    }
                }

                var first = _Samples.Peek();
                var elapsed = now - first.Timestamp;
                // Zero elapsed time, as on the first update or right after Reset, leaves Bitrate
                // unchanged.
                if (elapsed > 0)
                {
                    // Ticks are 100 ns. Example: 500,000 bits over 10,000,000 ticks gives 500,000
                    // × 10,000,000 / 10,000,000 / 1000 = 500 kbps.
                    Bitrate = (totalBits - first.Bits) * (double)Constants.TicksPerSecond / elapsed / 1000.0;
                }
            }
        }

        /// <summary>
        /// Clears the samples and the bitrate.
        /// </summary>
        public void Reset()
        {
            lock (_Lock)
            {
                // After a reset the next update is the only sample, so Bitrate stays 0 until a
                // later update spans some time.
                _Samples.Clear();
                Bitrate = 0;
            }
        }
    }
}
