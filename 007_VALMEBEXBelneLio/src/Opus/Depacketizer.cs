namespace VALMEBEX.BelneLio.Opus
{
    /// <summary>
    /// A packet to Opus depacketizer that facilitates extracting Opus frames from RTP packets.
    /// </summary>
    public class Depacketizer : BasicAudioDepacketizer
    {
        /// <summary>
        /// The label.
        /// </summary>
        public override string Label { get { return "Opus Depacketizer"; } }

        /// <summary>
        /// Creates a new instance of an Opus depacketizer.
        /// </summary>
        public Depacketizer()
            : this(Format.DefaultConfig)
        {
        }

        /// <summary>
        /// Creates a new instance of an Opus depacketizer.
        /// </summary>
        /// <param name="config">The config.</param>
        public Depacketizer(AudioConfig config)
            : base(new Format(config))
        {
        }

        /// <summary>
        /// Creates a new instance of an Opus depacketizer.
        /// </summary>
        /// <param name="input">The input.</param>
        public Depacketizer(IAudioOutput input)
            : this(input.Config)
        {
            AddInput(input);
        }
    }
}
