/*
 * Records permission for one peer IP address string, valid for 86400 seconds (24 hours) from
 * creation or from the last ExtendTimeToExpiry.
 */
using System;

namespace VALMEBEX.BelneLio.Turn
{
    internal class Permission
    {
        public string Address { get; private set; }

        private DateTime Expires;

        /// <summary>
        /// Whole seconds remaining, truncated; negative after expiry.
        /// </summary>
        public int TimeToExpiry { get { return (int)((Expires.Ticks - DateTime.UtcNow.Ticks) / TimeSpan.TicksPerSecond); } }
        public bool IsExpired { get { return DateTime.UtcNow.Ticks > Expires.Ticks; } }

        public Permission(string address)
        {
            Address = address;
            ExtendTimeToExpiry();
        }

        public void ExtendTimeToExpiry()
        {
            SetTimeToExpiry(86400);
        }

        private void SetTimeToExpiry(int timeToExpiry)
        {
            Expires = DateTime.UtcNow.AddSeconds(timeToExpiry);
        }

        public override string ToString()
        {
            return Address;
        }
    }
}
