/*
 * Maps one channel number to a peer address with a 600-second (10-minute) lifetime, counted from
 * construction or from the last ExtendTimeToExpiry.
 */
using System;

namespace VALMEBEX.BelneLio.Turn
{
    internal class ChannelBinding
    {
        public TransportAddress Address { get; private set; }
        public int ChannelNumber { get; private set; }

        private DateTime Expires;

        /// <summary>
        /// Whole seconds left, truncated toward zero; the value is negative once the binding has
        /// expired.
        /// </summary>
        public int TimeToExpiry { get { return (int)((Expires.Ticks - DateTime.UtcNow.Ticks) / TimeSpan.TicksPerSecond); } }
        public bool IsExpired { get { return DateTime.UtcNow.Ticks > Expires.Ticks; } }

        public ChannelBinding(TransportAddress address, int channelNumber)
        {
            Address = address;
            ChannelNumber = channelNumber;
            ExtendTimeToExpiry();
        }

        public void ExtendTimeToExpiry()
        {
            // Every extension resets the deadline to 600 seconds from now instead of adding to the
            // remaining time.
            SetTimeToExpiry(600);
        }

        private void SetTimeToExpiry(int timeToExpiry)
        {
            Expires = DateTime.UtcNow.AddSeconds(timeToExpiry);
        }

        public override string ToString()
        {
            return String.Format("{0}:{1}", ChannelNumber.ToString(), Address.ToString());
        }
    }
}
