/*
 * Holds the settings for redundant FEC. It starts disabled, is bursty on mobile platforms, and
 * clamps the activation threshold to the range 0 to 100.
 */
namespace VALMEBEX.BelneLio
{
    public class RedFecConfig
    {
        /// <summary>
        /// FEC stays off until internal code clears Disabled. Bursty follows whether the platform
        /// is mobile.
        /// </summary>
        public RedFecConfig()
        {
            Disabled = true;
            Bursty = Platform.Instance.IsMobile;
        }

        /// <summary>
        /// Defaults to 2, and the setter stores any value without a range check.
        /// </summary>
        internal int MinimumReportsBeforeFec
        {
            get
            {
                return _MinimumReportsBeforeFec;
            }
            set
            {
                _MinimumReportsBeforeFec = value;
            }
        }

        public int ActivationThreshold
        {
            get
            {
                return _ActivationThreshold;
            }
            set
            {
                // Clamps the value to 0 through 100. For example, 150 is stored as 100, -3 as 0,
                // and 40 stays 40. The default is 5.
                _ActivationThreshold = MathAssistant.Max(MathAssistant.Min(value, 100), 0);
            }
        }

        private int _MinimumReportsBeforeFec = 2;
        private int _ActivationThreshold = 5;

        /// <summary>
        /// Only internal code can change this, so callers can read but not switch it.
        /// </summary>
        public bool Disabled
        {
            get; internal set;
        }

        public bool Bursty
        {
            get; set;
        }

        public FecProtectionParameters KeyFrameParameters
        {
            get; set;
        }

        public FecProtectionParameters DeltaParameters
        {
            get; set;
        }
    }
}
