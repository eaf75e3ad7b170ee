namespace VALMEBEX.BelneLio.Opus
{
    /// <summary>
    /// The Opus format.
    /// </summary>
    public class Format : AudioFormat
    {
        /// <summary>
        /// The default clock rate. Opus format uses 48000Hz sampling rate.
        /// </summary>
        public static int DefaultClockRate
        {
            get { return 48000; }
        }

        /// <summary>
        /// The default channel count. Opus format uses 2 channels of audio.
        /// </summary>
        public static int DefaultChannelCount
        {
            get { return 2; }
        }

        /// <summary>
        /// The default audio configuration (clock rate, channel count).
        /// </summary>
        public static AudioConfig DefaultConfig
        {
            get { return new AudioConfig(DefaultClockRate, DefaultChannelCount); }
        }

        /// <summary>
        /// The minimum bitrate. No lower bitrate modes available for Opus format.
        /// </summary>
        public override int MinBitrate
        {
            get { return 6; }
        }

        /// <summary>
        /// The maximum bit rate: 510kbps in CELT-only mode with stereo speech.
        /// </summary>
        public override int MaxBitrate
        {
            get { return 510; }
        }

        /// <summary>
        /// Creates a new instance of an Opus format.
        /// </summary>
        public Format()
            : this(DefaultConfig)
        {
        }

        /// <summary>
        /// Creates a new instance of an Opus format from the specified audio configuration.
        /// </summary>
        /// <param name="config">The audio configuration.</param>
        public Format(AudioConfig config)
            : this(config.ClockRate, config.ChannelCount)
        {
        }

        /// <summary>
        /// Creates a new instance of an Opus format from the specified clock rate (sampling rate) and number of
        /// channels.
        /// </summary>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channelCount">The channel count.</param>
        public Format(int clockRate, int channelCount)
            : base(OpusName, clockRate, channelCount)
        {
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
