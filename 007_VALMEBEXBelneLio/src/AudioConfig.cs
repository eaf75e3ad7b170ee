using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An audio configuration: clock rate and channel count.
    /// </summary>
    public class AudioConfig : MediaConfig<AudioConfig>
    {
        /// <summary>
        /// Always greater than zero once set, because the setter rejects 0 and negatives.
        /// </summary>
        private int _ChannelCount;

        /// <summary>
        /// Gets or sets the channel count.
        /// </summary>
        public int ChannelCount
        {
            get { return _ChannelCount; }
            set
            {
                if (value <= 0)
                {
                    throw new Exception("Channel count must be greater than 0.");
                }
                _ChannelCount = value;
            }
        }

        /// <summary>
        /// Creates an audio configuration.
        /// </summary>
        /// <param name="clockRate">The clock rate in Hz.</param>
        /// <param name="channelCount">The channel count.</param>
        public AudioConfig(int clockRate, int channelCount)
            : base(clockRate)
        {
            // Goes through the property so the constructor applies the same check.
            ChannelCount = channelCount;
        }

        /// <summary>
        /// Returns a string that represents this instance.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Clock Rate: {0}, Channel Count: {1}", ClockRate.ToString(), ChannelCount.ToString());
        }

        /// <summary>
        /// Determines whether this configuration is equivalent to another.
        /// </summary>
        /// <param name="config">The other configuration.</param>
        public override bool IsEquivalent(AudioConfig config)
        {
            // Channel count must also match, on top of the base comparison.
            return base.IsEquivalent(config) && ChannelCount == config.ChannelCount;
        }
    }
}
