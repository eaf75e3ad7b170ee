namespace VALMEBEX.BelneLio.Pcmu
{
    /// <summary>
    /// The PCM-mu (G.711u) format.
    /// </summary>
    public class Format : G711.Format
    {
        /// <summary>
        /// Creates a new instance of a PCMU format.
        /// </summary>
        public Format()
            : this(G711.Format.DefaultConfig)
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMU format.
        /// </summary>
        /// <param name="config">The config.</param>
        public Format(AudioConfig config)
            : this(config.ClockRate, config.ChannelCount)
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMU format.
        /// </summary>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channelCount">The channel count.</param>
        public Format(int clockRate, int channelCount)
            : base(PcmuName, clockRate, channelCount)
        {
            StaticPayloadType = 0;
        }

        /// <summary>
        /// Creates a new instance of the derived class.
        /// </summary>
        /// <returns></returns>
        protected override AudioFormat CreateInstance()
        {
            return new Format();
        }
    }
}
