namespace VALMEBEX.BelneLio.Pcmu
{
    /// <summary>
    /// The PCMU (G.711u) depacketizer.
    /// </summary>
    public class Depacketizer : BasicAudioDepacketizer
    {
        /// <summary>
        /// The label.
        /// </summary>
        public override string Label { get { return "PCMU (G.711u) Depacketizer"; } }

        /// <summary>
        /// Creates a new instance of a PCMU depacketizer.
        /// </summary>
        public Depacketizer()
            : this(G711.Format.DefaultConfig)
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMU depacketizer.
        /// </summary>
        /// <param name="config">The config.</param>
        public Depacketizer(AudioConfig config)
            : base(new Format(config))
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMU depacketizer.
        /// </summary>
        /// <param name="input">The input.</param>
        public Depacketizer(IAudioOutput input)
            : this(input.Config)
        {
            AddInput(input);
        }
    }
}
