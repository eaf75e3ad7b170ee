using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The base of media configurations (audio, video, screen): a clock rate.
    /// </summary>
    /// <typeparam name="T">The concrete configuration type.</typeparam>
    public abstract class MediaConfig<T>
        where T : MediaConfig<T>
    {
        /// <summary>
        /// Kept positive by the setter; the constructor also assigns through the property, so a
        /// non-positive clock rate fails at construction as well as on later assignment.
        /// </summary>
        private int _ClockRate;

        /// <summary>
        /// Gets or sets the clock rate in Hz.
        /// </summary>
        public int ClockRate
        {
            get { return _ClockRate; }
            set
            {
                if (value <= 0)
                {
                    throw new Exception("Clock rate must be greater than 0.");
                }
                _ClockRate = value;
            }
        }

        /// <summary>
        /// Creates a configuration.
        /// </summary>
        /// <param name="clockRate">The clock rate in Hz.</param>
        protected MediaConfig(int clockRate)
        {
            ClockRate = clockRate;
        }

        /// <summary>
        /// Determines whether this configuration is equivalent to another.
        /// </summary>
        /// <param name="config">The other configuration.</param>
        public virtual bool IsEquivalent(T config)
        {
            // A null configuration is never equivalent. This base compares only clock rates, so
            // two configurations at 48000 Hz match here whatever else differs.
            return config != null && ClockRate == config.ClockRate;
        }
    }
}
