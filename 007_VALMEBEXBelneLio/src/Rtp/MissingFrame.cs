/*
 * Tracks one missing sequence number and how often and when it was NACKed. Nackable allows the
 * first NACK at once, then requires a wait of round-trip time times a coefficient. Nacked must be
 * called after each NACK so the wait restarts.
 */
namespace VALMEBEX.BelneLio.Rtp
{
    class MissingFrame
    {
        private int _NackCount;

        public long SequenceNumber { get; private set; }

        public long LastNackSystemTimestamp { get { return _LastNackSystemTimestamp; } }

        public int NackCount { get { return _NackCount; } }

        /// <summary>
        /// -1 marks "never NACKed".
        /// </summary>
        private long _LastNackSystemTimestamp = -1;

        public MissingFrame(long sequenceNumber)
        {
            SequenceNumber = sequenceNumber;
        }

        public void Nacked(long systemTimestamp)
        {
            _LastNackSystemTimestamp = systemTimestamp;
            _NackCount++;
        }

        public bool Nackable(long systemTimestamp, long roundTripTimeTicks, long bufferExpiryTicks)
        {
            if (LastNackSystemTimestamp == -1)
            {
                return true;
            }

            var nackCoefficient = CalculateNackCoefficient(bufferExpiryTicks, roundTripTimeTicks);

            return LastNackSystemTimestamp + (roundTripTimeTicks * nackCoefficient) <= systemTimestamp;
        }

        internal static double CalculateNackCoefficient(long bufferExpiryTicks, long roundTripTimeTicks)
        {
            var minRoundTripTimeTicks = 20 * Constants.TicksPerMillisecond;

            if (roundTripTimeTicks <= minRoundTripTimeTicks)
            {
                return 1.0;
            }

            if (roundTripTimeTicks >= bufferExpiryTicks)
            {
                return 1.0 / 3.0;
            }

            // c is chosen so that (1-c) raised to the span (expiry minus 20 ms) equals 1/3. The
            // coefficient therefore falls smoothly from 1 at 20 ms to 1/3 at expiry. Halfway
            // through the span it is (1/3)^0.5, about 0.577.
            var c = 1 - MathAssistant.Pow(1.0 / 3.0, 1.0 / (bufferExpiryTicks - minRoundTripTimeTicks));
            return MathAssistant.Pow((1 - c), (roundTripTimeTicks - minRoundTripTimeTicks));
        }
    }
}
