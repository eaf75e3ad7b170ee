namespace VALMEBEX.BelneLio.G711
{
    /// <summary>
    /// The base of the G.711 (PCMU/PCMA) formats: 8 bits per sample, a fixed bitrate.
    /// </summary>
    public abstract class Format : AudioFormat
    {
        private const int _BitsPerByte = 8;
        private const int _BitsPerKilobit = 1000;

        /// <summary>
        /// Gets the default clock rate (8kHz).
        /// </summary>
        public static int DefaultClockRate { get { return 8000; } }

        /// <summary>
        /// Gets the default channel count (mono).
        /// </summary>
        public static int DefaultChannelCount { get { return 1; } }

        /// <summary>
        /// Gets the default config.
        /// </summary>
        public static AudioConfig DefaultConfig { get { return new AudioConfig(DefaultClockRate, DefaultChannelCount); } }

        /// <summary>
        /// Gets the minimum bitrate (the fixed bitrate).
        /// </summary>
        public override int MinBitrate { get { return FixedBitrate; } }

        /// <summary>
        /// Gets the maximum bitrate (the fixed bitrate).
        /// </summary>
        public override int MaxBitrate { get { return FixedBitrate; } }

        /// <summary>
        /// Kilobits per second: 8 bits per sample per channel per clock tick. With the defaults,
        /// 8000 × 1 × 8 / 1000 = 64. Integer division drops any remainder.
        /// </summary>
        private int FixedBitrate { get { return ClockRate * ChannelCount * _BitsPerByte / _BitsPerKilobit; } }

        /// <summary>
        /// Creates a new instance of a G.711 format.
        /// </summary>
        /// <param name="name">The format name.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channelCount">The channel count.</param>
        protected Format(string name, int clockRate, int channelCount)
            : base(name, clockRate, channelCount)
        {
            // Set here because MinBitrate and MaxBitrate both return the same FixedBitrate.
            IsFixedBitrate = true;
        }
    }
}
