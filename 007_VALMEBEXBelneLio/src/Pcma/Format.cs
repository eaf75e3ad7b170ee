namespace VALMEBEX.BelneLio.Pcma
{
    /// <summary>
    /// The PCMA format.
    /// </summary>
    public class Format : G711.Format
    {
        /// <summary>
        /// Creates a new instance of a PCMA format.
        /// </summary>
        public Format()
            : this(G711.Format.DefaultConfig)
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMA format.
        /// </summary>
        /// <param name="config">The config.</param>
        public Format(AudioConfig config)
            : this(config.ClockRate, config.ChannelCount)
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMA format.
        /// </summary>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channelCount">The channel count.</param>
        public Format(int clockRate, int channelCount)
            : base(PcmaName, clockRate, channelCount)
        {
            StaticPayloadType = 8;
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
