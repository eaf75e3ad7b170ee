namespace VALMEBEX.BelneLio.Pcm
{
    /// <summary>
    /// The PCM format.
    /// </summary>
    public class Format : AudioFormat
    {
        /// <summary>
        /// Creates a new instance of a PCM format.
        /// </summary>
        /// <param name="config">The config.</param>
        public Format(AudioConfig config)
            : this(config.ClockRate, config.ChannelCount)
        {
        }

        /// <summary>
        /// Creates a new instance of a PCM format.
        /// </summary>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channelCount">The channel count.</param>
        public Format(int clockRate, int channelCount)
            : base(PcmName, clockRate, channelCount)
        {
            IsFixedBitrate = true;
            LittleEndian = true;
        }
    }
}
