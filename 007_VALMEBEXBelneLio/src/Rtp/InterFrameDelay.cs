/*
 * Turns pairs of media clock timestamps and system clock tick values into a per-frame delay: how
 * much more or less system time passed than the media timestamps predict since the previous
 * accepted pair.
 */
using System;

namespace VALMEBEX.BelneLio.Rtp
{
    class InterFrameDelay
    {
        private int _ClockRate;
        private long _LastTimestamp = -1;
        private long _LastSystemTimestamp = -1;

        public InterFrameDelay(int clockRate)
        {
            if (clockRate <= 0)
            {
                throw new Exception("Clock rate must be positive.");
            }
            _ClockRate = clockRate;
        }

        public void Reset()
        {
            _LastTimestamp = -1;
            _LastSystemTimestamp = -1;
        }

        public int CalculateDelayMillis(long timestamp, long systemTimestamp)
        {
            var ticks = CalculateDelayTicks(timestamp, systemTimestamp);
            return (int)(ticks / Constants.TicksPerMillisecond);
        }

        /// <summary>
        /// The first call after construction or Reset only stores the pair and returns 0, so the
        /// first frame never reports a delay.
        /// </summary>
        public long CalculateDelayTicks(long timestamp, long systemTimestamp)
        {
            if (_LastTimestamp == -1)
            {
                _LastTimestamp = timestamp;
                _LastSystemTimestamp = systemTimestamp;
                return 0;
            }

            // Converts the media clock advance into ticks. For example, at clockRate 90000 a
            // 3000-unit advance is 3000/90000 of a second in ticks.
            var deltaTimestamp = ((timestamp - _LastTimestamp) * Constants.TicksPerSecond) / _ClockRate;
            var deltaSystemTimestamp = systemTimestamp - _LastSystemTimestamp;
            var ticks = deltaSystemTimestamp - deltaTimestamp;
            // A timestamp that goes backwards returns 0 and leaves the stored pair unchanged.
            if (timestamp < _LastTimestamp)
            {
                return 0;
            }

            _LastTimestamp = timestamp;
            _LastSystemTimestamp = systemTimestamp;

            return ticks;
        }
    }
}
